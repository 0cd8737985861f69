/*
 * Holds the main window's state as fields: the open Project and its directory, a cancellation
 * source, three flags, a save semaphore, the session, frame, chart, preview, comparison and totals
 * controls, the selected and visible frames, an undo stack, update support and two dispatcher
 * timers.
 */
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
    /// <summary>
    /// Not readonly and nullable, so the project and its directory can be replaced or cleared after
    /// construction.
    /// </summary>
    Project? project;
    string? projectDirectory;
    CancellationTokenSource? cancellation;
    bool busy, refreshing, saving;
    readonly SemaphoreSlim saveGate;
    readonly ComboBox sessions;
    readonly ListBox frames;
    readonly ComboBox filter, sort, metric;
    readonly QualityChart chart;
    readonly PreviewViewport viewport;
    readonly ExposureView preview;
    readonly ExposureView comparison;
    readonly Button resetView;
    readonly Button inspectElongation;
    /// <summary>
    /// Memory use is polled every second rather than on each change.
    /// </summary>
    readonly DispatcherTimer memoryTimer;
    StarInspector? starInspector;
    readonly Border previewPanel;
    readonly Border comparisonBorder;
    readonly Border previewControls;
    readonly ComboBox previewMode;
    /// <summary>
    /// Stretch is the preview brightness that the sky background is mapped to, from .08 to .4; it
    /// starts at .18.
    /// </summary>
    readonly Slider displayStretch;
    readonly StackPanel inspector;
    readonly Grid previewWorkspace;
    readonly Border details;
    readonly TextBlock queueTitle, position, stretchValue, exposureName, exposureStatus, title, subtitle, status, memoryUsage,
        keep, review, reject, integration, keepTime, reviewTime, rejectTime, totalTime;
    readonly ProgressBar progress;
    readonly Button analyze, export, stop;
    readonly CheckBox spatial, compare;
    readonly ComboBox compareTarget;
    Frame? selected; List<Frame>? visible;
    /// <summary>
    /// Each undo entry pairs a Frame with a nullable Verdict override, note and review time, so a
    /// null in any of the three can itself be restored.
    /// </summary>
    readonly Stack<(Frame Frame, Verdict? Override, string? Note, DateTime? ReviewedAt)> undo;
    readonly AppUpdates updates;
    readonly Button settingsButton;
    readonly DispatcherTimer updateTimer;
    /// <summary>
    /// Like starInspector, this window is nullable and reassignable, unlike the readonly controls.
    /// </summary>
    SettingsWindow? settingsWindow;
}
