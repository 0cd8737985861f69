/*
 * Detects stars in an image and aligns each frame to a reference star list with a rotation,
 * uniform scale and translation. StellarDetector estimates background and noise per region, finds
 * isolated peaks in a smoothed copy, measures centroid, FWHM and ellipticity from moments, and
 * stores stars brightest first with positions as fractions of width and height. Matching.Measure
 * calls Align, which votes over star-pair hypotheses and passes the winner to Refine for a
 * least-squares fit, then scores matches per 4×3 region. All matching uses coordinates where Y is
 * multiplied by height/width, so distances are in units of image width. ForcedFlux uses the
 * Alignment array that Measure stores.
 */
namespace GalmeRex.Engine;

public static class Matching
{
    /// <summary>
    /// Grid cell size in width units, equal to the match radius, so a 3×3 cell search finds every
    /// star within that radius.
    /// </summary>
    private const double Cell = 0.005;
    public static Transform? Align(Frame reference, Frame frame)
    {
        // Comparing a frame with itself yields the identity transform without matching.
        if (reference.Id == frame.Id)
            return new(1, 0, 0, 0);
        var aspect = (double)reference.Height / reference.Width;
        // Star lists are brightest first, so these take the 16 brightest reference stars and the
        // 28 brightest frame stars.
        var refs = reference.Stars.Take(16).ToArray(); var targets = frame.Stars.Take(28).ToArray();
        if (refs.Length < 8 || targets.Length < 8)
            return null;
        // Only the 400 brightest frame stars are indexed for voting; Refine indexes all of them.
        var grid = new Grid(frame.Stars.Take(400), aspect);

        Transform? best = null;
        var bestCount = 0;
        for (var i = 0; i < refs.Length; i++)
        for (var j = i + 1; j < refs.Length; j++)
        {
            var dx = refs[j].X - refs[i].X;
            var dy = (refs[j].Y - refs[i].Y) * aspect;
            var d = dx * dx + dy * dy;
            // Squared separation below 0.02 (distance under about 0.14 width) is skipped because
            // short baselines give a poor angle.
            if (d < 0.02)
                continue;
            for (var a = 0; a < targets.Length; a++)
            for (var b = 0; b < targets.Length; b++)
            {
                // Both orders of each target pair are tried, so a flip of the pair direction (a
                // 180° rotation) is still found.
                if (a == b)
                    continue;
                var ex = targets[b].X - targets[a].X;
                var ey = (targets[b].Y - targets[a].Y) * aspect;
                // Rejects pairs whose squared length ratio differs from 1 by more than 2.5%, which
                // restricts hypotheses to scale near 1.
                if (Math.Abs((ex * ex + ey * ey) / d - 1) > 0.025)
                    continue;
                // cos and sin come from dividing the target vector by the reference vector as
                // complex numbers, so they also carry the scale factor.
                var cos = (dx * ex + dy * ey) / d;
                var sin = (dx * ey - dy * ex) / d;
                // The translation makes reference star i land exactly on target a; Ty stays in
                // aspect-scaled units, as in Refine and ForcedFlux.
                var tr = new Transform(
                    cos,
                    sin,
                    targets[a].X - cos * refs[i].X + sin * refs[i].Y * aspect,
                    targets[a].Y * aspect - sin * refs[i].X - cos * refs[i].Y * aspect);
                var count = 0;
                foreach (var star in refs)
                {
                    var p = tr.Apply(star.X, star.Y * aspect);
                    if (grid.Nearest(p.X, p.Y) != null)
                        count++;
                }
                if (count > bestCount)
                {
                    bestCount = count;
                    best = tr;
                }
                // With 16 reference stars, 15 hits end the search at once instead of trying every
                // remaining pair.
                if (count >= refs.Length - 1)
                    return Refine(reference, frame, tr);
            }
        }
        // Accepts the best hypothesis only if it matched at least max(7, half the reference
        // stars), e.g. 8 of 16 or 7 of 10.
        return bestCount < Math.Max(7, refs.Length * 0.5) || best is null ? null : Refine(reference, frame, best);
    }

    /// <summary>
    /// Re-fits the transform up to four times: each pass pairs reference stars with their nearest
    /// frame star under the current transform, then solves the closed-form least-squares similarity
    /// fit.
    /// </summary>
    private static Transform Refine(Frame reference, Frame frame, Transform t)
    {
        var aspect = (double)reference.Height / reference.Width;
        var grid = new Grid(frame.Stars, aspect);
        for (var iter = 0; iter < 4; iter++)
        {
            var pairs = new List<(double X, double Y, double U, double V)>();
            // Each frame star may pair with only one reference star; the first (brightest)
            // reference star to reach it keeps it.
            var used = new HashSet<Star>();
            foreach (var star in reference.Stars.Take(400))
            {
                var p = t.Apply(star.X, star.Y * aspect);
                var near = grid.Nearest(p.X, p.Y);
                if (near == null || !used.Add(near))
                    continue;
                pairs.Add((star.X, star.Y * aspect, near.X, near.Y * aspect));
            }
            // Fewer than 12 pairs stops refinement and returns the current transform unchanged.
            if (pairs.Count < 12)
                break;
            var x0 = pairs.Average(p => p.X); var y0 = pairs.Average(p => p.Y);
            var u0 = pairs.Average(p => p.U); var v0 = pairs.Average(p => p.V);
            // den is the spread of reference points about their centroid; zero means all points
            // coincide and no rotation can be solved.
            var den = pairs.Sum(p => (p.X - x0) * (p.X - x0) + (p.Y - y0) * (p.Y - y0));
            if (den <= 0)
                break;
            var cos = pairs.Sum(p => (p.X - x0) * (p.U - u0) + (p.Y - y0) * (p.V - v0)) / den;
            var sin = pairs.Sum(p => (p.X - x0) * (p.V - v0) - (p.Y - y0) * (p.U - u0)) / den;
            // Translation maps the reference centroid onto the frame centroid under the new
            // rotation and scale.
            t = new(cos, sin, u0 - cos * x0 + sin * y0, v0 - sin * x0 - cos * y0);
        }
        return t;
    }

    /// <summary>
    /// Returns per-exposure aperture flux at each of up to 600 reference star positions mapped into
    /// this image; entries stay NaN when there is no alignment, the star lands within 10 pixels of
    /// an edge, or any aperture pixel reaches 64000.
    /// </summary>
    public static double[] ForcedFlux(Frame reference, Frame frame, ImagePlane image)
    {
        var stars = reference.Stars.Take(600).ToArray();
        var result = Enumerable.Repeat(double.NaN, stars.Length).ToArray();
        if (frame.Alignment.Length != 4)
            return result;
        var aspect = (double)reference.Height / reference.Width;
        var a = frame.Alignment;
        var pixels = image.Pixels;
        var width = image.Width;
        var height = image.Height;
        for (var i = 0; i < stars.Length; i++)
        {
            var star = stars[i];
            // Applies the stored transform and converts from width units to pixels; y is divided
            // by aspect to undo the Y scaling before multiplying by height.
            var x = (int)Math.Round((a[0] * star.X - a[1] * star.Y * aspect + a[2]) * width);
            var y = (int)Math.Round((a[1] * star.X + a[0] * star.Y * aspect + a[3]) / aspect * height);
            if (x < 10 || y < 10 || x >= width - 10 || y >= height - 10)
                continue;
            var background = new List<double>();
            for (var dy = -8; dy <= 8; dy++)
            for (var dx = -8; dx <= 8; dx++)
            {
                var r2 = dx * dx + dy * dy;
                // Background annulus covers radii 6 to 8 pixels, which the 10-pixel edge margin
                // keeps inside the image.
                if (r2 >= 36 && r2 <= 64)
                    background.Add(pixels[(y + dy) * width + x + dx]);
            }
            var level = Robust.Median(background);
            double flux = 0.0; bool saturated = false;
            for (var dy = -4; dy <= 4; dy++)
            for (var dx = -4; dx <= 4; dx++)
            {
                // Aperture is a disc of radius 4 pixels.
                if (dx * dx + dy * dy > 16)
                    continue;
                var value = pixels[(y + dy) * width + x + dx];
                flux += value - level;
                saturated |= value >= 64000;
            }
            result[i] = saturated ? result[i] : flux / Math.Max(1, frame.Exposure);
        }
        return result;
    }

    /// <summary>
    /// Resets every output first, so a frame that fails alignment keeps zeros, an empty Alignment
    /// and NaN shapes; otherwise it scores matches against up to 600 reference stars and fills the
    /// quality measurements.
    /// </summary>
    public static void Measure(Frame reference, Frame frame)
    {
        frame.Transparency = 0; frame.MatchFraction = 0;
        frame.RegionFlux = new double[12]; frame.RegionLoss = new double[12]; frame.RegionMatches = new int[12]; frame.Alignment = [];
        frame.ReferenceId = reference.Id;
        frame.MatchedShape = Enumerable.Repeat(double.NaN, Math.Min(600, reference.Stars.Count)).ToArray();
        foreach (var name in new[] { "Alignment verified", "Alignment matches", "Alignment tight matches", "Alignment median residual pixels", "Alignment p95 residual pixels", "Alignment occupied regions" })
            frame.AdditionalMeasurements[name] = 0;
        var t = Align(reference, frame);
        if (t == null)
            return;
        frame.Alignment = [t.A, t.B, t.Tx, t.Ty];
        var aspect = (double)reference.Height / reference.Width;
        var grid = new Grid(frame.Stars, aspect);
        var ratios = new List<double>();
        var regionRatios = Enumerable.Range(0, 12).Select(_ => new List<double>()).ToArray();
        var trials = new int[12]; var matches = new int[12];
        var used = new HashSet<Star>();
        var residuals = new List<double>(); var tightMatches = new List<Star>(); var tightMatchCounts = new int[12];
        var referenceIndex = -1;
        foreach (var star in reference.Stars.Take(600))
        {
            referenceIndex++;
            var p = t.Apply(star.X, star.Y * aspect);
            var x = p.X;
            var y = p.Y / aspect;
            // Stars that land within 2.5% of the frame edge are not counted as trials, so edge
            // losses do not lower the match fraction.
            if (x < .025 || x > .975 || y < .025 || y > .975)
                continue;
            // Region index uses the reference position: row = Y·4, column = X·3, e.g. X 0.5, Y 0.8
            // gives row 3, column 1, region 10.
            var region = Math.Clamp((int)(star.Y * 4), 0, 3) * 3 + Math.Clamp((int)(star.X * 3), 0, 2);
            trials[region]++;
            var near = grid.Nearest(x, y * aspect);
            if (near == null || !used.Add(near))
                continue;
            matches[region]++;
            // Residual is the match distance in width units times reference width, i.e. in
            // reference pixels.
            var residual = Math.Sqrt(Math.Pow(near.X - x, 2) + Math.Pow((near.Y - y) * aspect, 2)) * reference.Width;
            residuals.Add(residual);
            // Tight threshold is 40% of reference FWHM, never below 1; only tight matches record
            // the frame star's ellipticity.
            if (residual <= Math.Max(1, reference.Fwhm * .4))
            {
                tightMatches.Add(star);
                tightMatchCounts[region]++;
                frame.MatchedShape[referenceIndex] = near.Ellipticity;
            }
            // Flux ratios are gathered for every match, tight or not; the reference flux is
            // floored at 0.001 to avoid division by zero.
            var ratio = near.Flux / Math.Max(star.Flux, .001);
            if (!double.IsFinite(ratio) || ratio <= 0)
                continue;
            ratios.Add(ratio);
            regionRatios[region].Add(ratio);
        }
        frame.MatchFraction = matches.Sum() / (double)Math.Max(trials.Sum(), 1);
        var residualMedian = Robust.Median(residuals);
        var residual95 = Robust.Quantile(residuals, .95);
        var scale = Math.Sqrt(t.A * t.A + t.B * t.B);
        var occupiedRegions = tightMatchCounts.Count(n => n >= 3);
        // Verification needs at least 20 tight matches forming 80% of all matches (e.g. 24 of 30),
        // 3 regions with 3 or more tight matches, a spread of 0.15 in X and Y, small residuals,
        // and scale within 2.5% of 1.
        var verified = tightMatches.Count >= 20 && tightMatches.Count >= residuals.Count * .8
            && occupiedRegions >= 3
            && tightMatches.Max(s => s.X) - tightMatches.Min(s => s.X) >= .15
            && tightMatches.Max(s => s.Y) - tightMatches.Min(s => s.Y) >= .15
            && residualMedian <= Math.Max(.5, reference.Fwhm * .2)
            && residual95 <= Math.Max(1, reference.Fwhm * .5)
            && scale is >= .975 and <= 1.025;
        frame.AdditionalMeasurements["Alignment verified"] = verified ? 1 : 0;
        frame.AdditionalMeasurements["Alignment matches"] = residuals.Count;
        frame.AdditionalMeasurements["Alignment tight matches"] = tightMatches.Count;
        frame.AdditionalMeasurements["Alignment median residual pixels"] = residualMedian;
        frame.AdditionalMeasurements["Alignment p95 residual pixels"] = residual95;
        frame.AdditionalMeasurements["Alignment occupied regions"] = occupiedRegions;
        if (ratios.Count >= 15)
            frame.Transparency = Robust.Median(ratios);
        // Region loss is the unmatched fraction, reported only with at least 8 trials; region flux
        // needs at least 5 ratios, otherwise 0.
        for (var i = 0; i < 12; i++)
        { frame.RegionMatches[i] = regionRatios[i].Count; frame.RegionLoss[i] = trials[i] >= 8 ? 1 - matches[i] / (double)trials[i] : 0; frame.RegionFlux[i] = regionRatios[i].Count >= 5 ? Robust.Median(regionRatios[i]) : 0; }
        frame.SpatialLoss = frame.RegionLoss.Max();
    }

    /// <summary>
    /// Spatial hash of stars keyed by cell in width units; Nearest returns the closest star within
    /// 0.005 width, or null.
    /// </summary>
    private sealed class Grid
    {
        private readonly double aspect;
        private readonly Dictionary<(int, int), List<Star>> cells = [];

        public Star? Nearest(double x, double y)
        {
            var cx = (int)(x / Cell); var cy = (int)(y / Cell);
            // Starting bestD at 0.000025 (0.005 squared) makes the cell size the match radius; on
            // equal distances the first star found is kept.
            Star? best = null; var bestD = .000025;
            for (var a = -1; a <= 1; a++)
            for (var b = -1; b <= 1; b++)
            if (cells.TryGetValue((cx + a, cy + b), out var near))
            foreach (var star in near)
            {
                var d = (star.X - x) * (star.X - x) + (star.Y * aspect - y) * (star.Y * aspect - y);
                if (d < bestD)
                { bestD = d; best = star; }
            }
            return best;
        }

        public Grid(IEnumerable<Star> stars, double aspect)
        {
            this.aspect = aspect;
            foreach (var star in stars)
            {
                var key = ((int)(star.X / Cell), (int)(star.Y * aspect / Cell));
                if (!cells.TryGetValue(key, out var list))
                    cells[key] = list = [];
                list.Add(star);
            }
        }
    }
}

public sealed class StellarDetector : IFrameDetector
{
    public string Name => "Local-sky stellar measurements v2";
    /// <summary>
    /// Runs SkyModel first, then gathers 4×3 region statistics, smooths the image, detects isolated
    /// peaks and measures them; the flux-descending star list it stores is what Matching's Take
    /// calls depend on.
    /// </summary>
    public void Measure(Frame f, ImagePlane image, CancellationToken ct)
    {
        var width = image.Width; var height = image.Height; var p = image.Pixels;
        // Called before detection, whose loop reads f.SkyMap and f.SkyNoise.
        SkyModel.Measure(f, image, ct);
        f.CacheDirty = true;
        var regions = new List<Region>();
        for (var row = 0; row < 4; row++)
        for (var col = 0; col < 3; col++)
        {
            var values = new List<double>(); var deltas = new List<double>();
            // Samples every fifth pixel inside each region, 2 pixels from its edges, so x + 1
            // stays within the row.
            for (var y = row * height / 4 + 2; y < (row + 1) * height / 4 - 2; y += 5)
            for (var x = col * width / 3 + 2; x < (col + 1) * width / 3 - 2; x += 5)
            {
                values.Add(p[y * width + x]);
                deltas.Add(Math.Abs(p[y * width + x] - p[y * width + x + 1]));
            }
            // Noise is the median difference between horizontal neighbours scaled by a constant
            // and floored at 0.001.
            regions.Add(new(Robust.Median(values), Math.Max(.001, Robust.Median(deltas) / .953872), 0));
        }
        f.Background = Robust.Median(regions.Select(t => t.Background));
        f.Noise = Robust.Median(regions.Select(t => t.Noise));
        // Spatial dispersion of the region backgrounds, not temporal noise.
        f.BackgroundVariation = Robust.Mad(regions.Select(t => t.Background));
        // Weighted 3×3 smoothing (weights 4, 2, 1, total 16); the outer one-pixel border of smooth
        // stays 0.
        var smooth = new float[p.Length];
        for (var y = 1; y < height - 1; y++)
        for (var x = 1; x < width - 1; x++)
        {
            var i = y * width + x;
            smooth[i] = (p[i] * 4 + (p[i - 1] + p[i + 1] + p[i - width] + p[i + width]) * 2
                + p[i - width - 1] + p[i - width + 1] + p[i + width - 1] + p[i + width + 1]) / 16;
        }

        var stars = new List<Star>();
        var counts = new int[12];
        // Border pixels cannot form a complete local-background annulus.
        for (var y = 8; y < height - 8; y++)
        {
            if (y % 64 == 0) ct.ThrowIfCancellationRequested();
            for (var x = 8; x < width - 8; x++)
            {
                var index = y * width + x;
                var region = Math.Min(3, y * 4 / height) * 3 + Math.Min(2, x * 3 / width);
                var info = regions[region];
                var value = smooth[index];
                var localSky = SkyModel.Sample(f.SkyMap, x / (double)width, y / (double)height);
                var localNoise = SkyModel.Sample(f.SkyNoise, x / (double)width, y / (double)height);
                // First threshold compares the smoothed peak with the interpolated sky map plus
                // 2.625 local noise.
                if (value < localSky + 2.625 * localNoise) continue;
                var isolated = true;
                for (var dy = -2; dy <= 2 && isolated; dy++)
                for (var dx = -2; dx <= 2; dx++)
                if ((dx != 0 || dy != 0) && smooth[index + dy * width + dx] >= value) { isolated = false; break; }
                if (!isolated) continue;

                // A local annulus keeps the sky estimate independent of distant nebulosity.
                var annulus = new List<double>();
                for (var dy = -6; dy <= 6; dy++)
                for (var dx = -6; dx <= 6; dx++)
                { var r2 = dx * dx + dy * dy; if (r2 >= 25 && r2 <= 36) annulus.Add(p[index + dy * width + dx]); }
                var sky = Robust.Median(annulus);
                // Second threshold repeats the test against the annulus sky at radii 5 to 6
                // pixels.
                if (value - sky < 2.625 * localNoise) continue;
                double area = 0, sx = 0, sy = 0, xx = 0, yy = 0, xy = 0;
                var gross = 0.0;
                for (var dy = -4; dy <= 4; dy++)
                for (var dx = -4; dx <= 4; dx++)
                {
                    if (dx * dx + dy * dy > 16) continue;
                    var v = p[index + dy * width + dx] - sky;
                    gross += v;
                    // Moment weights subtract the region noise and clip at zero, so faint wings
                    // barely shift the centroid, while gross keeps the full sum.
                    var weight = Math.Max(0, v - info.Noise);
                    area += weight; sx += dx * weight; sy += dy * weight;
                    xx += dx * dx * weight; yy += dy * dy * weight; xy += dx * dy * weight;
                }
                // Rejects candidates with no weighted signal, total flux under 12 local noise, or
                // a saturated centre pixel.
                if (area <= 0 || gross < 12 * localNoise || p[index] >= 64000)
                    continue;
                sx /= area; sy /= area; xx = xx / area - sx * sx; yy = yy / area - sy * sy; xy = xy / area - sx * sy;
                var root = Math.Sqrt((xx - yy) * (xx - yy) + 4 * xy * xy);
                // major and minor are eigenvalues of the weighted covariance, e.g. xx 3, yy 2, xy
                // 0 gives 3 and 2.
                var major = (xx + yy + root) / 2; var minor = (xx + yy - root) / 2;
                // Rejects profiles too narrow along one axis, too wide, or whose centroid sits
                // more than 2 pixels from the peak.
                if (minor < .18 || major > 12 || Math.Abs(sx) > 2 || Math.Abs(sy) > 2)
                    continue;
                var sigma = Math.Sqrt((major + minor) / 2);
                // 2.35482 converts a Gaussian sigma to FWHM; e.g. eigenvalues 3 and 2 give sigma ≈
                // 1.58 and FWHM ≈ 3.72 times image.Scale.
                var fwhm = 2.35482 * sigma * image.Scale;
                // Ellipticity is 1 minus axis ratio, e.g. major 4, minor 1 gives 0.5.
                var ellipticity = 1 - Math.Sqrt(minor / major);
                stars.Add(new(((x + sx) / width), ((y + sy) / height), gross / Math.Max(f.Exposure, 1), fwhm, ellipticity));
                counts[region]++;
            }
        }
        f.StarCount = stars.Count;
        // FWHM and ellipticity are medians over the 250 brightest stars, while StarCount counts
        // all detections.
        var measured = stars.OrderByDescending(s => s.Flux).Take(250).ToList();
        f.Fwhm = Robust.Median(measured.Select(s => s.Fwhm));
        f.Ellipticity = Robust.Median(measured.Select(s => s.Ellipticity));
        f.Stars = stars.OrderByDescending(s => s.Flux).Take(1600).ToList();
        f.Regions = regions.Select((r, i) => r with { Stars = counts[i] }).ToList();
        f.Measured = true;
    }
}

/// <summary>
/// X and Y are fractions of width and height, and Flux is per second of exposure, as the detector
/// writes them.
/// </summary>
public sealed record Star(double X, double Y, double Flux, double Fwhm, double Ellipticity);
public sealed record Region(double Background, double Noise, int Stars);
