/*
 * Reads, parses, renders and saves SubRip subtitle text as lists of SubtitleCue. Loading decodes
 * the file as strict UTF-8 and splits it into blocks separated by blank lines. Each block becomes
 * a cue numbered by its position. Saving checks the document, renders the cues back to CRLF text
 * numbered from 1, and writes a temporary file in the same folder that then takes the target's
 * place. Timestamp helpers convert milliseconds to and from the strict SRT form, a looser editor
 * form and a short duration display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QwenSubtitleStudio;

public static class SrtDocumentService
{
    /// <summary>
    /// Hours may have any number of digits, a comma or dot may come before 1–3 fraction digits, and
    /// spaces around the arrow are optional. Anything after the end time is captured as suffix so
    /// Render can write it back unchanged. Minute and second ranges are checked later in
    /// TryParseStrictSrtTimestamp.
    /// </summary>
    private static readonly Regex TimingLineRegex = new(
        @"^(?<start>\d{1,}:\d{2}:\d{2}[,.]\d{1,3})\s*-->\s*(?<end>\d{1,}:\d{2}:\d{2}[,.]\d{1,3})(?<suffix>.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static SubtitleDocument Load(EditorResultDescriptor descriptor)
    {
        var cues = LoadCues(descriptor.OutputPath);
        return new SubtitleDocument(descriptor, cues);
    }

    public static List<SubtitleCue> LoadCues(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Subtitle file does not exist.", path);
        }

        string payload;
        try
        {
            // The throwOnInvalidBytes flag makes bad byte sequences raise DecoderFallbackException
            // instead of being silently replaced, which the catch below turns into
            // InvalidDataException.
            using var reader = new StreamReader(path, new UTF8Encoding(false, true), false);
            payload = reader.ReadToEnd();
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("The subtitle file is not valid UTF-8/Unicode and was not opened to prevent text corruption: " + path, exception);
        }

        var cues = Parse(payload, path);
        // Parse returns an empty list for empty or whitespace-only input, so the empty case is
        // rejected here rather than in Parse.
        if (cues.Count == 0)
        {
            throw new InvalidDataException("The SRT contains no subtitle cues: " + path);
        }

        return cues;
    }

    public static List<SubtitleCue> Parse(string payload, string? sourceName = null)
    {
        // CRLF is replaced before lone CR so a Windows line break becomes one "\n", not two. A
        // leading BOM character is dropped so it cannot end up in the first cue's index line.
        payload = (payload ?? string.Empty).TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        // Splits on a newline followed by one or more lines holding only spaces or tabs. For
        // example "1\n00:00:01,000 --> 00:00:02,000\nHi\n \n\n2\n..." gives two chunks. Outer
        // newlines are trimmed first so there are no empty chunks at either end.
        var chunks = Regex.Split(payload.Trim('\n'), @"\n(?:[ \t]*\n)+");
        var cues = new List<SubtitleCue>();

        foreach (var chunk in chunks)
        {
            if (string.IsNullOrWhiteSpace(chunk))
            {
                continue;
            }

            var lines = chunk.Split('\n');
            var timingIndex = 0;
            // A purely numeric first line is treated as the cue index and skipped, and its value
            // is ignored because cues are renumbered by position. Without it, the first line must
            // be the timing line.
            if (int.TryParse(lines[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out _))
            {
                timingIndex = 1;
            }

            if (timingIndex >= lines.Length)
            {
                // Cue numbers in errors count from the cues parsed so far, so they match the order
                // in the file, not the file's own index values.
                throw ParseError(sourceName, cues.Count + 1, "missing timing line");
            }

            var match = TimingLineRegex.Match(lines[timingIndex].Trim());
            if (!match.Success)
            {
                throw ParseError(sourceName, cues.Count + 1, "invalid timing line: " + lines[timingIndex]);
            }

            if (!TryParseStrictSrtTimestamp(match.Groups["start"].Value, out var start) ||
                !TryParseStrictSrtTimestamp(match.Groups["end"].Value, out var end))
            {
                throw ParseError(sourceName, cues.Count + 1, "invalid timestamp");
            }

            // A chunk with no lines after the timing line yields empty text; Parse accepts it, but
            // Render rejects it.
            var text = string.Join("\n", lines.Skip(timingIndex + 1));
            cues.Add(new SubtitleCue(cues.Count + 1, start, end, text, match.Groups["suffix"].Value));
        }

        return cues;
    }

    public static void SaveAtomic(SubtitleDocument document, string path)
    {
        document.ValidateAll();
        if (document.HasErrors)
        {
            throw new InvalidDataException("Fix subtitle errors before saving.");
        }

        if (document.Cues.Count == 0)
        {
            throw new InvalidDataException("The subtitle document is empty.");
        }

        var payload = Render(document.Cues);
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("Output folder is unavailable.");
        Directory.CreateDirectory(directory);
        // The name is dot-prefixed and made unique with a GUID so concurrent saves do not collide.
        // Keeping it in the target folder keeps the later replace or move on the same volume.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            // UTF8Encoding(true) writes a byte order mark at the start.
            File.WriteAllText(temporaryPath, payload, new UTF8Encoding(true));
            if (File.Exists(fullPath))
            {
                try
                {
                    // No backup file is kept. If Replace is unsupported or fails with an IO error,
                    // an overwriting move is used instead.
                    File.Replace(temporaryPath, fullPath, null, true);
                    return;
                }
                catch (PlatformNotSupportedException)
                {
                    File.Move(temporaryPath, fullPath, true);
                    return;
                }
                catch (IOException)
                {
                    File.Move(temporaryPath, fullPath, true);
                    return;
                }
            }

            // The target did not exist when checked. This move does not overwrite, so it throws if
            // the target appeared in the meantime.
            File.Move(temporaryPath, fullPath);
        }
        finally
        {
            try
            {
                // After a successful replace or move the temporary file no longer exists, so this
                // only removes leftovers from failed attempts.
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
                // The temp file is in the destination folder and does not affect the already-saved subtitle file.
            }
        }
    }

    public static string Render(IEnumerable<SubtitleCue> cues)
    {
        var builder = new StringBuilder();
        var renderedIndex = 0;
        foreach (var cue in cues)
        {
            renderedIndex++;
            // Rejects zero-length and reversed cues, for example start 5000 with end 5000.
            if (!cue.HasValidStart || !cue.HasValidEnd || cue.EndMilliseconds <= cue.StartMilliseconds)
            {
                throw new InvalidDataException($"Cue {renderedIndex} has invalid timing.");
            }

            if (string.IsNullOrWhiteSpace(cue.Text))
            {
                throw new InvalidDataException($"Cue {renderedIndex} has no text.");
            }

            // Render from the visible table order/number so copies and duplicate IDs cannot corrupt the output.
            if (renderedIndex > 1)
            {
                builder.Append("\r\n");
            }

            // The number written is the cue's position in the sequence, not any number stored on
            // the cue.
            builder.Append(renderedIndex).Append("\r\n");
            builder.Append(FormatTimestamp(cue.StartMilliseconds)).Append(" --> ").Append(FormatTimestamp(cue.EndMilliseconds)).Append(cue.TimingSuffix).Append("\r\n");
            // Any mix of line endings in the cue text becomes CRLF, matching the rest of the
            // output.
            builder.Append(cue.Text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Replace("\n", "\r\n", StringComparison.Ordinal));
            builder.Append("\r\n");
        }

        return builder.ToString();
    }

    public static bool TryParseEditorTimestamp(string? value, out long milliseconds)
    {
        milliseconds = 0;
        var normalized = value?.Trim().Replace(',', '.') ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        var parts = normalized.Split(':');
        // Accepts one to three colon-separated parts. The last part must be digits with an
        // optional decimal point and 1–3 decimal digits.
        if (parts.Length is < 1 or > 3 || !Regex.IsMatch(parts[^1], @"^\d+(?:\.\d{1,3})?$"))
        {
            return false;
        }

        // A bare seconds value may reach or exceed 60, for example "90.5" gives 90500 ms. Once
        // minutes are present, seconds must stay below 60.
        if (!decimal.TryParse(parts[^1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var seconds) ||
            seconds < 0 || (seconds >= 60 && parts.Length > 1))
        {
            return false;
        }

        var minutes = 0;
        var hours = 0L;
        if (parts.Length >= 2 &&
            (!int.TryParse(parts[^2], NumberStyles.None, CultureInfo.InvariantCulture, out minutes) || minutes is < 0 or >= 60))
        {
            return false;
        }

        if (parts.Length == 3 && (!long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out hours) || hours < 0))
        {
            return false;
        }

        try
        {
            // Worked example: "1:02:03,4" becomes hours 1, minutes 2 and seconds 3.4, giving
            // 3600000 + 120000 + 3400 = 3723400 ms. Overflow in the cast or the checked sum
            // returns false.
            var secondsMilliseconds = (long)decimal.Round(seconds * 1000m, 0, MidpointRounding.AwayFromZero);
            milliseconds = parts.Length switch
            {
                1 => secondsMilliseconds,
                _ => checked(hours * 3600000 + minutes * 60000 + secondsMilliseconds)
            };
            return milliseconds >= 0;
        }
        catch (OverflowException)
        {
            milliseconds = 0;
            return false;
        }
    }

    public static string FormatTimestamp(long milliseconds)
    {
        // Negative values print as zero, and hours neither wrap at 24 nor stop at two digits.
        milliseconds = Math.Max(0, milliseconds);
        var totalSeconds = milliseconds / 1000;
        var hours = totalSeconds / 3600;
        var minutes = (totalSeconds % 3600) / 60;
        var seconds = totalSeconds % 60;
        var fraction = milliseconds % 1000;
        return $"{hours:00}:{minutes:00}:{seconds:00},{fraction:000}";
    }

    public static string FormatDuration(long milliseconds)
    {
        milliseconds = Math.Max(0, milliseconds);
        var totalSeconds = milliseconds / 1000;
        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;
        var fraction = milliseconds % 1000;
        // 59999 ms gives "00:59.999". 6000000 ms is 100 minutes, which switches to the hour form
        // "01:40:00.000".
        if (minutes <= 99)
        {
            return $"{minutes:00}:{seconds:00}.{fraction:000}";
        }

        return $"{minutes / 60:00}:{minutes % 60:00}:{seconds:00}.{fraction:000}";
    }

    private static bool TryParseStrictSrtTimestamp(string value, out long milliseconds)
    {
        milliseconds = 0;
        var match = Regex.Match(value, @"^(?<h>\d{1,}):(?<m>\d{2}):(?<s>\d{2})[,.](?<ms>\d{1,3})$");
        if (!match.Success ||
            !long.TryParse(match.Groups["h"].Value, out var hours) ||
            !int.TryParse(match.Groups["m"].Value, out var minutes) ||
            !int.TryParse(match.Groups["s"].Value, out var seconds) ||
            minutes >= 60 || seconds >= 60)
        {
            return false;
        }

        // The fraction is right-padded, so ",5" means 500 ms and ",05" means 50 ms.
        if (!int.TryParse(match.Groups["ms"].Value.PadRight(3, '0'), out var fraction))
        {
            return false;
        }

        try
        {
            // Checked arithmetic makes a huge hour count fail the parse instead of wrapping to a
            // wrong or negative time.
            milliseconds = checked(hours * 3600000L + minutes * 60000L + seconds * 1000L + fraction);
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    private static InvalidDataException ParseError(string? sourceName, int cueNumber, string detail)
    {
        // Only the file name, in curly quotes, is shown, and it is omitted when no source name was
        // given.
        return new InvalidDataException($"Could not parse SRT{(string.IsNullOrWhiteSpace(sourceName) ? string.Empty : " “" + Path.GetFileName(sourceName) + "”")}, cue {cueNumber}: {detail}.");
    }
}
