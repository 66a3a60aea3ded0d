/*
 * Drives SettingsStore and Diagnostics against a temporary profile. The tests cover defaults for
 * unusable files, clamping of limits, an exact save and load round trip, one-time seeding of model
 * folders with per-kind selection, and appending to the startup and crash logs.
 */
using System.IO;
using System.Text.Json;
using QwenSubtitleStudio;

namespace QwenSubtitleStudio.Tests;

/// <summary>
/// SettingsStore and Diagnostics share one data folder, so their tests stay in this class, which
/// xunit runs one test at a time, and the folder is pointed at a temporary one before first use.
/// </summary>
public sealed class SettingsStoreTests
{
    /// <summary>
    /// The GUID gives each test run its own profile, so leftover files from earlier runs cannot
    /// affect these tests.
    /// </summary>
    private static readonly string Profile = Path.Combine(Path.GetTempPath(), "subtitle-studio-tests-" + Guid.NewGuid().ToString("N"));

    static SettingsStoreTests()
    {
        // The folder must exist, or the data folder resolves relative to the working folder.
        Directory.CreateDirectory(Profile);
        // This runs in the static constructor, before any SettingsStore member is touched, so the
        // data folder is resolved under the profile.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Profile);
    }

    public SettingsStoreTests()
    {
        // This guard runs before every test, so the delete below can never remove a settings file
        // outside the temporary profile. File.Delete does not throw when no file is there.
        Assert.StartsWith(Profile, SettingsStore.DataDirectory);
        Directory.CreateDirectory(SettingsStore.DataDirectory);
        File.Delete(SettingsStore.SettingsPath);
    }

    [Fact]
    public void Load_GivesDefaults_ForMissingMalformedOrNullFile()
    {
        // Null writes nothing, so Load finds no file because the constructor deleted it. The later
        // entries overwrite the file in turn.
        foreach (var content in new string?[] { null, "{ not json", "null" })
        {
            if (content is not null)
            {
                File.WriteAllText(SettingsStore.SettingsPath, content);
            }

            var settings = SettingsStore.Load();
            Assert.StartsWith("Preserve official names", settings.Context);
            Assert.Equal(("en", "English", "translate"), (settings.UiLanguage, settings.TargetLanguage, settings.OutputMode));
            Assert.Equal((42, 2, 7.0), (settings.MaxCharsPerLine, settings.MaxLines, settings.MaxCueDuration));
            Assert.Empty(settings.Models);
        }
    }

    [Fact]
    public void Load_MendsLanguageAndPullsLimitsToTheirBounds()
    {
        // This file uses camelCase keys. "de" is not kept and falls back to "en". A null
        // workerPath is filled in again.
        File.WriteAllText(SettingsStore.SettingsPath, """{ "uiLanguage": "de", "maxCharsPerLine": 0, "maxLines": 9, "maxCueDuration": 0.2, "workerPath": null }""");
        var low = SettingsStore.Load();
        Assert.Equal("en", low.UiLanguage);
        // maxLines 9 is lowered to 3, and the other two limits are raised to their minimums.
        Assert.Equal((1, 3, 1.0), (low.MaxCharsPerLine, low.MaxLines, low.MaxCueDuration));
        Assert.False(string.IsNullOrWhiteSpace(low.WorkerPath));

        // This file uses PascalCase keys. "ru" is kept, and the missing MaxLines key does not
        // matter to the assertions.
        File.WriteAllText(SettingsStore.SettingsPath, """{ "UiLanguage": "ru", "MaxCharsPerLine": 120, "MaxCueDuration": 60 }""");
        var high = SettingsStore.Load();
        Assert.Equal("ru", high.UiLanguage);
        Assert.Equal((99, 15.0), (high.MaxCharsPerLine, high.MaxCueDuration));
    }

    [Fact]
    public void Save_ThenLoad_GivesTheValuesBack()
    {
        // The models root is a real but empty folder, so Load seeds nothing and the round trip can
        // be exact.
        var models = Directory.CreateDirectory(Path.Combine(Profile, "empty-models")).FullName;
        var entry = new ModelEntry { Name = "Mine", Kind = "asr", Path = Path.Combine(models, "mine") };
        var settings = new StudioSettings
        {
            Models = [entry], UiLanguage = "ru", Context = "Names stay.", TargetLanguage = "German", OutputMode = "transcribe",
            RuntimePythonPath = "/opt/py/bin/python3", WorkerPath = "/opt/worker.py", ModelsRoot = models, OutputDirectory = "/srv/out", MaxCharsPerLine = 37, MaxLines = 3,
            MaxCueDuration = 5.5, SelectedAsrId = entry.Id
        };

        SettingsStore.Save(settings);
        var loaded = SettingsStore.Load();

        // The objects are compared through their JSON because StudioSettings defines no equality.
        // This also checks that the entry's Id survives.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded));
        // A successful save leaves no .tmp file in the data folder.
        Assert.Empty(Directory.GetFiles(SettingsStore.DataDirectory, "*.tmp"));
    }

    [Fact]
    public void Load_SeedsExistingModelFoldersOnce_AndSelectsTheFirstOfEachKind()
    {
        var root = Path.Combine(Profile, "models-" + Guid.NewGuid().ToString("N"));
        foreach (var folder in new[] { "Qwen3-ASR-1.7B", "Qwen3-ASR-0.6B", "Qwen3-4B-Instruct-2507" })
        {
            Directory.CreateDirectory(Path.Combine(root, folder));
        }

        // Listed already under another case, so SamePath keeps it from being added again.
        var listed = new ModelEntry { Name = "Translator", Kind = "translator", Path = Path.Combine(root, "qwen3-4b-instruct-2507") };
        // The listed entry points at the translator folder with different letter case, which
        // stands in for a folder that is already listed.
        SettingsStore.Save(new StudioSettings { ModelsRoot = root, Models = [listed] });

        var first = SettingsStore.Load();
        // A second save and load checks that the folders are not added again.
        SettingsStore.Save(first);
        var second = SettingsStore.Load();

        // The listed entry comes first, followed by the two newly seeded ASR folders in the
        // expected order.
        Assert.Equal(["Translator", "Qwen3-ASR-1.7B", "Qwen3-ASR-0.6B"], second.Models.Select(x => x.Name));
        Assert.Equal(3, second.Models.Select(x => x.Id).Distinct().Count());
        // Models[1] is the first ASR entry, so the first of that kind is selected.
        Assert.Equal(first.Models[1].Id, second.SelectedAsrId);
        Assert.Equal(listed.Id, second.SelectedTranslatorId);
        // No aligner folder exists, so nothing is selected for that kind.
        Assert.Null(second.SelectedAlignerId);
    }

    [Fact]
    public void Diagnostics_AppendsTracesAndCrashesToTheirLogs()
    {
        Diagnostics.Trace("first start");
        Diagnostics.Trace("second start");
        Diagnostics.WriteCrash(new InvalidOperationException("worker vanished"));

        var startup = File.ReadAllText(Path.Combine(SettingsStore.LogsDirectory, "startup.log"));
        // Both traces land in one file in the order they were written.
        Assert.True(startup.IndexOf("first start") < startup.IndexOf("second start"));
        Assert.Contains("System.InvalidOperationException: worker vanished", File.ReadAllText(Path.Combine(SettingsStore.LogsDirectory, "crash.log")));
    }
}
