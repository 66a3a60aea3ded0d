/*
 * Appends timestamped startup trace lines and crash reports to separate log files in the settings
 * logs folder, creating the folder first. Any I/O failure is swallowed, so logging never throws
 * into the caller.
 */
using System.IO;

namespace QwenSubtitleStudio;

public static class Diagnostics
{
    public static void Trace(string message)
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.LogsDirectory);
            File.AppendAllText(Path.Combine(SettingsStore.LogsDirectory, "startup.log"), $"[{DateTimeOffset.Now:O}] {message}\r\n");
        }
        catch
        {
        }
    }

    public static void WriteCrash(Exception exception)
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.LogsDirectory);
            File.AppendAllText(Path.Combine(SettingsStore.LogsDirectory, "crash.log"), $"[{DateTimeOffset.Now:O}]\r\n{exception}\r\n\r\n");
        }
        catch
        {
        }
    }
}
