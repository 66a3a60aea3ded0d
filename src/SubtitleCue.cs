/*
 * One SRT cue with times in milliseconds. A negative start or end marks a time that ValidateAll
 * and Render reject.
 */
namespace QwenSubtitleStudio;

public sealed class SubtitleCue(int number, long startMilliseconds, long endMilliseconds, string text, string timingSuffix)
{
    public int Number { get; } = number;
    public long StartMilliseconds { get; set; } = startMilliseconds;
    public long EndMilliseconds { get; set; } = endMilliseconds;
    public string Text { get; set; } = text;
    /// <summary>
    /// The text after the end time on the timing line, such as " X1:10", kept with its leading
    /// space.
    /// </summary>
    public string TimingSuffix { get; } = timingSuffix;
    public bool HasValidStart => StartMilliseconds >= 0;
    public bool HasValidEnd => EndMilliseconds >= 0;
}
