/*
 * Tests AppUpdates and AppSettings against a fake backend that counts calls and always offers
 * 1.0.1 over an installed 1.0.0. Settings fall back to defaults when missing, corrupt or
 * oversized. Automatic checks obey the toggle. A failed save undoes the toggle. An install is
 * refused while busy and restarts only after the project saves.
 */
using GalmeRex.Desktop;

namespace GalmeRex.Tests;

public class UpdateRuleTests
{
    /// <summary>
    /// Counts Check, Download and ApplyAndRestart calls so each test can see how far AppUpdates
    /// got; Download finishes at once.
    /// </summary>
    sealed class Backend : IUpdateBackend
    {
        public int Checks, Downloads, Restarts;
        public bool IsInstalled => true;
        public string? InstalledVersion => "1.0.0";
        public Task<string?> Check() { Checks++; return Task.FromResult<string?>("1.0.1"); }
        public Task Download(Action<int> progress, CancellationToken cancellation) { Downloads++; return Task.CompletedTask; }
        public void ApplyAndRestart(string[] arguments) => Restarts++;
    }

    [Fact]
    public void MissingCorruptOrOversizedSettingsGiveDefaults()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "settings.json");
        // The defaults are automatic checks on and no recorded check time.
        void Default() { var loaded = AppSettings.Load(path); Assert.Equal((true, (DateTimeOffset?)null), (loaded.AutomaticallyCheckForUpdates, loaded.LastUpdateCheck)); }
        Default();
        File.WriteAllText(path, "{ not json");
        Default();
        // Valid JSON padded past 70 KiB must still give defaults, so the size alone causes the
        // rejection.
        File.WriteAllText(path, "{\"AutomaticallyCheckForUpdates\":false}" + new string(' ', 70 * 1024));
        Default();
        // The same false value saved normally loads back, which shows the padding, not the
        // content, was refused.
        new AppSettings { AutomaticallyCheckForUpdates = false }.Save(path);
        Assert.False(AppSettings.Load(path).AutomaticallyCheckForUpdates);
    }

    [Fact]
    public async Task AnAutomaticCheckIsSkippedWhenTurnedOff()
    {
        var backend = new Backend();
        var updates = new AppUpdates(backend, new AppSettings { AutomaticallyCheckForUpdates = false }, _ => { });
        // With automatic checks off, an automatic check must not reach the backend at all.
        await updates.Check(automatic: true);
        Assert.Equal((0, null), (backend.Checks, updates.AvailableVersion));
        // A manual check ignores the toggle, calls the backend once and reports the newer version.
        await updates.Check();
        Assert.Equal((1, "1.0.1", "Version 1.0.1 is available."), (backend.Checks, updates.AvailableVersion, updates.Message));
    }

    [Fact]
    public void AFailedSaveRestoresTheToggle()
    {
        // The save delegate always throws an IOException.
        var updates = new AppUpdates(new Backend(), new AppSettings(), _ => throw new IOException("disk full"));
        // On a failed save, SetAutomaticChecks returns false, puts the setting back to true and
        // reports the exception message.
        Assert.False(updates.SetAutomaticChecks(false));
        Assert.True(updates.Settings.AutomaticallyCheckForUpdates);
        Assert.Equal("Could not save settings: disk full", updates.Message);
    }

    [Fact]
    public async Task InstallIsRefusedWhileBusyAndRestoresWhenSavingBeforeRestartFails()
    {
        var backend = new Backend();
        var updates = new AppUpdates(backend, new AppSettings(), _ => { });
        await updates.Check();
        // The first delegate returning false means other work is running, so nothing is
        // downloaded.
        Assert.False(await updates.Install(() => false, () => Task.FromResult(true), []));
        Assert.Equal((0, "Finish analysis, export, or saving before installing the update."), (backend.Downloads, updates.Message));

        // Idle but the project save fails: the update downloads, yet there is no restart and
        // Applying stays false.
        Assert.False(await updates.Install(() => true, () => Task.FromResult(false), []));
        Assert.Equal((1, 0, false), (backend.Downloads, backend.Restarts, updates.Applying));
        Assert.Equal("Update downloaded. Save the project successfully before restarting.", updates.Message);

        // Downloads stays at 1, so the earlier download is not repeated; the restart then runs
        // once and Applying turns true.
        Assert.True(await updates.Install(() => true, () => Task.FromResult(true), ["--project", "p"]));
        Assert.Equal((1, 1, true), (backend.Downloads, backend.Restarts, updates.Applying));
    }
}
