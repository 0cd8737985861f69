/*
 * Builds the whole main window in its constructor. It first creates every control held in a field,
 * then lays them out in a four-row root grid: a custom title header with the action buttons, a
 * toolbar with the session picker and summary cards, a three-column main area, and a progress and
 * status footer. The main area holds the exposure list, the preview column and the chart with the
 * inspector. After the tree is assigned to Content, events are routed to other members of the
 * partial class, such as RefreshFrames, Select, Override, Save and UpdateComparison. Last come the
 * empty state and update initialization.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using GalmeRex.Engine;
using System.Linq;
using System.Text.Json;

namespace GalmeRex.Desktop;

public sealed partial class MainWindow:Window{
 /// <summary>
 /// Field creation comes before any layout or handler wiring, because the layout code below and
 /// several handlers reference these fields.
 /// </summary>
 public MainWindow(){
  projectDirectory="";saveGate=new(1);
  Background=TransparencyBackgroundFallback=Palette.Background;NativeWindowBackground.Apply(this);
  sessions=new ComboBox{Width=380,MinWidth=290,HorizontalAlignment=HorizontalAlignment.Left};
  frames=new ListBox();
  // The filter and sort entries are plain strings, so code reading them can go only by
  // SelectedIndex; index 0 of filter, "All decisions", is the one the chart click handler falls
  // back to.
  filter=new ComboBox{ItemsSource=new[]{"All decisions","REVIEW","REJECT","KEEP","Manual decisions"},SelectedIndex=0,MinWidth=135};
  sort=new ComboBox{ItemsSource=new[]{"Capture time","Most concerning","Lowest star count","Lowest stellar flux","Highest FWHM"},SelectedIndex=0,MinWidth=155};
  // The metric entries are taken in order from QualityChart.Metrics, so SelectedIndex i maps
  // straight back to QualityChart.Metrics[i] in the metric handler.
  metric=new ComboBox{ItemsSource=QualityChart.Metrics.Select(x=>x.Name).ToArray(),SelectedIndex=0,MinWidth=145};chart=new();
  // Preview and comparison share one PreviewViewport instance, so pan and zoom apply to both views
  // together, and "Reset view" resets both through that one viewport.
  preview=new ExposureView(viewport=new PreviewViewport());
  comparison=new ExposureView(viewport);
  previewPanel=Panel(preview);
  comparisonBorder=Panel(comparison);
  resetView=Button("Reset view",false);
  inspectElongation=Button("Inspect elongation",false);
  // One-second tick for the memory label; the Tick handler is attached further down, and the
  // Closed handler stops the timer.
  memoryTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
  // The index of this list is cast straight to PreviewMode, so the entry order has to follow that
  // enum's values.
  previewMode=new ComboBox{ItemsSource=new[]{"Frame view","Denoised"},SelectedIndex=0,MinWidth=150};
  // Stretch is limited to 0.08–0.40 with a default of 0.18; the "0.18" label text and the Reset
  // button repeat that default.
  displayStretch=new Slider{Minimum=.08,Maximum=.4,Value=.18};
  inspector=new StackPanel{Spacing=9};
  // The second column starts at zero width, so the comparison panel placed in it takes no space
  // while that column definition stays "0".
  previewWorkspace=new Grid{ColumnDefinitions=new("*,0"),Margin=new(0,8,0,6)};
  details=new Border();
  queueTitle=Palette.Label("Exposures",14);position=Palette.Label("",11,Palette.Muted);
  stretchValue=Palette.Label("0.18",11,Palette.Muted);exposureName=Palette.Label("",11,Palette.Muted);
  exposureStatus=Palette.Label("",12);
  title=Palette.Label("Light frames",18);subtitle=Palette.Label("Choose a folder to begin",11,Palette.Muted);
  status=Palette.Label("",11,Palette.Muted);
  memoryUsage=Palette.Label("",11,Palette.Muted);
  keep=Palette.Label("—",22,Palette.Keep);review=Palette.Label("—",22,Palette.Review);reject=Palette.Label("—",22,Palette.Reject);
  integration=Palette.Label("—",22);
  keepTime=Palette.Label("",11,Palette.Muted);reviewTime=Palette.Label("",11,Palette.Muted);rejectTime=Palette.Label("",11,Palette.Muted);totalTime=Palette.Label("",11,Palette.Muted);
  progress=new() {Height=5,Minimum=0,Maximum=100,IsVisible=false,Foreground=Palette.Progress,Background=Palette.Line};
  analyze=Button("Analyze lights",true);export=Button("Export accepted",false);stop=Button("Cancel",false);
  spatial=new CheckBox{Content="Spatial overlay",FontSize=12};
  compare=new CheckBox{Content="Compare nearby",FontSize=12};
  compareTarget=new ComboBox{ItemsSource=new[]{"Nearby frame","Best frame"},SelectedIndex=0,MinWidth=120,FontSize=11,IsVisible=false,Margin=new(10,0,0,0)};
  // undo holds tuples of frame, override, note and review time; Ctrl+Z pops them to restore a
  // frame's earlier decision.
  visible=[];undo=new();
  // Diagnostic runs get a backend that never downloads; other runs pass nulls, which select the
  // release backend and the saved settings.
  updates=Program.Diagnostic?new(new DiagnosticUpdateBackend(),new AppSettings(),_=>{}):new(null,null,null);
  settingsButton=Button("Settings",false);
  updateTimer=new DispatcherTimer{Interval=TimeSpan.FromHours(6)};
  // Row 0 holds the caption and the numeric value; row 1 is a fixed 48 px row holding the slider
  // and its Reset button.
  Avalonia.Controls.Grid previewFooter=new(){RowDefinitions=new("Auto,48")};
  Avalonia.Controls.Grid footerTop=new(){ColumnDefinitions=new("*,Auto")};
  footerTop.Children.Add(Palette.Label("Preview stretch",11,Palette.Muted));
  Avalonia.Controls.Grid.SetColumn(stretchValue,1);footerTop.Children.Add(stretchValue);
  previewFooter.Children.Add(footerTop);
  Avalonia.Controls.Grid footerBottom=new(){ColumnDefinitions=new("*,Auto")};
  // The 44 px minimum height fits inside the 48 px footer row and gives the slider a larger touch
  // area.
  displayStretch.MinHeight=44;
  displayStretch.VerticalAlignment=VerticalAlignment.Center;
  displayStretch.Margin=new(0,0,12,0);
  footerBottom.Children.Add(displayStretch);
  Button resetStretch=Button("Reset",false);resetStretch.Padding=new(9,5);resetStretch.FontSize=11;resetStretch.VerticalAlignment=VerticalAlignment.Center;
  resetStretch.Click+=(_,_)=>displayStretch.Value=.18;
  Avalonia.Controls.Grid.SetColumn(resetStretch,1);footerBottom.Children.Add(resetStretch);
  Avalonia.Controls.Grid.SetRow(footerBottom,1);previewFooter.Children.Add(footerBottom);
  previewControls=new Border{Child=previewFooter};
  // Replaces the thumb template of every Slider in this window with a 20 px round accent dot,
  // whose 3 px border in the panel colour sets it off from the track.
  Styles.Add(new Style(x=>x.OfType<Slider>().Template().OfType<Thumb>()){Setters={new Setter(TemplatedControl.TemplateProperty,new FuncControlTemplate<Thumb>((_,_)=>new Border{Width=20,Height=20,CornerRadius=new(10),Background=Palette.Accent,BorderBrush=Palette.Panel,BorderThickness=new(3),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}))}});
  // Math.Max guards against SelectedIndex -1, which would otherwise cast to an undefined
  // PreviewMode. Both views always get the same mode.
  previewMode.SelectionChanged+=(_,_)=>{preview.SetMode((PreviewMode)Math.Max(0,previewMode.SelectedIndex));comparison.SetMode((PreviewMode)Math.Max(0,previewMode.SelectedIndex));};
  ToolTip.SetTip(previewMode,"Frame: original grayscale preview. Denoised: reduce preview noise while keeping the original stretch parameters. Display options do not change analysis.");
  // Only Value changes are handled, because PropertyChanged fires for every property. The label
  // shows two decimals, so 0.184 reads "0.18", and both views are redrawn with the new stretch.
  displayStretch.PropertyChanged+=(_,e)=>{if(e.Property==RangeBase.ValueProperty){stretchValue.Text=displayStretch.Value.ToString("0.00");preview.Stretch=comparison.Stretch=displayStretch.Value;preview.RefreshDisplay();comparison.RefreshDisplay();}};

  Title="GalmeRex";Width=1450;Height=940;MinWidth=1120;MinHeight=740;Background=Palette.Background;FontFamily="Inter";FontSize=13;
  // Content is drawn into the title bar area; the 36 px hint matches the height of the header's
  // first row, which holds the custom title.
  ExtendClientAreaToDecorationsHint=true;ExtendClientAreaChromeHints=Avalonia.Platform.ExtendClientAreaChromeHints.PreferSystemChrome;ExtendClientAreaTitleBarHeightHint=36;
  Icon=new(Avalonia.Platform.AssetLoader.Open(new Uri("avares://GalmeRex.Desktop/Assets/galmerex.ico")));
  Grid root=new(){RowDefinitions=new("Auto,Auto,*,Auto")};
  Grid header=new(){RowDefinitions=new("36,38"),Background=Palette.Background};
  root.Children.Add(header);
  // The right margin of 145 keeps this strip clear of the window's right edge, where the system
  // chrome is kept under PreferSystemChrome.
  Grid native=new(){ColumnDefinitions=new("Auto,*"),Margin=new(18,0,145,0),Background=Brushes.Transparent};
  // On Windows, marking the strip as Caption makes the OS treat pointer hits there as title bar
  // hits. TitleBarPressed handles presses on the strip as well.
  Win32Properties.SetNonClientHitTestResult(native,Win32Properties.Win32HitTestValue.Caption);
  native.Children.Add(new Image{Source=new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://GalmeRex.Desktop/Assets/galmerex.png"))),Width=24,Height=24});
  var nativeTitle=Palette.Label("GalmeRex",13);nativeTitle.FontWeight=FontWeight.SemiBold;nativeTitle.Margin=new(9,0,0,0);
  nativeTitle.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(nativeTitle,1);native.Children.Add(nativeTitle);
  native.PointerPressed+=TitleBarPressed;
  header.Children.Add(native);
  // The banner sits in the header's second row, 38 px high, with titles on the left and the action
  // buttons on the right.
  Grid banner=new(){ColumnDefinitions=new("*,Auto"),Margin=new(22,0,22,2)};Grid.SetRow(banner,1);
  StackPanel titles=new StackPanel{Orientation=Orientation.Horizontal,Spacing=12,VerticalAlignment=VerticalAlignment.Center};
  title.MinWidth=140;title.MaxWidth=330;title.TextTrimming=TextTrimming.CharacterEllipsis;
  title.VerticalAlignment=subtitle.VerticalAlignment=VerticalAlignment.Center;
  titles.Children.Add(title);titles.Children.Add(subtitle);banner.Children.Add(titles);
  WrapPanel actions=new WrapPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,
   VerticalAlignment=VerticalAlignment.Center};
  // A WrapPanel lets the three action buttons move to a new line when the banner column gets too
  // narrow.
  foreach(Button b in new[]{analyze,export,settingsButton}){b.Margin=new(8,1,0,1);actions.Children.Add(b);}
  Grid.SetColumn(actions,1);banner.Children.Add(actions);
  header.Children.Add(banner);

  Grid top=new(){ColumnDefinitions=new("*,Auto"),Margin=new(20,7,20,7)};
  // A null session string is drawn as an empty row. The false argument turns off recycling, so
  // each item gets a freshly built control.
  sessions.ItemTemplate=new FuncDataTemplate<string>((text,_)=>SessionRow(text??""),false);
  // The refreshing flag keeps programmatic repopulation from re-entering RefreshFrames.
  sessions.SelectionChanged+=(_,_)=>{if(!refreshing)RefreshFrames();};
  top.Children.Add(sessions);
  StackPanel cards=new(){Orientation=Orientation.Horizontal,Spacing=28,VerticalAlignment=VerticalAlignment.Center};
  foreach(var control in new Control[]{Summary("KEEP",keep,keepTime),Summary("REVIEW",review,reviewTime),Summary("REJECT",reject,rejectTime),Summary("ACCEPTED TIME",integration,totalTime)})cards.Children.Add(control);
  Grid.SetColumn(cards,1);top.Children.Add(cards);
  Border toolbar=new(){BorderBrush=Palette.Line,BorderThickness=new(0,1,0,1),Child=top};Grid.SetRow(toolbar,1);root.Children.Add(toolbar);

  // Columns are a fixed 280 px list, then preview and analysis share the rest 1.27 to 1. With 1000
  // px left over, the preview gets about 559 px and the analysis about 441 px.
  Grid main=new(){ColumnDefinitions=new("280,1.27*,1*"),Margin=new(18,16,18,0)};Grid.SetRow(main,2);
  Grid table=new(){RowDefinitions=new("Auto,Auto,Auto,*")};
  queueTitle.Margin=new(12,12,12,10);
  table.Children.Add(queueTitle);
  StackPanel filterRow=new(){Spacing=6,Margin=new(12,0,12,8)};
  filter.MinWidth=128;filter.FontSize=11;filter.HorizontalAlignment=HorizontalAlignment.Stretch;
  filterRow.Children.Add(filter);
  sort.HorizontalAlignment=HorizontalAlignment.Stretch;sort.FontSize=11;
  filterRow.Children.Add(sort);
  Grid.SetRow(filterRow,1);table.Children.Add(filterRow);
  Grid columnHeaders=new(){ColumnDefinitions=new("*,61,48,44"),Margin=new(14,8,14,8)};int i=0;
  // i is incremented only after SetColumn, so the four headers land in columns 0–3. Only i > 1,
  // that is Stars and FWHM, is right-aligned.
  foreach(var h in new[]{"Time (UTC)","Decision","Stars","FWHM"}){var label=Palette.Label(h,10,Palette.Muted);if(i>1)label.HorizontalAlignment=HorizontalAlignment.Right;Grid.SetColumn(label,i++);columnHeaders.Children.Add(label);}
  Grid.SetRow(columnHeaders,2);table.Children.Add(columnHeaders);
  frames.Background=Brushes.Transparent;frames.Padding=new(0);
  // A null item gets an empty Border instead of a frame row.
  frames.ItemTemplate=new FuncDataTemplate<Frame>((f,_)=>f==null?new Border():FrameRow(f),false);
  // Select runs only for user-driven changes and only when the selected item really is a Frame.
  frames.SelectionChanged+=(_,_)=>{if(!refreshing&&frames.SelectedItem is Frame f)Select(f);};
  Grid.SetRow(frames,3);table.Children.Add(frames);
  Border tablePanel=Panel(table);
  tablePanel.Margin=new(0,0,16,0);
  main.Children.Add(tablePanel);

  // Rows, top to bottom: header with toggles, mode toolbar, the star-sized preview workspace, the
  // stretch footer, the exposure summary and the verdict buttons.
  Grid right=new(){RowDefinitions=new("Auto,Auto,*,Auto,Auto,Auto"),Margin=new(0,0,16,0),MinWidth=310};Grid.SetColumn(right,1);
  main.Children.Add(right);
  Grid previewHeader=new(){ColumnDefinitions=new("*,Auto"),RowDefinitions=new("Auto,Auto")};
  previewHeader.Margin=new(0,6,0,8);
  previewHeader.Children.Add(Palette.Label("Exposure preview",14));
  position.HorizontalAlignment=HorizontalAlignment.Right;position.VerticalAlignment=VerticalAlignment.Center;
  Grid.SetColumn(position,1);previewHeader.Children.Add(position);
  WrapPanel toggles=new();
  toggles.Margin=new(0,8,0,0);
  resetView.Padding=new(9,5);resetView.FontSize=11;
  resetView.Click+=(_,_)=>viewport.Reset();
  ToolTip.SetTip(resetView,"Reset image zoom and position");
  toggles.Children.Add(resetView);
  inspectElongation.Padding=new(9,5);inspectElongation.FontSize=11;inspectElongation.Margin=new(8,0,0,0);
  inspectElongation.IsEnabled=false;
  inspectElongation.Click+=(_,_)=>ShowElongation();
  ToolTip.SetTip(inspectElongation,"Enlarge source stars and highlight their shape, with a matched KEEP frame when available");
  toggles.Children.Add(inspectElongation);
  Grid.SetRow(toggles,1);Grid.SetColumnSpan(toggles,2);
  previewHeader.Children.Add(toggles);
  right.Children.Add(previewHeader);
  Grid previewToolbarLeft=new(){ColumnDefinitions=new("Auto,*,Auto")};
  previewMode.MinWidth=125;previewMode.FontSize=11;
  previewToolbarLeft.Children.Add(previewMode);
  StackPanel previewTools=new(){Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
  // These shorter captions replace the longer ones given when the check boxes were created.
  spatial.Content="Overlay";
  compare.Content="Compare";
  spatial.Margin=new(0,0,12,0);
  previewTools.Children.Add(spatial);previewTools.Children.Add(compare);
  previewTools.Children.Add(compareTarget);
  Grid.SetColumn(previewTools,2);previewToolbarLeft.Children.Add(previewTools);
  Grid.SetRow(previewToolbarLeft,1);right.Children.Add(previewToolbarLeft);
  previewWorkspace.Children.Add(previewPanel);
  Grid.SetColumn(comparisonBorder,1);previewWorkspace.Children.Add(comparisonBorder);
  comparisonBorder.IsVisible=false;
  Grid.SetRow(previewWorkspace,2);right.Children.Add(previewWorkspace);
  Grid.SetRow(previewControls,3);right.Children.Add(previewControls);
  StackPanel summaryPanel=new StackPanel{Spacing=4,Margin=new(0,0,0,12)};
  exposureName.TextTrimming=TextTrimming.CharacterEllipsis;
  summaryPanel.Children.Add(exposureName);summaryPanel.Children.Add(exposureStatus);
  Grid.SetRow(summaryPanel,4);right.Children.Add(summaryPanel);

  Grid verdictActions=new(){ColumnDefinitions=new("*,*,*,Auto")};int col=0;
  foreach(Verdict v in new[]{Verdict.Keep,Verdict.Review,Verdict.Reject}){
   Button b=Button(v.ToString(),false);b.Foreground=Palette.Verdict(v);b.Margin=new(0,0,6,0);b.HorizontalAlignment=HorizontalAlignment.Stretch;
   // The tooltip shows the enum's numeric value plus one next to the verdict name. Keyboard digits
   // 1, 2 and 3 are bound below to Keep, Review and Reject.
   ToolTip.SetTip(b,$"{v} · {(int)v+1}");b.Click+=async(_,_)=>await Override(v,true);Grid.SetColumn(b,col++);verdictActions.Children.Add(b);
  }
  // Reset passes a null verdict with false, unlike the verdict buttons, which pass the chosen
  // verdict with true.
  Button reset=Button("Reset",false);reset.Click+=async(_,_)=>await Override(null,false);Grid.SetColumn(reset,3);verdictActions.Children.Add(reset);
  Grid.SetRow(verdictActions,5);right.Children.Add(verdictActions);

  // The chart gets two fifths of the column height and the inspector three fifths.
  Grid analysisPanel=new(){RowDefinitions=new("2*,3*"),MinWidth=320};
  Grid.SetColumn(analysisPanel,2);
  main.Children.Add(analysisPanel);

  Grid chartPanel=new(){RowDefinitions=new("Auto,*"),Margin=new(12)};
  Grid qualityHeader=new(){ColumnDefinitions=new("*,Auto"),Margin=new(0,0,0,8)};
  TextBlock qualityTitle=Palette.Label("Quality",14);qualityTitle.VerticalAlignment=VerticalAlignment.Center;
  qualityHeader.Children.Add(qualityTitle);
  metric.MaxWidth=205;metric.FontSize=11;Grid.SetColumn(metric,1);
  qualityHeader.Children.Add(metric);
  chartPanel.Children.Add(qualityHeader);
  Grid.SetRow(chart,1);chartPanel.Children.Add(chart);
  Border chartBorder=Panel(chartPanel);chartBorder.Margin=new(0,0,0,14);
  analysisPanel.Children.Add(chartBorder);
  // This replaces the placeholder Border created earlier. Horizontal scrolling is disabled, so
  // inspector content is held to the column width and scrolls only vertically.
  inspector.Margin=new(14);details=new Border{Child=new ScrollViewer{Content=inspector,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled},Background=Palette.Panel,BorderBrush=Palette.Line,
   BorderThickness=new(.5),CornerRadius=new(2)};
  Grid.SetRow(details,1);
  analysisPanel.Children.Add(details);

  root.Children.Add(main);
  Grid footer=new(){RowDefinitions=new("Auto,Auto"),Margin=new(20,7,20,7)};
  // Progress sits in row 0 above the status row. The status row holds the status text, the hidden
  // memory label and the hidden Cancel button.
  footer.Children.Add(progress);Grid statusRow=new(){ColumnDefinitions=new("*,Auto,Auto")};
  status.TextTrimming=TextTrimming.CharacterEllipsis;status.VerticalAlignment=VerticalAlignment.Center;
  statusRow.Children.Add(status);
  memoryUsage.IsVisible=false;memoryUsage.Margin=new(14,0,14,0);
  memoryUsage.VerticalAlignment=VerticalAlignment.Center;
  ToolTip.SetTip(memoryUsage,"GalmeRex process RAM currently resident in physical memory");
  Grid.SetColumn(memoryUsage,1);statusRow.Children.Add(memoryUsage);
  stop.IsVisible=false;Grid.SetColumn(stop,2);statusRow.Children.Add(stop);Grid.SetRow(statusRow,1);footer.Children.Add(statusRow);
  Grid.SetRow(footer,3);root.Children.Add(footer);Content=root;
  memoryTimer.Tick+=(_,_)=>UpdateMemoryUsage();

  analyze.Click+=async(_,_)=>await Analyze();export.Click+=async(_,_)=>await ExportAccepted();
  // Cancel does nothing when no cancellation source exists.
  stop.Click+=(_,_)=>cancellation?.Cancel();
  filter.SelectionChanged+=(_,_)=>{if(!refreshing)RefreshFrames();};
  sort.SelectionChanged+=(_,_)=>{if(!refreshing)RefreshFrames();};
  metric.SelectionChanged+=(_,_)=>{chart.Metric=QualityChart.Metrics[Math.Max(0,metric.SelectedIndex)];chart.InvalidateVisual();};
  // If the clicked frame is filtered out, the filter is reset to "All decisions". Unless
  // refreshing is set, that change re-runs RefreshFrames before the frame is selected, scrolled
  // into view and passed to Select explicitly.
  chart.FrameClicked+=f=>{if(!visible.Contains(f))filter.SelectedIndex=0;frames.SelectedItem=f;frames.ScrollIntoView(f);Select(f);};
  // The overlay flag is always set on both views together, and each is invalidated so its overlay
  // is redrawn.
  spatial.IsCheckedChanged+=(_,_)=>{preview.Spatial=comparison.Spatial=spatial.IsChecked==true;preview.InvalidateVisual();comparison.InvalidateVisual();};
  compare.IsCheckedChanged+=(_,_)=>UpdateComparison();
  compareTarget.SelectionChanged+=(_,_)=>UpdateComparison();
  ToolTip.SetTip(spatial,"Pink shows the strongest excess sky brightness against the clean session reference, excluding weak background residuals. Grid colors show regional stellar flux. This is supporting evidence, not an exact cloud boundary.");

  // Shortcuts are ignored while work is busy or updates are applying, and when focus is in a
  // TextBox, so typing there is not taken as commands.
  KeyDown+=async(_,e)=>{if(busy||updates.Applying||e.Source is TextBox)return;
   // J moves back one frame and K moves forward one.
   if(e.Key==Key.J){Move(-1);e.Handled=true;}if(e.Key==Key.K){Move(1);e.Handled=true;}
   if(e.Key is Key.D1 or Key.NumPad1){await Override(Verdict.Keep,true);e.Handled=true;}
   if(e.Key is Key.D2 or Key.NumPad2){await Override(Verdict.Review,true);e.Handled=true;}
   if(e.Key is Key.D3 or Key.NumPad3){await Override(Verdict.Reject,true);e.Handled=true;}
   // Ctrl+Z restores the popped frame's override, note and review time, saves, then refreshes with
   // that frame; an empty stack is ignored.
   if(e.Key==Key.Z&&e.KeyModifiers.HasFlag(KeyModifiers.Control)&&undo.Count>0){var (f,v,n,r)=undo.Pop();f.Override=v;f.Note=n;f.ReviewedAt=r;
    await Save();RefreshFrames(f);e.Handled=true;}};
  // Closing during work is refused once and cancellation is requested; the user has to close again
  // after it stops.
  Closing+=(_,e)=>{if(busy){e.Cancel=true;cancellation?.Cancel();status.Text="Stopping safely; close again when finished";}};
  // On close, the timer is stopped, the star inspector is closed if open and both views are
  // disposed. ShowEmpty and InitializeUpdates run only after Content is set and every handler is
  // attached.
  Closed+=(_,_)=>{memoryTimer.Stop();starInspector?.Close();preview.Dispose();comparison.Dispose();};ShowEmpty();InitializeUpdates();
 }
}
