/*
 * Picks a comparison frame for a selected frame and builds up to eight 13×13 star snippets from
 * the two. Comparison keeps kept, measured, well-aligned frames from the same session and
 * reference, prefers those near the selected frame's ellipticity and FWHM baselines, then takes
 * the one nearest in time. Read reloads both source images after checking they are unchanged. It
 * takes the brightest catalogued stars and maps each star into the comparison through both frames'
 * alignments. Each star is cropped, scaled to bytes and shape-measured.
 */
using System.Text.Json;

namespace GalmeRex.Engine;

public sealed record StarShape(double X, double Y, double Major, double Minor, double Angle)
{
    /// <summary>
    /// A round star gives 0; for example, Major 4 and Minor 3 give 0.25.
    /// </summary>
    public double Ellipticity => 1 - Minor / Major;
}

/// <summary>
/// Pixels holds the 169 row-major bytes from Crop; Shape is null when Describe rejects the star.
/// </summary>
public sealed record StarSample(byte[] Pixels, StarShape? Shape);

public sealed record StarSnippet(int Number, StarSample Selected, StarSample? Comparison);

public sealed record StarDetail(string SelectedName, string? ComparisonName,
                                List<StarSnippet> Stars, int Size = 13);

public static class StellarDetail
{
    /// <summary>
    /// Missing baselines read as 0, which turns that preference filter off. If no candidate meets
    /// both limits, all matches are used. Ties in time keep the order of project.Frames, and the
    /// result is null when nothing matches.
    /// </summary>
    public static Frame? Comparison(Project project, Frame selected)
    {
        var ellipticityBaseline = selected.Baselines.GetValueOrDefault("Ellipticity");
        var fwhmBaseline = selected.Baselines.GetValueOrDefault("FWHM");
        if (!Aligned(selected)) return null;
        var matches = project.Frames.Where(f => f.Id != selected.Id &&
            f.Session == selected.Session && f.Effective == Verdict.Keep &&
            f.Measured && f.Error == "" && f.MatchFraction > .5 && f.ReferenceId == selected.ReferenceId &&
            f.Width == selected.Width && f.Height == selected.Height && Aligned(f));
        var nearest = matches.Where(f => (ellipticityBaseline <= 0 || f.Ellipticity < ellipticityBaseline + .06) &&
            (fwhmBaseline <= 0 || f.Fwhm < fwhmBaseline * 1.15)).ToArray();
        return (nearest.Length > 0 ? nearest : matches)
            .OrderBy(f => Math.Abs(((f.Timestamp ?? default) - (selected.Timestamp ?? default)).TotalSeconds)).FirstOrDefault();
    }

    /// <summary>
    /// Read divides by a²+b² of the first two terms to invert the transform, so the 0.5 floor keeps
    /// that divisor away from zero.
    /// </summary>
    static bool Aligned(Frame f) => f.ReferenceId != "" && f.Alignment.Length == 4 &&
        f.Alignment.All(double.IsFinite) && f.Alignment[0] * f.Alignment[0] + f.Alignment[1] * f.Alignment[1] >= .5;

    public static StarDetail Read(string directory, Frame selected, Frame? comparison,
                                  CancellationToken ct = default)
    {
        // The stored length and write time must still match, so the crops agree with the
        // measurements stored for the file.
        ImagePlane Source(Frame f)
        {
            var info = new FileInfo(f.Path);
            if (!info.Exists || info.Length != f.Length || info.LastWriteTimeUtc.Ticks != f.Modified)
                throw new IOException("Source changed; reanalyze before inspecting");
            return Fits.Read(f.Path, ct);
        }
        var image = Source(selected);
        var other = comparison is null ? null : Source(comparison);
        // If the stored catalog won't load, stars are detected again on a fresh Inspect copy using
        // the image already read, so the selected frame itself stays unchanged.
        var stars = ProjectStore.LoadCatalog(directory, selected) ? selected.Stars :
            new Func<List<Star>>(() => { var copy = Fits.Inspect(selected.Path); new StellarDetector().Measure(copy, image, ct); return copy.Stars; })();
        if (comparison is not null && (selected.ReferenceId != comparison.ReferenceId ||
            selected.Width != comparison.Width || selected.Height != comparison.Height ||
            !Aligned(selected) || !Aligned(comparison)))
            throw new InvalidDataException("Matched source comparison is unavailable: no shared reliable alignment");
        // Star positions are fractions of width and height. Scaling y by height/width puts both
        // axes in width units; for example, 4000×3000 gives 0.75.
        var aspect = (double)selected.Height / selected.Width;
        var alignment = selected.Alignment;
        var chosen = new List<Star>();
        var snippets = new List<StarSnippet>();
        foreach (var s in stars.OrderByDescending(s => s.Flux).Take(250))
        {
            ct.ThrowIfCancellationRequested();
            // Stars are spaced at least 0.04 of the width apart (√0.0016), which is 160 pixels on
            // a 4000-pixel-wide frame.
            if (!CanCrop(image, s.X, s.Y) || chosen.Any(t => Math.Pow(t.X - s.X, 2) + Math.Pow((t.Y - s.Y) * aspect, 2) < .0016)) continue;
            StarSample? pair = null;
            if (comparison is not null && other is not null)
            {
                // The selected frame's similarity transform is inverted (subtract the offset, then
                // multiply by the conjugate over a²+b²) to reach reference space. The comparison's
                // forward transform is then applied and y is converted back with aspect. An
                // unmappable star is skipped, so every snippet has a pair when a comparison
                // exists.
                var cr = comparison.Alignment;
                var xc = s.X - alignment[2];
                var yc = s.Y * aspect - alignment[3];
                var den = alignment[0] * alignment[0] + alignment[1] * alignment[1];
                var cx = (alignment[0] * xc + alignment[1] * yc) / den;
                var cy = (-alignment[1] * xc + alignment[0] * yc) / den;
                var sx = cr[0] * cx - cr[1] * cy + cr[2];
                var sy = (cr[1] * cx + cr[0] * cy + cr[3]) / aspect;
                if (!CanCrop(other, sx, sy)) continue;
                pair = Crop(other, sx, sy, Noise(comparison, sx, sy));
            }
            chosen.Add(s);
            snippets.Add(new(snippets.Count + 1, Crop(image, s.X, s.Y, Noise(selected, s.X, s.Y)), pair));
            if (snippets.Count == 8) break;
        }
        if (snippets.Count == 0) throw new InvalidDataException("No suitable matched stars in the overlapping field");
        return new(selected.Name, comparison?.Name, snippets);
    }

    /// <summary>
    /// A 9-pixel margin covers Crop's ±2 peak search plus its ±6 window, which is at most 8 pixels
    /// from the rounded centre.
    /// </summary>
    static bool CanCrop(ImagePlane image, double x, double y) =>
        double.IsFinite(x) && double.IsFinite(y) && Math.Round(x * image.Width) >= 9 &&
        Math.Round(x * image.Width) < image.Width - 9 && Math.Round(y * image.Height) >= 9 && Math.Round(y * image.Height) < image.Height - 9;

    /// <summary>
    /// Twelve regions form a row-major grid of 4 rows and 3 columns; for example, x=.5 and y=.9
    /// give row 3, column 1, index 10.
    /// </summary>
    static double Noise(Frame f, double x, double y)
    {
        var index = Math.Clamp((int)(y * 4), 0, 3) * 3 + Math.Clamp((int)(x * 3), 0, 2);
        return f.Regions.Count == 12 ? f.Regions[index].Noise : f.Noise;
    }

    static StarSample Crop(ImagePlane image, double px, double py, double noise)
    {
        // The crop is centred on the brightest pixel in the 5×5 area, then scaled so sky maps to 0
        // and peak to 255. A range floor of 1 guards against flat or inverted stars. The shape is
        // measured on the raw values.
        int cx = (int)Math.Round(px * image.Width), cy = (int)Math.Round(py * image.Height), x = cx, y = cy;
        double peak = double.MinValue;
        for (int dy = -2; dy <= 2; dy++) for (int dx = -2; dx <= 2; dx++)
            if (image.Pixels[(cy + dy) * image.Width + cx + dx] > peak) { peak = image.Pixels[(cy + dy) * image.Width + cx + dx]; x = cx + dx; y = cy + dy; }
        var samples = new double[169];
        for (int dy = -6; dy <= 6; dy++) for (int dx = -6; dx <= 6; dx++) samples[(dy + 6) * 13 + dx + 6] = image.Pixels[(y + dy) * image.Width + x + dx];
        var sky = Sky(samples);
        var range = Math.Max(1, peak - sky);
        return new(samples.Select(v => (byte)Math.Clamp(255 * (v - sky) / range, 0, 255)).ToArray(), Describe(samples, noise));
    }

    /// <summary>
    /// The sky level is the median of the ring between 5 and 6 pixels from the centre (squared
    /// distance 25–36).
    /// </summary>
    static double Sky(IReadOnlyList<double> samples) => Robust.Median(Enumerable.Range(0, 169)
        .Where(i => { var dx = i % 13 - 6; var dy = i / 13 - 6; return dx * dx + dy * dy is >= 25 and <= 36; })
        .Select(i => samples[i]));

    /// <summary>
    /// Intensity-weighted moments are taken within radius 4 after removing sky and noise. The
    /// eigenvalues of the covariance give the axis variances, and 2.35482 converts sigma to FWHM; a
    /// variance of 4 gives 4.71. The +6.5 places the centroid in crop coordinates, and the angle is
    /// in radians.
    /// </summary>
    public static StarShape? Describe(IReadOnlyList<double> samples, double noise = 0)
    {
        if (samples.Count != 169 || samples.Any(v => !double.IsFinite(v)) || !double.IsFinite(noise)) return null;
        var sky = Sky(samples);
        double sum = 0, ox = 0, oy = 0, xx = 0, yy = 0, xy = 0;
        for (int dy = -4; dy <= 4; dy++) for (int dx = -4; dx <= 4; dx++)
        {
            if (dx * dx + dy * dy > 16) continue;
            var v = Math.Max(0, samples[(dy + 6) * 13 + dx + 6] - sky - Math.Max(0, noise));
            sum += v; ox += dx * v; oy += dy * v; xx += dx * dx * v; yy += dy * dy * v; xy += dx * dy * v;
        }
        if (sum <= 0) return null;
        ox /= sum; oy /= sum; xx = xx / sum - ox * ox; yy = yy / sum - oy * oy; xy = xy / sum - ox * oy;
        var root = Math.Sqrt((xx - yy) * (xx - yy) + 4 * xy * xy);
        var major = (xx + yy + root) / 2;
        var minor = (xx + yy - root) / 2;
        // A star is rejected if it is too sharp, too broad, or more than 2 pixels off centre.
        if (minor < .18 || major > 12 || Math.Abs(ox) > 2 || Math.Abs(oy) > 2) return null;
        return new(ox + 6.5, oy + 6.5, 2.35482 * Math.Sqrt(major), 2.35482 * Math.Sqrt(minor), .5 * Math.Atan2(2 * xy, xx - yy));
    }
}
