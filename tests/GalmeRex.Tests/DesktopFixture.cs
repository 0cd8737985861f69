using System.Diagnostics;

namespace GalmeRex.Tests;

/// <summary>
/// One analysed project of synthetic lights for the desktop tests, and a window manager on the test
/// display so that dialogs take keys. The desktop runs one diagnostic instance at a time, so these
/// tests share one collection and run in turn.
/// </summary>
public sealed class DesktopFixture : IDisposable
{
    readonly TempFolder temp = new();
    readonly Process windowManager = Desktop.Launch("openbox", [], []);
    public string Source => Path.Combine(temp.Path, "lights");
    public string Project => Path.Combine(temp.Path, "project");

    public DesktopFixture()
    {
        Lights.Session(Source, 42, 10, 25, 33);
        new Analyzer().AnalyzeAsync(Source, Project, null, null, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>A copy of the project that a test may change.</summary>
    public string CopyProject(string folder)
    {
        foreach (var file in Directory.EnumerateFiles(Project, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(folder, Path.GetRelativePath(Project, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        return folder;
    }

    public void Dispose()
    {
        windowManager.Kill(true);
        windowManager.Dispose();
        temp.Dispose();
    }
}

[CollectionDefinition("desktop")]
public class DesktopCollection : ICollectionFixture<DesktopFixture>;
