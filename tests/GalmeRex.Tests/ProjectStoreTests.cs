/*
 * Round-trips projects through ProjectStore in a temporary folder. Manual decisions must survive a
 * save and load. A project.json carrying another engine version must load as unmeasured and
 * incomplete. A saved star catalog must be reused only for a frame whose length and modification
 * stamp still match.
 */
namespace GalmeRex.Tests;

public class ProjectStoreTests
{
    /// <summary>
    /// Builds a frame that looks fully measured, with one star and 960-entry sky map and noise
    /// arrays, so Save has catalog data to write.
    /// </summary>
    static Frame Measured(string id) => new()
    {
        Id = id, Path = "/lights/" + id + ".fit", Length = 1000, Modified = 42, Measured = true, Automatic = Verdict.Keep,
        Stars = [new(.5, .5, 100, 3, .1)], SkyMap = new float[960], SkyNoise = new float[960],
    };

    [Fact]
    public void SaveAndLoadKeepDecisions()
    {
        using var temp = new TempFolder();
        var reviewed = DateTime.UtcNow;
        var frame = Measured("a"); frame.Override = Verdict.Reject; frame.Note = "trail"; frame.ReviewedAt = reviewed;
        ProjectStore.Save(new Project { Complete = true, Frames = [frame, Measured("b")] }, temp.Path);
        var loaded = ProjectStore.Load(temp.Path);
        Assert.True(loaded.Complete);
        // The Reject override and the automatic Keep are checked together to show they are stored
        // separately.
        Assert.Equal((Verdict.Reject, "trail", reviewed, Verdict.Keep), (loaded.Frames[0].Override!.Value, loaded.Frames[0].Note, loaded.Frames[0].ReviewedAt!.Value, loaded.Frames[0].Automatic));
        // The second frame never had an override, so it must load as null rather than a default
        // verdict.
        Assert.Null(loaded.Frames[1].Override);
    }

    [Fact]
    public void AProjectOfAnotherEngineVersionLoadsUnmeasuredAndIncomplete()
    {
        using var temp = new TempFolder();
        ProjectStore.Save(new Project { Complete = true, Frames = [Measured("a")] }, temp.Path);
        var file = Path.Combine(temp.Path, "project.json");
        // Replaces the current engine version string inside project.json with 0.1.0.
        File.WriteAllText(file, File.ReadAllText(file).Replace(Project.EngineVersion, "0.1.0"));
        var loaded = ProjectStore.Load(temp.Path);
        Assert.False(loaded.Complete);
        // Every frame must drop its measurements and wait for review with this exact cause.
        Assert.All(loaded.Frames, f => Assert.Equal((false, Verdict.Review, "Analysis version changed; reanalyze"), (f.Measured, f.Automatic, f.Cause)));
    }

    [Fact]
    public void ACatalogIsReusedOnlyForTheUnchangedSource()
    {
        using var temp = new TempFolder();
        ProjectStore.Save(new Project { Frames = [Measured("a")] }, temp.Path);
        // Emptying the stars means the single star found afterwards can only have come from the
        // saved catalog.
        var same = Measured("a"); same.Stars = [];
        Assert.True(ProjectStore.LoadCatalog(temp.Path, same));
        Assert.Single(same.Stars);
        // Only Modified changes (42 becomes 43), which must be enough to refuse the catalog.
        var changed = Measured("a"); changed.Modified = 43;
        Assert.False(ProjectStore.LoadCatalog(temp.Path, changed));
    }
}
