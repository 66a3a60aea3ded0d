/*
 * Pairs loaded cues with the descriptor they came from. HasErrors changes only when ValidateAll
 * runs.
 */
namespace QwenSubtitleStudio;

public sealed class SubtitleDocument(EditorResultDescriptor descriptor, List<SubtitleCue> cues)
{
    public EditorResultDescriptor Descriptor { get; } = descriptor;
    public List<SubtitleCue> Cues { get; } = cues;
    public bool HasErrors { get; private set; }

    /// <summary>
    /// Checks every cue against the rules that SrtDocumentService.Render enforces.
    /// </summary>
    public void ValidateAll()
    {
        // A cue fails for a negative time, for an end not after its start (2000 to 1000 fails), or
        // for text that is empty or only whitespace.
        HasErrors = Cues.Any(cue => !cue.HasValidStart || !cue.HasValidEnd ||
            cue.EndMilliseconds <= cue.StartMilliseconds || string.IsNullOrWhiteSpace(cue.Text));
    }
}
