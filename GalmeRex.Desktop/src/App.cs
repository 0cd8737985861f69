/*
 * Sets up the application theme and picks how the app starts from its command-line arguments.
 * Initialize forces the dark Fluent theme and gives every listed accent key one color. At startup
 * a leading flag can choose a star inspector window, a UI verification run, a screenshot of the
 * settings window, a screenshot or smoke test of a loaded project, or a normal window that opens a
 * project. Every scripted mode runs once the main window has opened, then shuts down: exit code 0
 * on success, or 1 after writing the exception text to a file.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using GalmeRex.Engine;
using System.Globalization;
using System.IO;

namespace GalmeRex.Desktop;
public sealed class App : Avalonia.Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        // All seven accent keys get the same color, so anything drawn in any accent shade looks
        // the same.
        foreach (var key in new[] { "SystemAccentColor", "SystemAccentColorLight1", "SystemAccentColorLight2", "SystemAccentColorLight3", "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorDark3" })
            Resources[key] = Color.Parse("#343638");
    }
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Expects a project path, a value passed on to StarInspector, and a frame-name
            // fragment. First throws if no frame name contains the fragment, ignoring case.
            if (Program.Arguments.Length >= 4 && Program.Arguments[0] == "--capture-stars")
            {
                var project = Path.GetFullPath(Program.Arguments[1]);
                var loaded = ProjectStore.Load(project);
                var frame = loaded.Frames.First(f => f.Name.Contains(Program.Arguments[3], StringComparison.OrdinalIgnoreCase));
                desktop.MainWindow = new StarInspector(loaded, project, frame, Program.Arguments[2]);
                // Returns early so that MainWindow is never created for this mode.
                base.OnFrameworkInitializationCompleted();
                return;
            }
            var window = new MainWindow();
            desktop.MainWindow = window;
            if (Program.Arguments.Length >= 3 && Program.Arguments[0] == "--verify-ui")
            {
                window.Opened += async (_, _) =>
                {
                    // Arguments[2] is used as a directory: a failure writes error.txt inside it.
                    try { await window.VerifyInteractions(Program.Arguments[1], Program.Arguments[2]); desktop.Shutdown(); }
                    catch (Exception ex) { File.WriteAllText(Path.Combine(Program.Arguments[2], "error.txt"), ex.ToString()); desktop.Shutdown(1); }
                };
            }
            else if (Program.Arguments.Length >= 2 && Program.Arguments[0] == "--capture-settings")
            {
                window.Opened += async (_, _) =>
                {
                    try
                    {
                        // Optional Arguments[2] sets the width and Arguments[3] sets the render
                        // DPI, which defaults to 96. The output image path is Arguments[1], and on
                        // failure the error is written to that path plus ".error".
                        var settings = window.ShowSettings();
                        if (Program.Arguments.Length > 2) settings.Width = double.Parse(Program.Arguments[2], CultureInfo.InvariantCulture);
                        await Task.Delay(400);
                        var renderDpi = Program.Arguments.Length > 3 ? double.Parse(Program.Arguments[3], CultureInfo.InvariantCulture) : 96;
                        // The pixel size scales device-independent bounds by DPI/96. For example,
                        // a width of 760 at 144 DPI gives ceil(760 × 144 / 96) = 1140 pixels.
                        using var bitmap = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(settings.Bounds.Width * renderDpi / 96), (int)Math.Ceiling(settings.Bounds.Height * renderDpi / 96)), new Vector(renderDpi, renderDpi));
                        bitmap.Render(settings);
                        bitmap.Save(Program.Arguments[1]);
                        desktop.Shutdown();
                    }
                    catch (Exception ex) { File.WriteAllText(Program.Arguments[1] + ".error", ex.ToString()); desktop.Shutdown(1); }
                };
            }
            else if (Program.Arguments.Length >= 3 && Program.Arguments[0] is "--capture" or "--smoke")
            {
                window.Opened += async (_, _) =>
                {
                    try
                    {
                        window.LoadProject(Path.GetFullPath(Program.Arguments[1]));
                        if (Program.Arguments[0] == "--smoke")
                        { await window.SmokeTest(Program.Arguments[2]); desktop.Shutdown(); return; }
                        if (Program.Arguments.Length > 3)
                        {
                            // An optional Arguments[3] ending in ".fit" selects an exposure, "all"
                            // leaves the selection alone, "reject" captures the rejected
                            // selection, and any other value captures the other selection.
                            if (Program.Arguments[3].EndsWith(".fit", StringComparison.OrdinalIgnoreCase)) window.CaptureExposure(Program.Arguments[3]);
                            else if (Program.Arguments[3] != "all") window.CaptureSelection(Program.Arguments[3] == "reject");
                        }
                        var metric = Program.Arguments.FirstOrDefault(a => a.StartsWith("--metric="));
                        // The slice skips the 9 characters of "--metric="; the preview and DPI
                        // slices below skip 10 and 6 for their prefixes.
                        if (metric != null) window.CaptureMetric(metric[9..]);
                        var preview = Program.Arguments.FirstOrDefault(a => a.StartsWith("--preview="));
                        if (preview != null) window.CapturePreviewMode(int.Parse(preview[10..], CultureInfo.InvariantCulture));
                        // A numeric Arguments[4] resizes the window to that width with a fixed
                        // height of 740.
                        if (Program.Arguments.Length > 4 && double.TryParse(Program.Arguments[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var width)) { window.Width = width; window.Height = 740; }
                        await window.WaitForPreviews(); await Task.Delay(400);
                        if (window.Content is Avalonia.Controls.Control content)
                        {
                            var captureDpi = Program.Arguments.FirstOrDefault(a => a.StartsWith("--dpi="));
                            var renderDpi = captureDpi == null ? 96 : double.Parse(captureDpi[6..], CultureInfo.InvariantCulture);
                            // Any DPI outside 96–240 throws, and the catch below turns that into
                            // an error file and exit code 1.
                            if (renderDpi is < 96 or > 240) throw new ArgumentOutOfRangeException("dpi");
                            using var bitmap = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(window.Bounds.Width * renderDpi / 96), (int)Math.Ceiling(window.Bounds.Height * renderDpi / 96)), new Vector(renderDpi, renderDpi));
                            bitmap.Render(window);
                            bitmap.Save(Program.Arguments[2]);
                        }
                        desktop.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        File.WriteAllText(Program.Arguments[2] + ".error", ex.ToString()); desktop.Shutdown(1);
                    }
                };
            }
            else if (Program.Arguments.Length >= 2 && Program.Arguments[0] == "--project")
                window.Opened += (_, _) => window.LoadProject(Path.GetFullPath(Program.Arguments[1]));
        }
        // Reached on every path except star capture, including when no flag matched.
        base.OnFrameworkInitializationCompleted();
    }
}
