/*
 * Shows a window that compares enlarged grayscale crops of the same stars in a selected frame and,
 * when available, an aligned peer exposure. Loading starts when the window opens, runs the pixel
 * read on a background task under a memory reservation, and then builds one grid row per star on
 * the UI thread. Closing the window cancels the shared token, and closing completes by disposing
 * every bitmap. When a capture path is given, the window renders itself to that file and shuts the
 * application down, with exit code 0 on success or 1 on error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalmeRex.Engine;

namespace GalmeRex.Desktop;

public sealed class StarInspector : Avalonia.Controls.Window
{
    /// <summary>
    /// The window owns these bitmaps. The crop views draw from them until the Closed handler
    /// disposes them.
    /// </summary>
    readonly List<WriteableBitmap> bitmaps = [];
    /// <summary>
    /// Closing cancels this source before Closed disposes it, so the pending read and the memory
    /// wait observe cancellation first.
    /// </summary>
    readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Stays null until the window opens. After that it lets a caller await the whole load, capture
    /// included.
    /// </summary>
    public Task? Loading { get; private set; }
    /// <summary>
    /// Becomes true only after every star row has been added.
    /// </summary>
    public bool HasDetail { get; private set; }
    public List<StarCropView> Crops { get; } = [];

    /// <summary>
    /// Expects row-major pixels holding size×size bytes. Each byte fills B, G and R with alpha 255,
    /// and each row goes to frame.Address + y·RowBytes because the stride can exceed size·4. For
    /// example, with size 3, pixel (2,1) is read from index 5 and written to bytes 8–11 of row 1.
    /// </summary>
    static WriteableBitmap Gray(byte[] pixels, int size)
    {
        var image = new WriteableBitmap(new(size, size), new(96, 96),
            Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
        // Disposing the lock at return releases the framebuffer.
        using var frame = image.Lock();
        var row = new byte[size * 4];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                byte value = pixels[y * size + x];
                row[4 * x] = row[4 * x + 1] = row[4 * x + 2] = value;
                row[4 * x + 3] = 255;
            }
            System.Runtime.InteropServices.Marshal.Copy(row, 0, frame.Address + y * frame.RowBytes, row.Length);
        }
        return image;
    }

    internal static TextBlock Detail(string text) => new()
    { Text = text, Foreground = Palette.Text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Margin = new(8, 0) };

    public StarInspector(
        Project project,
        string directory,
        Frame? selected,
        string? capture = null)
    {
        Closing += (_, _) => cancellation.Cancel();
        Closed += (_, _) =>
        {
            foreach (var bitmap in bitmaps) bitmap.Dispose();
            cancellation.Dispose();
        };
        var token = cancellation.Token;
        var panel = new Avalonia.Controls.StackPanel { Spacing = 14, Margin = new(22) };
        panel.Children.Add(new TextBlock { Text = "Loading stars…", Foreground = Palette.Muted });
        // Two 130-pixel crop columns beside the row numbers; the rows scroll, the text wraps.
        Title = $"Inspect elongation · {selected?.Name}";
        Width = 720; Height = 760; MinWidth = 660; MinHeight = 520;
        Content = new Avalonia.Controls.ScrollViewer { Content = panel, Background = Palette.Background, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // The load starts on Opened, so the window is already shown with the placeholder text.
        Opened += (_, _) => Loading = LoadAsync();
        async Task LoadAsync()
        {
            try
            {
                // The peer may be null, which means the second column stays empty.
                var peer = StellarDetail.Comparison(project, selected);
                StarDetail detail = await Task.Run(async () =>
                {
                    // Reserves the estimated bytes of one frame, doubled when a peer is read too.
                    // The third argument is 2 when Bayer is non-empty, otherwise 1. The
                    // reservation is released as soon as Read returns. The token also aborts the
                    // wait for the reservation.
                    using (await ResourcePolicy.Acquire(ResourcePolicy.EstimateFrameBytes(
                        selected!.Width, selected.Height, selected.Bayer != "" ? 2 : 1) * (peer is null ? 1L : 2), token))
                        return StellarDetail.Read(directory, selected, peer, token);
                }, token);
                // The continuation resumes on the UI thread, and a cancelled window must not be
                // rebuilt.
                token.ThrowIfCancellationRequested();
                panel.Children.Clear();
                panel.Children.Add(Palette.Label("Stellar elongation · enlarged source stars", 21));
                panel.Children.Add(new TextBlock { Text = "Blue outlines and long axes highlight the star shape; gold lines mark the short axes. Ellipticity is 1 − b/a: 0 is round, higher values are more elongated. Guides and crop values use source core moments. Frame values below summarize the strong stars across the image.", FontSize = 12, Foreground = Palette.Muted, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
                panel.Children.Add(new TextBlock { Text = "Pixels are enlarged without smoothing, with separate brightness normalization per crop. Bayer samples are combined 2×2. " + (peer is null
                    ? "No aligned KEEP exposure is available; showing the selected stars." : "Both columns show the same stars in aligned exposures. Judge transparency from the flux measurements."), FontSize = 12, Foreground = Palette.Muted, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
                var guides = new Avalonia.Controls.CheckBox { Content = "Show shape guides", IsChecked = true, FontSize = 12 };
                // ShowGuides is a plain property, so each crop has to be invalidated by hand to
                // redraw.
                guides.IsCheckedChanged += (_, _) =>
                {
                    foreach (var crop in Crops)
                    {
                        crop.ShowGuides = guides.IsChecked == true;
                        crop.InvalidateVisual();
                    }
                };
                panel.Children.Add(guides);
                // Column 0 holds the star number, column 1 the selected frame and column 2 the
                // peer.
                var columns = new Avalonia.Controls.Grid { ColumnDefinitions = new("45,*,*") };
                var title = Detail($"{selected!.Status} · {selected.Time} UTC\n{selected.Name}\nFWHM {selected.Fwhm:0.00} px · ellipticity {selected.Ellipticity:0.00}");
                Avalonia.Controls.Grid.SetColumn(title, 1); columns.Children.Add(title);
                if (peer is not null)
                {
                    var comparison = Detail($"{peer.Status} · {peer.Time} UTC\n{peer.Name}\nFWHM {peer.Fwhm:0.00} px · ellipticity {peer.Ellipticity:0.00}");
                    Avalonia.Controls.Grid.SetColumn(comparison, 2); columns.Children.Add(comparison);
                }
                panel.Children.Add(columns);
                foreach (var star in detail.Stars)
                {
                    var row = new Avalonia.Controls.Grid { ColumnDefinitions = new("45,*,*"), Margin = new(0, 6) };
                    row.Children.Add(Palette.Label($"{star.Number:00}", 12, Palette.Muted));
                    // Each crop is paired with its column. A null crop is skipped, which leaves
                    // that cell empty.
                    foreach (var sample in new[] { (star.Selected, 1), (star.Comparison, 2) })
                    {
                        if (sample.Item1 is null) continue;
                        // Added to the list so that Closed can dispose it.
                        var image = Gray(sample.Item1.Pixels, detail.Size); bitmaps.Add(image);
                        var view = new StarCropView(image, sample.Item1.Shape) { Width = 130, Height = 130, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
                        Crops.Add(view);
                        var cell = new Avalonia.Controls.StackPanel { Spacing = 5, Margin = new(8, 0) };
                        cell.Children.Add(view);
                        cell.Children.Add(Palette.Label(sample.Item1.Shape is { } shape ? $"Ellipticity {shape.Ellipticity:0.00}" : "Shape fit unavailable", 11, Palette.Muted));
                        Avalonia.Controls.Grid.SetColumn(cell, sample.Item2);
                        row.Children.Add(cell);
                    }
                    panel.Children.Add(row);
                }
                HasDetail = true;
                // Capture mode waits 200 ms so layout and rendering can settle. It then renders
                // the content at its current bounds at 96 DPI, saves it, and exits with code 0.
                // The cast assumes a classic desktop lifetime.
                if (capture is not null)
                {
                    await Task.Delay(200);
                    if (Content is Avalonia.Controls.Control content)
                    {
                        using var image = new Avalonia.Media.Imaging.RenderTargetBitmap(
                            new Avalonia.PixelSize((int)content.Bounds.Width, (int)content.Bounds.Height), new Avalonia.Vector(96, 96));
                        image.Render(content); image.Save(capture);
                    }
                    (Avalonia.Application.Current!.ApplicationLifetime as
                        Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)!.Shutdown(0);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                // Any other failure replaces the rows with the message. In capture mode it also
                // writes the full exception beside the capture path with ".error" appended and
                // exits with code 1.
                panel.Children.Clear();
                panel.Children.Add(new TextBlock { Text = "Star detail unavailable: " + error.Message, Foreground = Palette.Muted, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
                if (capture is not null)
                {
                    File.WriteAllText(capture + ".error", error.ToString());
                    (Avalonia.Application.Current!.ApplicationLifetime as
                        Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)!.Shutdown(1);
                }
            }
        }
    }
}

/// <summary>
/// Draws one crop stretched to its bounds and, when shape guides are on and a shape exists,
/// overlays the fitted ellipse with its long and short axes.
/// </summary>
public sealed class StarCropView : Avalonia.Controls.Control
{
    readonly WriteableBitmap bitmap;
    public StarShape? Shape { get; }
    public bool ShowGuides { get; set; } = true;

    public StarCropView(WriteableBitmap bitmap, StarShape? shape)
    {
        this.bitmap = bitmap;
        Shape = shape;
        // Nearest-neighbour sampling keeps the source pixels as hard-edged blocks when a small
        // crop is enlarged to 130 px.
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.None);
        ClipToBounds = true;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        context.DrawImage(bitmap, new(bitmap.Size), new(Bounds.Size));
        if (!ShowGuides || Shape is not { } shape) return;
        // Only the width is used, so square bounds over a square bitmap are assumed. For example,
        // a 26-pixel crop in a 130-pixel view gives a scale of 5.
        double scale = Bounds.Width / bitmap.Size.Width;
        double cos = Math.Cos(shape.Angle), sin = Math.Sin(shape.Angle);
        // Rotates a point given along the major and minor axes by Angle in radians, moves it to
        // the shape centre in bitmap pixels, and scales it to view pixels.
        Avalonia.Point Map(double x, double y) => new(
            (shape.X + cos * x - sin * y) * scale,
            (shape.Y + sin * x + cos * y) * scale);
        // Major and Minor are full axis lengths, halved here to the semi-axes.
        double a = shape.Major / 2, b = shape.Minor / 2;
        var ellipse = new Avalonia.Media.StreamGeometry();
        using (var geometry = ellipse.Open())
        {
            geometry.BeginFigure(Map(a, 0), false);
            // 64 steps of π/32 cover the full turn. The last point returns to (a, 0), and
            // EndFigure closes the outline.
            for (int i = 1; i <= 64; i++)
            {
                double angle = i * Math.PI / 32;
                geometry.LineTo(Map(a * Math.Cos(angle), b * Math.Sin(angle)));
            }
            geometry.EndFigure(true);
        }
        context.DrawGeometry(null, new Pen(Palette.Progress, 1.2), ellipse);
        // The long axis is drawn in the outline colour, and the short axis in the Review colour
        // below.
        context.DrawLine(new Pen(Palette.Progress, 1.2), Map(-a, 0), Map(a, 0));
        context.DrawLine(new Pen(Palette.Review, 1d), Map(0, -b), Map(0, b));
    }
}
