/*
 * Drives the live main window through a fixed script of real interactions and checks each expected
 * state with `Check`, which records a PASS or FAIL line and throws on the first failure. The steps
 * must run in this order because each one depends on state left by the ones before it: the loaded
 * fixture, zoom and pan, Overlay, Compare, preview mode and the selected frame. Input is injected
 * as synthetic pointer and click events through the controls' own handlers. Screenshots are
 * rendered at the requested DPI into the output folder. The interaction results file is written
 * only after every check and the smoke test have passed.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Text;
using GalmeRex.Engine;

namespace GalmeRex.Desktop;

public sealed partial class MainWindow : Window
{
 /// <summary>Runs the real UI, project, preview, denoising, star inspection and processing workflows on the live window.</summary>
 public async Task VerifyInteractions(string fixture, string output)
 {
   // Refuses to run outside a diagnostic launch, because the script changes the window's project,
   // selection and view state.
   if(!Program.Diagnostic) throw new InvalidOperationException("UI verification requires an isolated diagnostic launch.");
   Directory.CreateDirectory(output);
   var results=new List<string>();
   // The entry is added before the throw, but the list reaches disk only at the end, so a failed
   // run leaves no interaction-checks file.
   void Check(bool ok,string name) { results.Add((ok?"PASS: ":"FAIL: ")+name); if(!ok) throw new InvalidOperationException("UI verification failed: "+name); }
   void Shot(string name,double dpi)
   {
     // Bounds are in 96-DPI units, so the pixel size scales with dpi; at 1120 units wide and 144
     // DPI the image is 1680 pixels wide.
     using var surface=new RenderTargetBitmap(new PixelSize((int)(Bounds.Width*dpi/96),(int)(Bounds.Height*dpi/96)),new Vector(dpi,dpi));
     surface.Render(this); surface.Save(Path.Combine(output,name+".png"));
   }

   Check(project==null && selected==null && visible.Count==0,"ordinary startup starts a fresh session");
   Check(compareTarget.SelectedIndex==0 && !compareTarget.IsVisible,"each launch starts comparing against the nearby exposure");
   Check(!memoryUsage.IsVisible && !memoryTimer.IsEnabled && !progress.IsVisible && !inspectElongation.IsEnabled,
     "idle startup hides processing stats and disables star inspection");
   Check(Background==Palette.Background && TransparencyBackgroundFallback==Palette.Background && NativeWindowBackground.IsApplied(this),
     "managed and native startup backgrounds match the application grey");
   Shot("fresh-session",96);

   // The checks that follow expect Settings to be in its update-available colour and class. The
   // next two calls switch the button off and back on, leaving it in the update state.
   await updates.Check(false);
   Check(settingsButton.Background==Palette.Update && settingsButton.Classes.Contains("update-available"),
     "available update turns Settings cerulean blue");
   UpdateSettingsButton(false);
   Check(settingsButton.Background==Palette.Raised && !settingsButton.Classes.Contains("update-available"),
     "no update restores the normal Settings color");
   UpdateSettingsButton(true);
   // The full path is loaded, then the script waits for previews and a short delay so layout and
   // rendering settle before preview state is read.
   LoadProject(Path.GetFullPath(fixture)); await WaitForPreviews(); await Task.Delay(200);
   Check(preview.HasImage,"fixture preview loads");
   Check(preview.Mode==PreviewMode.Frame && !preview.HasDenoised && !comparison.HasDenoised,"Frame is the default and does not compute denoising before selection");
   // One synthetic mouse pointer carries every injected event so that capture can be observed on
   // it. The finally block disposes it.
   var pointer=new Pointer(Pointer.GetNextFreeId(),PointerType.Mouse,true);
   try{
     var idle=new PointerPointProperties(RawInputModifiers.None,PointerUpdateKind.Other);
     var held=new PointerPointProperties(RawInputModifiers.LeftMouseButton,PointerUpdateKind.LeftButtonPressed);
     // This point inside the preview is the anchor for the wheel zoom and the start of the drag.
     var at=new Point(preview.Bounds.Width*0.65,preview.Bounds.Height*0.55);
     // A vertical wheel delta of 4 must take zoom above 2, and the preview handler must mark the
     // event handled.
     var wheel=new PointerWheelEventArgs(preview,pointer,this,at,0,idle,KeyModifiers.None,new Vector(0,4));
     preview.RaiseEvent(wheel);
     Check(viewport.Zoom>2 && wheel.Handled,"mouse wheel zooms through the actual preview handler");
     var pannedBefore=viewport.Pan;
     // The press, move by (35,22) and release run through the preview's real handlers. Capture is
     // checked after the press and must be released again at the end.
     preview.RaiseEvent(new PointerPressedEventArgs(preview,pointer,this,at,0,held,KeyModifiers.None,1));
     Check(ReferenceEquals(pointer.Captured,preview),"left mouse press captures the preview for dragging");
     preview.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent,preview,pointer,this,at+new Vector(35,22),0,held,KeyModifiers.None));
     preview.RaiseEvent(new PointerReleasedEventArgs(preview,pointer,this,at+new Vector(35,22),0,idle,KeyModifiers.None,MouseButton.Left));
     Check(viewport.Pan!=pannedBefore && pointer.Captured==null,"mouse drag pans and release ends capture");
     // These values are the reference for the next two checks: switching frames, and turning on
     // comparison, Overlay and Denoised, must leave them unchanged.
     double zoom=viewport.Zoom; Avalonia.Vector pan=viewport.Pan;
     Select(visible.Skip(1).First()); await WaitForPreviews();
     Check(viewport.Zoom==zoom && viewport.Pan==pan,"zoom and position persist when switching frames");
     // Index 1 of the preview dropdown is Denoised, as the item check further down confirms.
     previewMode.SelectedIndex=1; displayStretch.Value=0.26; spatial.IsChecked=true; compare.IsChecked=true; await WaitForPreviews(); await Task.Delay(150);
     Check(preview.Viewport==comparison.Viewport && viewport.Zoom==zoom && viewport.Pan==pan,"comparison, overlay and denoised view preserve the same viewport");
     Shot("comparison-overlay",96);
     Check(preview.Spatial && comparison.Spatial && comparison.HasImage, "Overlay applies to both loaded comparison frames");
     Shot("zoom-overlay-update",96);
     // 1120×740 is the size the check messages treat as the minimum window size.
     Width=1120; Height=740; await Task.Delay(150);
     Shot("minimum-zoom",144); resetView.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
     Check(viewport.Zoom==1 && viewport.Pan==new Avalonia.Vector(),"Reset view resets both zoom and position");
     // The button's origin in window coordinates must keep the whole button inside the window
     // width.
     var resetPosition=resetView.TranslatePoint(new Point(),this)!.Value;
     Check(resetPosition.X>=0 && resetPosition.X+resetView.Bounds.Width<=Bounds.Width,"Reset view stays visible at minimum window width");
     Shot("minimum-reset",144);
     spatial.IsChecked=false;
     Check(!preview.Spatial && !comparison.Spatial,"Overlay turns off on both frames");
     // Compare is toggled off and on and the frame changes, to prove Overlay survives both on the
     // two panes.
     spatial.IsChecked=true; compare.IsChecked=false; compare.IsChecked=true; Select(visible[0]); await WaitForPreviews(); await Task.Delay(150);
     Check(preview.Spatial && comparison.Spatial && comparison.HasImage,"Overlay persists on both panes after toggling comparison and changing frame");
     Shot("comparison-fit",144);
     Check(compareTarget.IsVisible && compareTarget.Items.Cast<string>().SequenceEqual(["Nearby frame","Best frame"]) && compareTarget.SelectedIndex==0 && comparison.Caption=="Nearby",
       "comparison target offers Nearby and Best and defaults to Nearby");
     // Computes the expected Nearby frame independently: same session, not the selected frame,
     // smallest absolute gap in capture time. A missing timestamp becomes DateTime.MaxValue, so
     // two untimestamped frames have a gap of 0.
     var nearby=project!.Frames.Where(f=>f.Session==selected!.Session && f!=selected).MinBy(f=>Math.Abs(((f.Timestamp??DateTime.MaxValue)-(selected!.Timestamp??DateTime.MaxValue)).TotalSeconds))!;
     Check(ReferenceEquals(comparison.Frame,nearby),"Nearby compares the exposure closest in capture time");
     compareTarget.SelectedIndex=1; await WaitForPreviews(); await Task.Delay(150);
     var bestFrame=comparison.Frame;
     // Best must come from the kept frames of the selected frame's session.
     var candidates=project.Frames.Where(f=>f.Session==selected!.Session&&f.Effective==Verdict.Keep).ToArray();
     Check(bestFrame!=null && comparison.Caption=="Best",$"Best selects a comparison exposure ({candidates.Length} kept candidates)");
     Check(comparison.HasImage,"Best comparison preview loads");
     // A kept frame beats the chosen Best only if it scores more than 0.0001 higher and both have
     // ellipticity. At a score of at least 0.75 it must also be rounder. Below 0.75 it must be
     // rounder by more than 0.75: against an ellipticity of 0.9, one of 0.1 counts, since 0.85 <
     // 0.9.
     Check(candidates.Contains(bestFrame) && !candidates.Any(f=>f.Effective==Verdict.Keep && f.Score>bestFrame!.Score+.0001 && f.Ellipticity is {} score && bestFrame.Ellipticity is {} selectedScore && (f.Score>=.75 ? score<selectedScore : score+.75<selectedScore)),
       "Best compares the highest-scoring, sharpest kept exposure in the session");
     Check(preview.Spatial && comparison.Spatial && preview.Viewport==comparison.Viewport,"Best comparison keeps Overlay and the shared viewport");
     Shot("best-comparison",144);
     Width=1120; Height=740; await Task.Delay(150);
     var compareTargetPosition=compareTarget.TranslatePoint(new Point(),this)!.Value;
     Check(compareTargetPosition.X>=0 && compareTargetPosition.X+compareTarget.Bounds.Width<=Bounds.Width && compareTarget.Bounds.Width>0,
       "comparison target dropdown stays visible at minimum window width");
     Shot("best-comparison-minimum",144);
     // Selecting the Best frame itself must make the comparison pick a different frame while
     // keeping the Best caption.
     Select(bestFrame!); await WaitForPreviews();
     Check(comparison.Frame!=null && comparison.Frame!=selected && comparison.Caption=="Best","selecting the best exposure compares the next best instead of itself");
     compare.IsChecked=false; Check(!compareTarget.IsVisible,"comparison target hides with Compare");
     compare.IsChecked=true; Check(compareTarget.SelectedIndex==1 && comparison.Caption=="Best","comparison target persists while toggling Compare in a session");
     compareTarget.SelectedIndex=0; Select(visible[0]); await WaitForPreviews();
     Check(comparison.Caption=="Nearby" && comparison.Frame!=null && comparison.Frame.Session==selected!.Session,"switching back restores the nearby comparison");
     Check(previewMode.Items.Cast<string>().SequenceEqual(["Frame view","Denoised"]),"preview dropdown contains only Frame view and Denoised");
     Check(preview.HasDenoised && comparison.HasDenoised && preview.Mode==PreviewMode.Denoised && comparison.Mode==preview.Mode,"Denoised applies to both comparison panes");
     Shot("denoised-comparison",144);
     double zoomDenoised=viewport.Zoom; Avalonia.Vector panDenoised=viewport.Pan;
     // Switching to Frame view and back must not touch the shared viewport.
     previewMode.SelectedIndex=0; previewMode.SelectedIndex=1; await WaitForPreviews();
     Check(viewport.Zoom==zoomDenoised && viewport.Pan==panDenoised,"switching Frame and Denoised retains shared zoom and pan");
     Select(visible[1]); await WaitForPreviews();
     Check(preview.HasDenoised && comparison.HasDenoised,"denoised mode survives exposure changes");
     // Six selections in a row with no await between them exercise cancellation of denoising still
     // in flight for earlier frames.
     foreach(var frame in visible.Take(6)) Select(frame);
     previewMode.SelectedIndex=0; previewMode.SelectedIndex=1; await WaitForPreviews();
     Check(preview.HasDenoised && comparison.HasDenoised && preview.Frame==selected,"rapid exposure and mode changes cancel stale denoising and retain the latest preview");
     Select(visible[1]); await WaitForPreviews(); // The modeless star inspector below targets the now-active frame.
     previewMode.SelectedIndex=0;
     Check(preview.Mode==PreviewMode.Frame && comparison.Mode==preview.Mode,"Frame view restores both original grayscale previews");

     // Without BAYERPAT in the header the source is a monochrome FITS image.
     string monoSource=Path.Combine(output,"mono-source.fit");
     // A copy of the selected FITS file is edited so that it no longer has a Bayer pattern.
     var rawFits=File.ReadAllBytes(selected!.Path);
     using(var fits=File.OpenRead(selected.Path))
     {
       long data=Fits.ReadHeader(fits).DataStart;
       // Header cards are 80 ASCII bytes with the keyword in the first 8. Overwriting only the
       // keyword with "COMMENT " turns that card into a comment while keeping every size and
       // offset, so DataStart stays valid.
       for(int l=0;l<data;l+=80) if(Encoding.ASCII.GetString(rawFits,l,8)=="BAYERPAT") Encoding.ASCII.GetBytes("COMMENT ").CopyTo(rawFits,l);
     }
     File.WriteAllBytes(monoSource,rawFits);
     var mono=Fits.Inspect(monoSource);
     // A standalone view is set to Denoised before loading, so denoising is computed for the
     // edited file. It is disposed after the check.
     var monoView=new ExposureView(); monoView.SetMode(PreviewMode.Denoised); monoView.Load(output,mono); await monoView.Loading;
     Check(monoView.HasImage && monoView.HasDenoised,"Denoised works with monochrome FITS sources");
     monoView.Dispose();
     previewMode.SelectedIndex=1;

     // During processing: progress remains visible; the point-in-time memory statistic and timer provide
     // genuine feedback beside the status text without overlapping it.
     Busy(true); progress.Value=57; status.Text="Analyzing lights · 57 / 100 · "+selected!.Name; await Task.Delay(1100);
     Check(memoryUsage.IsVisible && memoryTimer.IsEnabled && memoryUsage.Text.StartsWith("Memory: ") && memoryUsage.Text.EndsWith(" MB"),
       "processing shows a live process memory statistic");
     Check(!inspectElongation.IsEnabled,"star inspection is disabled during processing");
     var memoryPosition=memoryUsage.TranslatePoint(new Point(),this)!.Value;
     // The status text's right edge must end before the memory statistic begins, or the two would
     // overlap.
     Check(memoryPosition.X>=0 && memoryPosition.X+memoryUsage.Bounds.Width<=Bounds.Width && status.Bounds.Right<=memoryPosition.X,
       "long processing filenames leave room for the memory statistic");
     Shot("processing",144);
     Busy(false);
     Check(!memoryUsage.IsVisible && !memoryTimer.IsEnabled && memoryUsage.Text=="" && !progress.IsVisible,
       "finishing processing stops the timer and removes the memory statistic");
     Check(inspectElongation.IsEnabled,"selected measured frame enables star inspection");
     inspectElongation.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
     // The click handler stores the open inspector in starInspector, which the script reads back.
     var inspector=starInspector!;
     await inspector.Loading; await Task.Delay(150);
     Check(inspector.HasDetail && inspector.Crops.Count>0 && inspector.Crops.Any(c=>c.Shape!=null),
       "Inspect elongation button opens enlarged source crops with fitted shape guides");
     // The inspector window is rendered by itself at its own size, at 96 DPI.
     using(var surface=new RenderTargetBitmap(new PixelSize((int)inspector.Bounds.Width,(int)inspector.Bounds.Height),new Vector(96,96)))
     {
       surface.Render(inspector); surface.Save(Path.Combine(output,"elongation.png"));
     }
     // Single requires exactly one CheckBox in the inspector, the guide toggle.
     var guideToggle=inspector.GetVisualDescendants().OfType<CheckBox>().Single();
     guideToggle.IsChecked=false;
     Check(inspector.Crops.All(c=>!c.ShowGuides),"shape guides can be hidden to inspect the original star pixels");
     guideToggle.IsChecked=true;
     inspector.Width=660; inspector.Height=520; await Task.Delay(150);
     // After resizing, the render uses 144 DPI with a matching 1.5× pixel size.
     using(var surface=new RenderTargetBitmap(new PixelSize((int)(inspector.Bounds.Width*1.5),(int)(inspector.Bounds.Height*1.5)),new Vector(144,144)))
     {
       surface.Render(inspector); surface.Save(Path.Combine(output,"elongation-minimum.png"));
     }
     inspector.Close();
     // Closing must clear the starInspector field.
     Check(starInspector==null,"closing the elongation window releases it");
     // Simulate a frame with no measured KEEP peers: inspection remains available and shows ranked stars alone.
     var singleProject=new Project(); singleProject.Frames=new() { selected };
     var single=new StarInspector(singleProject,projectDirectory!,selected); single.Show(this);
     await single.Loading; await Task.Delay(100);
     // Stars from the selected frame alone must appear, at most 8 crops.
     Check(single.HasDetail && single.Crops.Count>0 && single.Crops.Count<=8,"elongation window shows selected stars when no KEEP comparison exists");
     using(var surface=new RenderTargetBitmap(new PixelSize((int)single.Bounds.Width,(int)single.Bounds.Height),new Vector(96,96)))
     {
       surface.Render(single); surface.Save(Path.Combine(output,"elongation-single.png"));
     }
     single.Close();
     // Closing the window while detection is still loading cancels cleanly and leaves no inspection active.
     inspectElongation.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
     // The inspector is closed right after opening, before detection can finish, and Loading is
     // then awaited so its completion is observed.
     var cancelled=starInspector!; cancelled.Close(); await cancelled.Loading;
     Check(starInspector==null && !cancelled.HasDetail,"closing star inspection while loading cancels cleanly");
     // The smoke test writes its own file. The interaction results are written after it, only if
     // it completes.
     await SmokeTest(Path.Combine(output,"smoke-checks.txt"));
     File.WriteAllLines(Path.Combine(output,"interaction-checks.txt"),results);
   } finally { pointer.Dispose(); }
 }
}
