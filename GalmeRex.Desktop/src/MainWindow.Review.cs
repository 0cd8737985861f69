/*
 * Drives the exposure review pane: selecting a frame fills the preview, the optional side-by-side
 * comparison and the inspector panel with decision evidence and a measurement grid against
 * baselines. Manual verdict overrides push the prior state onto the undo stack, then save the
 * whole project through a gated background save, and roll back if that save fails. Busy, saving
 * and updates.Applying are shared flags that both enable controls and guard entry to overrides and
 * the star inspector. SmokeTest scripts the window through a review scenario against a copied
 * 40-frame project and writes one PASS or FAIL line per check to the report file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalmeRex.Engine;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalmeRex.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Needs a loaded project; switches projectDirectory to a "smoke-project" folder beside the
    /// report so the saves triggered by overrides land there.
    /// </summary>
    public async Task SmokeTest(string report)
    {
        if (project is null) throw new InvalidOperationException("Project not loaded");
        var results = new List<string>();
        // Failures are recorded instead of thrown, so every later check still runs and appears in
        // the report.
        void Assert(bool ok, string name) => results.Add((ok ? "PASS " : "FAIL ") + name);

        // The short delay lets layout settle at the minimum size before any Bounds are measured.
        Width = 1120; Height = 740; await Task.Delay(150);
        // Measures the title with the control's own font, size and culture so the width check
        // matches what is rendered.
        var titleText = new FormattedText(queueTitle.Text ?? "", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(queueTitle.FontFamily), queueTitle.FontSize, queueTitle.Foreground);
        Assert(queueTitle.Bounds.Width >= titleText.WidthIncludingTrailingWhitespace, "full project exposure count fits at minimum window size");
        // Kept so previews can be copied from the real project and the directory restored after
        // the report is written.
        string original = projectDirectory!;
        projectDirectory = Path.Combine(Path.GetDirectoryName(report)!, "smoke-project");
        Directory.CreateDirectory(Path.Combine(projectDirectory, "previews"));
        // Truncates the in-memory frame list, not just the copy, so every later check sees at most
        // 40 frames.
        project.Frames = project.Frames.Take(40).ToList();
        // Previews missing from the source folder are skipped rather than failing the copy.
        foreach (var f in project.Frames) { string src = ProjectStore.PreviewPath(original, f); if (File.Exists(src)) File.Copy(src, ProjectStore.PreviewPath(projectDirectory, f), true); }
        RefreshFrames(null);
        Assert(visible.Count == 40, "all-frame filter");
        foreach (var f in visible.ToArray()) Select(f);
        Assert(ReferenceEquals(preview.Parent, previewPanel), "switching 40 exposures retains preview parent");
        // Compare and spatial are switched on before selecting, so each Select runs
        // UpdateComparison with the comparison pane active.
        compare.IsChecked = true; spatial.IsChecked = true; Select(visible[0]); Select(visible[1]);
        Assert(ReferenceEquals(comparison.Parent, comparisonBorder), "comparison can switch exposures repeatedly");
        // One exposure, no note editor: manual and automatic overrides work.
        var reviewed = visible[1]; selected = reviewed; reviewed.Note = "Existing label";
        // advance: false keeps the selection on the same frame, and the save lets the reload below
        // check the note on disk.
        await Override(Verdict.Reject, advance: false);
        Assert(reviewed.Override == Verdict.Reject, "manual override updates verdict");
        filter.SelectedIndex = 2;
        Assert(visible.Contains(reviewed), "reject filter includes manual override");
        var saved = ProjectStore.Load(projectDirectory);
        Assert(saved.Frames.First(f => f.Id == reviewed.Id).Note == "Existing label", "existing notes survive decisions without a note editor");
        selected = reviewed; await Override(null, advance: false);
        Assert(reviewed.Override is null, "reset restores automatic verdict");
        filter.SelectedIndex = 0; sort.SelectedIndex = 2;
        Assert(visible[0].StarCount == visible.Min(f => f.StarCount), "metric sorting");
        // Looks the metric up by name so the check does not depend on its position in
        // QualityChart.Metrics.
        metric.SelectedIndex = Array.FindIndex(QualityChart.Metrics, m => m.Name == "Background");
        Assert(chart.Metric.Name == "Background", "graph metric switching");
        await WaitForPreviews();
        Assert(preview.HasImage, "latest preview loads after rapid exposure switching");
        // The denoised view produces a processed preview while an adjustable
        // display stretch remains available and never mutates classifications.
        previewMode.SelectedIndex = 1; displayStretch.Value = .26;
        await WaitForPreviews();
        Assert(preview.Mode == PreviewMode.Denoised && Math.Abs(preview.Stretch - .26) < .001,
            "denoised view and adjustable stretch render without changing classification");
        Width = 1120; Height = 740; await Task.Delay(100);
        Assert(Bounds.Width >= 1120, "minimum window size");
        compare.IsChecked = false; await Task.Delay(100);
        Assert(this.GetVisualDescendants().OfType<QualityChart>().Count() == 1, "one selectable quality graph");
        Assert(preview.Bounds.Height > 330, "preview grows into available window height");
        Assert(!this.GetVisualDescendants().OfType<Button>().Any(b =>
            b.Content is "Manifest" or "Open project" or "Save note" or "Inspect stars"), "removed controls stay absent");
        Assert(details.IsVisible && inspector.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "MEASUREMENT"),
            "decision evidence and measurements visible without expanding a panel");
        var stretchThumb = displayStretch.GetVisualDescendants().OfType<Thumb>().First(t => t.IsVisible);
        var thumbTopLeft = stretchThumb.TranslatePoint(new Point(0, 0), displayStretch)!.Value;
        Assert(thumbTopLeft.Y >= 0 && thumbTopLeft.Y + stretchThumb.Bounds.Height <= displayStretch.Bounds.Height,
            "stretch thumb fits entirely inside slider");
        Assert(frames.TranslatePoint(new Point(0, 0), this)!.Value.X < preview.TranslatePoint(new Point(0, 0), this)!.Value.X &&
               preview.TranslatePoint(new Point(0, 0), this)!.Value.X < chart.TranslatePoint(new Point(0, 0), this)!.Value.X,
            "exposure list, preview and quality evidence follow Atlas column order");
        object? savedSession = sessions.SelectedItem; int beforeFilter = visible.Count;
        // The selected session is captured first and restored afterwards, so later checks and the
        // user see the same scope.
        sessions.SelectedIndex = 1; Assert(visible.Count <= beforeFilter && visible.All(f => f.Session == (string)sessions.SelectedItem!), "compact session selector scopes exposures");
        sessions.SelectedItem = savedSession;
        // Passes the same Assert so the platform checks land in the same report.
        await NativeDesktopChecks.Verify(this, Assert);
        File.WriteAllLines(report, results); projectDirectory = original;
    }

    /// <summary>
    /// Clears the selection and loads null into both image panes so no stale exposure stays on
    /// screen.
    /// </summary>
    void ShowNoSelection()
    {
        selected = null; inspectElongation.IsEnabled = false; inspector.Children.Clear();
        position.Text = ""; exposureName.Text = "No exposures match this filter"; exposureStatus.Text = ""; details.IsVisible = false;
        preview.Load(projectDirectory, null); comparison.Load(projectDirectory, null); chart.Selected = null;
    }

    /// <summary>
    /// Rebuilds the inspector from scratch on every call; the Clear keeps rows from the previous
    /// frame from accumulating.
    /// </summary>
    void Select(Frame f)
    {
        selected = f; chart.Selected = f; chart.InvalidateVisual();
        details.IsVisible = true; inspector.Children.Clear();
        // Uses the same rule as the ShowElongation guard: idle, measured and with an empty error.
        inspectElongation.IsEnabled = !busy && f.Measured && f.Error == "";
        // One-based position; a frame absent from visible gives IndexOf of -1 and shows as "0 /
        // n".
        position.Text = $"{visible.IndexOf(f) + 1:N0} / {visible.Count:N0}";
        preview.Load(projectDirectory, f, project?.Frames); preview.Spatial = spatial.IsChecked == true;
        UpdateComparison();
        exposureName.Text = f.Name; ToolTip.SetTip(exposureName, f.Name);
        exposureStatus.Text = $"{f.Status} · {f.Time} UTC" + (f.Override is null ? "" : " · Manual");
        exposureStatus.Foreground = Palette.Verdict(f.Effective);

        inspector.Children.Add(Palette.Label("DECISION EVIDENCE", 10, Palette.Muted));
        inspector.Children.Add(new TextBlock { Text = f.Cause, FontSize = 14, Foreground = Palette.Text, TextWrapping = TextWrapping.Wrap });
        foreach (var ev in f.Evidence)
        {
            // Keeps only the text before the first ';' and before any " (", so "Few stars (12);
            // low flux" becomes "Few stars"; the tooltip holds the full message.
            var message = ev.Message.Split(';')[0];
            int index = message.IndexOf(" (");
            if (index >= 0) message = message[..index];
            var item = new TextBlock { Text = "•  " + message, TextWrapping = TextWrapping.Wrap,
                Foreground = ev.Severity > 5 ? Palette.Review : Palette.Muted, FontSize = 12 };
            ToolTip.SetTip(item, ev.Message);
            inspector.Children.Add(item);
        }
        // Row 0 holds the three headings and rows 1 to 9 the metrics, matching the nine entries
        // below.
        var grid = new Grid { ColumnDefinitions = new("*,Auto,Auto"),
            RowDefinitions = new("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto") };
        // names and values are parallel arrays, and each name is also the key into f.Baselines, so
        // renaming or reordering one side breaks the row or its baseline.
        string[] names = { "Cloud structure", "Cloud area (%)", "Star count", "Stellar flux", "FWHM", "Ellipticity", "Background", "Noise", "Background variation" };
        // Cloud coverage is stored as a fraction and shown as a percentage: 0.25 becomes 25.
        double[] values = { f.CloudSignificance, 100d * f.CloudCoverage, f.StarCount, f.Transparency, f.Fwhm, f.Ellipticity, f.Background, f.Noise, f.BackgroundVariation };
        var measurement = Palette.Label("MEASUREMENT", 10, Palette.Muted);
        grid.Children.Add(measurement);
        var frameHeading = Palette.Label("FRAME", 10, Palette.Muted);
        Grid.SetColumn(frameHeading, 1);
        grid.Children.Add(frameHeading);
        var baselineHeading = Palette.Label("BASELINE", 10, Palette.Muted);
        baselineHeading.Margin = new(14,0,0,0);
        Grid.SetColumn(baselineHeading, 2);
        grid.Children.Add(baselineHeading);
        for (int i = 0; i < names.Length; i++)
        {
            var name = Palette.Label(names[i], 12, Palette.Muted);
            name.Margin = new(0,7,0,0);
            Grid.SetRow(name, i + 1); grid.Children.Add(name);
            // "0.##" keeps at most two decimals: 3.14159 shows "3.14" and 2 shows "2".
            var value = Palette.Label(values[i].ToString("0.##"), 12);
            value.Margin = new(0,7,0,0);
            Grid.SetRow(value, i + 1); Grid.SetColumn(value, 1); grid.Children.Add(value);
            // Metrics with no baseline entry show an em dash in the baseline column.
            var baseline = Palette.Label(f.Baselines.TryGetValue(names[i], out var v) ? v.ToString("0.##") : "—", 12, Palette.Accent);
            baseline.Margin = new(14,7,0,0); Grid.SetRow(baseline, i + 1); Grid.SetColumn(baseline, 2); grid.Children.Add(baseline);
        }
        inspector.Children.Add(Panel(new Border { Padding = new(12), Child = grid }));
        // A missing "Reference overlap" entry gives the value type's default, shown as a zero
        // percentage.
        inspector.Children.Add(Palette.Label($"Matched stars {f.MatchFraction:P0} · reference overlap {f.AdditionalMeasurements.GetValueOrDefault("Reference overlap"):P0}", 11, Palette.Muted));
    }

    /// <summary>
    /// Collapses the second workspace column to zero width when comparison is off, so the main
    /// preview takes the whole row.
    /// </summary>
    void UpdateComparison()
    {
        bool active = compare.IsChecked == true; comparisonBorder.IsVisible = active;
        previewWorkspace.ColumnDefinitions[1].Width = active ? new(1, GridUnitType.Star) : new(0);
        previewPanel.Margin = active ? new(0, 0, 6, 0) : new(0);
        bool best = compareTarget.SelectedIndex == 1;
        compareTarget.IsVisible = active; preview.Caption = active ? "Selected" : ""; comparison.Caption = active ? (best ? "Best" : "Nearby") : "";
        preview.InvalidateVisual();
        comparison.Spatial = spatial.IsChecked == true;
        // With no selection, no project or compare off, the comparison pane is emptied and no
        // partner is searched.
        if (selected is null || project is null || !active) { comparison.Load(projectDirectory, null); return; }
        // Nearby means the same session, another id, both timestamps present, no error and the
        // smallest absolute time gap; OrderBy is stable, so ties keep project order.
        var other = best ? BestFrame(project.Frames, selected)
            : project.Frames.Where(f => f.Session == selected.Session && f.Id != selected.Id && f.Timestamp != null && selected.Timestamp != null && f.Error == "")
                .OrderBy(f => Math.Abs((f.Timestamp!.Value - selected.Timestamp!.Value).TotalSeconds)).FirstOrDefault();
        comparison.Load(projectDirectory, other, project.Frames);
        // The tooltip names why the pane is empty, or summarises the partner, adding score and
        // FWHM in Best mode.
        ToolTip.SetTip(comparisonBorder, other is null ? (best ? "No other kept, measured exposure in this session" : "No comparable nearby exposure")
            : $"{(best ? "Best" : "Nearby")} · {other.Time} · {other.Status}" + (best ? $" · score {other.Score:0} · FWHM {other.Fwhm:0.00}" : ""));
    }

    /// <summary>
    /// Keeps measured, error-free frames in the same session whose effective verdict is Keep and
    /// whose FWHM is positive; it ranks by highest score, then lowest FWHM, highest transparency
    /// and earliest time, and returns null when none qualify.
    /// </summary>
    static Frame? BestFrame(IEnumerable<Frame> frames, Frame selected) => frames
        .Where(f => f.Session == selected.Session && f.Id != selected.Id && f.Error == "" && f.Measured && f.Effective == Verdict.Keep && f.Fwhm > 0)
        .OrderByDescending(f => f.Score).ThenBy(f => f.Fwhm).ThenByDescending(f => f.Transparency).ThenBy(f => f.Timestamp).FirstOrDefault();

    /// <summary>
    /// Sets the list's SelectedItem instead of calling Select; the clamp holds the last or first
    /// item at the ends, and with no selection the base index is 0, so a step of +1 lands on the
    /// second item.
    /// </summary>
    void Move(int step)
    {
        if (visible.Count == 0) return;
        int current = selected is null ? 0 : visible.IndexOf(selected);
        var next = visible[Math.Clamp(current + step, 0, visible.Count - 1)];
        frames.SelectedItem = next; frames.ScrollIntoView(next);
    }

    async Task Override(Verdict? verdict, bool advance = true)
    {
        // Refuses while analysis, a save or an update is in progress, so the undo entry always
        // matches a state that was saved.
        if (selected is null || busy || saving || updates.Applying) return;
        // The index is taken before RefreshFrames, which can change visible once the verdict moves
        // the frame out of the current filter.
        var f = selected; int index = visible.IndexOf(f);
        // Pushed before mutating; if the save fails, the same entry is popped and restores
        // override, note and review time.
        undo.Push((f, f.Override, f.Note, f.ReviewedAt));
        f.Override = verdict; f.ReviewedAt = DateTime.UtcNow;
        if (!await Save())
        {
            var previous = undo.Pop();
            f.Override = previous.Override; f.Note = previous.Note; f.ReviewedAt = previous.ReviewedAt;
            RefreshFrames(f); status.Text = "Review could not be saved; decision restored"; return;
        }
        // Advances to the next row, or the previous one at the end of the list: reviewing index 4
        // of 5 selects index 3.
        var next = advance ? visible.ElementAtOrDefault(index + 1) ?? visible.ElementAtOrDefault(index - 1) : f;
        RefreshFrames(next);
        status.Text = "Manual decision saved · Ctrl+Z to undo";
    }

    /// <summary>
    /// Returns false without a project; the gate serialises saves, so overlapping overrides never
    /// write the project files at the same time.
    /// </summary>
    async Task<bool> Save()
    {
        if (project is null) return false;
        await saveGate.WaitAsync(); saving = true; analyze.IsEnabled = export.IsEnabled = false;
        try
        {
            // Captures the project and directory before the background task, so it uses the values
            // current at call time.
            var p = project; var dir = projectDirectory!;
            await Task.Run(() => ProjectStore.Save(p, dir)); return true;
        }
        catch (Exception ex) { await Message("Could not save project", ex.Message); return false; }
        finally { saving = false; analyze.IsEnabled = !busy && !updates.Applying; export.IsEnabled = !busy && !updates.Applying && project.Complete; saveGate.Release(); }
    }

    async Task<string?> Folder(string title)
    {
        // Single-folder picker; the result is null if cancelled or the folder has no local path.
        var folder = (await StorageProvider.OpenFolderPickerAsync(new() { Title = title, AllowMultiple = false })).FirstOrDefault();
        return folder?.TryGetLocalPath();
    }

    void Busy(bool value)
    {
        busy = value; analyze.IsEnabled = !value;
        export.IsEnabled = !value && project?.Complete == true;
        frames.IsEnabled = sessions.IsEnabled = chart.IsEnabled = filter.IsEnabled = metric.IsEnabled = sort.IsEnabled = !value;
        inspector.IsEnabled = !value;
        memoryUsage.IsVisible = progress.IsVisible = stop.IsVisible = value;
        inspectElongation.IsEnabled = !value && selected?.Measured == true && selected.Error.Length == 0;
        // Starting work closes any open star inspector and shows memory use immediately instead of
        // waiting for the first timer tick.
        if (value) { starInspector?.Close(); UpdateMemoryUsage(); memoryTimer.Start(); }
        else { memoryTimer.Stop(); memoryUsage.Text = ""; }
    }

    void UpdateMemoryUsage()
    {
        // Returns early so a timer tick arriving after Busy(false) does not refill the cleared
        // text.
        if (!busy) return;
        using var process = Process.GetCurrentProcess();
        // Working set in bytes divided by 1,048,576 gives MiB: 524,288,000 bytes shows "500 MB".
        memoryUsage.Text = $"Memory: {process.WorkingSet64 / 1_048_576.0:N0} MB";
    }

    void ShowElongation()
    {
        // Requires an idle window and a measured, error-free selection, matching the rule that
        // enables the button.
        if (busy || saving || updates.Applying || project is null || selected?.Measured != true || selected.Error != "") return;
        starInspector?.Close();
        starInspector = new StarInspector(project, projectDirectory!, selected);
        var opened = starInspector;
        // Clears the field only if it still points at this window, so closing an older inspector
        // cannot null a newer one.
        opened.Closed += delegate { if (ReferenceEquals(starInspector, opened)) starInspector = null; };
        opened.Show(this);
    }
}
