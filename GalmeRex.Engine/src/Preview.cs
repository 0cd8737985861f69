/*
 * Builds and caches small grey previews of image planes. Write shrinks a plane with Reduce to at
 * most 900 rows, then stores a short header plus deflate-compressed little-endian floats; Read
 * checks the header, the source fingerprint and a size limit before returning the plane. Prepare
 * derives black, white and midtone levels, and Render maps pixels through a midtone curve to
 * bytes.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace GalmeRex.Engine;

public sealed record PreviewPlane(int Width, int Height, float[] Pixels);
public sealed record PreviewDisplay(PreviewPlane Plane, double Black, double White, double Mid, bool Denoised = false);

public static class PreviewRenderer
{
    /// <summary>
    /// Marker at the start of each cache file; Read refuses any file whose first int differs.
    /// </summary>
    private const int Magic = 0x41504633;

    /// <summary>
    /// Averages each step-by-step block into one pixel and rounds the output size up, so edge
    /// blocks are partial: width 1000 with step 3 gives 334 columns, the last averaging one source
    /// column.
    /// </summary>
    public static PreviewPlane Reduce(ImagePlane image, int step)
    {
        var width = (image.Width + step - 1) / step;
        var height = (image.Height + step - 1) / step;
        var pixels = new float[width * height];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            double sum = 0;
            var count = 0;
            for (var yy = y * step; yy < Math.Min((y + 1) * step, image.Height); yy++)
            for (var xx = x * step; xx < Math.Min((x + 1) * step, image.Width); xx++)
            {
                sum += image.Pixels[yy * image.Width + xx];
                count++;
            }

            pixels[y * width + x] = (float)(sum / Math.Max(count, 1));
        }

        return new(width, height, pixels);
    }

    public static byte[] Render(PreviewPlane image, double target = .18)
        => Render(Prepare(image), target);

    public static PreviewDisplay Prepare(PreviewPlane image, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var luminance = image.Pixels.Select(v => (double)v).ToArray();
        var background = Robust.Median(luminance);
        var differences = new List<double>();
        for (var y = 0; y < image.Height; y++)
        for (var x = 0; x < image.Width - 1; x++)
            differences.Add(Math.Abs(image.Pixels[y * image.Width + x] - image.Pixels[y * image.Width + x + 1]));
        // Differences between neighbouring pixels largely cancel smooth background, so their
        // median follows pixel noise; the .001 floor keeps white at least 32.8 times .001 above
        // black.
        var noise = Math.Max(.001, Robust.Median(differences) / 0.953872);
        var black = background - 2.8 * noise;
        var white = Math.Max(Robust.Quantile(luminance, .9995), background + 30 * noise);
        // Worked example: background .10 and noise .01 give black .072, white at least .40, and
        // Mid about .085.
        return new(image, black, white, (background - black) / (white - black));
    }

    public static byte[] Render(PreviewDisplay display, double target = .18)
    {
        var stretch = Math.Clamp(target + (display.Denoised ? .07 : 0), .06, .48);
        var mid = display.Mid;
        // Gamma is chosen so a pixel at Mid lands on stretch: Mid .1 and stretch .25 give gamma
        // .25, and x=.1 then maps to .25; x=0 and x=1 map to 0 and 1.
        var gamma = mid * (stretch - 1) / ((2 * stretch - 1) * mid - stretch);
        var range = display.White - display.Black;
        var output = new byte[display.Plane.Pixels.Length];
        for (var index = 0; index < output.Length; index++)
        {
            var x = Math.Clamp((display.Plane.Pixels[index] - display.Black) / range, 0, 1);
            var v = (gamma - 1) * x / ((2 * gamma - 1) * x - gamma);
            output[index] = (byte)Math.Clamp(255 * v, 0, 255);
        }

        return output;
    }

    public static void Write(ImagePlane image, string path, Frame? frame = null)
    {
        // Stride is the ceiling of height/900, so 3000 rows give stride 4 and a 750-row preview.
        var stride = Math.Max(1, (image.Height + 899) / 900);
        var plane = Reduce(image, stride);
        var temporary = path + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        try
        {
            // The target path is replaced only after the whole temporary file is written; finally
            // removes the temporary file if anything failed before the move.
            using (var raw = File.Create(temporary))
            {
                using (var header = new BinaryWriter(raw, System.Text.Encoding.UTF8, true))
                {
                    header.Write(Magic);
                    header.Write(frame?.Length ?? 0L);
                    header.Write(frame?.Modified ?? 0L);
                    header.Write(plane.Width);
                    header.Write(plane.Height);
                }
                using var compressed = new DeflateStream(raw, CompressionLevel.Fastest, true);
                // BinaryWriter writes floats little-endian, so both branches produce the same
                // bytes.
                if (BitConverter.IsLittleEndian)
                    compressed.Write(MemoryMarshal.AsBytes(plane.Pixels.AsSpan()));
                else
                {
                    using var writer = new BinaryWriter(compressed);
                    foreach (var value in plane.Pixels) writer.Write(value);
                }
            }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static PreviewPlane Read(string path, Frame? frame = null)
    {
        using var raw = File.OpenRead(path);
        using var header = new BinaryReader(raw, System.Text.Encoding.UTF8, true);
        if (header.ReadInt32() != Magic) throw new InvalidDataException("Outdated preview cache");
        var length = header.ReadInt64();
        var modified = header.ReadInt64();
        if (frame is not null && (length != frame.Length || modified != frame.Modified))
            throw new InvalidDataException("Preview source fingerprint changed");
        var width = header.ReadInt32();
        var height = header.ReadInt32();
        // Checked before allocation: non-positive sizes or more than two million pixels are
        // rejected.
        if (width <= 0 || height <= 0 || (long)width * height > 2_000_000)
            throw new InvalidDataException("Preview dimensions exceed safety budget");
        var pixels = new float[width * height];
        using var compressed = new DeflateStream(raw, CompressionMode.Decompress);
        using var stream = new BinaryReader(compressed);
        if (BitConverter.IsLittleEndian)
            compressed.ReadExactly(MemoryMarshal.AsBytes(pixels.AsSpan()));
        else for (var index = 0; index < pixels.Length; index++) pixels[index] = stream.ReadSingle();
        if (pixels.Any(v => !float.IsFinite(v))) throw new InvalidDataException("Nonfinite preview");
        return new(width, height, pixels);
    }
}
