/*
 * Detects sky brightening in a frame against a reference background built from its session's clear
 * frames. CreateReference takes the per-cell median of the aligned backgrounds, removes a
 * lower-biased plane from each frame's deviation with Residual and records a per-cell robust
 * scatter; Reference.Measure applies the same residual to a new frame and ExcessMask turns cells
 * well above the scatter into bytes. LoadMask rebuilds this on demand from stored catalogs loaded
 * into copies of the frames.
 */
namespace GalmeRex.Engine;

/// <summary>Robust residual comparison over a session's spatial background model.</summary>
public static class SkyOverlay
{
    public sealed class Reference(double[] background,double[] scatter,double noise)
    {
        /// <summary>
        /// Deviation from the per-cell median is detrended with the reference noise floor before
        /// thresholding against the per-cell scatter.
        /// </summary>
        public byte[] Measure(Frame frame) { var values=SkyModel.AlignedBackground(frame).Select((v,j)=>v-background[j]).ToArray(); return ExcessMask(Residual(values,noise),scatter); }
    }

    private static double[] Residual(double[] values,double noise)
    {
        // Fewer than 12 finite cells yields an all-NaN residual.
        if (values.Count(double.IsFinite)<12) return Enumerable.Repeat(double.NaN,SkyModel.Count).ToArray();
        double[] coefficients={Robust.Median(values),0,0}; noise=Math.Max(.1,noise);
        for(int iteration=0;iteration<80;iteration++)
        {
            var sums=new double[3,4];
            // Reweighted least squares: weight 0.15 above the plane and 0.85 below, divided by the
            // residual size, pulls the plane toward the lower side so brightened cells barely move
            // it; the noise floor bounds weights for small residuals.
            for(int i=0;i<SkyModel.Count;i++) if(double.IsFinite(values[i])) { var p=new[]{1.0,(i%SkyModel.Columns+.5)/SkyModel.Columns-.5,(i/SkyModel.Columns+.5)/SkyModel.Rows-.5}; double residual=values[i]-p[0]*coefficients[0]-p[1]*coefficients[1]-p[2]*coefficients[2]; double weight=(residual>=0?.15:.85)/Math.Max(noise,Math.Abs(residual));
                for(int r=0;r<3;r++){for(int c=0;c<3;c++)sums[r,c]+=weight*p[r]*p[c];sums[r,3]+=weight*p[r]*values[i];}}
            // Stops after 80 passes or once no coefficient changes by 0.01.
            var updated=SkyModel.Solve(sums); double change=updated.Zip(coefficients,(a,b)=>Math.Abs(a-b)).Max(); coefficients=updated; if(change<.01) break;
        }
        return values.Select((v,i)=>v-coefficients[0]-coefficients[1]*((i%SkyModel.Columns+.5)/SkyModel.Columns-.5)-coefficients[2]*((i/SkyModel.Columns+.5)/SkyModel.Rows-.5)).ToArray();
    }

    /// <summary>Builds per-cell medians and robust scatters from the aligned backgrounds of the given frames.</summary>
    public static Reference CreateReference(IEnumerable<Frame> frames,CancellationToken ct)
    {
        var candidates=frames.ToArray(); if(candidates.Length==0)return null;
        var maps=new List<double[]>(); foreach(var f in candidates){ct.ThrowIfCancellationRequested();maps.Add(SkyModel.AlignedBackground(f));}
        // Cells with no finite value in any frame stay NaN.
        var median=Enumerable.Range(0,SkyModel.Count).Select(j=>maps.Any(m=>double.IsFinite(m[j]))?Robust.Median(maps.Select(m=>m[j])):double.NaN).ToArray();
        // The floor is 8 percent of the median frame noise, at least 0.1.
        double floor=Math.Max(.1,Robust.Median(candidates.Select(f=>f.Noise))*.08); var residuals=new List<double[]>();
        foreach(var map in maps){ct.ThrowIfCancellationRequested();residuals.Add(Residual(map.Select((v,j)=>v-median[j]).ToArray(),floor));}
        // Scatter is each cell's MAD across frames, floored.
        var scatter=Enumerable.Range(0,SkyModel.Count).Select(j=>Math.Max(floor,Robust.Mad(residuals.Select(m=>m[j])))).ToArray();
        return new Reference(median,scatter,floor);
    }

    /// <summary>Converts an increase beyond five robust scatters into a capped one-to-255 mask over the 960 cells.</summary>
    public static byte[] ExcessMask(double[] residual,double[] scatter)
    {
        // Mismatched lengths give an empty mask.
        if(residual.Length!=SkyModel.Count || scatter.Length!=SkyModel.Count)return [];
        // Scale is the 95th percentile of positive residuals, at least 0.1, so threshold never
        // drops below 15 percent of it.
        var positive=residual.Where(v=>v>0);double scale=Math.Max(.1,Robust.Quantile(positive,.95));
        return residual.Select((v,i)=>{
            double threshold=Math.Max(5*scatter[i],scale*.15);
            if(!double.IsFinite(v)||!double.IsFinite(threshold)||threshold<=0||v<=threshold)return(byte)0;
            // With scatter 1 and scale 10 the threshold is 5; v=10 gives excess 0.5 and byte 128,
            // and v=15 reaches 255.
            var excess=(v-threshold)/(2*threshold);
            return(byte)Math.Clamp(Math.Round(255*excess),1,255);
        }).ToArray();
    }

    /// <summary>Returns the frame's stored excess mask or recomputes it from the catalogs of the session's clear reference members, cancellably and without writing them.</summary>
    public static byte[] LoadMask(string directory,Frame frame,IReadOnlyList<Frame> frames,System.Threading.CancellationToken ct)
    {
        // A stored mask of full length is returned without loading anything.
        if (frame.ExcessSkyMask.Length == SkyModel.Count) return frame.ExcessSkyMask;
        if (frame.Alignment.Length != 4) return [];
        // Catalogs load into copies holding only identity and geometry, leaving the caller's
        // frames untouched; a frame whose catalog fails or lacks a full sky map yields null.
        Frame Load(Frame source){ct.ThrowIfCancellationRequested();var clone=new Frame{Id=source.Id,Length=source.Length,Modified=source.Modified,Width=source.Width,Height=source.Height,Alignment=source.Alignment,Noise=source.Noise}; return ProjectStore.LoadCatalog(directory,clone)&&clone.SkyMap.Length==SkyModel.Count ? clone:null;}
        if(Load(frame) is not {} current)return[];bool Reference(Frame f)=>f.Session==frame.Session&&f.Measured&&f.Error==""&&f.Alignment.Length==4&&f.AdditionalMeasurements.GetValueOrDefault("Clear reference member")>0;
        // Any reference that cannot load makes the whole result empty.
        var references=frames.Where(Reference).ToArray();if(references.Length==0)return[];List<Frame>loaded=[];foreach(var reference in references){if(Load(reference) is not {} c)return[];loaded.Add(c);}ct.ThrowIfCancellationRequested();
        var model=CreateReference(loaded,ct);ct.ThrowIfCancellationRequested();
        return model?.Measure(current)??[];
    }
}
