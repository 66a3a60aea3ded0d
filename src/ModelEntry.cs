namespace QwenSubtitleStudio;

public sealed class ModelEntry
{
    /// <summary>
    /// The selected ids in StudioSettings hold this value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}
