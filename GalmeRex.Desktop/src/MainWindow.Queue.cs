/*
 * Builds the exposure queue side of the main window: small factories for buttons, panels, summary
 * tiles, session rows and frame rows, plus loading a stored project and rebuilding the filtered,
 * sorted frame list. LoadProject reads the project, flags frames whose source file differs from
 * what was recorded, fills the session list and then calls RefreshFrames. RefreshFrames recomputes
 * the verdict counts and exposure totals, hands the session's frames to the chart and reselects a
 * frame. The refreshing flag is set while session and frame selections are changed in code. The
 * Capture methods drive selection, filter, toggles and preview mode directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalmeRex.Engine;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace GalmeRex.Desktop;

public sealed partial class MainWindow : Window
{
    private static Button Button(string text, bool primary = false) => new()
    {
        Content = text, Padding = new Thickness(12, 7), CornerRadius = new CornerRadius(2),
        Background = primary ? Palette.Accent : Palette.Raised, Foreground = primary ? Palette.Background : Palette.Text
    };
    private static Border Panel(Control child) => new() { Background = Palette.Panel, BorderBrush = Palette.Line, BorderThickness = new Thickness(.5), ClipToBounds = true, CornerRadius = new CornerRadius(2), Child = child };
    private static Control Summary(string label, TextBlock value, TextBlock detail)
    {
        TextBlock caption = Palette.Label(label, 9, Palette.Muted);
        caption.VerticalAlignment = VerticalAlignment.Bottom;
        caption.Margin = new Thickness(0, 0, 0, 4);
        return new StackPanel { Spacing = 2, Children =
        {
            new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 7, Children = { value, caption } },
            detail
        } };
    }
    /// <summary>
    /// The text is split on the middle dot, and the first part becomes the heading; for "A · 21:00
    /// · x · y" the detail reads "21:00 UTC · N lights · y", where N counts the matching frames.
    /// </summary>
    private Control SessionRow(string text)
    {
        var parts = text.Split('·', StringSplitOptions.TrimEntries);
        StackPanel panel = new() { Spacing = 3, Margin = new Thickness(2, 2) };
        panel.Children.Add(Palette.Label(parts[0], fontSize: 14));
        if (project != null)
        {
            // "All sessions" counts every frame in the project instead of matching a session name.
            Frame[] data = project.Frames.Where(f => text == "All sessions" || f.Session == text).ToArray();
            string time = parts.Length > 1 ? parts[1] + " UTC · " : ""; panel.Children.Add(Palette.Label($"{time}{data.Length:N0} lights{(parts.Length > 3 ? " · " + parts[3] : "")}", fontSize: 10, color: Palette.Muted));
        }
        return panel;
    }
    /// <summary>
    /// Lays out one queue row in four columns: time, status, star count and FWHM.
    /// </summary>
    private static Control FrameRow(Frame f)
    {
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("*,61,48,44"), Margin = new Thickness(8, 13) };
        StackPanel time = new() { Spacing = 3 };
        // Shows the last eight characters, such as "21:04:33" for "D 21:04:33"; a shorter Time is
        // shown whole.
        time.Children.Add(Palette.Label(f.Time.Length < 8 ? f.Time : f.Time[^8..], fontSize: 11));
        // Drops the last nine characters (the time plus one separator), so "D 21:04:33" gives "D";
        // a Time of eight or fewer characters gives an empty line.
        time.Children.Add(Palette.Label(f.Time.Length > 8 ? f.Time[..^9] : "", fontSize: 9, color: Palette.Muted));
        row.Children.Add(time);
        TextBlock status = Palette.Label(f.Status, fontSize: 10, color: Palette.Verdict(f.Effective));
        status.FontWeight = Avalonia.Media.FontWeight.SemiBold; status.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(status, 1); row.Children.Add(status);
        TextBlock stars = Palette.Label(f.StarCount.ToString("N0"), fontSize: 11);
        stars.VerticalAlignment = VerticalAlignment.Center; stars.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(stars, 2); row.Children.Add(stars);
        TextBlock quality = Palette.Label(f.Fwhm.ToString("0.00"), fontSize: 11, color: Palette.Muted);
        quality.VerticalAlignment = VerticalAlignment.Center; quality.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(quality, 3); row.Children.Add(quality);
        ToolTip.SetTip(row, f.Name + (f.Override is null ? "" : " · Manual decision") + " · " + f.Exposure + " s");
        return row;
    }

    /// <summary>
    /// Clears the inspector, hides details and disables export when there is nothing to show.
    /// </summary>
    void ShowEmpty()
    {
        inspector.Children.Clear();
        inspector.Children.Add(Palette.Label("Analyze a folder of FITS lights to begin.", fontSize: 12, color: Palette.Muted));
        export.IsEnabled = false; details.IsVisible = false;
    }

    public void LoadProject(string directory)
    {
        // Undo history from any previous project is dropped here.
        project = ProjectStore.Load(directory); projectDirectory = directory; undo.Clear();
        // Frames with a recorded error are skipped; for the others, a missing file or a changed
        // size or write time clears Complete, and that keeps export disabled below.
        foreach (Frame f in project.Frames.Where(f => f.Error == ""))
        {
            FileInfo file = new(f.Path);
            if (!file.Exists || file.Length != f.Length || file.LastWriteTimeUtc.Ticks != f.Modified) { project.Complete = false; f.Warning = "Source is missing or changed; reanalyze before export"; }
        }
        int sessionCount = project.Frames.Select(f => f.Session).Distinct().Count();
        title.Text = project.Name; subtitle.Text = $"{project.Frames.Count:N0} lights · {sessionCount} {(sessionCount == 1 ? "session" : "sessions")}";
        // Raised only while the session list and its index are set in code, and lowered again
        // before RefreshFrames, which raises it itself.
        refreshing = true;
        sessions.ItemsSource = new[] { "All sessions" }.Concat(project.Frames.Select(f => f.Session).Distinct().Order()).ToArray();
        sessions.SelectedIndex = 0; refreshing = false;
        RefreshFrames();
        status.Text = project.Complete ? "" : "Incomplete or changed project · reanalyze before exporting"; export.IsEnabled = project.Complete;
    }

    private void RefreshFrames(Frame prefer = null)
    {
        if (project == null) return;
        refreshing = true;
        // A session index of 0 ("All sessions") or -1 (none selected) keeps every frame.
        List<Frame> all = project.Frames.Where(f => sessions.SelectedIndex <= 0 || f.Session == (string)sessions.SelectedItem).OrderBy(f => f.Timestamp).ToList();
        keep.Text = all.Count(f => f.Effective == Verdict.Keep).ToString("N0"); review.Text = all.Count(f => f.Effective == Verdict.Review).ToString("N0"); reject.Text = all.Count(f => f.Effective == Verdict.Reject).ToString("N0");
        // At or above one hour the total is shown in hours, otherwise in minutes: 5400 s gives
        // "1.5 h", 1800 s gives "30.0 min".
        static string Duration(double seconds) => TimeSpan.FromSeconds(seconds).TotalHours >= 1 ? $"{seconds / 3600:0.0} h" : $"{seconds / 60:0.0} min";
        keepTime.Text = Duration(all.Where(f => f.Effective == Verdict.Keep).Sum(f => f.Exposure));
        reviewTime.Text = Duration(all.Where(f => f.Effective == Verdict.Review).Sum(f => f.Exposure));
        rejectTime.Text = Duration(all.Where(f => f.Effective == Verdict.Reject).Sum(f => f.Exposure));
        integration.Text = keepTime.Text; // Only accepted light is useful integration time
        totalTime.Text = Duration(all.Sum(f => f.Exposure)) + " total";
        // The chart receives the whole session, before the verdict filter is applied.
        chart.Frames = all;
        // Filter index 1 keeps Review, 2 Reject, 3 Keep and 4 manual overrides; any other index
        // keeps all frames.
        IEnumerable<Frame> filtered = all.Where(f => filter.SelectedIndex switch { 1 => f.Effective == Verdict.Review, 2 => f.Effective == Verdict.Reject, 3 => f.Effective == Verdict.Keep, 4 => f.Override != null, _ => true });
        // Every sort is ascending except FWHM, which is descending; the default is by timestamp.
        visible = (sort.SelectedIndex switch
        {
            1 => filtered.OrderBy(f => f.Score),
            2 => filtered.OrderBy(f => f.StarCount),
            3 => filtered.OrderBy(f => f.Transparency),
            4 => filtered.OrderByDescending(f => f.Fwhm),
            _ => filtered.OrderBy(f => f.Timestamp)
        }).ToList();
        queueTitle.Text = $"Exposures · {visible.Count:N0}";
        // Setting the source to null first makes the list rebind even when the list object is the
        // same.
        frames.ItemsSource = null; frames.ItemsSource = visible;
        // The preferred frame stays selected only while it is still visible; otherwise the first
        // visible frame is chosen, or none if the list is empty.
        frames.SelectedItem = prefer is not null && visible.Contains(prefer) ? prefer : visible.FirstOrDefault(); refreshing = false;
        if (frames.SelectedItem is Frame f) Select(f);
        else { selected = null; ShowNoSelection(); }
        chart.InvalidateVisual();
    }

    public void CaptureSelection(bool rejected = false)
    {
        if (project == null) return;
        // Picks either the first rejected frame or the first frame whose target contains the fixed
        // text; if nothing matches, nothing changes.
        Frame frame = rejected ? project.Frames.FirstOrDefault(x => x.Effective == Verdict.Reject) : project.Frames.FirstOrDefault(x => x.Target.Contains("1432"));
        if (frame == null) return;
        sessions.SelectedItem = frame.Session; filter.SelectedIndex = rejected ? 2 : 0; spatial.IsChecked = rejected; compare.IsChecked = rejected;
        frames.SelectedItem = frame; Select(frame);
    }

    public void CaptureExposure(string filename)
    {
        if (project == null) return;
        // First throws when no frame name contains the given text, ignoring case.
        Frame frame = project.Frames.First(x => x.Name.Contains(filename, StringComparison.OrdinalIgnoreCase));
        sessions.SelectedItem = frame.Session; filter.SelectedIndex = 0; spatial.IsChecked = false; compare.IsChecked = false; previewMode.SelectedIndex = 0; frames.SelectedItem = frame; Select(frame);
    }

    /// <summary>
    /// Completes once both the main preview and the comparison preview have finished loading.
    /// </summary>
    public Task WaitForPreviews() => Task.WhenAll(preview.Loading, comparison.Loading);

    public void CaptureMetric(string name)
    {
        // Looks up the metric by its exact name; an unknown name throws instead of leaving the
        // selection unchanged.
        int index = Array.FindIndex(QualityChart.Metrics, m => m.Name == name);
        if (index < 0) throw new ArgumentException("Unknown quality metric", nameof(name));
        metric.SelectedIndex = index;
    }

    public void CapturePreviewMode(int mode)
    {
        // Only modes 0 and 1 are accepted.
        if (mode is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(mode));
        previewMode.SelectedIndex = mode;
    }
}
