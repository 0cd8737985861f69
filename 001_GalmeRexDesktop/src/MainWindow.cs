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
    readonly ComboBox filter, sort, metric;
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
    readonly ComboBox previewMode;
    /// <summary>
    /// Stretch is a signed offset around zero; the starting value of .25 brightens slightly, and
    /// the range stays within ±1.5.
    /// </summary>
    readonly Slider displayStretch = new() { Minimum = -1.5, Maximum = 1.5, Value = .25, Width = 118 };
    readonly StackPanel inspector = new();
    readonly Grid previewWorkspace = new();
    readonly Border details;
    readonly TextBlock queueTitle, position, stretchValue, exposureName, exposureStatus, title, subtitle, status, memoryUsage,
        keep, review, reject, integration, keepTime, reviewTime, rejectTime, totalTime;
    readonly ProgressBar progress = new() { Height = 4 };
    readonly Button analyze = new() { Content = "Analyze queue", Width = 110 }, export = new() { Content = "Export", Width = 76 }, stop = new() { Content = "Stop", Width = 66 };
    readonly CheckBox spatial, compare;
    readonly ComboBox compareTarget;
    Frame? selected; List<Frame>? visible;
    /// <summary>
    /// Each entry records a frame with the verdict, note and review time it had before a change, so
    /// undo can restore all three together.
    /// </summary>
    readonly Stack<(Frame Frame, Verdict? Override, string? Note, DateTime? ReviewedAt)> undo = new();
    readonly AppUpdates updates;
    readonly Button settingsButton = new() { Content = "Settings", Width = 76 };
    readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    SettingsWindow? settingsWindow;
}
