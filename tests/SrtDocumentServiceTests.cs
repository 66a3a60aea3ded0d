/*
 * Checks SrtDocumentService against files written into a temporary folder. The tests cover
 * tolerant parsing, refusal of bad input with exact messages, byte-exact atomic saving that
 * renumbers cues and is blocked by validation errors, rendering, and parsing and formatting of
 * timestamps.
 */
using System.IO;
using System.Text;
using QwenSubtitleStudio;

namespace QwenSubtitleStudio.Tests;

public sealed class SrtDocumentServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh folder. Dispose then
    /// deletes the folder recursively.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("srt-tests-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private string Write(string name, string text) => WriteBytes(name, Encoding.UTF8.GetBytes(text));

    private string WriteBytes(string name, byte[] bytes)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void Load_NumbersCuesFromOne_WithOptionalIndexBomAndAnyLineEnd()
    {
        // The input has a BOM and index 7, an end time of "02,5" that reads as 2500 ms, and a
        // suffix. Lines holding only spaces or tabs separate the cues. The second cue has no
        // index, uses a dot before the milliseconds, and ends its lines with a lone \r.
        var path = Write("in.srt", "\uFEFF7\r\n00:00:01,000 --> 00:00:02,5 X1:10\r\nHello\r\nworld\r\n \r\n\t\r\n00:00:03.000 --> 00:00:04,000\rBye\r");

        var document = SrtDocumentService.Load(new EditorResultDescriptor { OutputPath = path });

        // Cues are numbered from 1 by position, whatever index the file gave.
        Assert.Equal([1, 2], document.Cues.Select(x => x.Number));
        Assert.Equal((1000L, 2500L, "Hello\nworld", " X1:10"), (document.Cues[0].StartMilliseconds, document.Cues[0].EndMilliseconds, document.Cues[0].Text, document.Cues[0].TimingSuffix));
        Assert.Equal((3000L, 4000L, "Bye"), (document.Cues[1].StartMilliseconds, document.Cues[1].EndMilliseconds, document.Cues[1].Text));
    }

    [Fact]
    public void LoadCues_RefusesMissingNonUtf8EmptyAndBadTimingFiles()
    {
        Assert.Throws<FileNotFoundException>(() => SrtDocumentService.LoadCues(Path.Combine(folder, "none.srt")));
        // These bytes are not valid UTF-8, so LoadCues throws instead of reading them in some
        // other encoding.
        var latin1 = Assert.Throws<InvalidDataException>(() => SrtDocumentService.LoadCues(WriteBytes("latin1.srt", [0x31, 0x0A, 0x63, 0x61, 0x66, 0xE9])));
        Assert.Contains("not valid UTF-8", latin1.Message);
        // A file that holds only a BOM and blank lines counts as having no cues.
        var empty = Assert.Throws<InvalidDataException>(() => SrtDocumentService.LoadCues(Write("empty.srt", "\uFEFF\r\n\r\n")));
        Assert.Contains("no subtitle cues", empty.Message);
        // The second timing line uses "->", so the message names both the file and cue 2.
        var bad = Assert.Throws<InvalidDataException>(() => SrtDocumentService.LoadCues(Write("bad.srt", "1\n00:00:01,000 --> 00:00:02,000\nA\n\n2\n00:00:03,000 -> 00:00:04,000\nB\n")));
        Assert.Contains("“bad.srt”, cue 2: invalid timing line", bad.Message);
        // Parse has no file name, so its message names no file. A minute value of 61 is refused.
        var minutes = Assert.Throws<InvalidDataException>(() => SrtDocumentService.Parse("00:61:00,000 --> 00:62:00,000\nA"));
        Assert.Equal("Could not parse SRT, cue 1: invalid timestamp.", minutes.Message);
    }

    [Fact]
    public void SaveAtomic_WritesBomAndCrlfRenumbered_ReplacingTheOldFile()
    {
        var output = Write("out.srt", "old");
        // The file's indexes 5 and 9 are renumbered to 1 and 2 on save.
        var document = SrtDocumentService.Load(new EditorResultDescriptor { OutputPath = Write("in.srt", "5\n00:00:01,000 --> 00:00:02,000\nA\nB\n\n9\n00:00:03,000 --> 00:00:04,000\nC\n") });

        SrtDocumentService.SaveAtomic(document, output);

        var expected = "1\r\n00:00:01,000 --> 00:00:02,000\r\nA\r\nB\r\n\r\n2\r\n00:00:03,000 --> 00:00:04,000\r\nC\r\n";
        // The expected bytes are the UTF-8 preamble, then CRLF lines, with a blank line between
        // cues and a single CRLF after the last cue.
        Assert.Equal([.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(expected)], File.ReadAllBytes(output));
        // Only the two files remain, so the save left no temporary file behind.
        Assert.Equal(["in.srt", "out.srt"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void SaveAtomic_RefusesADocumentWithErrors_UntilItIsFixed()
    {
        var output = Write("out.srt", "old");
        // The first cue ends before it starts, and the second cue has a timing line but no text.
        var document = SrtDocumentService.Load(new EditorResultDescriptor { OutputPath = Write("in.srt", "00:00:02,000 --> 00:00:01,000\nA\n\n00:00:03,000 --> 00:00:04,000\n") });

        // The first pass changes nothing. The second fixes only the first cue, so the save is
        // still refused because of the blank second cue.
        foreach (var fix in new Action[] { () => { }, () => document.Cues[0].EndMilliseconds = 2500 })
        {
            fix();
            var error = Assert.Throws<InvalidDataException>(() => SrtDocumentService.SaveAtomic(document, output));
            Assert.Equal("Fix subtitle errors before saving.", error.Message);
        }

        // The refused saves left the old output and the folder untouched.
        Assert.Equal("old", File.ReadAllText(output));
        Assert.Equal(2, Directory.GetFiles(folder).Length);

        document.Cues[1].Text = "B";
        SrtDocumentService.SaveAtomic(document, output);
        // The successful save validated the document again and cleared HasErrors.
        Assert.False(document.HasErrors);
        Assert.Contains("2\r\n00:00:03,000 --> 00:00:04,000\r\nB\r\n", File.ReadAllText(output));
    }

    [Fact]
    public void Render_GivesExactSrt_AndRefusesBadTimingOrBlankText()
    {
        // 3723500 ms is 1 h 2 min 3.5 s. The cue's number 4 is rendered as 1, and the lone \r in
        // the text becomes a CRLF line break.
        var cue = new SubtitleCue(4, 3723500, 3725000, "One\rTwo", " align:start");
        Assert.Equal("1\r\n01:02:03,500 --> 01:02:05,000 align:start\r\nOne\r\nTwo\r\n", SrtDocumentService.Render([cue]));

        var noText = new SubtitleCue(1, 0, 1000, " \n ", string.Empty);
        // The error names the cue by its position in the list, 2, not by its Number.
        Assert.Equal("Cue 2 has no text.", Assert.Throws<InvalidDataException>(() => SrtDocumentService.Render([cue, noText])).Message);
        // These cases are a negative start, a negative end, and a zero-length cue.
        foreach (var (start, end) in new[] { (-1L, 1000L), (0L, -1L), (1000L, 1000L) })
        {
            var badTiming = new SubtitleCue(1, start, end, "A", string.Empty);
            Assert.Equal("Cue 1 has invalid timing.", Assert.Throws<InvalidDataException>(() => SrtDocumentService.Render([badTiming])).Message);
        }
    }

    [Fact]
    public void TryParseEditorTimestamp_AcceptsSecondsMinutesAndHours_AndRefusesOutOfRange()
    {
        // A bare number is read as seconds, so 90.5 gives 90500 ms.
        Assert.True(SrtDocumentService.TryParseEditorTimestamp("90.5", out var seconds));
        Assert.Equal(90500, seconds);
        // Surrounding spaces are trimmed, and ",5" is half a second: 3600000 + 120000 + 3000 + 500
        // = 3723500.
        Assert.True(SrtDocumentService.TryParseEditorTimestamp(" 1:02:03,5 ", out var hours));
        Assert.Equal(3723500, hours);
        // With two parts the first is minutes: 2 min 3.25 s gives 123250 ms.
        Assert.True(SrtDocumentService.TryParseEditorTimestamp("2:03.25", out var minutes));
        Assert.Equal(123250, minutes);
        // Refused: 60 seconds in minutes form, empty text, four parts, a negative value, and 60
        // minutes in hours form.
        foreach (var refused in new[] { "1:60", "", "1:2:3:4", "-5", "1:60:00" })
        {
            Assert.False(SrtDocumentService.TryParseEditorTimestamp(refused, out _));
        }
    }

    [Fact]
    public void FormatTimestampAndDuration_PadAndWidenAsDocumented()
    {
        Assert.Equal("01:02:03,500", SrtDocumentService.FormatTimestamp(3723500));
        // Negative input is clamped to zero.
        Assert.Equal("00:00:00,000", SrtDocumentService.FormatTimestamp(-5));
        // The hours field widens past two digits: 360000001 ms is 100 h and 1 ms.
        Assert.Equal("100:00:00,001", SrtDocumentService.FormatTimestamp(360000001));
        // A duration below 100 minutes shows minutes:seconds.milliseconds. At 6000000 ms, which is
        // 100 minutes, it switches to hours:minutes:seconds.
        Assert.Equal("99:59.999", SrtDocumentService.FormatDuration(5999999));
        Assert.Equal("01:40:00.000", SrtDocumentService.FormatDuration(6000000));
    }
}
