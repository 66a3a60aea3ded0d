/*
 * Checks that ApplyDefaults replaces a blank path, or one under the shown portable folder, with a
 * path based on the application's folder. A path the user chose elsewhere stays unchanged.
 */
using System.IO;
using QwenSubtitleStudio;

namespace QwenSubtitleStudio.Tests;

public sealed class PortablePathsTests
{
    [Fact]
    public void ApplyDefaults_ReplacesBlankAndMarkedPaths_AndKeepsTheUsersOwn()
    {
        var settings = new StudioSettings
        {
            ModelsRoot = @"D:\CodexPortable\Models",
            RuntimePythonPath = "  ",
            WorkerPath = "/home/me/backend/worker.py"
        };

        PortablePaths.ApplyDefaults(settings);

        var app = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        Assert.Equal(Path.Combine(app, "Models", "Qwen"), settings.ModelsRoot);
        Assert.EndsWith(Path.Combine("Subtitle Studio", "Runtime", "qwen-env", "Scripts", "python.exe"), settings.RuntimePythonPath);
        // The worker path is neither blank nor under that folder, so it stays as written.
        Assert.Equal("/home/me/backend/worker.py", settings.WorkerPath);
    }
}
