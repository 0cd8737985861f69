using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalmeRex.Engine;
using System;
using System.Collections.Generic;
using System.Threading;

namespace GalmeRex.Desktop;

public sealed partial class MainWindow : Window
{
    Project? project;
    string? projectDirectory;
    /// <summary>
    /// Replaced for each analysis run so that Stop cancels only the run in progress.
    /// </summary>
    CancellationTokenSource? cancellation;
    /// <summary>
    /// Flags that guard against re-entry: a refresh or save already running is not started again by
    /// events it raises.
    /// </summary>
    bool busy, refreshing, saving;
    /// <summary>
    /// Allows one save at a time; a second save waits here instead of writing the project file
    /// alongside the first.
    /// </summary>
    readonly SemaphoreSlim saveGate = new(1, 1);
    readonly ComboBox sessions = new() { Width = 292 };
    readonly ListBox frames = new() { Width = 292 };
    /// <summary>
    /// The last entry is the label for frames with no verdict yet, so the list offers every verdict
    /// state plus all frames.
    /// </summary>
    readonly ComboBox filter = Box(["All frames", TakeLabel(Verdict.Keep), TakeLabel(Verdict.Review), TakeLabel(Verdict.Reject), TakeLabel(null)]);
    readonly ComboBox sort = Box(["Capture order", "Metric: Best", "Metric: Worst"]);
    readonly ComboBox metric = Box(["Metric: FWHM", "Metric: HFR", "Metric: ECC"]);
    readonly QualityChart chart = new();
    readonly PreviewViewport viewport = new();
    readonly ExposureView preview = new();
    readonly ExposureView comparison = new();
    readonly Button resetView = new() { Content = "Fit", IsEnabled = false };
    readonly Button inspectElongation = new() { Content = "Target", IsEnabled = false };
    /// <summary>
    /// Memory use is polled every 1.5 seconds rather than on each change.
    /// </summary>
    readonly DispatcherTimer memoryTimer = new() { Interval = TimeSpan.FromSeconds(1.5) };
    StarInspector? starInspector;
    readonly Border previewPanel = new() { ClipToBounds = true };
    readonly Border comparisonBorder;
    readonly Border previewControls;
    readonly ComboBox previewMode = Box(["Original", "Analyzed"]);
    /// <summary>
    /// Stretch is a signed offset around zero; the starting value of .25 brightens slightly, and
    /// the range stays within ±1.5.
    /// </summary>
    readonly Slider displayStretch = new() { Minimum = -1.5, Maximum = 1.5, Value = .25, Width = 118 };
    readonly StackPanel inspector = new();
    readonly Grid previewWorkspace = new();
    readonly Border details = new() { CornerRadius = new(5), BorderBrush = Brush("#2D3340"), BorderThickness = new(1), Padding = new(8), Background = Brush("#10151D") };
    readonly TextBlock queueTitle = new() { FontSize = 15, FontWeight = Avalonia.Media.FontWeight.SemiBold }, position = Small(), stretchValue = Small(), exposureName = Small(), exposureStatus = new() { Foreground = Brush("#B8C1CE"), FontSize = 11, TextWrapping = TextWrapping.Wrap },
        title = new() { FontSize = 17, FontWeight = Avalonia.Media.FontWeight.SemiBold }, subtitle = Small(), status = new() { Foreground = Brush("#CAD2DF") },
        memoryUsage = new() { Width = 236, FontSize = 11, Foreground = Brush("#8D98AA"), TextTrimming = TextTrimming.CharacterEllipsis },
        keep = Small(), review = Small(), reject = Small(), integration = Small(), keepTime = Small(), reviewTime = Small(), rejectTime = Small(), totalTime = Small();
    readonly ProgressBar progress = new() { Height = 4 };
    readonly Button analyze = new() { Content = "Analyze queue", Width = 110 }, export = new() { Content = "Export", Width = 76 }, stop = new() { Content = "Stop", Width = 66 };
    readonly CheckBox spatial = new() { Content = "Spatial analysis (FITS WCS/HDU only)", Foreground = Brush("#CBD2DE") };
    readonly CheckBox compare = new() { Content = "Picture-in-picture comparison", Foreground = Brush("#CBD2DE"), IsEnabled = false };
    readonly ComboBox compareTarget = Box(["Reference vs analyzed", "Original vs analyzed", "Reference vs original"]);
    Frame? selected; List<Frame>? visible;
    /// <summary>
    /// Each entry records a frame with the verdict, note and review time it had before a change, so
    /// undo can restore all three together.
    /// </summary>
    readonly Stack<(Frame Frame, Verdict? Verdict, string? Note, DateTime? Reviewed)> undo = new();
    readonly AppUpdates updates = new();
    readonly Button settingsButton = new() { Content = "Settings", Width = 76 };
    readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    SettingsWindow? settingsWindow;
}
