/*
 * Fills in the models folder, the runtime Python path and the worker script path when settings
 * leave them blank or they contain a particular marker folder name. Candidates are tried in order:
 * the application folder, then a fixed folder at the drive root. The worker path also falls back
 * to a search of parent directories.
 */
using System.IO;

namespace QwenSubtitleStudio;

public static class PortablePaths
{
    public static void ApplyDefaults(StudioSettings settings)
    {
        // The literal fallback is used only if no root can be found for the base directory.
        var root = Path.GetPathRoot(AppContext.BaseDirectory) ?? "X:\\";
        var app = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var portableRoot = Path.Combine(root, "Subtitle Studio");
        var portableModels = Path.Combine(app, "Models", "Qwen");
        var portablePython = Path.Combine(app, "Runtime", "qwen-env", "Scripts", "python.exe");
        var portableRootPython = Path.Combine(portableRoot, "Runtime", "qwen-env", "Scripts", "python.exe");
        var portableWorker = Path.Combine(app, "Backend", "worker.py");
        var portableRootWorker = Path.Combine(portableRoot, "Backend", "worker.py");
        if (string.IsNullOrWhiteSpace(settings.ModelsRoot) ||
            settings.ModelsRoot.Contains("CodexPortable", StringComparison.OrdinalIgnoreCase))
        {
            settings.ModelsRoot = portableModels;
        }
        if (string.IsNullOrWhiteSpace(settings.RuntimePythonPath) ||
            settings.RuntimePythonPath.Contains("CodexPortable", StringComparison.OrdinalIgnoreCase))
        {
            // The drive-root path is used without being checked, so it may not exist either.
            settings.RuntimePythonPath = File.Exists(portablePython) ? portablePython : portableRootPython;
        }
        if (string.IsNullOrWhiteSpace(settings.WorkerPath) ||
            settings.WorkerPath.Contains("CodexPortable", StringComparison.OrdinalIgnoreCase))
        {
            settings.WorkerPath = File.Exists(portableWorker)
                ? portableWorker
                : File.Exists(portableRootWorker)
                    ? portableRootWorker
                    : FindWorker(portableRoot);
        }
    }

    public static string ContextsDirectory => Path.Combine(AppContext.BaseDirectory, "Contexts");

    private static string FindWorker(string portableRoot)
    {
        var candidates = new List<string>
        {
            Path.Combine(portableRoot, "Backend", "worker.py"),
            Path.Combine(AppContext.BaseDirectory, "Backend", "worker.py")
        };
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Goes up at most seven levels from the base directory and stops early at the filesystem
        // root, where Parent is null.
        for (var i = 0; i < 7 && dir is not null; i++, dir = dir.Parent)
        {
            candidates.Add(Path.Combine(dir.FullName, "backend", "worker.py"));
        }
        // If no candidate exists, the drive-root path is returned so the setting is still
        // non-empty.
        return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
    }
}
