/*
 * A command-line example that loads the studio settings, prints the models they select, then reads
 * the SRT named by the first argument, lists every cue and writes the document to the second path.
 * It returns 2 when the argument count is wrong, 1 after any failure, with the crash logged, and 0
 * on success.
 */
using QwenSubtitleStudio;

// Opens an SRT, prints its cues and saves it again, renumbered, as UTF-8 with BOM and CRLF.
if (args.Length != 2)
{
    Console.WriteLine("Usage: dotnet run --project examples/QwenSubtitleStudio.Example.csproj -- <input.srt> <output.srt>");
    return 2;
}

try
{
    Diagnostics.Trace("Example started.");
    var settings = SettingsStore.Load();
    // Saving straight after loading writes back any values Load filled in.
    SettingsStore.Save(settings);
    Console.WriteLine($"Settings: {SettingsStore.SettingsPath}");
    Console.WriteLine($"Models: asr {settings.SelectedAsrId ?? "none"}, aligner {settings.SelectedAlignerId ?? "none"}, translator {settings.SelectedTranslatorId ?? "none"}");

    // The descriptor carries only the path that Load reads from.
    var document = SrtDocumentService.Load(new EditorResultDescriptor { OutputPath = args[0] });
    foreach (var cue in document.Cues)
    {
        // Line breaks inside a cue's text are shown as " / " so that each cue prints on one
        // console line.
        Console.WriteLine($"{cue.Number}  {SrtDocumentService.FormatTimestamp(cue.StartMilliseconds)} --> {SrtDocumentService.FormatTimestamp(cue.EndMilliseconds)}  {cue.Text.Replace("\n", " / ")}");
    }

    SrtDocumentService.SaveAtomic(document, args[1]);
    Console.WriteLine($"Saved {document.Cues.Count} cues to {args[1]}");
    return 0;
}
catch (Exception exception)
{
    Diagnostics.WriteCrash(exception);
    Console.WriteLine($"Failed: {exception.Message} (details in {SettingsStore.LogsDirectory})");
    return 1;
}
