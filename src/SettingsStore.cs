/*
 * Loads and saves settings as indented JSON in the roaming application data folder, and exposes
 * the folders the app uses. Load falls back to defaults if the file is missing or unreadable. It
 * then replaces nulls, clamps numbers, applies portable path defaults and registers model folders
 * found on disk. Save writes through a temporary file.
 */
using System.IO;
using System.Text.Json;

namespace QwenSubtitleStudio;

public static class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AllaZo", "SubtitleStudio");
    public static string LocalDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AllaZo", "SubtitleStudio");
    public static string WaveformsDirectory { get; } = ResolveWaveformsDirectory();
    public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");
    public static string JobsDirectory => Path.Combine(DataDirectory, "jobs");
    public static string LogsDirectory => Path.Combine(DataDirectory, "logs");
    public static string DraftsDirectory => Path.Combine(DataDirectory, "drafts");

    public static StudioSettings Load()
    {
        Directory.CreateDirectory(DataDirectory);
        StudioSettings settings;
        try
        {
            // A file that holds JSON null deserializes to null and is treated like a missing file.
            settings = File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<StudioSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new StudioSettings()
                : new StudioSettings();
        }
        catch
        {
            settings = new StudioSettings();
        }
        settings.Models ??= [];
        settings.UiLanguage = settings.UiLanguage is "en" or "ru" ? settings.UiLanguage : "en";
        settings.Context ??= "Preserve official names, player nicknames and esports terminology exactly. Keep real repetitions, fillers, retakes, production cues and English insertions. Do not translate or summarize during transcription.";
        settings.TargetLanguage ??= "English";
        settings.OutputMode ??= "translate";
        settings.RuntimePythonPath ??= string.Empty;
        settings.WorkerPath ??= string.Empty;
        settings.ModelsRoot ??= string.Empty;
        settings.OutputDirectory ??= string.Empty;
        // Out-of-range stored values are pulled to the nearest bound. For example, MaxLines 0
        // becomes 1 and MaxCueDuration 20.0 becomes 15.0.
        settings.MaxCharsPerLine = Math.Clamp(settings.MaxCharsPerLine, 1, 99);
        settings.MaxLines = Math.Clamp(settings.MaxLines, 1, 3);
        settings.MaxCueDuration = Math.Clamp(settings.MaxCueDuration, 1.0, 15.0);
        // This must run before SeedKnownModels, because model folder paths are built from the
        // ModelsRoot set here.
        PortablePaths.ApplyDefaults(settings);
        SeedKnownModels(settings);
        return settings;
    }

    public static void Save(StudioSettings settings)
    {
        Directory.CreateDirectory(DataDirectory);
        var tmp = SettingsPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, JsonOptions));
        // The old file is replaced only after the new content is fully written, so a failed write
        // leaves the previous settings intact.
        File.Move(tmp, SettingsPath, true);
    }

    private static string ResolveWaveformsDirectory()
    {
        try
        {
            // This only combines strings and creates nothing, so the local-data fallback is
            // reached only if combining throws.
            return Path.Combine(AppContext.BaseDirectory, "Cache", "Waveforms");
        }
        catch
        {
        }
        return Path.Combine(LocalDataDirectory, "waveforms");
    }

    private static void SeedKnownModels(StudioSettings settings)
    {
        var knownModels = new (string name, string kind, string path)[]
        {
            ("Qwen3-ASR-1.7B", "asr", Path.Combine(settings.ModelsRoot, "Qwen3-ASR-1.7B")),
            ("Qwen3-ASR-0.6B", "asr", Path.Combine(settings.ModelsRoot, "Qwen3-ASR-0.6B")),
            ("Qwen3 Forced Aligner 0.6B", "aligner", Path.Combine(settings.ModelsRoot, "Qwen3-ForcedAligner-0.6B")),
            ("Qwen3 4B Instruct 2507", "translator", Path.Combine(settings.ModelsRoot, "Qwen3-4B-Instruct-2507"))
        };
        foreach (var model in knownModels)
        {
            // A model is added only if its folder exists and no entry already points there, so
            // repeated loads add no duplicates.
            if (Directory.Exists(model.path) && !settings.Models.Any(x => SamePath(x.Path, model.path)))
            {
                settings.Models.Add(new ModelEntry { Name = model.name, Kind = model.kind, Path = model.path });
            }
        }
        // Each selection is filled only when unset, using the first model of that kind. It stays
        // null when no such model exists.
        settings.SelectedAsrId ??= settings.Models.FirstOrDefault(x => x.Kind == "asr")?.Id;
        settings.SelectedAlignerId ??= settings.Models.FirstOrDefault(x => x.Kind == "aligner")?.Id;
        settings.SelectedTranslatorId ??= settings.Models.FirstOrDefault(x => x.Kind == "translator")?.Id;
    }

    public static bool SamePath(string left, string right)
    {
        try
        {
            // Full paths are compared without case and without trailing backslashes, so
            // "C:\Models\" matches "c:\models". If normalizing throws, the raw strings are
            // compared without case instead.
            return string.Equals(Path.GetFullPath(left).TrimEnd('\\'), Path.GetFullPath(right).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
