/*
 * Entry point: stores the arguments for App, runs the Velopack startup hook for normal runs, and
 * handles the update-verification mode before anything else. A named mutex allows one normal
 * instance and, separately, one diagnostic instance. A second copy of either kind exits quietly.
 * Startup exceptions go to stderr in diagnostic runs, or to a log file in the data directory
 * otherwise.
 */
using GalmeRex.Engine;
using Avalonia;
using Velopack;

namespace GalmeRex.Desktop;

internal static class Program
{
    private static Mutex instance = null!;
    public static string[] Arguments = [];
    /// <summary>
    /// Any "--capture…" prefix counts as diagnostic, which covers both capture-stars and
    /// capture-settings. "--verify-update" does not count.
    /// </summary>
    public static bool Diagnostic => Arguments.Any(a => a.StartsWith("--capture", StringComparison.Ordinal) || a == "--smoke" || a == "--verify-ui");

    [STAThread]
    public static void Main(string[] args)
    {
        Arguments = args;
        if (!Diagnostic) VelopackApp.Build().SetAutoApplyOnStartup(false).Run();

        if (args.Length >= 3 && args[0] == "--verify-update") { Environment.ExitCode = UpdateDiagnostics.Run(args).GetAwaiter().GetResult(); return; }
        instance = new Mutex(true, Diagnostic ? "GalmeRex.Desktop.Diagnostics" : "GalmeRex.Desktop.OneInstance", out var first);
        // The mutex is not owned here, so this early return must skip the release in finally.
        if (!first) return;
        try
        {
            ResourcePolicy.InstallWindowsLimit();
            Arguments = args;
            // Win32 rendering is limited to software mode.
            AppBuilder.Configure<App>().UsePlatformDetect().With(new Win32PlatformOptions { RenderingMode = [Win32RenderingMode.Software] }).WithInterFont().LogToTrace().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            if (Diagnostic) Console.Error.WriteLine(ex);
            else try { Directory.CreateDirectory(AppSettings.DataDirectory); File.WriteAllText(Path.Combine(AppSettings.DataDirectory, "startup-error.log"), ex.ToString()); } catch { }
            Environment.ExitCode = 1;
        }
        finally
        {
            instance.ReleaseMutex();
            instance.Dispose();
        }
    }
}
