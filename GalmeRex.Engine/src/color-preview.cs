/*
 * Builds a reduced color preview from a Bayer-mosaic FITS frame, caches it as a compressed binary
 * file and turns it into tinted display pixels. ReadFits sums the red, green and blue samples of
 * each 2x2 Bayer cell into square bins and averages them. Write and Read store and reload those
 * planes behind a header that fingerprints the source frame by length and modification value.
 * Prepare derives luminance plus per-channel chroma, with neutral gray removed, and a noise-based
 * threshold. Render then tints the grayscale rendering by that chroma.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace GalmeRex.Engine;

/// <summary>Demand-materialized color preview of a Bayer frame.</summary>
public sealed record ColorPreviewPlane(int Width, int Height, float[] Red, float[] Green, float[] Blue);

public sealed record ColorPreviewDisplay(PreviewDisplay Luminance, float[][] Chroma, double ChromaThreshold);

public static class ColorPreview
{
    /// <summary>
    /// Leading tag written by Write and compared by Read; changing it makes every existing cache
    /// file fail to load.
    /// </summary>
    private const int Magic = 0x41504331;

    /// <summary>
    /// Returns null when BAYERPAT is missing or not a known layout, so monochrome frames get no
    /// color preview; other unsupported input throws.
    /// </summary>
    public static ColorPreviewPlane? ReadFits(string path, CancellationToken ct = default)
    {
        using FileStream stream = File.OpenRead(path);
        var (header, _) = Fits.ReadHeader(stream);
        string pattern = header.GetValueOrDefault("BAYERPAT", "").Trim().ToUpperInvariant();
        // Each layout string is read as a 2x2 cell, with the color at row r, column c found at
        // index r*2+c.
        if (pattern is not ("RGGB" or "GRBG" or "GBRG" or "BGGR")) return null;
        int width = (int)D("NAXIS1"), height = (int)D("NAXIS2"), bits = (int)D("BITPIX");
        if (D("NAXIS") != 2 || width < 32 || height < 32 || (long)width * height > 100_000_000)
            throw new InvalidDataException("Unsupported color preview dimensions");
        if (bits is not 8 and not 16 and not 32 and not -32 and not -64)
            throw new InvalidDataException("Unsupported FITS BITPIX");
        int bytes = Math.Abs(bits) / 8, halfWidth = width / 2, halfHeight = height / 2;
        // Bin size keeps output near 900 rows and about two million cells. For a 6000x4000 frame
        // the half sizes are 3000x2000; the terms are 3 and ceil(1.73)=2, so bins are 3 cells
        // wide, giving 1000x667 output.
        int pixelsPerBin = Math.Max((halfHeight + 899) / 900, (int)Math.Ceiling(Math.Sqrt((double)halfWidth * halfHeight / 2_000_000)));
        int outWidth = (halfWidth + pixelsPerBin - 1) / pixelsPerBin, outHeight = (halfHeight + pixelsPerBin - 1) / pixelsPerBin;
        // Only whole row pairs are read later, so an odd last row and column are ignored.
        if (stream.Length - stream.Position < (long)width * height * bytes) throw new InvalidDataException("Truncated FITS pixels");
        double zero = D("BZERO"), scale = D("BSCALE", 1);
        // Offsets fold to 0 or 1 even when negative: -1 gives (-1+2)%2 = 1.
        int xOff = ((int)D("XBAYROFF") % 2 + 2) % 2, yOff = ((int)D("YBAYROFF") % 2 + 2) % 2;
        double[][] sums = [new double[outWidth * outHeight], new double[outWidth * outHeight], new double[outWidth * outHeight]];
        // One read holds two full image rows, which is exactly one row of Bayer cells.
        byte[] rowBytes = new byte[width * bytes * 2];
        for (int twoRows = 0; twoRows < halfHeight; twoRows++)
        {
            ct.ThrowIfCancellationRequested();
            stream.ReadExactly(rowBytes);
            for (int halfCol = 0; halfCol < halfWidth; halfCol++)
            for (int rowInPair = 0; rowInPair < 2; rowInPair++)
            for (int colInPair = 0; colInPair < 2; colInPair++)
            {
                // Sample at column halfCol*2+colInPair of the pair's upper or lower row, times the
                // sample size.
                var raw = rowBytes.AsSpan((rowInPair * width + halfCol * 2 + colInPair) * bytes, bytes);
                // FITS stores pixels big-endian; 8-bit samples are unsigned, the others signed.
                // BSCALE and BZERO then give physical values.
                double value = (bits switch
                {
                    8 => raw[0],
                    16 => BinaryPrimitives.ReadInt16BigEndian(raw),
                    32 => BinaryPrimitives.ReadInt32BigEndian(raw),
                    -32 => BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(raw)),
                    _ => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(raw))
                }) * scale + zero;
                // Values must fit a float because the output planes are float arrays.
                if (!double.IsFinite(value) || Math.Abs(value) > float.MaxValue) throw new InvalidDataException("Nonfinite color preview");
                int rowPattern = (rowInPair + yOff) % 2, colPattern = (colInPair + xOff) % 2;
                char color = pattern[rowPattern * 2 + colPattern];
                // Green counts twice per cell, which the averaging step compensates for.
                int channel = color == 'G' ? 1 : color == 'R' ? 0 : 2;
                // Bins are indexed by Bayer cell position, not by raw pixel position.
                int index = twoRows / pixelsPerBin * outWidth + halfCol / pixelsPerBin;
                sums[channel][index] += value;
            }
        }
        float[][] output = [new float[outWidth * outHeight], new float[outWidth * outHeight], new float[outWidth * outHeight]];
        for (int aggregateRow = 0; aggregateRow < outHeight; aggregateRow++)
        for (int aggregateColumn = 0; aggregateColumn < outWidth; aggregateColumn++)
        {
            int index = aggregateRow * outWidth + aggregateColumn;
            // Counts the cells actually inside the bin, clipped at the right and bottom edges.
            // With halfHeight 2000 and bins 3 wide, the last bin row spans min(2001,2000)-1998 = 2
            // cells.
            int count = (Math.Min((aggregateRow + 1) * pixelsPerBin, halfHeight) - aggregateRow * pixelsPerBin) *
                        (Math.Min((aggregateColumn + 1) * pixelsPerBin, halfWidth) - aggregateColumn * pixelsPerBin);
            // Green sums are halved because each cell contributes two green samples.
            for (int channel = 0; channel < 3; channel++) output[channel][index] = (float)(sums[channel][index] / (count * (channel == 1 ? 2 : 1)));
        }
        return new ColorPreviewPlane(outWidth, outHeight, output[0], output[1], output[2]);

        // Accepts Fortran-style D exponents; a missing or unparsable key yields the fallback, so
        // BSCALE defaults to 1 and the others to 0.
        double D(string key, double fallback = 0) =>
            header.TryGetValue(key, out var text) && double.TryParse(text.Replace('D', 'E'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    }

    public static ColorPreviewDisplay Prepare(ColorPreviewPlane color, CancellationToken ct = default)
    {
        int n = color.Width * color.Height;
        float[][] raw = [color.Red, color.Green, color.Blue];
        var filtered = new float[3][];
        var noise = new double[3];
        var luminance = new float[n];
        // Luminance is the plain mean of the three averaged channels.
        for (int i = 0; i < n; i++) luminance[i] = (float)(((double)color.Red[i] + color.Green[i] + color.Blue[i]) / 3d);
        for (int channel = 0; channel < 3; channel++)
        {
            var differences = new List<double>();
            for (int row = 0; row < color.Height; row++)
            for (int column = 0; column < color.Width - 1; column++)
                differences.Add(Math.Abs(raw[channel][row * color.Width + column] - raw[channel][row * color.Width + column + 1]));
            // Noise per channel comes from the median absolute difference between horizontal
            // neighbors, divided by a fixed constant.
            noise[channel] = Robust.Median(differences) / 0.953872;
            filtered[channel] = PreviewRenderer.Smooth(new PreviewPlane(color.Width, color.Height, raw[channel]), 12, ct).Pixels;
            // Subtracting the median of the smoothed channel moves its typical background to zero.
            double background = Robust.Median(filtered[channel].Select(v => (double)v));
            for (int i = 0; i < n; i++) filtered[channel][i] -= (float)background;
        }
        for (int i = 0; i < n; i++)
        {
            // Removing the per-pixel mean of the three channels leaves only color difference, so
            // the chroma values at each pixel sum to zero.
            float neutral = (filtered[0][i] + filtered[1][i] + filtered[2][i]) / 3;
            for (int channel = 0; channel < 3; channel++) filtered[channel][i] -= neutral;
        }
        // The threshold is the mean noise scaled by .065*2.5, never below .001.
        return new ColorPreviewDisplay(PreviewRenderer.Prepare(new PreviewPlane(color.Width, color.Height, luminance), true, ct), filtered, Math.Max(.001, noise.Average() * .065 * 2.5));
    }

    public static byte[] Render(ColorPreviewDisplay display, double target = .18)
    {
        // Gray is indexed alongside the chroma planes, so its length must match the plane's pixel
        // count.
        byte[] gray = PreviewRenderer.Render(display.Luminance, target, false);
        byte[] rgba = new byte[gray.Length * 4];
        for (int i = 0; i < gray.Length; i++)
        {
            double chroma = Math.Max(Math.Abs(display.Chroma[0][i]), Math.Max(Math.Abs(display.Chroma[1][i]), Math.Abs(display.Chroma[2][i])));
            // Weight is zero at or below the threshold and rises toward 1; chroma at twice the
            // threshold gives 1-0.25 = 0.75.
            double weight = chroma > display.ChromaThreshold ? 1 - Math.Pow(display.ChromaThreshold / chroma, 2) : 0;
            // The floor keeps the division below finite for pixels at or under the black level.
            double luma = Math.Max(.001, display.Luminance.Plane.Pixels[i] - display.Luminance.Black);
            // Mild star tint: cap both source/display and RGB headroom, preserving global color balance.
            double strength = chroma > 0 ? Math.Min(.6 * weight * gray[i] / luma, Math.Min(.45 * gray[i], 255 - gray[i]) / chroma) : 0;
            // Channel c lands at byte 2-c, so bytes are ordered blue, green, red, alpha.
            for (int channel = 0; channel < 3; channel++) rgba[4 * i + 2 - channel] = (byte)Math.Clamp(gray[i] + strength * display.Chroma[channel][i], 0, 255);
            rgba[4 * i + 3] = 255;
        }
        return rgba;
    }

    public static string PathFor(string directory, Frame frame) =>
        Path.Combine(directory, "previews", $"{frame.Id}-color1.bin");

    /// <summary>
    /// Writes to a temporary file and moves it into place, so readers see either the old file or a
    /// complete new one; the finally block removes leftovers after a failure.
    /// </summary>
    public static void Write(ColorPreviewPlane color, string path, Frame frame)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporary = path + ".tmp";
        try
        {
            using (var stream = File.Create(temporary))
            {
                // The header stays uncompressed; leaveOpen lets the deflate stream continue on the
                // same file afterward.
                using (var header = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    header.Write(Magic);
                    header.Write(frame.Length);
                    header.Write(frame.Modified);
                    header.Write(color.Width);
                    header.Write(color.Height);
                }
                using var deflate = new DeflateStream(stream, CompressionLevel.Fastest, true);
                using var binary = new BinaryWriter(deflate);
                foreach (var plane in new[] { color.Red, color.Green, color.Blue })
                {
                    // BinaryWriter also writes floats little-endian, so both branches produce
                    // identical bytes.
                    if (BitConverter.IsLittleEndian) deflate.Write(MemoryMarshal.AsBytes(plane.AsSpan()));
                    else foreach (float value in plane) binary.Write(value);
                }
            }
            // The move runs after the using block has disposed the deflate stream, so all
            // compressed data is flushed first.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static ColorPreviewPlane Read(string path, Frame frame)
    {
        using var stream = File.OpenRead(path);
        using var header = new BinaryReader(stream, Encoding.UTF8, true);
        // Length and modification value must match the current frame, otherwise the cache is
        // stale.
        if (header.ReadInt32() != Magic || header.ReadInt64() != frame.Length || header.ReadInt64() != frame.Modified)
            throw new InvalidDataException("Color preview source fingerprint changed");
        int width = header.ReadInt32(), height = header.ReadInt32();
        // The cap bounds allocation from a corrupt or hostile header before any plane is created.
        if (width <= 0 || height <= 0 || (long)width * height > 2_000_000) throw new InvalidDataException("Color preview dimensions exceed safety budget");
        var planes = new[] { new float[width * height], new float[width * height], new float[width * height] };
        using var deflate = new DeflateStream(stream, CompressionMode.Decompress);
        using var binary = new BinaryReader(deflate);
        foreach (var plane in planes)
        {
            if (BitConverter.IsLittleEndian) deflate.ReadExactly(MemoryMarshal.AsBytes(plane.AsSpan()));
            else for (int i = 0; i < plane.Length; i++) plane[i] = binary.ReadSingle();
            // A non-finite value anywhere in a plane rejects the whole file.
            if (plane.Any(v => !float.IsFinite(v))) throw new InvalidDataException("Nonfinite color preview");
        }
        return new ColorPreviewPlane(width, height, planes[0], planes[1], planes[2]);
    }
}
