/*
 * Checks session grouping on hand-made frames. Through full analyses of synthetic sessions, it
 * also checks that a small session gets only Review and that manual overrides survive reanalysis.
 */
namespace GalmeRex.Tests;

public class ClassificationTests
{
    [Fact]
    public void SessionsSplitOnALongGapAPointingChangeAndNewSettings()
    {
        var start = new DateTime(2026, 1, 10, 22, 0, 0, DateTimeKind.Utc);
        Frame Light(string name, double minutes, double ra = 10, string filter = "L") =>
            new() { Path = name, Target = "M 31", Filter = filter, Exposure = 120, Ra = ra, Dec = 41, Timestamp = start.AddMinutes(minutes) };
        var frames = new List<Frame>
        {
            Light("a", 0), Light("b", 100), Light("c", 221), Light("d", 230, ra: 10.5), Light("e", 240, ra: 10.5, filter: "Ha"),
        };
        Classification.Sessions(frames);
        Assert.Equal(frames[0].Session, frames[1].Session);
        // Frames at minutes 0, 100, 221, 230 and 240 give four sessions: a and b stay together
        // over a 100-minute gap, c starts a new one after 121 minutes, d after the RA change and e
        // after the filter change.
        Assert.Equal(4, frames.Select(f => f.Session).Distinct().Count());
    }

    [Fact]
    public async Task TooFewFramesGiveReviewEvenForAClouded()
    {
        using var temp = new TempFolder();
        // Eight frames, with the one at index 3 clouded.
        Lights.Session(Path.Combine(temp.Path, "lights"), 8, 3);
        var project = await new Analyzer().AnalyzeAsync(Path.Combine(temp.Path, "lights"), Path.Combine(temp.Path, "project"), null, null, CancellationToken.None);
        Assert.All(project.Frames, f =>
        {
            Assert.Equal(Verdict.Review, f.Automatic);
            Assert.Equal("Insufficient reliable session reference", f.Cause);
        });
    }

    [Fact]
    public async Task ManualOverridesSurviveReanalysisOfAChangedFile()
    {
        using var temp = new TempFolder();
        var source = Path.Combine(temp.Path, "lights");
        var paths = Lights.Session(source, 8);
        var directory = Path.Combine(temp.Path, "project");
        var first = await new Analyzer().AnalyzeAsync(source, directory, null, null, CancellationToken.None);
        var decided = first.Frames.Single(f => f.Name == "light_002.fit");
        decided.Override = Verdict.Reject; decided.Note = "satellite";
        ProjectStore.Save(first, directory);
        // paths[2] is light_002.fit, and a newer write time makes it differ from what the first
        // analysis recorded.
        File.SetLastWriteTimeUtc(paths[2], DateTime.UtcNow.AddMinutes(1));

        var again = await new Analyzer().AnalyzeAsync(source, directory, ProjectStore.Load(directory), null, CancellationToken.None);
        var frame = again.Frames.Single(f => f.Name == "light_002.fit");
        Assert.Equal((Verdict.Reject, "satellite", Verdict.Reject), (frame.Override!.Value, frame.Note, frame.Effective));
        // Modified holds the new write time, so the frame record was updated while its override
        // and note carried over.
        Assert.Equal(File.GetLastWriteTimeUtc(paths[2]).Ticks, frame.Modified);
    }
}
