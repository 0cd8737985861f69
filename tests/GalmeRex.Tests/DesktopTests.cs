/*
 * Drives the built desktop program as separate processes, each with its own temporary home, and
 * checks what it leaves on disk: project.json, settings.json, exported files, capture images and
 * check reports. Window tests send clicks and keys at fixed window points, then poll with
 * Desktop.Eventually until the saved state changes. Tests that edit a project work on a copy of
 * the shared fixture project, so the analysed original stays the same for the rest of the
 * collection.
 */
using System.Diagnostics;
using System.Text.Json;

namespace GalmeRex.Tests;

/// <summary>The desktop jobs, started as a user starts them, on the test display.</summary>
[Collection("desktop")]
public class DesktopTests(DesktopFixture fixture)
{
    /// <summary>
    /// Title of the main window that Screen looks up; the button points below assume the window at
    /// its opening size.
    /// </summary>
    const string Main = "GalmeRex";
    // Points of the main window at its opening size of 1450 × 940.
    const int ButtonRow = 53, AnalyzeX = 1139, ExportX = 1273, SettingsX = 1387;

    /// <summary>
    /// Desktop.Launch removes XDG_DATA_HOME, so this data folder follows from HOME alone.
    /// </summary>
    static string DataFolder(string home) => Path.Combine(home, ".local", "share", "GalmeRex");

    static void Stop(Process app)
    {
        if (!app.HasExited) app.Kill(true);
        app.Dispose();
    }

    /// <summary>
    /// Loads the project from disk on every call, so polling sees each save the program makes.
    /// </summary>
    static Frame FrameOf(string project, string name) => ProjectStore.Load(project).Frames.Single(f => f.Name == name);

    [Fact]
    public void MainWindowOpensOnceAndAStartupCrashIsLogged()
    {
        using var home = new TempFolder();
        var first = Desktop.Start(home.Path);
        try
        {
            Screen.Window(Main);
            // A second start on the same home must exit with 0 within 30 seconds and leave the
            // first instance running.
            Assert.Equal(0, Desktop.Start(home.Path).Exit(30));
            Assert.False(first.HasExited);
        }
        finally { Stop(first); }
        // With DISPLAY set to null the test expects exit code 1 and the X error text in
        // startup-error.log in the data folder.
        var crashed = Desktop.Launch("dotnet", [Path.Combine(Desktop.Build, "GalmeRex.Desktop.dll")], new() { ["HOME"] = home.Path, ["DISPLAY"] = null });
        Assert.Equal(1, crashed.Exit(60));
        Assert.Contains("XOpenDisplay", File.ReadAllText(Path.Combine(DataFolder(home.Path), "startup-error.log")));
    }

    [Fact]
    public void AnalyzeLightsSavesUnderLocalAppDataRefusesToCloseWhileBusyAndReusesCachedMeasurements()
    {
        using var home = new TempFolder();
        var app = Desktop.Start(home.Path);
        try
        {
            Screen.Click(Main, AnalyzeX, ButtonRow);
            Screen.ChooseFolder("Choose a folder containing raw FITS lights", fixture.Source);
            // Asks to close while the analysis of the fixture lights is still running.
            Screen.Keys(Main, "alt+F4");
            Thread.Sleep(1500);
            Assert.False(app.HasExited, "closing while analysis runs is refused");
            var projects = Path.Combine(DataFolder(home.Path), "Projects");
            string Project() => Directory.GetDirectories(projects).Single();
            // The project folder under Projects gets a generated name, so Project() takes the only
            // folder there.
            Assert.True(Desktop.Eventually(() => Directory.Exists(projects) && File.Exists(Path.Combine(Project(), "project.json"))));
            Assert.False(ProjectStore.Load(Project()).Complete, "closing cancels the run and keeps what it measured");

            void Reanalyze()
            {
                Thread.Sleep(1000);
                Screen.Click(Main, AnalyzeX, ButtonRow);
                Screen.Click("Analyze lights", 86, -41);
            }
            // Reanalysis of the current source finishes the cancelled run.
            Reanalyze();
            Assert.True(Desktop.Eventually(() => ProjectStore.Load(Project()).Complete, 120));
            // Last write times of the measurement catalogs after the complete run; the next
            // reanalysis must leave each one unchanged, which shows it reused the cached
            // measurements.
            var catalogs = Directory.GetFiles(Path.Combine(Project(), "catalogs")).ToDictionary(f => f, File.GetLastWriteTimeUtc);
            var updated = ProjectStore.Load(Project()).Updated;
            Reanalyze();
            // Polls Updated rather than Complete, because the project is already complete before
            // this run.
            Assert.True(Desktop.Eventually(() => ProjectStore.Load(Project()).Updated > updated, 120));
            Assert.All(catalogs, c => Assert.Equal(c.Value, File.GetLastWriteTimeUtc(c.Key)));
            Assert.Equal(42, ProjectStore.Load(Project()).Frames.Count(f => f.Measured));

            // A folder without lights fails, and the analysed project still takes the decisions.
            using var empty = new TempFolder();
            Thread.Sleep(1000);
            Screen.Click(Main, AnalyzeX, ButtonRow);
            // Picks the dialog button that leads to choosing another folder.
            Screen.Click("Analyze lights", 210, -41);
            Screen.ChooseFolder("Choose a folder containing raw FITS lights", empty.Path);
            Screen.Click("Analysis could not finish", 40, -41);
            Screen.Keys(Main, "3");
            // Key 3 sets a Reject override on the selected frame, and after the failed run it must
            // still reach the analysed project.
            Assert.True(Desktop.Eventually(() => ProjectStore.Load(Project()).Frames.Any(f => f.Override == Verdict.Reject)));
        }
        finally { Stop(app); }
    }

    /// <summary>Starts the program on a copy of the project, as --project does, and acts on its window.</summary>
    void WithProject(Action<string, string> act)
    {
        using var temp = new TempFolder();
        // The temporary folder serves both as HOME and as the parent of the project copy.
        var project = fixture.CopyProject(Path.Combine(temp.Path, "project"));
        var app = Desktop.Start(temp.Path, "--project", project);
        try
        {
            Screen.Window(Main); Thread.Sleep(3000);
            act(project, temp.Path);
        }
        finally { Stop(app); }
    }

    [Fact]
    public void ProjectOpenedAtStartTakesKeyDecisionsAndUndo() => WithProject((project, _) =>
    {
        void Press(string key, string name, Verdict? expected)
        {
            Screen.Keys(Main, key);
            Assert.True(Desktop.Eventually(() => FrameOf(project, name).Override == expected), $"{key} on {name}");
        }
        // The frame each press must reach also checks how the selection moves after a decision, an
        // undo and the k and j keys.
        Press("3", "light_000.fit", Verdict.Reject);
        Press("2", "light_001.fit", Verdict.Review);
        Press("1", "light_002.fit", Verdict.Keep);
        Press("ctrl+z", "light_002.fit", null);
        Screen.Keys(Main, "k");
        Press("3", "light_003.fit", Verdict.Reject);
        Screen.Keys(Main, "j");
        Press("2", "light_003.fit", Verdict.Review);
        // The undo reverted only the last decision, so the first rejection is still saved.
        Assert.Equal(Verdict.Reject, FrameOf(project, "light_000.fit").Override);
    });

    [Fact]
    public void ClickingAChartPointSelectsItsFrame() => WithProject((project, _) =>
    {
        // The clouded light_025 stands high above its neighbours under the default metric.
        Screen.Click(Main, 1244, 248);
        // Key 1 keeps the frame that the click selected, so a Keep override on light_025 shows the
        // click picked that point.
        Screen.Keys(Main, "1");
        Assert.True(Desktop.Eventually(() => FrameOf(project, "light_025.fit").Override == Verdict.Keep));
    });

    [Fact]
    public void ExportAcceptedWritesNumberedLightsAndManifests() => WithProject((_, folder) =>
    {
        var output = Directory.CreateDirectory(Path.Combine(folder, "export")).FullName;
        Screen.Click(Main, ExportX, ButtonRow);
        Screen.Click("Export accepted lights", 107, -40);
        Screen.ChooseFolder("Choose an empty output folder for accepted lights", output);
        var accepted = Path.Combine(output, "accepted.txt");
        Assert.True(Desktop.Eventually(() => File.Exists(accepted)));
        // Of the 42 fixture frames, the three clouded ones are rejected, which leaves 39 lines.
        Assert.Equal(39, File.ReadAllLines(accepted).Length);
        Assert.True(File.Exists(Path.Combine(output, "000001_light_000.fit")));
        // light_010 is a rejected frame, so no numbered file of it exists.
        Assert.False(File.Exists(Path.Combine(output, "000011_light_010.fit")));
        // One header line plus one line for each of the 42 frames, rejected ones included.
        Assert.Equal(43, File.ReadAllLines(Path.Combine(output, "decisions.csv")).Length);
    });

    [Fact]
    public void SettingsSavesTheAutomaticCheckToggleAcrossRestarts()
    {
        using var home = new TempFolder();
        var settings = Path.Combine(DataFolder(home.Path), "settings.json");
        // Null until the program has written settings.json.
        bool? Saved() => File.Exists(settings) ? JsonDocument.Parse(File.ReadAllText(settings)).RootElement.GetProperty("AutomaticallyCheckForUpdates").GetBoolean() : null;
        // Each pass starts the program again on the same home and clicks the toggle once, so it
        // must save false and then true, the second pass reading back state kept across the
        // restart.
        foreach (var expected in new[] { false, true })
        {
            var app = Desktop.Start(home.Path);
            try
            {
                Screen.Window(Main); Thread.Sleep(1000);
                Screen.Click(Main, SettingsX, ButtonRow);
                Screen.Click("GalmeRex settings", 196, 156);
                Assert.True(Desktop.Eventually(() => Saved() == expected), "settings.json holds " + expected);
            }
            finally { Stop(app); }
        }
    }

    [Fact]
    public void CaptureRendersTheWindowAndRefusesAnUnsupportedDpi()
    {
        using var temp = new TempFolder();
        var image = Path.Combine(temp.Path, "window.png");
        Assert.Equal(0, Desktop.Run(temp.Path, "--capture", fixture.Project, image, "reject", "1300", "--metric=FWHM", "--preview=1", "--dpi=144"));
        // The width is 1300 × 1.5 = 1950 at --dpi=144; the test expects a height of 1110.
        Assert.Equal((1950, 1110), Png(image));
        var refused = Path.Combine(temp.Path, "refused.png");
        // An unsupported dpi gives exit code 1, writes its message to the image path plus .error
        // and writes no image.
        Assert.Equal(1, Desktop.Run(temp.Path, "--capture", fixture.Project, refused, "all", "--dpi=300"));
        Assert.Contains("dpi", File.ReadAllText(refused + ".error"));
        Assert.False(File.Exists(refused));
    }

    [Fact]
    public void CaptureSettingsRendersTheSettingsWindow()
    {
        using var temp = new TempFolder();
        var image = Path.Combine(temp.Path, "settings.png");
        Assert.Equal(0, Desktop.Run(temp.Path, "--capture-settings", image, "700", "144"));
        // A width of 700 at dpi 144 renders as 700 × 1.5 = 1050.
        Assert.Equal(1050, Png(image).Width);
    }

    [Fact]
    public void CaptureStarsRendersTheInspectorAndFailsForAnUnknownFrame()
    {
        using var temp = new TempFolder();
        var image = Path.Combine(temp.Path, "stars.png");
        Assert.Equal(0, Desktop.Run(temp.Path, "--capture-stars", fixture.Project, image, "light_010"));
        Assert.Equal((720, 760), Png(image));
        // The margin shows the inspector's dark background, opaque as in its window.
        using (var bitmap = SkiaSharp.SKBitmap.Decode(image))
            Assert.Equal(new SkiaSharp.SKColor(0x15, 0x16, 0x17), bitmap.GetPixel(4, 4));
        Assert.NotEqual(0, Desktop.Run(temp.Path, "--capture-stars", fixture.Project, Path.Combine(temp.Path, "none.png"), "no-such-frame"));
    }

    [Fact]
    public void SmokeWritesPassAndFailLines()
    {
        using var temp = new TempFolder();
        var report = Path.Combine(temp.Path, "smoke.txt");
        // The run must exit with 0 even though its report may hold FAIL lines; the named checks
        // below must each pass.
        Assert.Equal(0, Desktop.Run(temp.Path, "--smoke", fixture.CopyProject(Path.Combine(temp.Path, "project")), report));
        var lines = File.ReadAllLines(report);
        Assert.All(lines, l => Assert.Matches("^(PASS|FAIL) ", l));
        // The review queue, its filters and sort, the chart metric, the evidence panel and decisions.
        foreach (var check in new[] { "all-frame filter", "reject filter includes manual override", "metric sorting",
            "compact session selector scopes exposures", "graph metric switching", "manual override updates verdict",
            "reset restores automatic verdict", "decision evidence and measurements visible without expanding a panel" })
            Assert.Contains("PASS " + check, lines);
    }

    [Fact]
    public void VerifyUiPassesEveryInteractionCheck()
    {
        using var temp = new TempFolder();
        var output = Path.Combine(temp.Path, "out");
        var exit = Desktop.Run(temp.Path, "--verify-ui", fixture.CopyProject(Path.Combine(temp.Path, "project")), output);
        // On failure the message shows error.txt from the output folder when it exists, and
        // otherwise the exit code.
        Assert.True(exit == 0, File.Exists(Path.Combine(output, "error.txt")) ? File.ReadAllText(Path.Combine(output, "error.txt")) : "exit " + exit);
        var checks = File.ReadAllLines(Path.Combine(output, "interaction-checks.txt"));
        Assert.True(checks.Length > 40);
        Assert.All(checks, c => Assert.StartsWith("PASS: ", c));
        Assert.True(File.Exists(Path.Combine(output, "smoke-checks.txt")));
        Assert.True(File.Exists(Path.Combine(output, "elongation.png")));
    }

    /// <summary>Width and height from a PNG's header.</summary>
    static (int Width, int Height) Png(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // A PNG starts with an 8-byte signature and then the IHDR chunk's 4-byte length and 4-byte
        // type, so width and height are the big-endian integers at offsets 16 and 20.
        return (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)));
    }
}
