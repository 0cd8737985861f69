/*
 * Probes the self-update path of an installed build. It builds a Velopack update manager for
 * either the release repository or a local feed folder, checks for an update and downloads it,
 * then appends one JSON line with the current, available and prepared versions to a report file.
 * Any exception is appended to that report instead, and the exit code is 0 or 1.
 */
using System.Text.Json;
using Velopack;
using Velopack.Sources;

namespace GalmeRex.Desktop;

static class UpdateDiagnostics
{
    public static async Task<int> Run(string[] args)
    {
        // Resolved before the try so that the catch below can still append failures to the report.
        string report = Path.GetFullPath(args[2]);
        try
        {
            string feed = args[1] == ReleaseUpdateBackend.Repository ? args[1] : Path.GetFullPath(args[1]);
            var options = new UpdateOptions { ExplicitChannel = OperatingSystem.IsWindows() ? "win-x64" : "linux-x64" };
            var manager = feed == ReleaseUpdateBackend.Repository
                ? new UpdateManager(new GiteaSource(feed, null, false), options)
                : new UpdateManager(feed, options);
            if (!manager.IsInstalled) throw new InvalidOperationException("Probe requires an installed Windows package or Linux AppImage.");
            var update = await manager.CheckForUpdatesAsync();
            if (update is not null) await manager.DownloadUpdatesAsync(update);
            var result = new
            {
                current = manager.CurrentVersion?.ToString(),
                available = update?.TargetFullRelease.Version.ToString(),
                prepared = manager.UpdatePendingRestart?.Version.ToString()
            };
            File.AppendAllText(report, JsonSerializer.Serialize(result) + Environment.NewLine);
            // With --apply, the manager waits for this process to exit, applies the downloaded
            // release and restarts with --verify-update plus the same feed and report.
            if (update is not null && args.Contains("--apply"))
                manager.WaitExitThenApplyUpdates(update.TargetFullRelease, true, true, ["--verify-update", feed, report]);
            return 0;
        }
        catch (Exception error)
        {
            File.AppendAllText(report, error + Environment.NewLine);
            return 1;
        }
    }
}
