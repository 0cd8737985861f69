/*
 * Plots one chosen quality metric for a list of frames and reports the plotted frame nearest a
 * click. Render and the pointer handler share the same y-range from Range, which uses only
 * measured frames with an empty Error. Points are spaced evenly by list index rather than by time.
 * Values outside the range clamp to the plot edges. Session changes are drawn as dashed dividers,
 * and the selected frame gets a larger dot and a vertical line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using GalmeRex.Engine;
using System.Globalization;

namespace GalmeRex.Desktop;

/// <summary>
/// Value extracts the plotted number from a frame. Baseline is the key looked up in each frame's
/// Baselines dictionary for the accent reference line. Unit is drawn at the top left of the chart.
/// </summary>
public sealed record Metric(
    string Name,
    Func<Frame, double> Value,
    string Baseline,
    string Unit);

/// <summary>
/// Range takes the 1st and 99th percentiles of the measured values and pads them by the larger of
/// 12% of the span or 2.5% of |high|; for example, 10 and 20 give a pad of 1.2, so the range is 8.8
/// to 21.2. The lower bound is floored at zero except for the Background metric.
/// </summary>
public sealed class QualityChart:Control{
 /// <summary>
 /// An empty third field means the metric has no reference trend.
 /// </summary>
 public static readonly Metric[]Metrics={new("Cloud structure",f=>f.CloudSignificance,"","reference scatter"),new("Cloud affected area",f=>100*f.CloudCoverage,"","% of overlap"),new("Detected stars",f=>f.StarCount,"Star count","stars"),new("Forced stellar flux",f=>f.Transparency,"Stellar flux","relative"),new("FWHM",f=>f.Fwhm,"FWHM","pixels"),new("Ellipticity",f=>f.Ellipticity,"Ellipticity","1 − b/a"),new("Background",f=>f.Background,"Background","ADU"),new("Sky noise",f=>f.Noise,"Noise","ADU"),new("Spatial background variation",f=>f.BackgroundVariation,"Background variation","ADU"),new("Matched star fraction",f=>f.MatchFraction,"","fraction")};
 /// <summary>
 /// Raised with the frame at the smallest squared screen distance from the press. The control does
 /// not set Selected itself.
 /// </summary>
 public event Action<Frame>?FrameClicked;
 /// <summary>
 /// List order fixes each frame's x position. Selected is matched against frames by Id.
 /// </summary>
 public List<Frame>Frames{get;set;}=[];public Metric Metric{get;set;}=Metrics[0];public Frame? Selected{get;set;}
 /// <summary>
 /// With the 26 top and 27 bottom margins, a height of 110 leaves a plot area 57 pixels tall.
 /// </summary>
 public QualityChart(){MinHeight=110;PointerPressed+=OnPointer;}
 (double min,double max)Range(){var values=Frames.Where(f=>f.Measured&&f.Error=="").Select(Metric.Value).ToArray();var low=Robust.Quantile(values,.01);var high=Robust.Quantile(values,.99);var pad=Math.Max((high-low)*.12,Math.Abs(high)*.025);low-=pad;high+=pad;if(Metric.Name!="Background")low=Math.Max(0,low);if(high<=low)high=low+1;return(low,high);}
 /// <summary>
 /// Hit-testing repeats Render's X/Y mapping with the layout constants written inline (54 left, 18
 /// right, 26 top, 27 bottom), so a change to either must be mirrored in the other.
 /// </summary>
 void OnPointer(object? sender,PointerPressedEventArgs e){if(Frames.Count==0)return;var p=e.GetPosition(this);var(min,max)=Range();Frame? nearest=null;double best=double.MaxValue;for(int i=0;i<Frames.Count;i++){var f=Frames[i];if(!f.Measured||f.Error!="")continue;var x=54+Math.Max(1,Bounds.Width-72)*i/Math.Max(1,Frames.Count-1);var y=Bounds.Height-27-Math.Clamp((Metric.Value(f)-min)/Math.Max(max-min,.001),0,1)*(Bounds.Height-53);var d=(x-p.X)*(x-p.X)+(y-p.Y)*(y-p.Y);if(d<best){best=d;nearest=f;}}if(nearest is not null)FrameClicked?.Invoke(nearest);}
 /// <summary>
 /// Labels default to the muted brush and size 11, and use the current culture.
 /// </summary>
 static void Text(DrawingContext c,string text,double x,double y,IBrush? color=null,double size=11)=>c.DrawText(new FormattedText(text,CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface("Inter"),size,color??Palette.Muted),new Point(x,y));
 /// <summary>
 /// Values outside the range are clamped to the plot edges; a dashed line marks each session
 /// change.
 /// </summary>
 public override void Render(DrawingContext c){base.Render(c);double w=Bounds.Width,h=Bounds.Height,left=54,right=w-18,top=26,bottom=h-27;Text(c,Metric.Unit,14,7,Palette.Muted,10);if(Frames.Count==0){Text(c,"Analyze a folder to explore exposure quality",left,top+30);return;}var(min,max)=Range();double Y(double v)=>bottom-Math.Clamp((v-min)/Math.Max(max-min,.001),0,1)*(bottom-top);double X(int i)=>left+(right-left)*i/Math.Max(Frames.Count-1,1);for(int i=0;i<3;i++){double y=top+i*(bottom-top)/2;c.DrawLine(new Pen(Palette.Line,.7),new Point(left,y),new Point(right,y));Text(c,(max-i*(max-min)/2).ToString("0.##"),4,y-7);}Frame? prev=null;for(int i=0;i<Frames.Count;i++){var f=Frames[i];double x=X(i);if(prev is not null&&f.Session!=prev.Session)c.DrawLine(new Pen(Palette.Muted,1,new DashStyle(new double[]{2,4},0)),new Point(x,top),new Point(x,bottom));if(f.Measured&&f.Error==""){if(i>0&&f.Session==prev?.Session&&f.Baselines.TryGetValue(Metric.Baseline,out var now)&&prev.Baselines.TryGetValue(Metric.Baseline,out var old))c.DrawLine(new Pen(Palette.Accent),new Point(X(i-1),Y(old)),new Point(x,Y(now)));c.DrawEllipse(Palette.GraphVerdict(f.Effective),null,new Point(x,Y(Metric.Value(f))),Selected?.Id==f.Id?4.5:2.5,Selected?.Id==f.Id?4.5:2.5);}if(Selected?.Id==f.Id)c.DrawLine(new Pen(Palette.Text,.8),new Point(x,top),new Point(x,bottom));prev=f;}
 // The first and last frames' Time values label the axis ends. The right label is kept at or after
 // the left margin on narrow widths.
 Text(c,Frames[0].Time,left,bottom+7);Text(c,Frames[^1].Time,Math.Max(left,right-110),bottom+7);if(w>430&&Metric.Baseline!="")Text(c,"Reference",right-60,6,Palette.Accent,10);}
}
