using System.Diagnostics;

namespace GalmeRex.Tests;

/// <summary>Starts the built desktop program, or another command, the way a user starts it.</summary>
static class Desktop
{
    public static readonly string Root = FindRoot();
    static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    public static readonly string Build = Path.Combine(Root, "GalmeRex.Desktop", "bin", Configuration, "net10.0");

    static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "GalmeRex.sln"))) directory = directory.Parent!;
        return directory.FullName;
    }

    /// <summary>The program with its own arguments, in a home folder of its own.</summary>
    public static Process Start(string home, params string[] arguments) =>
        Launch("dotnet", [Path.Combine(Build, "GalmeRex.Desktop.dll"), .. arguments], new() { ["HOME"] = home });

    public static Process Launch(string file, IEnumerable<string> arguments, Dictionary<string, string?> environment, string? directory = null)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = directory ?? Root };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        info.Environment.Remove("XDG_DATA_HOME");
        foreach (var (key, value) in environment) info.Environment[key] = value;
        var process = Process.Start(info)!;
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        return process;
    }

    /// <summary>Runs to the end and gives the exit code; a run past the timeout is killed and fails.</summary>
    public static int Exit(this Process process, int seconds = 180)
    {
        using (process)
        {
            if (!process.WaitForExit(seconds * 1000)) { process.Kill(true); Assert.Fail("Timed out: " + process.StartInfo.FileName); }
            return process.ExitCode;
        }
    }

    public static int Run(string home, params string[] arguments) => Start(home, arguments).Exit();

    /// <summary>Runs a tool to the end and fails the test on a non-zero exit.</summary>
    public static void Tool(string file, params string[] arguments) =>
        Assert.True(Launch(file, arguments, []).Exit(600) == 0, $"{file} {string.Join(' ', arguments)} failed");

    /// <summary>Waits for a condition that another process makes true.</summary>
    public static bool Eventually(Func<bool> condition, int seconds = 60)
    {
        for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(250))
            if (condition()) return true;
        return condition();
    }
}
