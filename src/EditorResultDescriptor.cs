namespace QwenSubtitleStudio;

public sealed class EditorResultDescriptor
{
    /// <summary>
    /// The SRT file to open in the editor.
    /// </summary>
    public string OutputPath { get; set; } = string.Empty;
}
