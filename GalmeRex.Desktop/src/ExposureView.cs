/*
 * Displays one exposure as a zoomable, pannable grayscale preview with optional sky-overlay and
 * region-flux overlays. Load resets the view and starts LoadCore, which reads a cached preview or
 * renders one from the source file. It also loads the overlay mask and then hands off to
 * RefreshDisplay, which builds the bitmap that Render draws through the shared viewport. Denoised
 * mode adds a second prepared display, loaded only after the base one exists. One static gate
 * serialises preview and denoise work across every instance.
 */
using System.Buffers;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using GalmeRex.Engine;

namespace GalmeRex.Desktop;

public sealed class ExposureView : Control, IDisposable
{
	private WriteableBitmap? bitmap;
	public Task Loading { get; private set; } = Task.CompletedTask;
	/// <summary>
	/// Count 1 and static, so across all views only one preview load or denoise runs at a time; the
	/// gate is not reentrant.
	/// </summary>
	private static readonly SemaphoreSlim LoadGate = new(1);
	private PreviewDisplay? frameDisplay, denoisedDisplay;
	/// <summary>
	/// Set after a denoise succeeds or fails, so it is not retried until Dispose clears it.
	/// </summary>
	private bool denoiseAttempted;
	public bool HasImage => bitmap is not null;
	public Frame? Frame { get; private set; }
	public bool Spatial { get; set; }
	public PreviewMode Mode { get; private set; }
	public bool HasDenoised => denoisedDisplay != null;
	private CancellationTokenSource? request;
	public double Stretch { get; set; } = 0.18;
	public string Caption { get; set; } = "";
	/// <summary>
	/// Empty means no overlay; the mask is only drawn when its length equals SkyModel.Count.
	/// </summary>
	private byte[] overlayMask = [];
	public PreviewViewport Viewport { get; }
	private string ModeNote => Mode == PreviewMode.Denoised ? (denoisedDisplay != null ? "Denoised preview" : denoiseAttempted ? "Denoising unavailable" : "Denoising…") : "";
	private string message = "Select an exposure";
	/// <summary>
	/// The image sits below the status lines present, e.g. caption, spatial line and mode note give
	/// a top of 26+22+20=68 and height Bounds.Height−68, never below 1.
	/// </summary>
	private Rect ImageArea => new(0, (Caption != "" ? 26 : 0) + (Spatial ? 22 : 0) + (ModeNote != "" ? 20 : 0), Math.Max(1, Bounds.Width),
		Math.Max(1, Bounds.Height - (Caption != "" ? 26 : 0) - (Spatial ? 22 : 0) - (ModeNote != "" ? 20 : 0)));
	public ExposureView() : this(new()) { }
	public ExposureView(PreviewViewport viewport)
	{
		Viewport = viewport;
		// Zoom and pan only change the viewport, so a redraw is all that is needed.
		Viewport.Changed += InvalidateVisual;
		ClipToBounds = true;
		RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.HighQuality);
		ToolTip.SetTip(this, "Scroll to zoom · Drag to pan · Reset view to fit");
		PointerWheelChanged += (_, e) =>
		{
			if (bitmap is null || !ImageArea.Contains(e.GetPosition(this)))
				return;
			// Handled only when the wheel is over a shown image, so elsewhere the event keeps
			// routing.
			Viewport.ZoomAt(e.Delta.Y, e.GetPosition(this), ImageArea, bitmap.Size);
			e.Handled = true;
		};
		PointerPressed += (_, e) =>
		{
			// Dragging requires an actual pointer-down on the image; a
			// button state carrying over from an unrelated click would
			// otherwise start a phantom pan.
			if (bitmap is null || !ImageArea.Contains(e.GetPosition(this))
				|| !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
				return;
			dragStart = e.GetPosition(this);
			dragPointer = e.Pointer;
			// Capture keeps move and release events coming while the pointer leaves the control
			// mid-drag.
			e.Pointer.Capture(this);
			Cursor = new(StandardCursorType.SizeAll);
			e.Handled = true;
		};
		PointerMoved += (_, e) =>
		{
			if (dragStart is not { } previous || bitmap is null)
				return;
			var point = e.GetPosition(this);
			Viewport.Drag(point - previous, ImageArea, bitmap.Size);
			// Storing the new point makes each move apply only the delta since the previous event.
			dragStart = point;
			e.Handled = true;
		};
		PointerReleased += (_, e) =>
		{
			if (dragStart is null)
				return;
			EndDrag();
			e.Handled = true;
		};
		PointerCaptureLost += (_, _) =>
		{
			// Capture is already gone here, so the state is cleared without calling Capture(null)
			// again.
			dragStart = null;
			dragPointer = null;
			Cursor = Cursor.Default;
		};
	}
	private Point? dragStart;
	private IPointer? dragPointer;
	private void EndDrag()
	{
		Cursor = Cursor.Default;
		dragStart = null;
		dragPointer?.Capture(null);
		dragPointer = null;
	}
	public void Load(string projectDirectory, Frame? f, IReadOnlyList<Frame>? frames = null)
	{
		// Cancels any earlier request first, so a slower previous load sees its token cancelled
		// and never overwrites this frame's state.
		Dispose();
		Frame = f;
		message = f is null ? "Select an exposure" : "Loading preview…";
		InvalidateVisual();
		if (f is null)
		{
			Loading = Task.CompletedTask;
			return;
		}
		request = new();
		// Callers and SetMode can await Loading to know when the preview is ready; null frames
		// become an empty list.
		Loading = LoadCore(projectDirectory, f, frames ?? [], request.Token);
	}
	private async Task LoadCore(string directory, Frame f, IReadOnlyList<Frame> frames, CancellationToken token)
	{
		try
		{
			await LoadGate.WaitAsync(token);
			(PreviewDisplay, byte[]) loaded;
			try
			{
				loaded = await Task.Run(async () =>
				{
					var path = ProjectStore.PreviewPath(directory, f);
					PreviewPlane? plane = null;
					var source = new FileInfo(f.Path);
					// Length and write time must still match the values recorded for the frame;
					// otherwise the error text replaces the preview.
					if (!source.Exists || source.Length != f.Length || source.LastWriteTimeUtc.Ticks != f.Modified)
						throw new IOException("Source changed; reanalyze before inspecting");
					try
					{
						// A cached preview is tried first; an IOException while reading it falls
						// back to re-rendering from the source.
						if (File.Exists(path))
							plane = PreviewRenderer.Read(path, f);
					}
					catch (IOException) { }
					if (plane is null)
					{
						// Reserves an estimated memory budget, doubled in weight when Bayer is
						// non-empty, and releases it when this block ends.
						using var _ = await ResourcePolicy.Acquire(ResourcePolicy.EstimateFrameBytes(f.Width, f.Height, f.Bayer != "" ? 2 : 1), token);
						var image = Fits.Read(f.Path, token);
						token.ThrowIfCancellationRequested();
						// Writes the preview file and reads it back, so the next load of this
						// frame hits the cache.
						Fits.Preview(image, path, f);
						plane = PreviewRenderer.Read(path, f);
					}
					token.ThrowIfCancellationRequested();
					return (PreviewRenderer.Prepare(plane, token), SkyOverlay.LoadMask(directory, f, frames, token));
				}, token);
			}
			finally { LoadGate.Release(); }
			// A load superseded during the background work stops here without touching fields.
			token.ThrowIfCancellationRequested();
			frameDisplay = loaded.Item1;
			overlayMask = loaded.Item2;
			RefreshDisplay();
			if (Mode == PreviewMode.Denoised)
				await LoadDenoised(token);
		}
		catch (OperationCanceledException) { }
		catch (Exception exception)
		{
			// Errors from a cancelled request are dropped so they cannot overwrite a newer frame's
			// message.
			if (!token.IsCancellationRequested)
			{
				message = "Preview unavailable: " + exception.Message;
				InvalidateVisual();
			}
		}
	}
	public void SetMode(PreviewMode mode)
	{
		Mode = mode;
		RefreshDisplay();
		InvalidateVisual();
		if (mode == PreviewMode.Denoised && !denoiseAttempted && request is { } r)
		{
			// Chained after the current load so the base display exists before denoising; with no
			// request, nothing is loaded.
			Loading = LoadDenoisedAfter(Loading, r.Token);
		}
	}
	private async Task LoadDenoisedAfter(Task previous, CancellationToken token)
	{
		await previous;
		if (!token.IsCancellationRequested)
			await LoadDenoised(token);
	}
	private async Task LoadDenoised(CancellationToken token)
	{
		try
		{
			await LoadGate.WaitAsync(token);
			try
			{
				// Rechecked under the gate because LoadCore and SetMode can both queue a denoise;
				// a failed base load leaves nothing to denoise.
				if (denoiseAttempted || frameDisplay is not { } sourcePreview)
					return;
				var rendered = await Task.Run(async () =>
				{
					// Fixed base plus 40 bytes per preview pixel, e.g. a 1000×1000 plane reserves
					// 67,108,864 + 40,000,000 bytes.
					using var _ = await ResourcePolicy.Acquire(67108864L
						+ (long)sourcePreview.Plane.Pixels.Length * 40, token);
					return DenoisedPreview.Prepare(sourcePreview, token);
				}, token);
				token.ThrowIfCancellationRequested();
				denoisedDisplay = rendered;
				denoiseAttempted = true;
				RefreshDisplay();
				InvalidateVisual();
			}
			finally { LoadGate.Release(); }
		}
		catch (OperationCanceledException) { }
		catch (Exception)
		{
			if (!token.IsCancellationRequested)
			{
				// A failure still counts as attempted, so the note reads "Denoising unavailable"
				// and no retry happens.
				denoiseAttempted = true;
				RefreshDisplay();
				InvalidateVisual();
			}
		}
	}
	public void RefreshDisplay()
	{
		// Falls back to the base display until a denoised one exists.
		var render = Mode == PreviewMode.Denoised && denoisedDisplay != null ? denoisedDisplay : frameDisplay;
		if (render is null)
			return;
		var pixels = PreviewRenderer.Render(render, Stretch);
		var width = render.Plane.Width;
		var height = render.Plane.Height;
		// A fresh bitmap is built each refresh because size can change between displays.
		bitmap?.Dispose();
		bitmap = new(new PixelSize(width, height), new(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
		using var buffer = bitmap.Lock();
		var row = new byte[width * 4];
		for (var y = 0; y < height; y++)
		{
			for (var x = 0; x < width; x++)
			{
				var gray = pixels[y * width + x];
				row[x * 4] = gray;
				row[x * 4 + 1] = gray;
				row[x * 4 + 2] = gray;
				row[x * 4 + 3] = 255;
			}
			// Each row is copied at the bitmap's own RowBytes stride, which can exceed width×4.
			System.Runtime.InteropServices.Marshal.Copy(row, 0, buffer.Address + y * buffer.RowBytes, row.Length);
		}
		InvalidateVisual();
	}
	public override void Render(DrawingContext c)
	{
		base.Render(c);
		c.FillRectangle(Palette.Background, new(Bounds.Size));
		if (bitmap is null)
		{
			c.DrawText(new(message, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
				new Typeface("Inter"), 13, Palette.Muted) { MaxTextWidth = Math.Max(100, Bounds.Width - 32) }, new(16, 20));
			return;
		}
		var captionHeight = Caption != "" ? 26 : 0;
		var statusHeight = captionHeight + (Spatial ? 22 : 0);
		if (captionHeight > 0)
			c.DrawText(new($"{Caption} · {Frame?.Time}", System.Globalization.CultureInfo.CurrentCulture,
				FlowDirection.LeftToRight, new Typeface("Inter"), 10, Palette.Muted), new(8, 7));
		if (Spatial)
			c.DrawText(new(overlayMask.Length == SkyModel.Count ? "Pink: excess sky · Grid: stellar flux"
					: "Sky overlay unavailable · cached reference required",
				System.Globalization.CultureInfo.CurrentCulture,
				FlowDirection.LeftToRight, new Typeface("Inter"), 10, Palette.Muted)
			{
				MaxTextWidth = Math.Max(1, Bounds.Width - 16)
			}, new(8, captionHeight + 5));
		if (ModeNote != "")
			c.DrawText(new(ModeNote, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
				new Typeface("Inter"), 10, Palette.Muted) { MaxTextWidth = Math.Max(1, Bounds.Width - 16) }, new(8, statusHeight + 4));
		using var clip = c.PushClip(ImageArea);
		var display = Viewport.ImageRect(ImageArea, bitmap.Size);
		var source = new Rect(bitmap.Size);
		var width = display.Width;
		var height = display.Height;
		c.DrawImage(bitmap, source, display);
		if (Spatial && Frame is { Alignment.Length: 4 } frame)
		{
			var aspect = (double)frame.Height / frame.Width;
			var matrix = frame.Alignment;
			// Maps fractions of the frame (0–1) onto screen; y is scaled by aspect so the rotation
			// works in square units, e.g. Alignment [1,0,0,0] maps (0.5,0.5) to the centre of
			// display.
			Point Map(double pixelX, double pixelY) => new(
				display.X + (matrix[0] * pixelX - matrix[1] * pixelY * aspect + matrix[2]) * width,
				display.Y + (matrix[1] * pixelX + matrix[0] * pixelY * aspect + matrix[3]) / aspect * height);
			StreamGeometry Cell(double left, double top, double widthFraction, double heightFraction)
			{
				var geometry = new StreamGeometry();
				using var streamGeometryContext = geometry.Open();
				streamGeometryContext.BeginFigure(Map(left, top), true);
				streamGeometryContext.LineTo(Map(left + widthFraction, top));
				streamGeometryContext.LineTo(Map(left + widthFraction, top + heightFraction));
				streamGeometryContext.LineTo(Map(left, top + heightFraction));
				streamGeometryContext.EndFigure(true);
				return geometry;
			}
			using var overlayClip = c.PushClip(display);
			if (overlayMask.Length == SkyModel.Count)
				for (var index = 0; index < SkyModel.Count; index++)
					if (overlayMask[index] != 0)
					{
						// The mask is 24 columns wide and fills 40 rows, row-major, e.g. index 25
						// is column 1, row 1, at left 1/24, top 1/40.
						var cell = Cell(index % 24 / 24.0, index / 24 / 40.0, 1.0 / 24, 1.0 / 40);
						var brightness = overlayMask[index] / 255.0;
						// Opacity scales with the mask value, e.g. 255 gives alpha 105.
						var tint = Color.FromArgb((byte)Math.Round(105 * brightness), 245, 142, 155);
						c.DrawGeometry(new SolidColorBrush(tint), null, cell);
					}
			var values = frame.Baselines;
			for (var i = 0; i < 12; i++)
			{
				var baseline = values.GetValueOrDefault($"Region {i + 1}");
				// A missing or zero baseline gives ratio 1; flux 60 against baseline 100 gives
				// 0.6, drawn as Reject.
				var ratio = baseline > 0 ? frame.RegionFlux[i] / baseline : 1;
				// Under five confident stars means no evidence either way.
				var brush = frame.RegionMatches[i] < 5 ? Palette.Muted
					: ratio < .65 ? Palette.Reject : Palette.Keep;
				// Twelve regions form a 3×4 grid, row-major.
				c.DrawGeometry(null, new Pen(brush, .7), Cell(i % 3 / 3.0, i / 3 / 4.0, 1.0 / 3, 1.0 / 4));
			}
		}
	}
	public void Dispose()
	{
		// Clears every load, drag and display state so Load can reuse the same view.
		EndDrag();
		request?.Cancel();
		request?.Dispose();
		request = null;
		bitmap?.Dispose();
		bitmap = null;
		frameDisplay = denoisedDisplay = null;
		denoiseAttempted = false;
		overlayMask = [];
	}
}
