/*
 * Tracks zoom and pan for an image shown fitted inside an area, and raises Changed after every
 * change. Pan is measured in fractions of the fitted image size, not in pixels, so it stays valid
 * when the area is resized.
 */
using Avalonia;

namespace GalmeRex.Desktop;

public sealed class PreviewViewport
{
    public double Zoom { get; private set; } = 1;
    public Vector Pan { get; private set; }
    public event Action? Changed;
    public Rect ImageRect(Rect area, Size image)
    {
        // Fits the image to the area, then scales it by Zoom around the area's center. For
        // example, an 800×600 area with a 400×400 image gives fit 1.5 and a 600×600 rect at (100,
        // 0).
        var fit = Math.Min(area.Width / image.Width, area.Height / image.Height);
        var width = image.Width * fit;
        var height = image.Height * fit;
        return new Rect(area.Center.X - width * Zoom / 2 + Pan.X * width, area.Center.Y - height * Zoom / 2 + Pan.Y * height, width * Zoom, height * Zoom);
    }
    public void ZoomAt(double delta, Point pointer, Rect area, Size image)
    {
        var before = ImageRect(area, image);
        // Each wheel unit multiplies zoom by 1.2. Delta is limited to ±10, and zoom stays between
        // 1 and 16.
        var next = Math.Clamp(Zoom * Math.Pow(1.2, Math.Clamp(delta, -10, 10)), 1, 16);
        var scale = next / Zoom;
        Zoom = next;
        var after = ImageRect(area, image);
        var expected = new Point(pointer.X - (pointer.X - before.X) * scale, pointer.Y - (pointer.Y - before.Y) * scale);
        // Shifts pan so the image point under the pointer stays under it after rescaling.
        Pan += new Vector((expected.X - after.X) / (after.Width / Zoom), (expected.Y - after.Y) / (after.Height / Zoom));
        Clamp(); Changed?.Invoke();
    }
    public void Drag(Vector pixels, Rect area, Size image)
    {
        var rect = ImageRect(area, image);
        Pan += new Vector(pixels.X / (rect.Width / Zoom), pixels.Y / (rect.Height / Zoom));
        Clamp(); Changed?.Invoke();
    }
    /// <summary>
    /// Pan is limited to ±(Zoom − 1)/2. At zoom 1 it is forced to 0; at zoom 3 it can reach ±1.
    /// </summary>
    private void Clamp() => Pan = new Vector(Math.Clamp(Pan.X, -(Zoom - 1) / 2, (Zoom - 1) / 2), Math.Clamp(Pan.Y, -(Zoom - 1) / 2, (Zoom - 1) / 2));
    public void Reset() { Zoom = 1; Pan = new Vector(); Changed?.Invoke(); }
}
