/*
 * Generates repeatable synthetic light sessions as 16-bit FITS files: one star field, shifted a
 * few pixels per frame over Gaussian sky noise, with a cloud added to chosen frames. Session draws
 * the stars and every per-frame value from one seeded random sequence, then builds each image with
 * Sky and AddStar. Write converts the image to the signed BZERO form and hands the cards and bytes
 * to WriteRaw.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace GalmeRex.Tests;

/// <summary>Writes synthetic FITS light frames: a dithered star field on a noisy sky.</summary>
static class Lights
{
    public const int Width = 400, Height = 300;
    static readonly DateTime Start = new(2026, 1, 10, 22, 0, 0, DateTimeKind.Utc);

    /// <summary>A session of clean frames; the frames at the cloudy indices get a bright cloud that dims the stars under it.</summary>
    public static string[] Session(string folder, int count = 40, params int[] cloudy)
    {
        Directory.CreateDirectory(folder);
        // A fixed seed means the same count and cloudy indices always give the same files.
        var random = new Random(7);
        // 160 stars at least 20 pixels from each edge, with peaks spread log-uniformly from 300 up
        // to 300 × 40 = 12000.
        var stars = Enumerable.Range(0, 160).Select(_ => (X: 20 + random.NextDouble() * (Width - 40),
            Y: 20 + random.NextDouble() * (Height - 40), Peak: 300 * Math.Pow(40, random.NextDouble()))).ToArray();
        var paths = new string[count];
        for (var i = 0; i < count; i++)
        {
            // Random.Next excludes its upper bound, so each frame shifts by −6 to 6 pixels on each
            // axis.
            var (dx, dy) = (random.Next(-6, 7), random.Next(-6, 7));
            var cloud = cloudy.Contains(i);
            var pixels = Sky(random, 1000, 10);
            foreach (var star in stars)
            {
                // At the cloud centre a star keeps 1 − 0.7 = 30% of its peak, and far from the
                // centre almost all of it.
                var dim = cloud ? 1 - .7 * Cloud(star.X + dx, star.Y + dy) : 1;
                AddStar(pixels, star.X + dx, star.Y + dy, star.Peak * dim, 1.3);
            }
            if (cloud)
                for (var y = 0; y < Height; y++)
                for (var x = 0; x < Width; x++)
                    pixels[y * Width + x] += (float)(250 * Cloud(x, y));
            paths[i] = Path.Combine(folder, $"light_{i:000}.fit");
            // Frame i is stamped 2i minutes after the start, so light_005 is at 22:10.
            Write(paths[i], pixels, Headers(Start.AddMinutes(2 * i)));
        }
        return paths;
    }

    /// <summary>A soft blob over the left part of the field, 1 at its centre.</summary>
    static double Cloud(double x, double y) => Math.Exp(-(Math.Pow(x - Width * .3, 2) + Math.Pow(y - Height * .5, 2)) / (2 * 70.0 * 70.0));

    public static Dictionary<string, string> Headers(DateTime time, string target = "M 31") => new()
    {
        ["OBJECT"] = $"'{target}'", ["IMAGETYP"] = "'Light Frame'", ["EXPTIME"] = "120.0", ["FILTER"] = "'L'",
        ["GAIN"] = "100", ["INSTRUME"] = "'Synthetic camera'", ["RA"] = "10.68", ["DEC"] = "41.27",
        ["DATE-OBS"] = $"'{time:yyyy-MM-ddTHH:mm:ss}'",
    };

    public static float[] Sky(Random random, double level, double noise)
    {
        var pixels = new float[Width * Height];
        // Box–Muller Gaussian noise around the level; 1 − NextDouble lies in (0, 1], so the
        // logarithm never sees zero.
        for (var i = 0; i < pixels.Length; i++)
            pixels[i] = (float)(level + noise * Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble()));
        return pixels;
    }

    static void AddStar(float[] pixels, double cx, double cy, double peak, double sigma)
    {
        // Draws over a 15 × 15 box around the integer centre, clipped to the image.
        for (var y = (int)cy - 7; y <= (int)cy + 7; y++)
        for (var x = (int)cx - 7; x <= (int)cx + 7; x++)
            if (x >= 0 && y >= 0 && x < Width && y < Height)
                pixels[y * Width + x] += (float)(peak * Math.Exp(-((x - cx) * (x - cx) + (y - cy) * (y - cy)) / (2 * sigma * sigma)));
    }

    /// <summary>Writes 16-bit unsigned data the usual way: signed values with BZERO 32768.</summary>
    public static void Write(string path, float[] pixels, Dictionary<string, string> headers, int width = Width, int height = Height)
    {
        var cards = new Dictionary<string, string>
        {
            ["SIMPLE"] = "T", ["BITPIX"] = "16", ["NAXIS"] = "2", ["NAXIS1"] = width.ToString(CultureInfo.InvariantCulture),
            ["NAXIS2"] = height.ToString(CultureInfo.InvariantCulture), ["BZERO"] = "32768", ["BSCALE"] = "1",
        };
        // Caller headers are applied after the structural cards and can replace any of them.
        foreach (var (key, value) in headers) cards[key] = value;
        var data = new byte[pixels.Length * 2];
        // Rounds and clamps to 0..65535 before subtracting 32768, so 0 is stored as −32768 and
        // 65535 as 32767.
        for (var i = 0; i < pixels.Length; i++)
            BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(2 * i), (short)(Math.Clamp(Math.Round(pixels[i]), 0, 65535) - 32768));
        WriteRaw(path, cards, data);
    }

    /// <summary>Header cards as given, END, then the data, each padded to whole 2880-byte blocks.</summary>
    public static void WriteRaw(string path, Dictionary<string, string> cards, byte[] data)
    {
        var header = new StringBuilder();
        // Each card is the key padded to 8 characters, then "= ", then the value right-aligned in
        // 20, all padded to 80 characters.
        foreach (var (key, value) in cards) header.Append($"{key,-8}= {value,20}".PadRight(80));
        header.Append("END".PadRight(80));
        while (header.Length % 2880 != 0) header.Append(' ');
        using var stream = File.Create(path);
        stream.Write(Encoding.ASCII.GetBytes(header.ToString()));
        stream.Write(data);
        // The outer modulo makes the padding 0 when the data length is already a multiple of 2880.
        stream.Write(new byte[(2880 - data.Length % 2880) % 2880]);
    }
}
