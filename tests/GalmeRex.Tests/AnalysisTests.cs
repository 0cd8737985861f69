/*
 * Runs the full analysis on a synthetic 42-frame session with clouds in three frames and checks
 * each frame's automatic verdict. It then checks that the saved project reloads with the same
 * verdicts. Last, it checks that a frame whose file becomes unreadable ends with zero transparency
 * once SpatialReference runs again.
 */
namespace GalmeRex.Tests;

public class AnalysisTests
{
    [Fact]
    public async Task CleanFramesAreKeptCloudedFramesRejectedAndTheProjectReloads()
    {
        using var temp = new TempFolder();
        var source = Path.Combine(temp.Path, "lights");
        Lights.Session(source, 42, 10, 25, 33);
        var directory = Path.Combine(temp.Path, "project");

        var project = await new Analyzer().AnalyzeAsync(source, directory, null, null, CancellationToken.None);

        Assert.True(project.Complete);
        var clouded = new[] { "light_010.fit", "light_025.fit", "light_033.fit" };
        // Frames not in the clouded list must be kept, and the failure message names the frame
        // with its verdict and cause.
        foreach (var frame in project.Frames)
            if (clouded.Contains(frame.Name))
            {
                Assert.Equal(Verdict.Reject, frame.Automatic);
                Assert.Equal("Likely cloud / transparency loss", frame.Cause);
                Assert.Contains(frame.Evidence, e => e.Metric == "Cloud structure");
            }
            else Assert.True(frame.Automatic == Verdict.Keep, $"{frame.Name}: {frame.Automatic} · {frame.Cause}");
        var loaded = ProjectStore.Load(directory);
        Assert.True(loaded.Complete);
        Assert.Equal(project.Frames.Select(f => (f.Name, f.Automatic)), loaded.Frames.Select(f => (f.Name, f.Automatic)));

        // A frame that can no longer be read keeps no flux measured against another anchor.
        var stale = project.Frames.Single(f => f.Name == "light_005.fit");
        // Gives the frame a different reference and halved flux, so any value carried over from
        // that flux would show in Transparency.
        stale.ForcedReferenceId = "another anchor"; stale.ForcedFlux = stale.ForcedFlux.Select(v => v / 2).ToArray();
        File.WriteAllBytes(stale.Path, []);
        await SpatialReference.RunAsync(project.Frames, null, CancellationToken.None);
        Assert.NotEqual("", stale.Error);
        Assert.Equal(0, stale.Transparency);
    }
}
