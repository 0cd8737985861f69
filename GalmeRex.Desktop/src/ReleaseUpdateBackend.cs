/*
 * Adapts the Velopack UpdateManager to IUpdateBackend, reading releases from a fixed repository on
 * a per-OS channel with downgrades disabled. Check stores the UpdateInfo it finds, and Download
 * and ApplyAndRestart both act on that stored result, so Check must run first.
 */
using System.Reflection;
using Velopack;
using Velopack.Sources;

namespace GalmeRex.Desktop;

public sealed class ReleaseUpdateBackend : IUpdateBackend
{
    public const string Repository = "https://git.example/owner/GalmeRex";
    private readonly UpdateManager manager;
    /// <summary>
    /// Null until Check runs, and again whenever the latest check found no newer release.
    /// </summary>
    private UpdateInfo? available;

    public ReleaseUpdateBackend() => manager = new(new GiteaSource(Repository, null, false), new()
    {
        // Release packages are published per operating system.
        ExplicitChannel = OperatingSystem.IsWindows() ? "win-x64" : "linux-x64",
        AllowVersionDowngrade = false
    });

    public bool IsInstalled => manager.IsInstalled;
    /// <summary>
    /// When CurrentVersion is null, the assembly's informational version is used with any '+' build
    /// suffix dropped, so "1.4.2+abc" gives "1.4.2".
    /// </summary>
    public string InstalledVersion => manager.CurrentVersion?.ToString() ?? typeof(ReleaseUpdateBackend).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "1.0.0";

    public async Task<string?> Check()
    {
        available = await manager.CheckForUpdatesAsync();
        return available?.TargetFullRelease.Version.ToString();
    }

    public Task Download(Action<int> progress, CancellationToken cancellation) =>
        manager.DownloadUpdatesAsync(available ?? throw new InvalidOperationException("Check for updates first."), progress, cancellation);

    /// <summary>
    /// Applies the release recorded by the last Check and restarts the app with the given
    /// arguments.
    /// </summary>
    public void ApplyAndRestart(string[] arguments) =>
        manager.WaitExitThenApplyUpdates(available!.TargetFullRelease, silent: false, restart: true, arguments);
}
