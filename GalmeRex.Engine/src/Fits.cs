/*
 * Reads FITS image files: header cards into a key-value map, frame metadata for analysis, and
 * pixel data as a float plane. ReadHeader is shared by Inspect and Read and leaves the stream at
 * the start of the data, which Read relies on. Number parses header values with fallbacks. Read
 * validates size and BITPIX, then converts big-endian samples to physical values, averaging 2x2
 * blocks when a Bayer pattern is declared.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
namespace GalmeRex.Engine;

public sealed record ImagePlane(
    int Width, int Height, float[] Pixels, int Scale);

public static class Fits
{
    public static (Dictionary<string, string> Header, long DataStart) ReadHeader(Stream stream)
    {
        var header = new Dictionary<string, string>();
        byte[] card = new byte[80], block = new byte[2880];
        // Headers are read in 2880-byte blocks of 36 cards of 80 characters, up to 1024 blocks; a
        // stream that ends early throws from ReadExactly. Because whole blocks are read, the
        // returned position is the block boundary after END.
        for (int blockNo = 0; blockNo < 1024; blockNo++)
        {
            stream.ReadExactly(block);
            for (int o = 0; o < 2880; o += 80)
            {
                Array.Copy(block, o, card, 0, 80);
                string s = Encoding.ASCII.GetString(card);
                string key = s[..8].Trim();
                if (key == "END") return (header, stream.Position);
                // Cards without '=' in column nine, such as comments and history, are skipped; a
                // repeated key keeps its last value.
                if (s[8] != '=') continue;
                string value = s[10..].Trim();
                if (value.StartsWith('\''))
                {
                    int end = value.IndexOf('\'', 1);
                    // String values keep the text between the first pair of quotes; other values
                    // drop a trailing / comment.
                    value = end > 0 ? value[1..end].Trim() : value.Trim('\'');
                }
                else value = value.Split('/')[0].Trim();
                header[key] = value;
            }
        }
        throw new InvalidDataException("FITS header exceeds supported size");
    }

    /// <summary>
    /// D exponents are accepted, e.g. 1.5D2 parses as 150; a missing or unparsable key yields the
    /// fallback.
    /// </summary>
    private static double Number(
        Dictionary<string, string> h, string key, double fallback = 0) =>
        h.TryGetValue(key, out string? v) && double.TryParse(
            v.Replace('D', 'E'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double d) ? d : fallback;

    public static Frame Inspect(string path)
    {
        var info = new FileInfo(path);
        using FileStream stream = File.OpenRead(path);
        var (h, _) = ReadHeader(stream);
        static string Text(Dictionary<string, string> h, string k,
                        string fallback = "") =>
            h.GetValueOrDefault(k, fallback);
        DateTime? time = DateTime.TryParse(
            Text(h, "DATE-OBS"), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal |
            DateTimeStyles.AdjustToUniversal, out DateTime d) ? d : null;
        // Id is the first 24 hex digits of the SHA-256 of the full path, so the same path always
        // gets the same Id; Length and Modified are what Export later compares.
        var f = new Frame
        {
            Path = info.FullName,
            Id = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(info.FullName)))[..24],
            Length = info.Length,
            Modified = info.LastWriteTimeUtc.Ticks,
            Target = Text(h, "OBJECT", info.Directory?.Name ?? "Unknown"),
            Instrument = Text(h, "CREATOR", Text(h, "INSTRUME")),
            Filter = Text(h, "FILTER"), Gain = Text(h, "GAIN"),
            Bayer = Text(h, "BAYERPAT"), Timestamp = time,
            Exposure = Number(h, "EXPTIME",
                              Number(h, "EXPOSURE")),
            Width = (int)Number(h, "NAXIS1"),
            Height = (int)Number(h, "NAXIS2"),
            Ra = Number(h, "RA"), Dec = Number(h, "DEC"),
        };
        // A missing IMAGETYP counts as a light frame, and any type containing light in any case,
        // such as LIGHT FRAME, passes.
        if (!Text(h, "IMAGETYP", "Light").Contains(
                "Light", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Not a light frame");
        if (time is null) f.Warning =
            "Missing FITS timestamp; session baseline is uncertain";
        return f;
    }

    public static ImagePlane Read(
        string path, CancellationToken ct = default)
    {
        using FileStream s = File.OpenRead(path);
        var (h, _) = ReadHeader(s);
        int w = (int)Number(h, "NAXIS1"), height = (int)Number(h, "NAXIS2");
        int bits = (int)Number(h, "BITPIX");
        if ((int)Number(h, "NAXIS") != 2 || w < 32 || height < 32 ||
            (long)w * height > 100_000_000)
            throw new InvalidDataException(
                "Only 2D primary FITS images up to 100 MP are supported");
        if (bits is not (8 or 16 or 32 or -32 or -64))
            throw new InvalidDataException("Unsupported FITS BITPIX");
        int bytes = Math.Abs(bits) / 8;
        // A Bayer pattern makes each output pixel the mean of a 2x2 block, halving both sizes; an
        // odd last row or column is dropped.
        int scale = h.ContainsKey("BAYERPAT") ? 2 : 1;
        int outW = w / scale, outH = height / scale;
        ResourcePolicy.CheckFrame(w, height, scale);
        // Remaining stream length is compared with the full data size before pixels are read, so a
        // truncated file fails early.
        if (s.Length - s.Position < (long)w * height * bytes)
            throw new InvalidDataException("Truncated FITS pixels");
        double bzero = Number(h, "BZERO"), bscale = Number(h, "BSCALE", 1);
        float[] pixels = new float[outW * outH];
        byte[] row = new byte[w * bytes * scale];
        for (int oy = 0; oy < outH; oy++)
        {
            ct.ThrowIfCancellationRequested();
            s.ReadExactly(row);
            for (int ox = 0; ox < outW; ox++)
            {
                double sum = 0;
                for (int y = 0; y < scale; y++)
                    for (int x = 0; x < scale; x++)
                    {
                        // The row buffer holds scale source rows; e.g. with scale 2 and w 100,
                        // output column 3 reads source columns 6 and 7 of both rows.
                        var span = row.AsSpan(
                            (y * w + ox * scale + x) * bytes, bytes);
                        double raw = bits switch
                        {
                            8 => span[0],
                            16 => BinaryPrimitives.ReadInt16BigEndian(span),
                            32 => BinaryPrimitives.ReadInt32BigEndian(span),
                            -32 => BitConverter.Int32BitsToSingle(
                                BinaryPrimitives.ReadInt32BigEndian(span)),
                            _ => BitConverter.Int64BitsToDouble(
                                BinaryPrimitives.ReadInt64BigEndian(span)),
                        };
                        // Samples are big-endian and scaled to physical values, e.g. int16 -32768
                        // with BZERO 32768 and BSCALE 1 gives 0.
                        sum += raw * bscale + bzero;
                    }
                float v = (float)(sum / (scale * scale));
                if (!float.IsFinite(v))
                    throw new InvalidDataException("Nonfinite image pixels");
                pixels[oy * outW + ox] = v;
            }
        }
        return new ImagePlane(outW, outH, pixels, scale);
    }

    public static void Preview(ImagePlane image, string path,
                               Frame? frame = null) =>
        PreviewRenderer.Write(image, path, frame);
}
