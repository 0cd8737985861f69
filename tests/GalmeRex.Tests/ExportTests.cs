/*
 * Builds small projects in code, with short text files as lights, and runs Export.AcceptedAsync on
 * them. The tests check which exports it refuses, which frames it writes as hardlinks or copies,
 * how it numbers them and files them by target, and what manifests it writes.
 */
namespace GalmeRex.Tests;

public class ExportTests : IDisposable
{
    readonly TempFolder temp = new();
    public void Dispose() => temp.Dispose();
    string Input => Path.Combine(temp.Path, "input");
    string Output(string name) => Path.Combine(temp.Path, name);

    /// <summary>
    /// Records each file's length and write time as an analysis would, so the export can notice a
    /// source that changed afterwards.
    /// </summary>
    Project Lights(params (string Name, string Target, Verdict Verdict)[] frames)
    {
        Directory.CreateDirectory(Input);
        var project = new Project { Source = Input, Complete = true };
        foreach (var (name, target, verdict) in frames)
        {
            var path = Path.Combine(Input, name);
            File.WriteAllText(path, "pixels of " + name);
            var info = new FileInfo(path);
            project.Frames.Add(new Frame { Path = path, Target = target, Automatic = verdict, Length = info.Length, Modified = info.LastWriteTimeUtc.Ticks });
        }
        return project;
    }

    /// <summary>
    /// By default Review frames are left out and hardlinks are requested.
    /// </summary>
    static Task<(int Hardlinks, int Copies)> Export(Project p, string output, bool review = false, bool links = true) =>
        GalmeRex.Engine.Export.AcceptedAsync(p, output, review, links, null, CancellationToken.None);

    [Fact]
    public async Task RefusesWhatItCannotExportSafely()
    {
        var project = Lights(("a.fit", "M 31", Verdict.Keep), ("b.fit", "M 31", Verdict.Reject));
        async Task Refused<T>(Project p, string output, string message) where T : Exception =>
            Assert.Contains(message, (await Assert.ThrowsAsync<T>(() => Export(p, output))).Message);

        // Each refusal breaks one rule: an incomplete project, an output inside the input folder,
        // a non-empty output folder, nothing accepted, and a source file changed since analysis.
        await Refused<InvalidOperationException>(new Project { Source = Input, Frames = project.Frames }, Output("out"), "Complete analysis");
        await Refused<InvalidOperationException>(project, Path.Combine(Input, "export"), "outside the input tree");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Output("busy")).FullName, "old.txt"), "");
        await Refused<InvalidOperationException>(project, Output("busy"), "empty export folder");
        await Refused<InvalidOperationException>(new Project { Source = Input, Complete = true, Frames = [project.Frames[1]] }, Output("out"), "No accepted");
        // Appending makes the file's length differ from the recorded one.
        File.AppendAllText(project.Frames[0].Path, " changed");
        await Refused<IOException>(project, Output("out"), "Source changed since analysis");
        // None of the refused exports created the output folder.
        Assert.False(Directory.Exists(Output("out")));
    }

    [Fact]
    public async Task ExportsKeptFramesAsHardlinksOrCopiesWithReviewOnlyWhenAsked()
    {
        var project = Lights(("a.fit", "M 31", Verdict.Keep), ("b.fit", "M 31", Verdict.Review), ("c.fit", "M 31", Verdict.Reject));
        // Only the Keep frame is exported, as one hardlink and no copies.
        Assert.Equal((1, 0), await Export(project, Output("links")));
        Assert.Equal(["000001_a.fit"], Directory.GetFiles(Output("links"), "*.fit").Select(Path.GetFileName));

        // With review on and links off, both the Keep and the Review frame are copied and numbered
        // 1 and 2 in frame order.
        Assert.Equal((0, 2), await Export(project, Output("copies"), review: true, links: false));
        Assert.Equal([Path.Combine(Output("copies"), "000001_a.fit"), Path.Combine(Output("copies"), "000002_b.fit")],
            File.ReadAllLines(Path.Combine(Output("copies"), "accepted.txt")));
        Assert.Equal("pixels of b.fit", File.ReadAllText(Path.Combine(Output("copies"), "000002_b.fit")));
        var manifest = File.ReadAllLines(Path.Combine(Output("copies"), "decisions.csv"));
        // A header plus one line for each frame, with the rejected c.fit as the last line.
        Assert.Equal(4, manifest.Length);
        Assert.StartsWith("source,target,session", manifest[0]);
        Assert.Contains("\"Reject\"", manifest[3]);
    }

    [Fact]
    public async Task SeveralTargetsGetAFolderEach()
    {
        var project = Lights(("a.fit", "M 31", Verdict.Keep), ("b.fit", "NGC 7000/Pelican", Verdict.Keep));
        await Export(project, Output("out"));
        // Numbering runs on across targets, and the slash in a target name becomes an underscore
        // in its folder name.
        Assert.True(File.Exists(Path.Combine(Output("out"), "M 31", "000001_a.fit")));
        Assert.True(File.Exists(Path.Combine(Output("out"), "NGC 7000_Pelican", "000002_b.fit")));
    }
}
