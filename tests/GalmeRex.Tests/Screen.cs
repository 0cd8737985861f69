using System.Diagnostics;

namespace GalmeRex.Tests;

/// <summary>Clicks and types on the test display with xdotool, as a user would.</summary>
static class Screen
{
    static string Run(string file, params string[] arguments)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>The visible window with this title, waited for.</summary>
    public static string Window(string title, int seconds = 60)
    {
        string? id = null;
        Assert.True(Desktop.Eventually(() => (id = Run("xdotool", "search", "--onlyvisible", "--name", $"^{title}$")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()) is not null, seconds), "No window: " + title);
        return id!;
    }

    /// <summary>Clicks at a point of the window's client area; a negative y counts from its bottom.</summary>
    public static void Click(string title, int x, int y)
    {
        var window = Window(title);
        Thread.Sleep(500);
        var info = Run("xwininfo", "-id", window).Split('\n').Select(l => l.Split(':')).Where(p => p.Length == 2)
            .ToDictionary(p => p[0].Trim(), p => int.TryParse(p[1].Trim(), out var v) ? v : 0);
        Run("xdotool", "windowactivate", "--sync", window);
        Run("xdotool", "mousemove", "--sync", (info["Absolute upper-left X"] + x).ToString(),
            (info["Absolute upper-left Y"] + (y < 0 ? info["Height"] + y : y)).ToString());
        Thread.Sleep(200);
        Run("xdotool", "click", "1");
        Thread.Sleep(300);
    }

    public static void Keys(string title, params string[] keys)
    {
        Run("xdotool", "windowactivate", "--sync", Window(title));
        foreach (var key in keys) { Run("xdotool", "key", key); Thread.Sleep(150); }
    }

    /// <summary>Answers the desktop's folder dialog: home folder, location bar, the folder, Return.</summary>
    public static void ChooseFolder(string title, string folder)
    {
        Window(title);
        Thread.Sleep(700);
        Keys(title, "alt+Home", "ctrl+l");
        Run("xdotool", "type", "--delay", "10", folder.TrimEnd('/') + "/");
        Thread.Sleep(300);
        Run("xdotool", "key", "Delete", "Return");
    }

    public static bool Gone(string title) => Run("xdotool", "search", "--onlyvisible", "--name", $"^{title}$").Trim() == "";
}
