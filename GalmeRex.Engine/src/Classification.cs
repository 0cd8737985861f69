/*
 * Assigns frames to observing sessions, then judges each frame against clear frames from its own
 * session. The result is a verdict, a cause string, a 0–100 score and a list of evidence entries.
 * Sessions splits frames by acquisition settings, time gaps and pointing jumps. Run calls it,
 * picks clear reference frames per session and scores each metric as a robust deviation from the
 * nearest clear neighbours. It then combines threshold gates into Reject, Review or Keep. Score
 * stores baselines by name that later evidence lines read back, so the scoring calls must come
 * before those lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace GalmeRex.Engine;

public static class Classification
{
    /// <summary>
    /// Frames with the same target, instrument, filter, gain, exposure, size and Bayer pattern are
    /// walked in time order; null timestamps sort first and ties go by path. A new session starts
    /// at the first frame, when this or the previous frame lacks a timestamp, after a gap of more
    /// than two hours, or when RA or Dec moves more than 0.3 from the previous frame. The number
    /// counts per settings group. Example: frames at 21:00, 22:30 and 01:00 get sessions 1, 1 and
    /// 2.
    /// </summary>
    public static void Sessions(List<Frame> frames) { foreach (var group in frames.GroupBy(f => $"{f.Target}|{f.Instrument}|{f.Filter}|{f.Gain}|{f.Exposure}|{f.Width}x{f.Height}|{f.Bayer}")) { var sessionName = ""; DateTime? previous = null; Frame? previousFrame = null; int number = 0; foreach (var frame in group.OrderBy(f => f.Timestamp).ThenBy(f => f.Path)) { if (previous is null || frame.Timestamp is null || frame.Timestamp - previous > TimeSpan.FromHours(2) || (previousFrame is not null && (Math.Abs(frame.Ra - previousFrame.Ra) > 0.3 || Math.Abs(frame.Dec - previousFrame.Dec) > 0.3))) sessionName = $"{frame.Target} · {frame.Timestamp?.ToString("yyyy-MM-dd HH:mm") ?? "unknown"} · {++number} · {frame.Filter}"; frame.Session = sessionName; previous = frame.Timestamp; previousFrame = frame; } } }
    public static void Run(List<Frame> frames, CancellationToken ct = default)
    {
        // Session must be set before the grouping below, and it overwrites any earlier Session
        // value.
        Sessions(frames);
        foreach (var group in frames.GroupBy(f => f.Session))
        {
            // Build an independent baseline for every session. In this application a session is a stable
            // target/filter/camera/settings interval, so the oldest-to-newest sequence is the fair comparison.
            var session = group.Where(f => f.Measured && f.Error == "").OrderBy(f => f.Timestamp).ToArray();
            // Sessions without a cleanly measured frame get no verdict here.
            if (session.Length == 0) continue;
            // One frame with a full-size sky map or cloud mask puts the whole session in spatial
            // mode. That changes the clear-frame rule, the reliability test and the uncertainty
            // test.
            bool spatial = session.Any(f => f.SkyMap.Length == SkyModel.Count || f.CloudMask.Length == SkyModel.Count);
            if (!spatial)
            {
                // The frame whose star count is nearest the session median becomes the reference
                // for every frame, itself included. OrderBy is stable, so ties keep the earliest
                // frame.
                var reference = session.OrderBy(f => Math.Abs(f.StarCount - Robust.Median(session.Select(x => (double)x.StarCount)))).First();
                foreach (var f in session) Matching.Measure(reference, f);
            }
            // Example for the non-spatial rule: a median transparency of 0.9 admits frames at 0.72
            // or above.
            var clear = session.Where(f => spatial
                ? f.AdditionalMeasurements.GetValueOrDefault("Clear reference member") > 0 && f.CloudSignificance < 5
                : f.Transparency >= Robust.Quantile(session.Select(x=>x.Transparency), 0.5)*0.8).ToArray();
            for (int idx=0; idx<session.Length; idx++)
            {
                ct.ThrowIfCancellationRequested();
                // Evidence and Baselines start empty for each frame, so repeated runs don't pile
                // up entries.
                var f = session[idx]; f.Evidence = []; f.Baselines = [];
                // Automatic diagnosis uses only the nearest clear reference members.
                var local = clear.Where(x=>x.Id!=f.Id)
                    .OrderBy(x=>Math.Abs((x.Timestamp.GetValueOrDefault()-f.Timestamp.GetValueOrDefault()).TotalSeconds)).Take(40).ToArray();
                // A missing timestamp is ordered as the default DateTime. Automatic rejection
                // needs 20 session frames, 12 neighbours, a timestamp and, in spatial mode,
                // reference confidence above 0.6.
                bool reliable = session.Length>=20 && local.Length>=12 && f.Timestamp is not null && (!spatial || f.ReferenceConfidence>.6);
                // Returns a robust deviation oriented so that a positive value means worse, and
                // stores the median baseline under its name. Scatter is floored at a fraction of
                // the baseline. Example: a star-count baseline of 200 with MAD 8 and floor 0.10
                // gives a divisor of 20, so 120 stars score 4. A baseline of zero or less scores
                // 0.
                double Score(string name, Func<Frame,double> get, bool low, double floor)
                {
                    var values = local.Select(get).Where(x=>x>0 && double.IsFinite(x)).ToArray(); var baseline=Robust.Median(values); var current=get(f);
                    var mad = Math.Max(Robust.Mad(values), Math.Abs(baseline)*floor); // avoid zero MAD/noise-floor outliers
                    f.Baselines[name]=baseline; return baseline>0 ? ((low ? baseline-current : current-baseline)/Math.Max(mad, .0001)) : 0;
                }
                // A missing or zero baseline becomes 1e-5, so only keys Score has already stored
                // give a meaningful ratio.
                double Ratio(string key,double value)=>value/Math.Max(f.Baselines.GetValueOrDefault(key),1e-5);
                // Missing measurements read as 0, which fails every lower-bound gate that uses
                // them.
                double Measurement(string key)=>f.AdditionalMeasurements.GetValueOrDefault(key);
                double starDrop = Score("Star count", x=>x.StarCount, true, .10);
                double stellarFlux = Score("Stellar flux", x=>x.Transparency, true, .06);
                double fwhm = Score("FWHM", x=>x.Fwhm, false, .08);
                double elongation = Score("Ellipticity", x=>x.Ellipticity, false, .15);
                double background = Score("Background", x=>x.Background, false, .06);
                double noise = Score("Noise", x=>x.Noise, false, .08);
                double backgroundVariation = Score("Background variation", x=>x.BackgroundVariation, false, .20);
                double starRatio = Ratio("Star count", f.StarCount), fluxRatio = Ratio("Stellar flux", f.Transparency), fwhmRatio=Ratio("FWHM", f.Fwhm);
                double cloudGateCoverage = f.AdditionalMeasurements.GetValueOrDefault("Cloud connected coverage");
                // Cloud gates need spatial data. The intensive gate requires significance 25,
                // coverage 8% and a connected area of 3.5%; the ordinary gate requires 5, 2% and
                // 1%.
                bool intensiveCloud = spatial && f.CloudSignificance>=25 && f.CloudCoverage>=.08 && cloudGateCoverage>=.035;
                bool cloud = spatial && f.CloudSignificance>=5 && f.CloudCoverage>=.02 && cloudGateCoverage>=.01;
                // Each photometric gate needs both a score and a ratio. Flux at 70% of baseline
                // with a score of 4.2 sets transparencyDrop. transparencyEvent implies both
                // transparencyDrop and lostStars.
                bool transparencyDrop = stellarFlux>=4 && fluxRatio<.78;
                bool lostStars = starDrop>=3 && starRatio<.75;
                bool transparencyEvent = stellarFlux>=5 && fluxRatio<.6 && lostStars; // sudden common occlusion, not subtle degradation
                // The excess sky must also dim stars measured in matching apertures. That means at
                // least 20 apertures over two regions, flux below 90% of the reference and a
                // deviation of at least 3.
                bool partialCloud = spatial && f.CloudSignificance>=8 && f.CloudCoverage>=.08 && cloudGateCoverage>=.035 && f.AdditionalMeasurements.GetValueOrDefault("Cloud positive coverage")>=.08 && f.AdditionalMeasurements.GetValueOrDefault("Cloud positive connected coverage")>=.035 && f.AdditionalMeasurements.GetValueOrDefault("Cloud aperture samples")>=20 && f.AdditionalMeasurements.GetValueOrDefault("Cloud aperture regions")>=2 && f.AdditionalMeasurements.GetValueOrDefault("Cloud aperture flux ratio")<.90 && f.AdditionalMeasurements.GetValueOrDefault("Cloud aperture flux deviation")>=3;
                if (partialCloud) f.Evidence.Add(new("Cloud aperture flux", f.AdditionalMeasurements["Cloud aperture flux ratio"],1.0,f.AdditionalMeasurements["Cloud aperture flux deviation"],$"Coherent excess sky coincides with stellar flux {f.AdditionalMeasurements["Cloud aperture flux ratio"]:P0} of the same-aperture reference ({f.AdditionalMeasurements["Cloud aperture samples"]:0} apertures); uncertainty {f.AdditionalMeasurements.GetValueOrDefault("Cloud aperture flux uncertainty"):P1}"));
                bool regionalFading = false;
                // Compare each field part with the same part in clear frames. This catches thin veils that
                // mostly remain above local-sky thresholds while still confining the finding to their area.
                for (int r=0;r<12;r++)
                {
                    var regional=local.Where(x=>x.RegionMatches[r]>=5 && x.RegionFlux[r]>0).ToArray();
                    // A region is tested only when 8 neighbours measured it with 5 or more
                    // apertures and positive flux, and this frame has 5 or more apertures there.
                    if (regional.Length<8 || f.RegionMatches[r]<5) continue;
                    double baseline=Robust.Median(regional.Select(x=>x.RegionFlux[r])); f.Baselines[$"Region {r+1}"]=baseline;
                    // Example: with baseline 1000 and MAD 50, the divisor is 100, so a flux of 550
                    // scores 4.5. Because 550 is under 650, the region is flagged.
                    double score=(baseline-f.RegionFlux[r])/Math.Max(Robust.Mad(regional.Select(x=>x.RegionFlux[r])), baseline*.10);
                    if (score>=4 && f.RegionFlux[r]<baseline*.65)
                    {
                        regionalFading=true;
                        f.Evidence.Add(new($"Region {r+1}", f.RegionFlux[r], baseline, score, $"{RegionName(r)}: forced stellar flux {f.RegionFlux[r]/baseline:P0} of clear-frame baseline ({f.RegionMatches[r]} reference apertures, including undetected stars)"));
                    }
                }
                if (cloud || intensiveCloud)
                {
                    // Locate the occlusion only when it crosses the automatic evidence gate.
                    var regionCounts=new int[12];
                    // Each mask cell's row is divided by 10 and its column by 8, giving one of the
                    // 12 slots that RegionName reads as 4 rows by 3 columns.
                    for (int i=0;i<f.CloudMask.Length;i++) if (f.CloudMask[i]>0) regionCounts[i/SkyModel.Columns/10*3+i%SkyModel.Columns/8]++;
                    // IndexOf returns the first maximum, so ties, or a mask with no positive
                    // cells, report the lower index.
                    int region=Array.IndexOf(regionCounts,regionCounts.Max());
                    f.Evidence.Add(new("Cloud structure", f.CloudCoverage, 0, f.CloudSignificance, $"Transient sky structure covers {f.CloudCoverage:P0} of the aligned overlap, strongest in {RegionName(region).ToLowerInvariant()}; largest connected area {cloudGateCoverage:P0}, residual {f.AdditionalMeasurements.GetValueOrDefault("Sky residual ADU"):0.0} ADU ({f.CloudSignificance:0.0} × reference scatter). Offset and smooth gradient removed; compared with {f.AdditionalMeasurements.GetValueOrDefault("Reference frames"):0} reference exposures."));
                }
                // The baseline read here was stored by the Score call for stellar flux.
                if (transparencyDrop)
                    f.Evidence.Add(new("Stellar flux", f.Transparency, f.Baselines["Stellar flux"], stellarFlux, $"Forced stellar flux reduced to {fluxRatio:P0} of nearby clear-frame baseline; lost detections remain in the measurement"));
                if (lostStars)
                    f.Evidence.Add(new("Star count", f.StarCount, f.Baselines["Star count"], starDrop, $"Detected stars reduced to {starRatio:P0} of clear-frame baseline"));
                bool blurred = fwhm>4 && fwhmRatio>1.25; // requires an unusually blurry frame; roundness alone can be imaging noise
                // Needs a score over 4 and an ellipticity at least 0.15 above baseline.
                bool elongatedFrame = elongation>4 && f.Ellipticity>f.Baselines["Ellipticity"]+.15;
                // A precise matched-star measurement withdraws the flag when even the upper
                // 3-sigma bound stays below 0.10. Example: a change of 0.03 with uncertainty 0.02
                // reaches only 0.09.
                if (elongatedFrame && f.AdditionalMeasurements.GetValueOrDefault("Matched shape samples")>=50 && f.AdditionalMeasurements.GetValueOrDefault("Matched shape reference frames")>=12 && f.AdditionalMeasurements.GetValueOrDefault("Matched shape uncertainty")>0 && f.AdditionalMeasurements["Matched shape uncertainty"]<=.025 && f.AdditionalMeasurements.GetValueOrDefault("Matched shape change")+3*f.AdditionalMeasurements["Matched shape uncertainty"]<.10) {elongatedFrame=false;f.Evidence.Add(new("Matched stellar shape", f.AdditionalMeasurements["Matched shape change"],.10,0,"Matched reference stars do not corroborate the detection-cohort elongation flag"));}
                if (blurred) f.Evidence.Add(new("FWHM", f.Fwhm, f.Baselines["FWHM"], fwhm, $"Stellar width {fwhmRatio:0.00} × clear-frame baseline"));
                if (elongatedFrame) f.Evidence.Add(new("Ellipticity", f.Ellipticity, f.Baselines["Ellipticity"], elongation, $"Substantial stellar elongation ({f.Ellipticity:0.00} vs {f.Baselines["Ellipticity"]:0.00})"));
                // This is the opposite test: the change is at least 0.10 even at the lower 3-sigma
                // bound. It can hold only if the matched-shape check above left elongatedFrame set.
                bool stableStarShapes = elongatedFrame && Measurement("Matched shape samples")>=50 && Measurement("Matched shape reference frames")>=12 && Measurement("Matched shape uncertainty")>0 && Measurement("Matched shape uncertainty")<=.025 && Measurement("Matched shape change")-3*Measurement("Matched shape uncertainty")>=.10;
                // The score is the change divided by its uncertainty, for example 0.20/0.02 = 10.
                if (stableStarShapes) f.Evidence.Add(new("Matched stellar shape", f.AdditionalMeasurements["Matched shape change"],0,f.AdditionalMeasurements["Matched shape change"]/f.AdditionalMeasurements["Matched shape uncertainty"],$"The same {f.AdditionalMeasurements["Matched shape samples"]:0} reference stars are {f.AdditionalMeasurements["Matched shape change"]:0.00} more elongated than in nearby clear frames (±{f.AdditionalMeasurements["Matched shape uncertainty"]:0.000}); a roundness outlier that stacking filters discard"));
                // Needs blur, elongation and a width above 1.65 times baseline together, or the
                // matched-shape confirmation alone.
                bool tracking = (blurred && elongatedFrame && fwhmRatio>1.65) || stableStarShapes;
                // This rejects even when alignment is uncertain, because the verdict checks it
                // before uncertainty.
                bool disappeared = f.StarCount<3 && f.Baselines["Star count"]>50;
                // Ordinary cloud counts as a cause only when a photometric loss backs it up; the
                // stronger cloud tests count on their own.
                bool cause = intensiveCloud || (cloud && (transparencyDrop||regionalFading||lostStars)) || transparencyEvent || partialCloud;
                bool lowSurvival = f.MatchFraction < .35;
                // Spatial frames need verified alignment and 20 forced-flux samples. Non-spatial
                // frames rely on star survival instead. A non-positive transparency or FWHM is
                // always uncertain.
                bool uncertain = (spatial ? f.AdditionalMeasurements.GetValueOrDefault("Alignment verified") <= 0 : lowSurvival) || f.Transparency <= 0 || f.Fwhm <= 0 || (spatial && Measurement("Forced flux samples")<20);
                bool skyNoise = background>5 && noise>4 && Ratio("Background", f.Background)>1.4;
                if (skyNoise) f.Evidence.Add(new("Sky noise", f.Noise, f.Baselines["Noise"], noise, "Background and sky noise are substantially above the clear-frame baseline"));
                // Degradation only routes a frame to Review. Low survival counts here even when
                // verified alignment keeps it from being uncertain.
                bool degraded = cloud || transparencyDrop || regionalFading || blurred || elongatedFrame || skyNoise || lostStars || lowSurvival;
                // Thin texture qualifies either by a clear differential flux loss on its own, or
                // by weaker thresholds when the cloud gate and the aperture check agree. It also
                // adds to cause.
                bool cloudTexture = degraded && spatial && Measurement("Cloud texture significance")>=10 && Measurement("Cloud texture connected coverage")>=.05 && Measurement("Cloud texture differential samples")>=20 && Measurement("Cloud texture differential flux ratio")>0
                    && ((Measurement("Cloud texture differential flux ratio")<=.98 && Measurement("Cloud texture differential flux deviation")>=2.5)
                        || (cloud && Measurement("Cloud texture significance")>=20 && Measurement("Cloud texture differential flux ratio")<=.985 && Measurement("Cloud texture differential flux deviation")>=1.5 && Measurement("Cloud aperture samples")>=20 && Measurement("Cloud aperture regions")>=2 && Measurement("Cloud aperture flux ratio")>0 && Measurement("Cloud aperture flux ratio")<=.93 && Measurement("Cloud aperture flux deviation")>=2.5));
                if (cloudTexture) f.Evidence.Add(new("Cloud texture", Measurement("Cloud texture differential flux ratio"), 1.0, Measurement("Cloud texture differential flux deviation"), $"Thin cloud texture covers {Measurement("Cloud texture coverage"):P0} of the aligned overlap (largest connected area {Measurement("Cloud texture connected coverage"):P0}, {Measurement("Cloud texture significance"):0.0} × clear-frame scatter); stars beneath it are {1-Measurement("Cloud texture differential flux ratio"):P1} fainter relative to clear parts of the same exposure ({Measurement("Cloud texture differential flux deviation"):0.0} × nearby clear-frame scatter, {Measurement("Cloud texture differential samples"):0} apertures)"));
                cause |= cloudTexture;
                // Reject needs a reliable reference. Unreliable, uncertain, degraded or warned
                // frames go to Review; everything else is Keep.
                f.Automatic = reliable && (disappeared || (!uncertain && (cause || tracking)))
                    ? Verdict.Reject : (!reliable || uncertain || degraded || f.Warning != "") ? Verdict.Review : Verdict.Keep;
                // The priority checks reliability first, so an unreliable cloudy frame still
                // reports the missing reference.
                f.Cause = !reliable ? "Insufficient reliable session reference" : disappeared ? "Severe disappearance of reference stars" : uncertain ? "Uncertain alignment / reference photometry" :
                    cause ? "Likely cloud / transparency loss" : tracking ? "Likely tracking or focus failure" : degraded ? "Quality change needs review" : "Consistent with the clean session reference";
                if (!reliable) f.Evidence.Add(new("Reference", local.Length, 12, 0, "Automatic rejection disabled: insufficient clear comparison frames, timestamp or aligned overlap"));
                if (uncertain) f.Evidence.Add(new("Matching", f.MatchFraction, .35, 0, "Unverified geometric alignment or insufficient reference photometry; inspect manually"));
                else if (lowSurvival) f.Evidence.Add(new("Alignment", f.AdditionalMeasurements.GetValueOrDefault("Alignment tight matches"),20,0,$"Star survival is low, but {f.AdditionalMeasurements.GetValueOrDefault("Alignment tight matches"):0} tight matches verify geometry; median residual {f.AdditionalMeasurements.GetValueOrDefault("Alignment median residual pixels"):0.00} source pixels"));
                if (f.Warning != "") f.Evidence.Add(new("Metadata", 0, 0, 0, f.Warning));
                // An unblurred frame always gets a zero-score FWHM line.
                if (!blurred) f.Evidence.Add(new("FWHM", f.Fwhm, f.Baselines["FWHM"], 0, "Stellar width is within the practical tolerance of nearby clear frames"));
                // A count of one means only that FWHM line was added, so no gate or warning
                // produced evidence.
                if (!blurred && f.Evidence.Count == 1) f.Evidence.Add(new("Reference", f.Transparency, f.Baselines["Stellar flux"], 0, "Aligned sky structure, stellar flux and morphology show no substantial degradation"));
                // Example: significance 5, flux ratio 0.8 and width ratio 1.3 give 100 − 20 − 5 −
                // 3 = 72.
                f.Score = Math.Clamp(100 - 4*Math.Max(0,f.CloudSignificance) - 25*Math.Max(0,1-fluxRatio) - 10*Math.Max(0,fwhmRatio-1), 0, 100);
            }
        }
        // Errored frames were skipped by the session work. This runs last and replaces their
        // fields with a Review verdict and one read-error entry. Unmeasured frames without an
        // error keep their earlier fields.
        foreach (var f in frames.Where(f=>f.Error != "")) { f.Automatic = Verdict.Review; f.Cause = "Unreadable or unsupported FITS"; f.Evidence=[new("Read error", 0, 0, 0, f.Error)]; }
    }

    public static string RegionName(int i)
    {
        // Indices 0–11 run row by row over 4 rows and 3 columns; for example, 7 gives
        // "Lower-middle center".
        string[] rows={"Upper","Upper-middle","Lower-middle","Lower"}, columns={"left","center","right"};
        return rows[i/3]+" "+columns[i%3];
    }
}
