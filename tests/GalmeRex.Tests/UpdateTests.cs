/*
 * Packs the built desktop program twice with vpk. The 1.0.0 AppImage is copied in as the installed
 * program, and the 1.0.1 output folder serves as the update feed. Each --verify-update launch
 * appends a JSON line to the report. The first run must find and prepare 1.0.1. The --apply run
 * must lead to a third line showing 1.0.1 current with nothing newer.
 */
namespace GalmeRex.Tests;

[Collection("desktop")]
public class UpdateTests
{
    /// <summary>Packs the built program as AppImages 1.0.0 and 1.0.1 with vpk, installs 1.0.0 and runs the update probe.</summary>
    [Fact]
    public void InstalledAppImageFindsPreparesAndAppliesTheNewerRelease()
    {
        using var temp = new TempFolder();
        string Pack(string version)
        {
            var output = Path.Combine(temp.Path, "releases-" + version);
            Desktop.Tool("dotnet", "vpk", "--skip-updates", "pack", "--packId", "GalmeRex", "--packVersion", version,
                "--packDir", Desktop.Build, "--mainExe", "GalmeRex.Desktop", "--channel", "linux-x64", "--outputDir", output);
            return output;
        }
        var installed = Path.Combine(temp.Path, "GalmeRex.AppImage");
        File.Copy(Path.Combine(Pack("1.0.0"), "GalmeRex-linux-x64.AppImage"), installed);
        var feed = Pack("1.0.1");
        var report = Path.Combine(temp.Path, "report.jsonl");
        // Extract-and-run lets the AppImage start without mounting through FUSE, and HOME points
        // at the temp folder to keep the runs away from the real home directory.
        Dictionary<string, string?> environment = new() { ["APPIMAGE_EXTRACT_AND_RUN"] = "1", ["HOME"] = temp.Path };

        Assert.Equal(0, Desktop.Launch(installed, ["--verify-update", feed, report], environment, temp.Path).Exit());
        Assert.Equal("""{"current":"1.0.0","available":"1.0.1","prepared":"1.0.1"}""", File.ReadAllLines(report).Single());

        Assert.Equal(0, Desktop.Launch(installed, ["--verify-update", feed, report, "--apply"], environment, temp.Path).Exit());
        // The apply run exits before the restarted program writes, so the test waits for the third
        // line; the report text becomes the failure message.
        Assert.True(Desktop.Eventually(() => File.ReadAllLines(report).Length == 3), File.ReadAllText(report));
        Assert.Equal("""{"current":"1.0.1","available":null,"prepared":null}""", File.ReadAllLines(report)[2]);
    }
}
