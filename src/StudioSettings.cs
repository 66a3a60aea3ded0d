/*
 * Holds the settings that SettingsStore keeps as JSON. The tests show that keys load in either
 * camelCase or PascalCase.
 */
namespace QwenSubtitleStudio;

/// <summary>
/// The settings file's contents. Values left null here are filled by SettingsStore.Load.
/// </summary>
public sealed class StudioSettings
{
    public List<ModelEntry> Models { get; set; } = [];
    public string UiLanguage { get; set; } = "en";
    public string? Context { get; set; }
    public string? TargetLanguage { get; set; }
    public string? OutputMode { get; set; }
    public string RuntimePythonPath { get; set; } = string.Empty;
    public string WorkerPath { get; set; } = string.Empty;
    public string ModelsRoot { get; set; } = string.Empty;
    public string OutputDirectory { get; set; } = string.Empty;
    /// <summary>
    /// Load pulls these limits into range. In the tests, 0 becomes 1, 120 becomes 99, 9 lines
    /// become 3, and 0.2 or 60 seconds become 1.0 or 15.0.
    /// </summary>
    public int MaxCharsPerLine { get; set; } = 42;
    public int MaxLines { get; set; } = 2;
    public double MaxCueDuration { get; set; } = 7.0;
    /// <summary>
    /// Each Selected id holds the Id of an entry in Models, or null when nothing of that kind is
    /// chosen.
    /// </summary>
    public string? SelectedAsrId { get; set; }
    public string? SelectedAlignerId { get; set; }
    public string? SelectedTranslatorId { get; set; }
}
