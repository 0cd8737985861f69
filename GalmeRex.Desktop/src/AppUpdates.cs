/*
 * Runs the update workflow for the UI. A check asks the backend for a newer version, and an
 * install downloads it if needed, has the host save, then hands off to the backend to apply and
 * restart. Working and Applying keep operations from overlapping, Ready marks that the download
 * matches AvailableVersion, and Message carries status text. Each state change raises Changed, and
 * disposing cancels the lifetime token so that downloads stop and later calls return early.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalmeRex.Desktop;

/// <summary>
/// Coordinates update checks, downloads, and installation.
/// </summary>
public sealed class AppUpdates : IDisposable
{
    private readonly IUpdateBackend backend;
    private readonly Action<AppSettings> saveSettings;
    /// <summary>
    /// Cancelled only by Dispose; it is checked before and after awaited steps so that results
    /// arriving after shutdown are not acted on.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    public AppSettings Settings { get; }
    public string InstalledVersion => backend.InstalledVersion;
    public bool IsInstalled => backend.IsInstalled;
    /// <summary>
    /// Working is true during any Check or Install; Applying is set only from the save hook onward;
    /// Ready means a download for AvailableVersion has completed.
    /// </summary>
    public bool Working { get; private set; }
    public bool Applying { get; private set; }
    public bool Ready { get; private set; }
    public string? AvailableVersion { get; private set; }
    public string? Message { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Uses the Velopack release backend unless another backend is supplied.
    /// </summary>
    public AppUpdates(IUpdateBackend? backend = null, AppSettings? settings = null,
        Action<AppSettings>? saveSettings = null)
    {
        this.backend = backend ?? new ReleaseUpdateBackend();
        Settings = settings ?? AppSettings.Load();
        this.saveSettings = saveSettings ?? (s => s.Save());
        Message = IsInstalled
            ? "Updates have not been checked in this session."
            : "Install the Windows package or run the Linux AppImage to enable updates.";
    }

    private void Notify() => Changed?.Invoke();
    /// <summary>
    /// Saves immediately. On an I/O or permission failure it restores the previous value so memory
    /// matches the file, puts the error in Message and returns false; other exception types
    /// propagate.
    /// </summary>
    public bool SetAutomaticChecks(bool enabled)
    {
        bool before = Settings.AutomaticallyCheckForUpdates;
        Settings.AutomaticallyCheckForUpdates = enabled;
        try
        {
            saveSettings(Settings);
            Notify();
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Settings.AutomaticallyCheckForUpdates = before;
            Message = "Could not save settings: " + exception.Message;
            Notify();
            return false;
        }
    }

    public async Task Check(bool automatic = false)
    {
        // Automatic checks honour the user setting while manual ones ignore it; uninstalled, busy
        // or disposed instances return without touching Message.
        if (Working || Applying || lifetime.IsCancellationRequested || !IsInstalled ||
            (automatic && !Settings.AutomaticallyCheckForUpdates)) return;

        Working = true;
        Message = "Checking for updates…";
        Notify();

        try
        {
            string? version = await backend.Check();
            // A downloaded package is tied to the exact version it was
            // checked against. Never carry readiness across a different or
            // empty result; the resulting message names the new target.
            if (version != AvailableVersion)
                Ready = false;
            AvailableVersion = version;
            // After disposal the new version is still recorded, but neither the check time nor the
            // message is updated.
            if (lifetime.IsCancellationRequested)
                return;
            Settings.LastUpdateCheck = DateTimeOffset.UtcNow;
            Message = AvailableVersion is null
                ? "You are up to date."
                : (Ready
                    ? "Version " + AvailableVersion + " is ready to install."
                    : "Version " + AvailableVersion + " is available.");
            // A save failure keeps the check result and only appends a note.
            try { saveSettings(Settings); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { Message += " The check time could not be saved."; }
        }
        catch (Exception exception)
        {
            Message = "Could not check for updates. " + exception.Message;
        }
        finally
        {
            Working = false;
            Notify();
        }
    }

    /// <summary>
    /// Returns true only once the backend has been told to apply and restart. canRestart is asked
    /// before starting and again after the download, because the host's state can change while it
    /// runs; saveBeforeRestart must return true before anything is applied.
    /// </summary>
    public async Task<bool> Install(Func<bool> canRestart, Func<Task<bool>> saveBeforeRestart,
        string[] arguments)
    {
        if (Working || Applying || AvailableVersion is null || lifetime.IsCancellationRequested)
            return false;
        if (!canRestart())
        {
            Message = "Finish analysis, export, or saving before installing the update.";
            Notify(); return false;
        }

        Working = true; Notify();
        try
        {
            // A download finished by an earlier Install for the same version is reused; Check
            // clears Ready whenever the version changes.
            if (!Ready)
            {
                Message = "Downloading update…"; Notify();
                var progress = new Progress<int>(value =>
                {
                    // A rapid shutdown may have cancelled the operation after
                    // the backend queued its final report. Do not let that
                    // report repaint a status message before the window closes.
                    if (lifetime.IsCancellationRequested || !Working || Ready || Applying)
                        return;
                    Message = "Downloading update… " + value + "%";
                    Notify();
                });
                // Reports go through Progress<int>, which posts them to the synchronization
                // context captured at its construction, so Message updates run there.
                await backend.Download(value => ((IProgress<int>)progress).Report(value), lifetime.Token);
                // Only this exact download may later authorize restart/install.
                Ready = true;
            }

            if (lifetime.IsCancellationRequested)
                return false;
            // Returning false here leaves Ready true, so the next Install skips the download and
            // goes straight to these checks.
            if (!canRestart())
            {
                Message = "Update downloaded. Finish analysis, export, or saving, then install.";
                return false;
            }

            Applying = true; Notify();
            // Downloading is cancellable. Applying is not: once this hook
            // succeeds, a forced restart may discard the current process.
            if (!await saveBeforeRestart())
            {
                Applying = false;
                Message = "Update downloaded. Save the project successfully before restarting.";
                return false;
            }
            backend.ApplyAndRestart(arguments);
            Message = "Restarting to install the update…"; return true;
        }
        catch (OperationCanceledException)
        {
            // Raised through the lifetime token passed to Download.
            Applying = false;
            Message = "Update download cancelled.";
            return false;
        }
        catch (Exception exception)
        {
            // Covers failures of the download, the save hook or ApplyAndRestart; Ready is left as
            // it was, so a completed download is not repeated.
            Applying = false;
            Message = "Could not install the update. " + exception.Message;
            return false;
        }
        finally { Working = false; Notify(); }
    }

    /// <summary>
    /// After this, Check and Install return immediately and pending progress reports are ignored.
    /// </summary>
    public void Dispose() => lifetime.Cancel();
}

internal sealed class DiagnosticUpdateBackend : IUpdateBackend
{
    public bool IsInstalled => true;
    public string InstalledVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.1.0";
    /// <summary>
    /// Always reports an update, so Check ends with Ready false and "Version 9.0.0 is available."
    /// </summary>
    public Task<string?> Check() => Task.FromResult<string?>("9.0.0");
    /// <summary>
    /// Diagnostics exercise the check UI without entering download, apply,
    /// or process-exit machinery.
    /// </summary>
    public Task Download(Action<int> progress, CancellationToken cancellation)
        => throw new InvalidOperationException("Rendering diagnostics cannot download updates.");
    /// <summary>
    /// Install never reaches this through the diagnostic backend, because Download throws first and
    /// lands in Install's general catch.
    /// </summary>
    public void ApplyAndRestart(string[] arguments)
        => throw new InvalidOperationException("Rendering diagnostics cannot install updates.");
}
