/*
 * Builds a per-session reference for sky brightness and star flux from the clearest frames, then
 * scores every accepted frame against it for cloud and transparency. RunAsync groups frames by
 * session and picks an anchor frame. It matches and measures every accepted frame against that
 * anchor, and refines a median sky map from the least deviant frames. Star fluxes are then
 * measured at the anchor's star positions, and each frame's sky and flux are compared with the
 * clean set. The helper methods reuse the anchor, the clean indices and the per-star normal flux
 * that RunAsync computes, so they are only meaningful after those steps.
 */
namespace GalmeRex.Engine;

public static class SpatialReference
{
    /// <summary>
    /// Writes results onto the Frame objects rather than returning them. The done counter runs
    /// across all sessions, so progress is measured against the total frame count, not the session
    /// size.
    /// </summary>
    public static async Task RunAsync(List<Frame> frames, IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        // Runs before the frames are grouped by Session below.
        Classification.Sessions(frames);
        var done = 0;
        foreach (var g in frames.GroupBy(f => f.Session))
        {
            // Ordering by Timestamp fixes the index positions that maps, clean and the aperture
            // helpers share later.
            var accepted = g.Where(f => f.Measured && f.Error == "" && f.SkyMap.Length == SkyModel.Count).OrderBy(f => f.Timestamp).ToArray();
            if (accepted.Length == 0) continue;
            // Only frames with at least 30 stars can be anchor candidates. The smoothest sky maps
            // by Quality are kept, capped at 40% of accepted and at least one; for example 25
            // accepted frames give 10.
            var measured = accepted.Where(f => f.Stars.Count >= 30).Select(f => (Frame: f, Sky: Quality(f))).OrderBy(x => x.Sky).Take(Math.Max(1, accepted.Length * 2 / 5)).ToArray();
            if (measured.Length == 0) continue;
            var population = Robust.Median(measured.Select(x => (double)x.Frame.StarCount));
            // The score adds the relative distance from the median star count to the ellipticity.
            // With a median of 200, a frame with 180 stars and ellipticity 0.1 scores 0.1 + 0.1 =
            // 0.2.
            var anchor = measured.OrderBy(x => Math.Abs(x.Frame.StarCount - population) / Math.Max(population, 1) + x.Frame.Ellipticity).First().Frame;
            foreach (var f in accepted) { ct.ThrowIfCancellationRequested(); Matching.Measure(anchor, f); }
            var maps = accepted.Select(SkyModel.Aligned).ToArray();
            var reference = MedianMap(maps);
            var clean = Array.Empty<int>();
            // Three passes: each one ranks frames by deviation from the previous reference and
            // rebuilds the reference from the best frames. An empty clean set ends the session.
            for (var pass = 0; pass < 3; pass++)
            {
                var deviations = maps.Select(m => Amplitude(Difference(m, reference))).ToArray();
                // A frame must match more than 45% of the anchor and have more than 65% finite sky
                // cells to qualify. The same 40% cap as the anchor candidates applies.
                clean = Enumerable.Range(0, accepted.Length).Where(i => accepted[i].MatchFraction > 0.45 && maps[i].Count(double.IsFinite) > SkyModel.Count * 0.65).OrderBy(i => deviations[i]).Take(Math.Max(1, accepted.Length * 2 / 5)).ToArray();
                if (clean.Length == 0) break;
                reference = MedianMap(clean.Select(i => maps[i]).ToArray());
            }
            if (clean.Length == 0) continue;
            var stars = Math.Min(600, anchor.Stars.Count);
            // Identifies the anchor by id, length and modification time, so stored forced flux is
            // reused only while all three agree.
            var name = $"{anchor.Id}:{anchor.Length}:{anchor.Modified}";
            foreach (var f in accepted)
            {
                ct.ThrowIfCancellationRequested();
                // Flux measured against another anchor is dropped first, so a frame that is not
                // measured again below holds none rather than stale flux.
                if (f.ForcedReferenceId != name) f.ForcedFlux = [];
                // Photometry needs a four-term alignment. It reruns when the flux belongs to
                // another anchor or its length differs from the current star count.
                if (f.Alignment.Length == 4 && (f.ForcedReferenceId != name || f.ForcedFlux.Length != stars))
                {
                    // Reserves memory for one decoded image before reading pixels; the Bayer flag
                    // changes the estimate.
                    using var acquired = await ResourcePolicy.Acquire(ResourcePolicy.EstimateFrameBytes(f.Width, f.Height, f.Bayer == "" ? 1 : 2), ct, m => progress?.Report(new ProgressInfo(done, frames.Count, m, f.Name)));
                    // Failures other than cancellation, memory exhaustion and resource pressure
                    // are recorded in the frame's Error instead of stopping the session.
                    try { f.ForcedFlux = Matching.ForcedFlux(anchor, f, Fits.Read(f.Path, ct)); f.ForcedReferenceId = name; f.CacheDirty = true; }
                    catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException and not ResourcePressureException) { f.Error = ex.Message; }
                }
                progress?.Report(new ProgressInfo(++done, frames.Count, "Forced photometry against session reference", f.Name));
            }
            var normal = new double[stars];
            // Each star's normal flux is the median over clean frames that have a full-length flux
            // array.
            for (var j = 0; j < stars; j++) normal[j] = Robust.Median(clean.Select(i => accepted[i]).Where(f => f.ForcedFlux.Length == stars).Select(f => f.ForcedFlux[j]));
            foreach (var f in accepted)
            {
                // Resetting first means a frame without current flux reports zero transparency and
                // empty regions.
                f.Transparency = 0; f.RegionFlux = new double[12]; f.RegionMatches = new int[12];
                if (f.ForcedFlux.Length != stars) continue;
                var all = new List<double>(); var regions = Enumerable.Range(0, 12).Select(_ => new List<double>()).ToArray();
                // Only stars whose normal flux times anchor exposure reaches 30 times the anchor
                // noise count. Regions form a 4-row by 3-column grid; a star at X=0.5, Y=0.9 lands
                // in row 3, column 1, region 10.
                for (var j = 0; j < stars; j++) if (normal[j] * anchor.Exposure >= 30 * anchor.Noise && double.IsFinite(f.ForcedFlux[j])) { var s = anchor.Stars[j]; var r = f.ForcedFlux[j] / normal[j]; all.Add(r); regions[Math.Clamp((int)(s.Y * 4), 0, 3) * 3 + Math.Clamp((int)(s.X * 3), 0, 2)].Add(r); }
                // Transparency needs 20 samples and each region needs 5; otherwise the value stays
                // zero.
                if (all.Count >= 20) f.Transparency = Math.Max(0, Robust.Median(all));
                for (var r = 0; r < 12; r++) { f.RegionMatches[r] = regions[r].Count; if (regions[r].Count >= 5) f.RegionFlux[r] = Robust.Median(regions[r]); }
                f.AdditionalMeasurements["Forced flux samples"] = all.Count;
                // The shape baseline uses the same time-nearest clean frames as the apertures,
                // limited to the first 250 stars.
                var peers = Nearby(accepted, clean, f).Where(x => x.MatchedShape.Length == stars).ToArray();
                var normalShape = Enumerable.Range(0, Math.Min(250, stars)).Select(j => Robust.Median(peers.Select(x => x.MatchedShape[j]))).ToArray();
                var shape = Enumerable.Range(0, Math.Min(250, stars)).Where(j => f.MatchedShape.Length == stars && double.IsFinite(f.MatchedShape[j]) && normalShape[j] > 0 && normal[j] * anchor.Exposure >= 30 * anchor.Noise).Select(j => f.MatchedShape[j] - normalShape[j]).ToArray();
                f.AdditionalMeasurements["Matched shape samples"] = shape.Length;
                f.AdditionalMeasurements["Matched shape reference frames"] = peers.Length;
                f.AdditionalMeasurements["Matched shape change"] = Robust.Median(shape);
                f.AdditionalMeasurements["Matched shape uncertainty"] = Math.Max(0.005, 1.253 * Robust.Mad(shape) / Math.Sqrt(Math.Max(1, shape.Length)));
            }
            var residuals = clean.Select(i => Difference(maps[i], reference)).ToArray();
            var cleanFloorSource = Robust.Median(clean.Select(i => accepted[i].Noise));
            var cleanResidual = Robust.Median(residuals.Select(Amplitude));
            // The ratio is capped at 1, with the residual floored at 0.1. Noise 10 and residual 8
            // give 5 / 8 = 0.625.
            var stability = Math.Min(1, cleanFloorSource * .5 / Math.Max(cleanResidual, .1));
            var floor = Math.Max(.1, cleanFloorSource * .08);
            // Per-cell scatter is never below the floor of 8% of the clean median noise, or 0.1,
            // so quiet cells do not inflate significance.
            var scatter = Enumerable.Range(0, SkyModel.Count).Select(j => Math.Max(floor, Robust.Mad(residuals.Select(m => m[j])))).ToArray();
            // This result can be null; every frame then gets an empty excess mask and zero
            // positive coverage.
            var excessReference = SkyOverlay.CreateReference(clean.Select(i => accepted[i]), ct);
            // Texture keeps the reference-subtracted map after the second detrend form and
            // smoothing, and its scatter is taken over clean frames only.
            var textures = maps.Select(m => SkyModel.Smooth(SkyModel.Detrend(m.Select((v, j) => v - reference[j]).ToArray(), true))).ToArray();
            var textureScatter = Enumerable.Range(0, SkyModel.Count).Select(j => Robust.Mad(clean.Select(i => textures[i][j]))).ToArray();
            var textureFloor = Math.Max(Math.Max(cleanFloorSource * .002, 1e-6), .5 * Robust.Median(textureScatter.Where(v => v > 0)));
            for (var k = 0; k < accepted.Length; k++)
            {
                ct.ThrowIfCancellationRequested();
                var f = accepted[k];
                var difference = Difference(maps[k], reference);
                var valid = difference.Count(double.IsFinite);
                // Significance is the absolute residual over scatter; cells above 5 form the cloud
                // mask.
                var significance = difference.Select((v, j) => Math.Abs(v) / scatter[j]).ToArray();
                var cloud = significance.Select(v => double.IsFinite(v) && v > 5).ToArray();
                f.ExcessSkyMask = excessReference?.Measure(f) ?? Array.Empty<byte>();
                var positiveState = f.ExcessSkyMask.Select(v => v >= 128).ToArray();
                // Positive coverage is only reported when the excess mask covers every sky cell.
                // Its denominator is the count of finite residual cells.
                f.AdditionalMeasurements["Cloud positive coverage"] = positiveState.Length == SkyModel.Count ? (double)positiveState.Count(v => v) / Math.Max(valid, 1) : 0;
                f.AdditionalMeasurements["Cloud positive connected coverage"] = positiveState.Length == SkyModel.Count ? (double)SkyModel.LargestComponent(positiveState) / Math.Max(valid, 1) : 0;
                MeasureCloudApertures(f, anchor, accepted, clean, normal, positiveState, "Cloud aperture");
                var textureSignificance = textures[k].Select((v, j) => v / Math.Max(textureFloor, textureScatter[j])).ToArray();
                // Texture significance stays signed, so only cells brighter than the reference by
                // more than 4 count as texture.
                var texture = textureSignificance.Select(v => v > 4).ToArray();
                var textureValid = textureSignificance.Count(double.IsFinite);
                f.AdditionalMeasurements["Cloud texture significance"] = Robust.Quantile(textureSignificance, .98);
                f.AdditionalMeasurements["Cloud texture coverage"] = (double)texture.Count(v => v) / Math.Max(textureValid, 1);
                f.AdditionalMeasurements["Cloud texture connected coverage"] = (double)SkyModel.LargestComponent(texture) / Math.Max(textureValid, 1);
                MeasureCloudApertures(f, anchor, accepted, clean, normal, texture, "Cloud texture aperture");
                // The inside mask is the texture cells; the outside mask is any finite cell below
                // 2, including negative values.
                MeasureDifferentialApertures(f, anchor, accepted, clean, normal,
                    texture, textureSignificance.Select(v => double.IsFinite(v) && v < 2).ToArray());
                f.CloudMask = cloud.Select(v => v ? (byte)1 : (byte)0).ToArray();
                f.CloudCoverage = (double)cloud.Count(v => v) / Math.Max(valid, 1);
                f.CloudSignificance = Robust.Quantile(significance, .95);
                // Confidence drops with an unstable reference, fewer than 20 clean frames, or
                // missing cells. Stability 0.625, 10 clean frames and full overlap give 0.3125.
                f.ReferenceConfidence = stability * Math.Min(1, clean.Length / 20.0) * valid / SkyModel.Count;
                f.AdditionalMeasurements["Cloud connected coverage"] = (double)SkyModel.LargestComponent(cloud) / Math.Max(valid, 1);
                f.AdditionalMeasurements["Sky residual ADU"] = Amplitude(difference);
                f.AdditionalMeasurements["Reference frames"] = clean.Length;
                f.AdditionalMeasurements["Clear reference member"] = clean.Contains(k) ? 1 : 0;
                f.AdditionalMeasurements["Reference overlap"] = valid / 960.0;
                f.AdditionalMeasurements["Reference residual ADU"] = cleanResidual;
                f.AdditionalMeasurements["Reference stability"] = stability;
            }
        }
    }

    /// <summary>
    /// Compares the median flux ratio of stars under a sky mask with nearby clean frames; a
    /// positive deviation means the frame is dimmer there.
    /// </summary>
    static void MeasureCloudApertures(Frame frame, Frame anchor, Frame[] frames, int[] clean, double[] normal, bool[] positive, string name)
    {
        // A star is kept when its anchor position falls in a set cell of the Rows by Columns grid,
        // it passes the brightness cut, and its flux is finite. A mask shorter than the grid
        // yields no stars.
        var indices = Enumerable.Range(0, normal.Length).Where(j => positive.Length == SkyModel.Count && positive[Math.Clamp((int)(anchor.Stars[j].Y * SkyModel.Rows), 0, SkyModel.Rows - 1) * SkyModel.Columns + Math.Clamp((int)(anchor.Stars[j].X * SkyModel.Columns), 0, SkyModel.Columns - 1)] && normal[j] * anchor.Exposure >= 30 * anchor.Noise && frame.ForcedFlux.Length == normal.Length && double.IsFinite(frame.ForcedFlux[j])).ToArray();
        frame.AdditionalMeasurements[name + " samples"] = indices.Length;
        frame.AdditionalMeasurements[name + " regions"] = indices.Select(j => Math.Clamp((int)(anchor.Stars[j].Y * 4), 0, 3) * 3 + Math.Clamp((int)(anchor.Stars[j].X * 3), 0, 2)).Distinct().Count();
        // Ratio and deviation are zeroed first so an early return leaves no stale value.
        // Uncertainty is written only when the measurement completes.
        frame.AdditionalMeasurements[name + " flux ratio"] = 0;
        frame.AdditionalMeasurements[name + " flux deviation"] = 0;
        if (indices.Length < 20) return;
        double FluxOver(Frame f) => Robust.Median(indices.Where(j => f.ForcedFlux.Length == normal.Length && double.IsFinite(f.ForcedFlux[j])).Select(j => f.ForcedFlux[j] / normal[j]));
        // A reference frame must have finite flux for at least 80% of the selected stars. At least
        // 12 such frames and a positive median are needed.
        var references = Nearby(frames, clean, frame).Where(f => f.ForcedFlux.Length == normal.Length && indices.Count(j => double.IsFinite(f.ForcedFlux[j])) >= indices.Length * .8).Select(FluxOver).ToArray();
        var reference = Robust.Median(references);
        if (references.Length < 12 || reference <= 0) return;
        double NoiseAt(int j)
        {
            var star = anchor.Stars[j];
            var alignment = frame.Alignment;
            var aspect = (double)anchor.Height / anchor.Width;
            if (frame.SkyNoise.Length != SkyModel.Count || alignment.Length != 4) return frame.Noise;
            // Applies the alignment's rotation-scale terms and offsets to the anchor position,
            // scaling y by the aspect ratio so the rotation acts in square units. The result is in
            // the frame's normalized coordinates.
            var x = alignment[0] * star.X - alignment[1] * star.Y * aspect + alignment[2];
            var y = (alignment[1] * star.X + alignment[0] * star.Y * aspect + alignment[3]) / aspect;
            return Math.Max(frame.Noise, SkyModel.Sample(frame.SkyNoise, x, y));
        }
        // Per-star noise is divided by exposure (at least 1) and normal flux, then summed in
        // quadrature and divided by the star count.
        var uncertainty = 1.253 * Math.Sqrt(indices.Sum(j => Math.Pow(NoiseAt(j) * Math.Sqrt(91.85774977993803) / Math.Max(1, frame.Exposure) / normal[j], 2))) / indices.Length;
        // The scatter is the largest of 3% of the reference, the spread between reference frames,
        // and the noise uncertainty.
        var scatter = Math.Max(reference * .03, Math.Max(Robust.Mad(references), uncertainty));
        var flux = FluxOver(frame);
        frame.AdditionalMeasurements[name + " flux ratio"] = flux / reference;
        frame.AdditionalMeasurements[name + " flux deviation"] = (reference - flux) / scatter;
        frame.AdditionalMeasurements[name + " flux uncertainty"] = uncertainty / reference;
    }
    static void MeasureDifferentialApertures(Frame frame, Frame anchor, Frame[] frames, int[] clean, double[] normal, bool[] inside, bool[] outside)
    {
        // Uses the same star selection as MeasureCloudApertures, once for each mask.
        int[] IndicesFor(bool[] mask) => Enumerable.Range(0, normal.Length).Where(j => mask[Math.Clamp((int)(anchor.Stars[j].Y * SkyModel.Rows), 0, SkyModel.Rows - 1) * SkyModel.Columns + Math.Clamp((int)(anchor.Stars[j].X * SkyModel.Columns), 0, SkyModel.Columns - 1)] && normal[j] * anchor.Exposure >= 30 * anchor.Noise && frame.ForcedFlux.Length == normal.Length && double.IsFinite(frame.ForcedFlux[j])).ToArray();
        var inner = IndicesFor(inside); var outer = IndicesFor(outside);
        frame.AdditionalMeasurements["Cloud texture differential samples"] = Math.Min(inner.Length, outer.Length);
        frame.AdditionalMeasurements["Cloud texture differential flux ratio"] = 0;
        frame.AdditionalMeasurements["Cloud texture differential flux deviation"] = 0;
        // Both the inner and the outer set need 20 stars; otherwise the zero defaults stand.
        if (inner.Length < 20 || outer.Length < 20) return;
        double FluxOver(Frame f, int[] indices) => Robust.Median(indices.Where(j => double.IsFinite(f.ForcedFlux[j])).Select(j => f.ForcedFlux[j] / normal[j]));
        // Dividing inner flux by outer flux cancels overall transparency, leaving only the
        // contrast between texture and clear sky. The denominator is floored at 1e-9.
        double Ratio(Frame f) => FluxOver(f, inner) / Math.Max(FluxOver(f, outer), 1e-9);
        var references = Nearby(frames, clean, frame).Where(f => f.ForcedFlux.Length == normal.Length && inner.Count(j => double.IsFinite(f.ForcedFlux[j])) >= inner.Length * .8 && outer.Count(j => double.IsFinite(f.ForcedFlux[j])) >= outer.Length * .8).Select(Ratio).ToArray();
        var reference = Robust.Median(references);
        if (references.Length < 12 || reference <= 0) return;
        var ratio = Ratio(frame);
        // The floor is 1% of the reference, tighter than the 3% floor used for the single-mask
        // apertures.
        var scatter = Math.Max(reference * .01, Robust.Mad(references));
        frame.AdditionalMeasurements["Cloud texture differential flux ratio"] = ratio / reference;
        frame.AdditionalMeasurements["Cloud texture differential flux deviation"] = (reference - ratio) / scatter;
        frame.AdditionalMeasurements["Cloud texture differential flux scatter"] = scatter / reference;
    }

    /// <summary>
    /// Returns up to 40 clean frames closest in time, excluding the selected frame by Id. A missing
    /// timestamp counts as the default value.
    /// </summary>
    static IEnumerable<Frame> Nearby(Frame[] frames, int[] clean, Frame selected) => clean.Select(i => frames[i]).Where(f => f.Id != selected.Id).OrderBy(f => Math.Abs((f.Timestamp.GetValueOrDefault() - selected.Timestamp.GetValueOrDefault()).TotalSeconds)).Take(40);
    /// <summary>
    /// The 95th percentile of absolute values, so a few extreme cells do not dominate.
    /// </summary>
    static double Amplitude(double[] map) => Robust.Quantile(map.Select(Math.Abs), .95);
    static double[] Difference(double[] map, double[] reference) => SkyModel.Detrend(map.Select((v, j) => v - reference[j]).ToArray());
    /// <summary>
    /// Scores a frame's own detrended sky map; lower means smoother sky and a better anchor
    /// candidate.
    /// </summary>
    static double Quality(Frame f) => Robust.Quantile(SkyModel.Detrend(f.SkyMap.Select(v => (double)v).ToArray()).Select(Math.Abs), .95);

    /// <summary>
    /// A cell with no finite value in any map becomes NaN.
    /// </summary>
    static double[] MedianMap(double[][] maps) => Enumerable.Range(0, SkyModel.Count).Select(j => maps.Any(m => double.IsFinite(m[j])) ? Robust.Median(maps.Select(m => m[j])) : double.NaN).ToArray();
}
