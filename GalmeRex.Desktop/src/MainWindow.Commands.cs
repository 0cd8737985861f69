/*
 * Holds the main window's commands: analysing a folder of raw lights, exporting accepted frames,
 * modal message and confirm dialogs, update checks and installation, and the handlers behind
 * preview, list, keyboard and window events. The busy, saving and updates.Applying flags gate the
 * long-running commands, so an analysis, an export and an update install never run together. Each
 * analysis or export creates its own cancellation source, and a finally block disposes and clears
 * it. The Cancel button and window closing reach that run through the shared field. Analysis
 * reassigns project on a background task, then reloads it from its directory on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GalmeRex.Engine;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace GalmeRex.Desktop;

public sealed partial class MainWindow : Window
{
    async Task Analyze()
    {
        // Returning early keeps a second run, an in-progress save or an update install from
        // overlapping this analysis.
        if (busy || saving || updates.Applying) return;
        var source = project?.Source;
        // Choosing the second button makes Confirm return false, which clears source and falls
        // through to the folder picker below.
        if (source is not null && !await Confirm("Analyze lights",
            "Reanalyze the current source folder using cached measurements, or choose another folder?",
            "Current source", "Choose folder")) source = null;
        source ??= await Folder("Choose a folder containing raw FITS lights");
        // Applying is checked again because an update may have started while the picker was open.
        if (source is null || updates.Applying) return;
        // Only a different folder switches the project directory; reanalyzing the same one reuses
        // the loaded project as the cache. The switch takes effect when the run's project loads, so
        // a failed or early-cancelled run leaves the shown project in charge. The prior state is
        // captured here because the background run reassigns project.
        var directory = projectDirectory; var previous = project;
        if (project?.Source != source)
        {
            // The project folder is named from the first 16 hex characters of the SHA-256 of the
            // path's UTF-8 bytes, so the same path string always maps to the same project
            // directory.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..16];
            directory = Path.Combine(AppSettings.DataDirectory, "Projects", key);
            // An existing project.json in that directory is loaded as the cache for the new run; a
            // folder never analysed before starts with no prior project.
            previous = File.Exists(Path.Combine(directory, "project.json")) ? ProjectStore.Load(directory) : null;
        }
        Busy(true);
        // A fresh source per run; CancelClicked and WindowClosing cancel it through the shared
        // field.
        cancellation = new();
        progress.Value = 0;
        // Progress<T> posts each report to the context it was created on, here the UI thread, so
        // the callback can touch the progress bar and status text directly.
        var analysisProgress = new Progress<ProgressInfo>(p =>
        {
            // A zero total shows 0 instead of dividing by zero; 30 done of 120 shows 25.
            progress.Value = p.Total == 0 ? 0 : 100.0 * p.Done / p.Total;
            status.Text = $"{p.Stage} · {p.Done:N0} / {p.Total:N0} · {p.File}";
        });
        try
        {
            // Task.Run keeps the analysis off the UI thread; project is assigned there only when
            // the analyzer returns a result.
            await Task.Run(async () =>
                project = await new Analyzer().AnalyzeAsync(source, directory, previous, analysisProgress, cancellation.Token));
            LoadProject(directory);
        }
        catch (OperationCanceledException)
        {
            // The project is reloaded only if the run has already written project.json; otherwise
            // the previously shown project stays loaded.
            if (File.Exists(Path.Combine(directory, "project.json"))) LoadProject(directory);
            status.Text = "Cancelled · completed measurements saved; reanalyze to resume";
        }
        catch (ResourcePressureException ex)
        {
            if (File.Exists(Path.Combine(directory, "project.json"))) LoadProject(directory);
            status.Text = "Paused safely for RAM pressure · completed measurements saved";
            await Message("RAM headroom unavailable", ex.Message);
        }
        catch (Exception ex)
        {
            // Unlike a cancel or a pause, a general failure does not reload anything from the
            // project directory.
            await Message("Analysis could not finish", ex.Message);
            status.Text = "Analysis failed · check source folder and project storage";
        }
        finally
        {
            Busy(false);
            // The field is cleared so a later Cancel click or window close finds no disposed
            // source to cancel.
            cancellation.Dispose(); cancellation = null;
        }
    }

    async Task ExportAccepted()
    {
        // Export needs a completed analysis and the same idle state as Analyze.
        if (project is not { Complete: true } || busy || saving || updates.Applying) return;
        var options = new Window { Title = "Export accepted lights", Width = 470, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Palette.Panel };
        var body = new StackPanel { Margin = new(24), Spacing = 14 };
        body.Children.Add(Palette.Label("Prepare lights for Siril", 21));
        body.Children.Add(new TextBlock { Text = "KEEP frames are included. Originals are opened read-only. Select an empty output folder outside your input tree.", TextWrapping = TextWrapping.Wrap, Foreground = Palette.Muted });
        // The list order matches the combo box items: the session scope first (only when a session
        // is selected), then one entry per distinct target, and the whole project last.
        var scopes = new List<(string Label, List<Frame> Frames)>();
        if (sessions.SelectedIndex > 0)
            scopes.Add(("Selected observing session", project.Frames.Where(f => f.Session == (string)sessions.SelectedItem!).ToList()));
        foreach (var target in project.Frames.Select(f => f.Target).Distinct())
            scopes.Add(($"{target} · all sessions", project.Frames.Where(f => f.Target == target).ToList()));
        scopes.Add(("Entire project · separate target folders", project.Frames));
        // The default is the session scope when one is selected, otherwise the last entry; with
        // targets A and B and no session, the items are A, B and the entire project, so index 2.
        var scope = new ComboBox { ItemsSource = scopes.Select(x => x.Label).ToArray(), SelectedIndex = sessions.SelectedIndex > 0 ? 0 : scopes.Count - 1, HorizontalAlignment = HorizontalAlignment.Stretch };
        body.Children.Add(Palette.Label("EXPORT SCOPE", 10, Palette.Muted));
        body.Children.Add(scope);
        var include = new CheckBox { Content = "Also include unresolved REVIEW frames", IsChecked = false };
        var links = new CheckBox { Content = "Use hardlinks when available (copy fallback)", IsChecked = true };
        body.Children.Add(include); body.Children.Add(links);
        body.Children.Add(new TextBlock { Text = "Hardlinks share source bytes. Use Siril to read and process these inputs into separate outputs. Choose copies if another tool may overwrite input files.", FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Palette.Muted });
        var actions = new WrapPanel();
        var choose = Button("Choose output folder", true); var cancel = Button("Cancel"); cancel.Margin = new(8, 0, 0, 0);
        actions.Children.Add(choose); actions.Children.Add(cancel); body.Children.Add(actions); options.Content = body;
        // Closing the dialog through its title bar leaves no result, so ShowDialog<bool> returns
        // false and the export stops.
        choose.Click += (_, _) => options.Close(true); cancel.Click += (_, _) => options.Close(false);
        if (!await options.ShowDialog<bool>(this)) return;
        var output = await Folder("Choose an empty output folder for accepted lights"); if (output is null || updates.Applying) return;
        // A temporary project carries the real project's name, source and completion flag, but
        // only the frames of the chosen scope.
        var exportProject = new Project { Name = project.Name, Source = project.Source, Complete = project.Complete, Frames = scopes[scope.SelectedIndex].Frames };
        Busy(true); cancellation = new();
        try
        {
            // Math.Max(1, Total) keeps a zero total from dividing by zero, which shows 0 percent.
            var result = await Export.AcceptedAsync(exportProject, output, include.IsChecked == true, links.IsChecked == true,
                new Progress<ProgressInfo>(p => { progress.Value = 100.0 * p.Done / Math.Max(1, p.Total); status.Text = $"{p.Stage} · {p.Done}/{p.Total}"; }), cancellation.Token);
            status.Text = $"Export complete · {result.Hardlinks} hardlinks, {result.Copies} copies · {output}";
        }
        catch (OperationCanceledException)
        {
            status.Text = "Export cancelled · completed output files retained; choose a new empty folder to retry";
        }
        catch (Exception ex) { await Message("Export could not finish", ex.Message); }
        finally { Busy(false); cancellation.Dispose(); cancellation = null; }
    }

    /// <summary>
    /// A confirm dialog with no second button; its result is discarded.
    /// </summary>
    async Task Message(string heading, string message) => await Confirm(heading, message, "OK", null);
    internal async Task ReportLoadFailure(string message) => await Message("Could not reopen the last project", message);

    /// <summary>
    /// Returns true only when the accept button is pressed; the second button, or closing the
    /// window, yields false.
    /// </summary>
    async Task<bool> Confirm(string heading, string message, string yes, string? no)
    {
        var window = new Window { Title = heading, Width = 460, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Palette.Panel };
        var body = new StackPanel { Margin = new(24), Spacing = 18 };
        body.Children.Add(Palette.Label(heading, 20));
        body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Palette.Muted });
        var actions = new WrapPanel();
        var accept = Button(yes, true); accept.Click += (_, _) => window.Close(true); actions.Children.Add(accept);
        if (no is not null)
        {
            var cancel = Button(no); cancel.Margin = new(8, 0, 0, 0); cancel.Click += (_, _) => window.Close(false);
            actions.Children.Add(cancel);
        }
        body.Children.Add(actions);
        window.Content = body;
        return await window.ShowDialog<bool>(this);
    }

    void InitializeUpdates()
    {
        // The highlight is set on the ContentPresenter inside the button template, for buttons
        // carrying the update-available class that UpdateSettingsButton toggles.
        Styles.Add(new Style(x => x.OfType<Button>().Class("update-available").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Palette.Update), new Setter(ContentPresenter.ForegroundProperty, Palette.Text) }
        });
        settingsButton.Click += (_, _) => ShowSettings();
        updates.Changed += () =>
        {
            UpdateSettingsButton(updates.AvailableVersion is not null);
            // Analyze and Export are disabled while an update applies; InstallUpdate restores
            // their earlier state if the install does not exit the app.
            if (updates.Applying) analyze.IsEnabled = export.IsEnabled = false;
        };
        // Diagnostic runs skip automatic update checks on open and on the timer.
        if (!Program.Diagnostic)
        {
            Opened += async (_, _) => await updates.Check(true);
            updateTimer.Tick += async (_, _) => await updates.Check(true);
            updateTimer.Start();
        }
        // On close, the timer stops, the updater is disposed and any open settings window is
        // closed.
        Closed += (_, _) => { updateTimer.Stop(); updates.Dispose(); settingsWindow?.Close(); };
    }

    void UpdateSettingsButton(bool available)
    {
        settingsButton.Content = available ? "Settings · Update available" : "Settings";
        settingsButton.Classes.Set("update-available", available);
        settingsButton.Background = available ? Palette.Update : Palette.Raised;
        settingsButton.Foreground = Palette.Text;
    }

    public SettingsWindow ShowSettings()
    {
        // Only one settings window exists at a time; a second request brings the open one forward.
        if (settingsWindow is not null) { settingsWindow.Activate(); return settingsWindow; }
        settingsWindow = new(updates, InstallUpdate);
        // Clearing the field on close lets the next call create a new window.
        settingsWindow.Closed += (_, _) => settingsWindow = null;
        settingsWindow.Show(this);
        return settingsWindow;
    }

    async Task InstallUpdate()
    {
        // The enabled states are captured first because the Changed handler disables both buttons
        // once Applying is set.
        var analyzeEnabled = analyze.IsEnabled;
        var exportEnabled = export.IsEnabled;
        // Keep every controlled project save behind the updater boundary and
        // restore controls if installation is refused or fails to request exit.
        if (await updates.Install(() => !busy && !saving, async () => project is null || await Save(),
                project is null ? [] : ["--project", projectDirectory!]) &&
            Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
        else (analyze.IsEnabled, export.IsEnabled) = (analyzeEnabled, exportEnabled);
    }

    void ResetStretch(object? _, RoutedEventArgs __) => displayStretch.Value = .18;

    void PreviewModeChanged(object? _, SelectionChangedEventArgs __)
    {
        // Math.Max turns an empty selection (-1) into the first mode, and both the preview and the
        // comparison follow the same mode.
        preview.SetMode((PreviewMode)Math.Max(0, previewMode.SelectedIndex));
        comparison.SetMode((PreviewMode)Math.Max(0, previewMode.SelectedIndex));
    }
    /// <summary>
    /// Only changes to the slider's Value property refresh the stretch text and both views.
    /// </summary>
    void DisplayStretchChanged(object? sender, AvaloniaPropertyChangedEventArgs e) { if (e.Property == RangeBase.ValueProperty)
    {
        stretchValue.Text = displayStretch.Value.ToString("0.00");
        preview.Stretch = comparison.Stretch = displayStretch.Value; preview.RefreshDisplay(); comparison.RefreshDisplay(); } }
    /// <summary>
    /// Only a left-button press acts: a double click toggles maximized, and a single press starts a
    /// window drag.
    /// </summary>
    void TitleBarPressed(object? sender, PointerPressedEventArgs e) { if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
    {if (e.ClickCount == 2) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; else BeginMoveDrag(e); e.Handled = true; } }
    /// <summary>
    /// A null session name is shown as an empty row.
    /// </summary>
    Control BuildSessionRow(string? text, INameScope scope) => SessionRow(text ?? "");
    void SessionSelectionChanged(object? sender, SelectionChangedEventArgs e) { if (!refreshing) RefreshFrames(); }
    void FrameSelectionChanged(object? sender, SelectionChangedEventArgs e) { if (!refreshing && frames.SelectedItem is Frame f) Select(f); }
    void ResetViewClicked(object? sender, RoutedEventArgs e) => viewport.Reset();
    void ElongationClicked(object? sender, RoutedEventArgs e) => ShowElongation();
    async void ClearOverrideClicked(object? sender, RoutedEventArgs e) => await Override(null, false);
    void MemoryTimerTick(object? sender, EventArgs e) => UpdateMemoryUsage();
    async void AnalyzeClicked(object? sender, RoutedEventArgs e) => await Analyze();
    async void ExportClicked(object? sender, RoutedEventArgs e) => await ExportAccepted();
    void CancelClicked(object? sender, RoutedEventArgs e) => cancellation?.Cancel();
    void FilterSelectionChanged(object? sender, SelectionChangedEventArgs e) { if (!refreshing) RefreshFrames(); }
    void TargetSelectionChanged(object? sender, SelectionChangedEventArgs e) { if (!refreshing) RefreshFrames(); }
    void MetricChanged(object? sender, SelectionChangedEventArgs e) { chart.Metric = QualityChart.Metrics[Math.Max(0, metric.SelectedIndex)]; chart.InvalidateVisual(); }
    /// <summary>
    /// If the current filter hides the frame, the filter resets to its first entry before the frame
    /// is selected and scrolled into view.
    /// </summary>
    void JumpToFrame(Frame f) { if (!visible.Contains(f)) filter.SelectedIndex = 0; frames.SelectedItem = f; frames.ScrollIntoView(f); Select(f); }

    void SpatialChanged(object? sender, RoutedEventArgs e) { preview.Spatial = comparison.Spatial = spatial.IsChecked == true; preview.InvalidateVisual(); comparison.InvalidateVisual(); }
    void ComparisonOptionClicked(object? sender, RoutedEventArgs e) => UpdateComparison();
    void ComparisonFrameChanged(object? sender, SelectionChangedEventArgs e) => UpdateComparison();

    /// <summary>
    /// Review shortcuts are ignored while busy, while an update applies, or while a text box has
    /// focus, so typed characters do not change verdicts.
    /// </summary>
    async void WindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (busy || updates.Applying || e.Source is TextBox) return;
        // J moves back one frame and K moves forward one frame.
        if (e.Key == Key.J) { Move(-1); e.Handled = true; }
        if (e.Key == Key.K) { Move(+1); e.Handled = true; }
        // The number keys 1, 2 and 3, on the main row or the numeric keypad, set Keep, Reject or
        // Review.
        if (e.Key is Key.D1 or Key.NumPad1) { await Override(Verdict.Keep, true); e.Handled = true; }
        if (e.Key is Key.D2 or Key.NumPad2) { await Override(Verdict.Reject, true); e.Handled = true; }
        if (e.Key is Key.D3 or Key.NumPad3) { await Override(Verdict.Review, true); e.Handled = true; }
        // Ctrl+Z pops the latest undo entry and restores the frame's override, note and review
        // time. It then saves and refreshes the list, keeping that frame in view.
        if (e.Key == Key.Z && e.KeyModifiers.HasFlag(KeyModifiers.Control) && undo.Count > 0)
        {
            var (frame, old, note, reviewedAt) = undo.Pop(); frame.Override = old; frame.Note = note; frame.ReviewedAt = reviewedAt;
            await Save(); RefreshFrames(frame); e.Handled = true;
        }
    }

    void WindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Closing is refused while a run is active; the run is cancelled, and the user closes
        // again once it has stopped.
        if (busy) { e.Cancel = true; cancellation?.Cancel(); status.Text = "Stopping safely; close again when finished"; }
    }

    void WindowClosed(object? _, EventArgs e)
    {
        // Stops the memory timer, closes the star inspector and disposes both image views.
        memoryTimer.Stop(); starInspector?.Close(); preview.Dispose(); comparison.Dispose();
    }
}
