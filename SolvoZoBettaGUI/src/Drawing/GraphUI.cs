/*
 * Hosts a SkiaSharp-drawn time-history graph in a WPF control and turns mouse, wheel and
 * context-menu input into view changes, range selections, hover tooltips and marker requests. Most
 * properties forward to the internal Graph object. Draw only invalidates the Skia element, whose
 * PaintSurface handler sizes and paints the Graph; both steps then compare the view span with
 * prevStart and prevEnd to raise ZoomPanChanged. Markers are never added or removed here: requests
 * go to the MarkerCreated and MarkerRemoved handlers, and UserControl_Loaded hides menu items
 * whose handlers are absent, so handlers must be attached before the control loads. Mouse
 * positions arrive in device-independent units and are multiplied by the DPI scale before being
 * compared with the Graph's pixel areas, while a thread-pool timer drives the hover tooltip
 * through the dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telerik.Windows;
using Telerik.Windows.Controls;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Controls.Ribbon;
using System.Threading;
using System.Collections.ObjectModel;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.GUI;
using SolvoZo.Squid.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.GUILibrary.Resources;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace SolvoZo.Betta.GUI.Drawing
{
    /// <summary>
    /// Interaction logic for GraphUI.xaml
    /// </summary>
    public partial class GraphUI : UserControl, IDisposable
    {
        #region Properties

        /// <summary>
        /// Read on Loaded to show the frequency-view and annotation items, and passed to the
        /// save-image dialog.
        /// </summary>
        public bool NoiseToolsMode { get; set; }
        /// <summary>
        /// Used only as an argument to the save-image dialog.
        /// </summary>
        public bool NoiseHubMode { get; set; }
        /// <summary>
        /// Read every time the context menu opens, not once on Loaded, so changing it later still
        /// takes effect.
        /// </summary>
        public bool SimpleMode { get; set; }
        /// <summary>
        /// Gates building the dynamic marker list in the context menu; without it the list stays
        /// disabled and empty.
        /// </summary>
        public bool CanShowMarkers { get; set; }
        /// <summary>
        /// Read on Loaded to enable the marking items and on each menu open to run the marker
        /// hit-test for the remove and audio items.
        /// </summary>
        public bool CanEditMarkers { get; set; }
        /// <summary>
        /// Defaults to true and is read only on Loaded, so setting it after the control has loaded
        /// does not change the export item's visibility.
        /// </summary>
        public bool AllowDataExport { get; set; } = true;
        /// <summary>
        /// Adds the day and week zoom items when set before Loaded; otherwise those two items stay
        /// hidden.
        /// </summary>
        public bool ShowLargeZoomOptions { get; set; }
        /// <summary>
        /// Passed through to Graph.GetMarkerSummaryValues when marker tooltips are built. The
        /// constructor starts it as an empty dictionary.
        /// </summary>
        public Dictionary<string, TimeHistorySeries> ExtraRecalculationData { get; set; }
        /// <summary>
        /// Blanks only the time header of the hover tooltip, not its values or marker entries.
        /// </summary>
        public bool RemoveTimeFromMarkerTooltip { get; set; }

        /// <summary>
        /// Shown nowhere in this control; it is handed to the save-image dialog.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Reads and writes the Graph's own marker list, which the hit tests, tooltips and marker
        /// menu all scan.
        /// </summary>
        public List<Marker> Markers { get { return this.graph.Markers; } set { this.graph.Markers = value; } }
        /// <summary>
        /// Returns the Graph's collection instance itself, so adding or removing series through it
        /// changes what the Graph draws.
        /// </summary>
        public ObservableCollection<SeriesBase> Series { get { return this.graph.Series; } }
        public List<Annotation> Annotations { get { return this.graph.Annotations; } set { this.graph.Annotations = value; } }

        /// <summary>
        /// The full data span; the Goto item and the date format of the marker list both depend on
        /// it.
        /// </summary>
        public DateTime DataStartTime { get { return this.graph.DataStartTime; } }
        public DateTime DataEndTime { get { return this.graph.DataEndTime; } }
        /// <summary>
        /// Each assignment redraws at once. Middle-button dragging adds to this value on every
        /// mouse move, in samples.
        /// </summary>
        public double Pan { get { return this.graph.Pan; } set { this.graph.Pan = value; this.Draw(); } }
        /// <summary>
        /// Each assignment redraws at once; the fixed-span zoom menu items work by setting this
        /// value.
        /// </summary>
        public double Zoom { get { return this.graph.Zoom; } set { this.graph.Zoom = value; this.Draw(); } }
        public double MaxZoom { get { return this.graph.MaxZoom; } }

        /// <summary>
        /// The currently visible span, recomputed by the Graph whenever zoom, pan or shift change.
        /// </summary>
        public DateTime ViewStartTime { get { return this.graph.ViewStartTime; } }
        public DateTime ViewEndTime { get { return this.graph.ViewEndTime; } }

        /// <summary>
        /// Holds the last requested play position, even when it was set before the control loaded.
        /// </summary>
        private DateTime playMarker;
        public DateTime PlayMarker
        {
            get
            {
                return this.playMarker;
            }
            set
            {
                this.playMarker = value;
                // Before Loaded, only the value is stored, because the graph and the play line
                // cannot be positioned yet.
                if (this.loaded)
                {
                    // While the user pans with the middle button, the view is not re-centred on
                    // the play marker, so playback does not fight the drag.
                    if (!this.mousePan)
                    {
                        // Recentring happens only when the new position has left the visible span,
                        // so the view does not jump while the marker moves inside it.
                        if (SnippetGraphUI.CheckPlayMarkerOutsideView(this.playMarker, this.graph))
                        {
                            this.graph.Centre(this.playMarker);
                            // Draw touches WPF elements, so it runs through the dispatcher; Invoke
                            // waits until the redraw request has been queued on the UI thread.
                            this.Dispatcher.Invoke(new Action(() => this.Draw()));
                        }
                    }
                    // Runs after every assignment once loaded, whether or not the view moved,
                    // because the play line's pixel position depends on both the time and the
                    // view.
                    SnippetGraphUI.RefreshPlayMarker(this.playMarker, this.play, this.graph);
                }
            }
        }

        /// <summary>
        /// These flags are also read here by the double-click and hover-tooltip filters, which skip
        /// marker types whose flag is off.
        /// </summary>
        public bool ShowEventMarkers { get { return graph.ShowEventMarkers; } set { graph.ShowEventMarkers = value; } }
        public bool ShowUserMarkers { get { return graph.ShowUserMarkers; } set { graph.ShowUserMarkers = value; } }
        public bool ShowFlightMarkers { get { return graph.ShowFlightMarkers; } set { graph.ShowFlightMarkers = value; } }
        public bool ShowTriggerMarkers { get { return graph.ShowTriggerMarkers; } set { graph.ShowTriggerMarkers = value; } }
        public bool ShowAudioMarkers { get { return graph.ShowAudioMarkers; } set { graph.ShowAudioMarkers = value; } }
        public bool ShowLegend { get { return this.graph.ShowLegend; } set { this.graph.ShowLegend = value; } }
        public bool ShowElapsedTime { get { return this.graph.ShowElapsedTime; } set { this.graph.ShowElapsedTime = value; } }
        public IComparer<string> SeriesComparer { get { return this.graph.SeriesComparer; } set { this.graph.SeriesComparer = value; } }
        public IEnumerable<SeriesBase> SortedSeries { get { return this.graph.SortedSeries; } }
        /// <summary>
        /// Converts the Graph's pixel offset back to WPF units and truncates it. For example, 120
        /// pixels at a DPI factor of 1.5 gives 80.
        /// </summary>
        public int GraphAreaLeft { get { return (int)(this.graph.GraphAreaLeft / this.graph.DPI); } }
        /// <summary>
        /// Write-only; the value is passed straight to the Graph.
        /// </summary>
        public bool LinkCloseBlocks { set { this.graph.LinkCloseBlocks = value; } }
        public bool IsApproximating { get { return this.graph.IsApproximating; } }
        public bool Show2DecimalPlaces { get { return this.graph.Show2DecimalPlaces; } set { this.graph.Show2DecimalPlaces = value; } }

        #endregion

        /// <summary>
        /// Used as seconds when added with AddSeconds in the plot-area hit tests, but as pixels in
        /// the marker-top tooltip.
        /// </summary>
        public const int MARKER_DETECT_TOLERANCE = 3;
        /// <summary>
        /// Created in the constructor, initialised on Loaded once theme and DPI are known, and
        /// disposed in Dispose.
        /// </summary>
        internal Graph graph;
        /// <summary>
        /// A single tooltip reused for hover readings and selection summaries; it is closed on any
        /// mouse press, release or wheel.
        /// </summary>
        private ToolTip tip;
        /// <summary>
        /// Created disarmed; mouse movement arms it as a one-shot, and its callback builds the
        /// hover tooltip.
        /// </summary>
        private Timer tmrMessage;
        /// <summary>
        /// True only between a middle-button press and its release; it enables panning and stops
        /// PlayMarker from recentring.
        /// </summary>
        private bool mousePan;
        /// <summary>
        /// The view span recorded at the end of the last Draw, used to detect real zoom or pan
        /// changes.
        /// </summary>
        private DateTime prevStart;
        private DateTime prevEnd;

        /// <summary>
        /// Raised from Draw and after each paint, only when the visible span differs from the span
        /// recorded at the last Draw.
        /// </summary>
        public event EventHandler ZoomPanChanged;
        public delegate void MarkerCreatedEventHandler(Marker marker);
        /// <summary>
        /// Its presence on Loaded decides whether the Mark and Mark-period items are visible.
        /// </summary>
        public event MarkerCreatedEventHandler MarkerCreated;
        public delegate void MarkerRemovedEventHandler(IList<Marker> selectedMarkers);
        /// <summary>
        /// Its presence on Loaded decides whether the Remove item is visible; the handler receives
        /// every user marker hit.
        /// </summary>
        public event MarkerRemovedEventHandler MarkerRemoved;
        public event EventHandler GotoClicked;
        public delegate void GenerateReportEventHandler(DateTime start, DateTime end);
        /// <summary>
        /// Receives the visible span at the moment the Report item is clicked.
        /// </summary>
        public event GenerateReportEventHandler GenerateReport;
        public delegate void CreateEventEventHandler(DateTime start, DateTime end);
        /// <summary>
        /// Receives the visible span when the Create-event item is clicked.
        /// </summary>
        public event CreateEventEventHandler CreateEvent;
        public delegate void GotoFrequencyClickedHandler();
        public event GotoFrequencyClickedHandler GotoFrequencyClicked;
        /// <summary>
        /// When attached, replaces the built-in CSV export entirely.
        /// </summary>
        public event EventHandler ExportClicked;

        /// <summary>
        /// The event is raised only when the view start or end actually changed since the last Draw
        /// recorded them.
        /// </summary>
        private void InvokeZoomPanChanged()
        {
            // Both ends are compared, so a pan that keeps the same width still counts as a change.
            if (this.prevStart != this.graph.ViewStartTime || this.prevEnd != this.graph.ViewEndTime)
            {
                if (this.ZoomPanChanged != null)
                {
                    this.ZoomPanChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The control never adds the marker to Markers itself; whether it appears depends on the
        /// handler.
        /// </summary>
        private void InvokeMarkerCreated(Marker marker)
        {
            if (this.MarkerCreated != null)
            {
                this.MarkerCreated(marker);
            }
        }

        /// <summary>
        /// Receives the hit markers as an array built by menuRemove_Click.
        /// </summary>
        private void InvokeMarkerRemoved(IList<Marker> selectedMarkers)
        {
            if (this.MarkerRemoved != null)
            {
                this.MarkerRemoved(selectedMarkers);
            }
        }

        /// <summary>
        /// Raised from the Goto item; the control leaves the choice of time to the handler.
        /// </summary>
        private void InvokeGotoClicked()
        {
            if (this.GotoClicked != null)
            {
                this.GotoClicked(this, EventArgs.Empty);
            }
        }

        private void InvokeGenerateReport(DateTime start, DateTime end)
        {
            if (this.GenerateReport != null)
            {
                this.GenerateReport(start, end);
            }
        }

        private void InvokeCreateEvent(DateTime start, DateTime end)
        {
            if (this.CreateEvent != null)
            {
                this.CreateEvent(start, end);
            }
        }

        private void InvokeGotoFreqencyClicked()
        {
            if (this.GotoFrequencyClicked != null)
            {
                this.GotoFrequencyClicked();
            }
        }

        /// <summary>
        /// Builds the Graph and fills menu text and icons; the Graph is not initialised until
        /// Loaded, because the host window's DPI is not known yet.
        /// </summary>
        public GraphUI()
        {
            this.InitializeComponent();

            this.graph = new Graph();
            // Default DateTime marks that no play position has been given yet.
            this.playMarker = new DateTime();
            // Starts empty so marker summaries always get a dictionary unless a caller replaces
            // it.
            this.ExtraRecalculationData = new Dictionary<string, TimeHistorySeries>();
            this.RemoveTimeFromMarkerTooltip = false;

            // One tooltip positioned at the mouse point serves both hover readings and selection
            // summaries.
            this.tip = new ToolTip();
            this.tip.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;

            // Both due time and period are Infinite, so the timer does nothing until MouseMove
            // calls Change.
            this.tmrMessage = new Timer(this.tmrMessage_Tick, null, Timeout.Infinite, Timeout.Infinite);

            // Strings and icons are assigned in one block; if an image path lookup throws, the
            // assignments after it are skipped.
            try
            {
                this.menuZoom.Header = Squid.Languages.Language.Zoom;
                // Each icon is a 16-wide image loaded from the path ImageManager returns for the
                // given key.
                this.menuZoom.Icon = new System.Windows.Controls.Image() { Width = 16, Source = new BitmapImage(new Uri(ImageManager.GetPath("zoom"))) };
                this.menuMark.Header = Squid.Languages.Language.Mark;
                this.menuMark.Icon = new System.Windows.Controls.Image() { Width = 16, Source = new BitmapImage(new Uri(ImageManager.GetPath("mark"))) };
                this.menuCreateEvent.Header = Squid.Languages.Language.CreateEvent;
                this.menuZoomPrevious.Header = Squid.Languages.Language.ZoomPrevious;
                this.menuZoomAll.Header = Squid.Languages.Language.ZoomAll;
                this.menuZoomAll.Icon = new System.Windows.Controls.Image() { Width = 16, Source = new BitmapImage(new Uri(ImageManager.GetPath("zoomall"))) };
                this.menuCentre.Header = Squid.Languages.Language.Centre;
                this.menuGoto.Header = Squid.Languages.Language.GotoTime;
                this.submenuZoom.Header = Squid.Languages.Language.Zoom;
                this.menuZoom1Minute.Header = Squid.Languages.Language.Minute;
                this.menuZoomMinute.Header = Squid.Languages.Language._10Minutes;
                this.menuZoomHour.Header = Squid.Languages.Language.Hour;
                this.menuZoomDay.Header = Squid.Languages.Language.Day;
                this.menuZoomWeek.Header = Squid.Languages.Language.Week;
                this.menuZoomFull.Header = Squid.Languages.Language.All;
                this.menuMarkPeriod.Header = Squid.Languages.Language.Mark;
                this.menuMarkPeriod.Icon = new System.Windows.Controls.Image() { Width = 16, Source = new BitmapImage(new Uri(ImageManager.GetPath("mark"))) };
                this.menuMarkAudio.Header = Squid.Languages.Language.CreateMarkerFromAudio;
                this.menuMarkAudio.Icon = new System.Windows.Controls.Image() { Width = 16, Source = new BitmapImage(new Uri(ImageManager.GetPath("mark"))) };
                this.menuRemove.Header = Squid.Languages.Language.RemoveMarker;
                this.menuRemove.Icon = new System.Windows.Controls.Image() { Width = 16, Source = new BitmapImage(new Uri(ImageManager.GetPath("remove_mark"))) };
                this.menuMarkList.Header = Squid.Languages.Language.MarkersList;
                // The ellipsis marks items that open a dialog.
                this.mnuViewSettings.Header = Squid.Languages.Language.ViewSettings + "…";
                this.menuAnnotations.Header = Squid.Languages.Language.Annotations + "…";
                this.menuGotoOctave.Header = Squid.Languages.Language.GotoFreqView;
                this.menuSave.Header = Squid.Languages.Language.SaveImage;
                this.menuSave.Icon = new System.Windows.Controls.Image() { Width = 16, Source = new BitmapImage(new Uri(ImageManager.GetPath("saveimagetofile"))) };
                this.menuExport.Header = Squid.Languages.Language.ExportToCSV;
                this.menuExport.Icon = new System.Windows.Controls.Image() { Width = 16, Source = new BitmapImage(new Uri(ImageManager.GetPath("savetocsv"))) };
                this.menuReport.Header = Squid.Languages.Language.GenerateReport;
                this.menuReport.Icon = new System.Windows.Controls.Image() { Width = 16, Source = new BitmapImage(new Uri(ImageManager.GetPath("report"))) };
            }
            catch (System.IO.DirectoryNotFoundException exception)
            {
                // This exception occurs when Designing a form that uses this control unless the working
                //  directory is set to the main application  folder
            }
        }

      

        /// <summary>
        /// Resets the Graph's data, the stored pointer position and the play position. No redraw
        /// happens here; the next Draw or paint shows the cleared state.
        /// </summary>
        public void Clear()
        {
            this.graph.Clear();
            this.lastMousePosition = new Point(0, 0);
            this.playMarker = new DateTime();
        }

        /// <summary>
        /// Draws the chart on it's canvas
        /// </summary>
        public void Draw()
        {
            // A drag selection is tied to the old view's pixels, so it is hidden whenever the view
            // is redrawn.
            this.selection.Visibility = Visibility.Hidden;
            // Only schedules a repaint; the Graph actually draws later in skElement_PaintSurface.
            this.skElement.InvalidateVisual();

            // The event is raised before prevStart and prevEnd are updated. If the order were
            // swapped, the comparison would always see no change.
            this.InvokeZoomPanChanged();
            this.prevStart = this.graph.ViewStartTime;
            this.prevEnd = this.graph.ViewEndTime;
        }

        private void skElement_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            // A zero-sized surface can arrive while the control is collapsed. Drawing it is
            // skipped.
            if (e.Info.Width == 0 || e.Info.Height == 0)
            {
                return;
            }

            // The Graph is sized from the Skia surface in physical pixels before each paint, so
            // resizes take effect on the next paint.
            this.graph.Width = e.Info.Width;
            this.graph.Height = e.Info.Height;

            try
            {
                // Drawing errors are logged as warnings instead of escaping the paint handler, so
                // one bad frame does not end the paint.
                this.graph.Draw(e.Surface.Canvas);
            }
            catch (Exception ex)
            {
                SolvoZo.SMS.Error.Logger.Warning(ex, "GraphUI.Warning", "Error in graph");
            }

            // Graph.Draw can recompute the view, so the change check is repeated after painting.
            this.InvokeZoomPanChanged();
        }

        /// <summary>
        /// Centre, ZoomAndCentre, ZoomPoint and Shift share one pattern: change the Graph's view,
        /// redraw, then move the play line to match the new view.
        /// </summary>
        public void Centre(DateTime time)
        {
            this.graph.Centre(time);
            this.Draw();
            SnippetGraphUI.RefreshPlayMarker(this.playMarker, this.play, this.graph);
        }

        public void ZoomAndCentre(double zoom, DateTime time)
        {
            this.graph.ZoomAndCentre(zoom, time);
            this.Draw();
            SnippetGraphUI.RefreshPlayMarker(this.playMarker, this.play, this.graph);
        }

        public void ZoomPoint(double zoom, DateTime time)
        {
            this.graph.ZoomPoint(zoom, time);
            this.Draw();
            SnippetGraphUI.RefreshPlayMarker(this.playMarker, this.play, this.graph);
        }

        /// <summary>
        /// The space flag is passed unchanged to Graph.Shift; the marker-list and double-click
        /// paths pass true, menuZoom passes false.
        /// </summary>
        public void Shift(DateTime start, DateTime end, bool space)
        {
            this.graph.Shift(start, end, space);
            this.Draw();
            SnippetGraphUI.RefreshPlayMarker(this.playMarker, this.play, this.graph);
        }

        /// <summary>
        /// Switches the value axis to manual limits; no redraw happens, so the caller must call
        /// Draw to see the new range.
        /// </summary>
        public void OverrideAxis(float min, float max)
        {
            this.graph.AxisScaling = Graph.AxisScalingMode.Manual;
            this.graph.MinimumLevel = min;
            this.graph.MaximumLevel = max;
        }

        
        /// <summary>
        /// The Graph decides the colour; this only exposes it to callers adding series.
        /// </summary>
        public Colour GetNextPalletteColour()
        {
            return this.graph.GetNextPalletteColour();
        }

        
        /// <summary>
        /// Adds a series with null for the Graph's last parameter; it does not redraw.
        /// </summary>
        public void AddSeries(string label, DateTime start, IList<float> data, double storageRate)
        {
            this.graph.AddSeries(label, start, data, storageRate, null);
        }

        
        #region Events
        /// <summary>
        /// Initialises the Graph with the theme and DPI, then sets menu visibility from the mode
        /// flags and the attached handlers; the order of the three groups matters, because later
        /// groups override earlier ones.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Get the window visual element and retrieve the DPI
            Window window = Window.GetWindow(this);
            // Without a host window, no DPI can be read, so a scale of 1 is assumed.
            if (window is not null)
            {
                // Only the horizontal DPI factor is handed to the Graph.
                DpiScale dpi = VisualTreeHelper.GetDpi(window);
                this.graph.Initialise(ThemeHelper.IsDarkTheme(), (float)dpi.DpiScaleX);
            }
            else
            {
                this.graph.Initialise(ThemeHelper.IsDarkTheme(), 1f);
            }

            // Defaults
            this.graph.ShowMarkerTops = true;
            // Every optional item starts hidden so each later group only has to turn items on or
            // off.
            this.menuMark.Visibility = Visibility.Hidden;
            this.menuCreateEvent.Visibility = Visibility.Hidden;
            this.menuZoomDay.Visibility = Visibility.Hidden;
            this.menuZoomWeek.Visibility = Visibility.Hidden;

            this.separatorMark.Visibility = Visibility.Hidden;
            this.menuMarkAudio.Visibility = Visibility.Hidden;
            this.menuMarkPeriod.Visibility = Visibility.Hidden;
            this.menuRemove.Visibility = Visibility.Hidden;
            this.menuMarkList.Visibility = Visibility.Hidden;
            this.menuAnnotations.Visibility = Visibility.Hidden;
            this.menuGotoOctave.Visibility = Visibility.Hidden;
            this.menuExport.Visibility = Visibility.Hidden;
            this.menuReport.Visibility = Visibility.Hidden;
            this.mnuViewSettings.Visibility = Visibility.Hidden;

            // Modes
            this.menuMark.Visibility = Visibility.Visible;
            // The marking items are made visible here unconditionally; the handler checks below
            // hide them again when nobody listens.
            this.separatorMark.Visibility = Visibility.Visible;
            this.menuMarkPeriod.Visibility = Visibility.Visible;
            this.menuRemove.Visibility = Visibility.Visible;
            this.menuMarkList.Visibility = Visibility.Visible;
            if (this.NoiseToolsMode)
            {
                this.menuGotoOctave.Visibility = Visibility.Visible;
                this.menuAnnotations.Visibility = Visibility.Visible;
            }
            // Export starts visible only when allowed; enabling is decided again each time the
            // menu opens.
            if (this.AllowDataExport)
            {
                this.menuExport.Visibility = Visibility.Visible;
            }
            this.menuReport.Visibility = Visibility.Visible;
            this.mnuViewSettings.Visibility = Visibility.Visible;
            if (this.ShowLargeZoomOptions)
            {
                this.menuZoomDay.Visibility = Visibility.Visible;
                this.menuZoomWeek.Visibility = Visibility.Visible;
            }

            // Events
            if (this.CreateEvent == null)
            {
                this.menuCreateEvent.Visibility = Visibility.Hidden;
            }
            if (this.GenerateReport == null)
            {
                this.menuReport.Visibility = Visibility.Hidden;
            }
            if (this.GotoClicked == null)
            {
                this.menuGoto.Visibility = Visibility.Hidden;
            }
            // Both the Mark and Mark-period items create markers through MarkerCreated, so both
            // depend on the same handler.
            if (this.MarkerCreated == null)
            {
                this.menuMark.Visibility = Visibility.Hidden;
            }
            if (this.MarkerCreated == null)
            {
                this.menuMarkPeriod.Visibility = Visibility.Hidden;
            }
            if (this.MarkerRemoved == null)
            {
                this.menuRemove.Visibility = Visibility.Hidden;
            }
            if (this.GotoFrequencyClicked == null)
            {
                this.menuGotoOctave.Visibility = Visibility.Hidden;
            }

            // Export and save are enabled here, but contextMenu_Opened re-evaluates export from
            // the series present.
            this.menuExport.IsEnabled = true;
            this.menuSave.IsEnabled = true;
            // Marking items stay visible but are disabled when markers cannot be edited.
            this.menuMark.IsEnabled = this.CanEditMarkers;
            this.menuMarkPeriod.IsEnabled = this.CanEditMarkers;
            this.menuMarkList.IsEnabled = this.CanEditMarkers;

            // Set last, so the PlayMarker setter only positions the play line once the Graph has
            // been initialised.
            this.loaded = true;
        }

        #region Private members
        /// <summary>
        /// Kept in WPF units; middle-drag panning computes each step from the difference to this
        /// value.
        /// </summary>
        private Point lastMousePosition;
        /// <summary>
        /// Captured when the context menu opens; Centre, Remove, Mark period and Mark audio all
        /// work from it.
        /// </summary>
        private Point contextMenuMousePosition;
        /// <summary>
        /// False until Loaded finishes; the PlayMarker setter only stores values while it is false.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Remembers the marker hit by the first of two clicks; any click without a marker resets
        /// it.
        /// </summary>
        private Marker selectedMarker = null;
        #endregion

        /// <summary>
        /// Disposing the timer stops future ticks. A tick that is already queued may still reach
        /// the dispatcher.
        /// </summary>
        public void Dispose()
        {
            // The Graph is disposed first, then the timer, then the tooltip is closed.
            this.graph.Dispose();
            this.tmrMessage.Dispose();
            this.tip.IsOpen = false;
        }

        /// <summary>
        /// Resizing triggers a redraw; if the data changes underneath, the exception is swallowed
        /// and the redraw is skipped for this size change.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                this.Draw();
            }
            catch (DataModifiedException)
            {

            }
        }
        /// <summary>
        /// Losing focus closes the tooltip and disarms the timer, so no hover reading appears after
        /// the user moves to another control.
        /// </summary>
        private void UserControl_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                this.tip.IsOpen = false;
                this.tmrMessage.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
                // This may happen when navigating away from the page before the timer runs,
                // so ignore the exception to avoid the application crashing.
            }
        }

        /// <summary>
        /// The handler decides what the frequency view shows; the item is hidden when none is
        /// attached.
        /// </summary>
        private void menuGotoOctave_Click(object sender, RoutedEventArgs e)
        {
            InvokeGotoFreqencyClicked();
        }

        private void contextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // The cursor position is frozen when the menu opens. Menu actions must use this copy,
            // because lastMousePosition keeps changing while the pointer moves over the menu.
            this.contextMenuMousePosition = this.lastMousePosition;

            // Items that depend on markers are reset first, then switched back on only by the
            // checks below.
            this.menuMarkList.IsEnabled = false;
            this.menuRemove.IsEnabled = false;
            this.menuMarkAudio.Visibility = Visibility.Hidden;
            // Goto is enabled only when the data is longer than one minute.
            this.menuGoto.IsEnabled = (this.DataEndTime - this.DataStartTime) > TimeSpan.FromMinutes(1);

            // Create the marker list dynamically
            this.menuMarkList.Items.Clear();
            // The list is rebuilt from scratch on every opening, so it always reflects the current
            // markers.
            if (this.CanShowMarkers && this.Markers.Count > 0)
            {
                this.menuMarkList.IsEnabled = true;
                List<Marker> showMarkers = new List<Marker>();
                for (int index = 0; index < this.Markers.Count; index++)
                {
                    // Only user markers are listed. Numbering follows the start-time order after
                    // sorting, not the order of the Markers list.
                    if (this.Markers[index].MarkerType == Marker.Type.User) // Only display user markers, otherwise this would be a ridiculously long list!
                    {
                        showMarkers.Add(this.Markers[index]);
                    }
                }
                // The comparison uses the marker start times, so entries run from earliest to
                // latest.
                showMarkers.Sort((Marker m1, Marker m2) => m1.Start.CompareTo(m2.Start));

                // The date is added to each entry only when the data spans more than one calendar
                // day. Otherwise the time alone identifies the marker.
                bool multiDay = (this.DataStartTime.Date != this.DataEndTime.Date);
                // Numbers count from 1 in sorted order.
                int markerNumber = 0;
                for (int index = 0; index < showMarkers.Count; index++)
                {
                    markerNumber++;
                    Color colour = showMarkers[index].Colour; // Put white background behind markers
                    // Each entry's icon is a 16x16 white square holding an inner border filled
                    // with the marker's colour.
                    Border border = new Border() { Width = 16, Height = 16, Background = Brushes.White, Child = new Border() { BorderThickness = new Thickness(1), Background = new SolidColorBrush(colour), BorderBrush = new SolidColorBrush(colour + colour) } }; ;
                    StringBuilder text = new StringBuilder();
                    text.Append(markerNumber);
                    text.Append(" - ");
                    text.Append(showMarkers[index].Name);
                    text.Append(" - ");
                    if (multiDay)
                    {
                        // Dates and times are shown in local time, although markers are compared
                        // in the Graph's own times.
                        text.Append(showMarkers[index].Start.ToLocalTime().ToShortDateString());
                        text.Append(' ');
                    }
                    text.Append(showMarkers[index].Start.ToLocalTime().ToLongTimeString());
                    // The Tag keeps the Marker itself, so mi_Click can read its span without
                    // searching again.
                    RadMenuItem mi = new RadMenuItem() { Header = text.ToString(), Icon = border, Tag = showMarkers[index] };
                    mi.Click += new RadRoutedEventHandler(this.mi_Click);
                    this.menuMarkList.Items.Add(mi);
                }
            }
            if (this.CanEditMarkers && this.Markers.Count > 0)
            {
                // Get the object (double) position that was clicked.
                bool audioHere = false;
                bool userHere = false;
                Point point = this.contextMenuMousePosition;
                // The remove and audio-marker items are enabled by hit-testing the frozen click
                // point against markers, with ±MARKER_DETECT_TOLERANCE seconds of slack at each
                // end.
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                // The frozen position is scaled to physical pixels before it is compared with the
                // Graph's pixel rectangle.
                point = new Point(point.X * dpi.DpiScaleX, point.Y * dpi.DpiScaleY);
                Rect rect = new Rect(this.graph.GraphAreaLeft, this.graph.GraphAreaTop, this.graph.GraphAreaWidth, this.graph.GraphAreaHeight);
                // The offset from the plot's left edge is what PositionToTime expects.
                int graphX = (int)point.X - this.graph.GraphAreaLeft;
                if (rect.Contains(point))
                {
                    // The clicked time is converted once and then tested against every marker with
                    // the tolerance in seconds.
                    DateTime pointTime = this.graph.PositionToTime(this.graph.ViewStartTime, graphX);
                    foreach (var marker in this.Markers)
                    {
                        if (marker.Start.AddSeconds(- MARKER_DETECT_TOLERANCE) <= pointTime)
                        {
                            if (marker.End.AddSeconds(MARKER_DETECT_TOLERANCE) >= pointTime)
                            {
                                if (marker.MarkerType == Marker.Type.Audio)
                                {
                                    audioHere = true;
                                }
                                else if (marker.MarkerType == Marker.Type.User)
                                {
                                    userHere = true;
                                }
                            }
                        }
                    }
                }
                // Remove is enabled only when a user marker lies under the click; the audio item
                // appears only when an audio marker does.
                this.menuRemove.IsEnabled = userHere;
                if (audioHere)
                {
                    this.menuMarkAudio.Visibility = Visibility.Visible;
                }
            }
            
            // The loop stops at the first TimeHistorySeries found, since one is enough to allow
            // export.
            bool containsTimeHistorySeries = false;
            foreach (SeriesBase series in this.Series)
            {
                if (series is TimeHistorySeries)
                {
                    containsTimeHistorySeries = true;
                    break;
                }
            }
            // Export needs at least one TimeHistorySeries. Other series kinds alone leave it
            // disabled.
            this.menuExport.IsEnabled = containsTimeHistorySeries;

            // SimpleMode is applied each time the menu opens, which overrides the visibility set
            // on Loaded.
            this.mnuViewSettings.IsEnabled = !this.SimpleMode;
            this.mnuViewSettings.Visibility = this.SimpleMode ? Visibility.Hidden : Visibility.Visible;
            this.menuMarkList.Visibility = this.SimpleMode ? Visibility.Hidden : Visibility.Visible;
        }

        /// <summary>
        /// Moves the view to the chosen marker's span with the space flag set, the same way a
        /// marker double-click does.
        /// </summary>
        private void mi_Click(object sender, RadRoutedEventArgs e)
        {
            DateTime start = ((Marker)((RadMenuItem)sender).Tag).Start;
            DateTime end = ((Marker)((RadMenuItem)sender).Tag).End;
            graph.Shift(start, end, true);
            this.Draw();
        }

        /// <summary>
        /// Hands the currently visible span to the CreateEvent handler.
        /// </summary>
        private void menuCreateEvent_Click(object sender, RoutedEventArgs e)
        {
            DateTime start = this.ViewStartTime;
            DateTime end = this.ViewEndTime;
            CreateEvent(start, end);
        }

        /// <summary>
        /// The report covers exactly the visible span at the moment of the click.
        /// </summary>
        private void menuReport_Click(object sender, RoutedEventArgs e)
        {
            DateTime start = this.ViewStartTime;
            DateTime end = this.ViewEndTime;
            this.InvokeGenerateReport(start, end);
        }

        /// <summary>
        /// An attached ExportClicked handler takes over; otherwise ExportHelper exports the Graph's
        /// time history. Running out of memory shows a localised error box instead of throwing.
        /// </summary>
        private void menuExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.ExportClicked != null)
                {
                    ExportClicked(this, EventArgs.Empty);
                }
                else
                {
                    ExportHelper.ExportTimeHistory(this.graph);
                }
            }
            catch (OutOfMemoryException ex)
            {
                RadMessageBox.Show(SolvoZo.Goldfish.Languages.Language.ExportFailedMeasurementTooLong, SolvoZo.Squid.Languages.Language.Export, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Any wheel movement first clears the drag selection and the tooltip.
        /// </summary>
        private void UserControl_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            this.selection.Visibility = Visibility.Hidden;
            this.tip.IsOpen = false;

            // A zero delta would give no zoom change, so the method returns early.
            if (e.Delta == 0)
            {
                return;
            }

            // The new zoom comes from the current zoom, the maximum zoom and the data length. The
            // zoom then happens around the time under the cursor, so that point stays in place.
            double level = Graph.GetNewZoomLevel(this.Zoom, this.MaxZoom, this.graph.DataLength, e.Delta);

            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // The cursor is converted to a pixel offset inside the plot, matching what
            // PositionToTime expects.
            int x = (int)(e.GetPosition(this).X  * dpi.DpiScaleX) - this.graph.GraphAreaLeft;

            DateTime dt = this.graph.PositionToTime(this.graph.ViewStartTime, x);
            // ZoomPoint redraws and refreshes the play line, so nothing more is needed here.
            this.ZoomPoint(level, dt);
        }

        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            // The position is in WPF units; it is scaled wherever it is compared with the Graph's
            // pixel areas.
            Point position = e.GetPosition(this);
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // The selection only grows when the drag began inside the plot, which is what made
                // the overlay visible in MouseDown.
                if (position.Y * dpi.DpiScaleY >= this.graph.GraphAreaTop && this.selection.Visibility == Visibility.Visible)
                {
                    this.tmrMessage.Change(Timeout.Infinite, Timeout.Infinite);   // Cancel the tooltip from being displayed because we are selecting

                    // The drag edge is clamped to the plot, so the overlay never extends over the
                    // axes.
                    double selectedX = position.X * dpi.DpiScaleX;
                    if (selectedX < this.graph.GraphAreaLeft)
                    {
                        selectedX = this.graph.GraphAreaLeft;
                    }
                    if (selectedX > this.graph.GraphAreaRight)
                    {
                        selectedX = this.graph.GraphAreaRight;
                    }
                    // The width is measured in WPF units from the anchored left margin. A negative
                    // value means the drag went left of the anchor, so the margin moves left by
                    // the same amount and the width stays positive.
                    double width = (selectedX / dpi.DpiScaleX) - this.selection.Margin.Left;
                    if (width < 0)
                    {
                        this.selection.Width = Math.Abs(width);
                        this.selection.Margin = new Thickness(this.selection.Margin.Left - this.selection.Width, this.selection.Margin.Top, 0, 0);
                    }
                    else
                    {
                        this.selection.Width = width;
                    }

                    // Returning here skips the tooltip timer and leaves lastMousePosition
                    // unchanged while a selection is being dragged.
                    return;
                }
            }
            else if (e.MiddleButton == MouseButtonState.Pressed)
            {
                // Panning runs only after a middle press inside this control set mousePan.
                if (this.mousePan)
                {
                    // lastMousePosition holds the previous move, so each step pans only by the
                    // movement since then.
                    double oldX = this.lastMousePosition.X * dpi.DpiScaleX - this.graph.GraphAreaLeft;
                    double newX = position.X * dpi.DpiScaleX - this.graph.GraphAreaLeft;

                    // Pan is measured in samples. The pixel movement is converted through
                    // SamplesPerPixel, and dragging right gives a negative change that moves the
                    // view earlier.
                    double oldSample = oldX * this.graph.SamplesPerPixel;
                    double newSample = newX * this.graph.SamplesPerPixel;

                    // For example, with 2 samples per pixel and a drag from pixel 100 to 110,
                    // change is 200 - 220 = -20 samples.
                    double change = (oldSample - newSample);
                        // The Pan setter redraws on each step.
                        this.Pan += change;
                }
            }
            // The timer is re-armed only when the pointer really moved, so repeated events at the
            // same point do not delay the tooltip again.
            if (this.lastMousePosition != position)
            {
                // Each time the pointer moves, the hover tooltip timer restarts at 500 ms. The
                // tooltip only appears after the pointer rests.
                this.tmrMessage.Change(500, Timeout.Infinite);
            }
            // Stored after the pan step, because panning needs the previous position.
            this.lastMousePosition = position;
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any press closes the tooltip before a selection or pan starts.
            this.tip.IsOpen = false;
            if (e.ChangedButton == MouseButton.Left)
            {
                this.selection.Visibility = Visibility.Hidden;
                Point position = e.GetPosition(this);
                // Screen coordinates from WPF are in device-independent units, while the graph's
                // areas are in physical pixels. Multiplying by DpiScale converts between them; at
                // 150% scaling, a point at 100 becomes 150.
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                // Presses above the plot top start no selection.
                if (position.Y * dpi.DpiScaleY >= this.graph.GraphAreaTop)
                {
                    // The clamped start becomes the anchor that MouseMove and MouseUp measure
                    // from.
                    double selectedX = position.X * dpi.DpiScaleY;
                    if (selectedX < this.graph.GraphAreaLeft)
                    {
                        selectedX = this.graph.GraphAreaLeft;
                    }
                    if (selectedX > this.graph.GraphAreaRight)
                    {
                        selectedX = this.graph.GraphAreaRight;
                    }
                    // The selection Grid sits in WPF units, so the pixel-space start is divided
                    // back by the scale. The top is placed one pixel below GraphAreaTop so the
                    // overlay does not cover the top border of the plot.
                    this.selection.Margin = new Thickness(selectedX / dpi.DpiScaleX, (this.graph.GraphAreaTop + 1) / dpi.DpiScaleY, 0, 0);
                    // Width starts at zero and grows as MouseMove widens it.
                    this.selection.Width = 0;
                    this.selection.Height = (this.graph.GraphAreaHeight - 1) / dpi.DpiScaleY;
                    this.selection.Visibility = Visibility.Visible;
                    return;
                }
            }
            else if (e.ChangedButton == MouseButton.Middle)
            {
                this.selection.Visibility = Visibility.Hidden;
                // Panning starts, listeners hear about it with true, and the cursor shows
                // horizontal scrolling.
                this.mousePan = true;
                this.InvokePan();
                Cursor = Cursors.ScrollWE;
            }
        }
        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Saved for the next move, so a later pan step does not jump from an older position.
            this.lastMousePosition = e.GetPosition(this);
            this.tip.IsOpen = false;
            if (e.ChangedButton == MouseButton.Left)
            {
                Point position = e.GetPosition(this);
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                // The release must fall inside the plot horizontally and below its top; otherwise
                // the overlay stays visible and no summary is built.
                if (position.Y * dpi.DpiScaleY >= this.graph.GraphAreaTop && position.X * dpi.DpiScaleX <= this.graph.GraphAreaRight && position.X * dpi.DpiScaleX >= this.graph.GraphAreaLeft)
                {
                    if (this.selection.Visibility == Visibility.Visible)
                    {
                        // This difference is in WPF units, because both the position and the
                        // margin are unscaled. A result of exactly zero means a click with no
                        // drag, which is treated as a possible marker double-click instead of a
                        // selection.
                        double selectedX = position.X - this.selection.Margin.Left;
                        if (selectedX == 0)
                        {
                            this.selection.Visibility = Visibility.Hidden;
                            CheckForMarkerDoubleClick(position.X, dpi);
                            return;
                        }
                        else if (selectedX < 0)
                        {
                            this.selection.Width = Math.Abs(selectedX);
                            this.selection.Margin = new Thickness(this.selection.Margin.Left - this.selection.Width, this.selection.Margin.Top, 0, 0);
                        }
                        else
                        {
                            this.selection.Width = selectedX;
                        }
                        // Start and end times come from the overlay's scaled margin and width,
                        // relative to the plot's left edge.
                        DateTime start = this.graph.PositionToTime(this.graph.ViewStartTime, (int)(this.selection.Margin.Left * dpi.DpiScaleX) - this.graph.GraphAreaLeft);
                        // The +1 pushes the end past the last covered pixel so the selection is
                        // inclusive. For example, a 10-pixel-wide overlay at margin 50 spans
                        // pixels 50 to 61 before the graph offset is subtracted.
                        DateTime end = this.graph.PositionToTime(this.graph.ViewStartTime, (int)((this.selection.Margin.Left + this.selection.Width + 1) * dpi.DpiScaleX) - this.graph.GraphAreaLeft);
                        // The tooltip is shown only when both ends fall strictly inside the view
                        // and differ. A selection clamped to the exact view edge, or one that
                        // collapses to a single time, shows nothing.
                        if (start > this.graph.ViewStartTime && start < this.graph.ViewEndTime && end > this.graph.ViewStartTime && end < this.graph.ViewEndTime && start != end)
                        {
                            // The header shows both ends of the selection in local date and time.
                            string text = Squid.Languages.Language.Time_ + start.ToLocalTime().ToShortDateString();
                            text += " " + SolvoZo.Betta.Extra.Converter.TimeSpanToString(start.ToLocalTime().TimeOfDay, 1, true);
                            text += " " + SolvoZo.Squid.Languages.Language.ToTime + " " + end.ToLocalTime().ToShortDateString();
                            text += " " + SolvoZo.Betta.Extra.Converter.TimeSpanToString(end.ToLocalTime().TimeOfDay, 1, true);
                            // Set by reference when any series average had to be estimated; the
                            // tooltip uses it for the whole set.
                            bool estimated = false;
                            List<SeriesBase> seriesList = new List<SeriesBase>();
                            List<AcousticValue> values = new List<AcousticValue>();
                            foreach (SeriesBase series in this.SortedSeries)
                            {
                                if (series is TimeHistorySeries)
                                {
                                    // Each TimeHistorySeries gives its value over the selected
                                    // range; series returning null are left out.
                                    float? average = Graph.GetRecalculatedValue((TimeHistorySeries)series, start, end, 0, ref estimated);
                                    if (average != null)
                                    {
                                        // "dB" is stripped from the series label because the unit
                                        // is supplied separately.
                                        AcousticValue value = new AcousticValue(series.Label.Replace("dB", "").Trim(), average.Value, Squid.Languages.Language.dB);
                                        values.Add(value);
                                        seriesList.Add(series);
                                    }
                                }
                            }
                            // No marker entries are passed, so the selection tooltip shows only
                            // the header and per-series values.
                            this.tip.Content = new GraphToolTip(text, seriesList, values, null, estimated, this.Show2DecimalPlaces);
                            this.tip.IsOpen = true;
                        }
                    }
                }
            }
            else if (e.ChangedButton == MouseButton.Middle)
            {
                // Panning ends, listeners hear false, and the arrow cursor returns.
                this.selection.Visibility = Visibility.Hidden;
                this.mousePan = false;
                this.InvokePan();
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// A first click inside a marker remembers the longest visible marker under the cursor. A
        /// second click on the same marker zooms the view to it and clears the memory. Clicking
        /// where there is no marker also clears it.
        /// </summary>
        private void CheckForMarkerDoubleClick(double mouseX, DpiScale dpi)
        {
            // The click point is converted to a time inside the plot before matching markers.
            DateTime time = this.graph.PositionToTime(this.graph.ViewStartTime, (int)(mouseX * dpi.DpiScaleX) - this.graph.GraphAreaLeft);
            List<Marker> allMarkers = new List<Marker>();
            foreach (Marker marker in this.Markers)
            {
                // Data and Other markers are always candidates; the other types count only while
                // their Show flag is on, because && binds tighter than ||.
                if (marker.MarkerType == Marker.Type.Data || marker.MarkerType == Marker.Type.Other || 
                    marker.MarkerType == Marker.Type.Event && this.ShowEventMarkers || marker.MarkerType == Marker.Type.User && this.ShowUserMarkers || 
                    marker.MarkerType == Marker.Type.Flight && this.ShowFlightMarkers || marker.MarkerType == Marker.Type.Trigger && this.ShowTriggerMarkers || 
                    marker.MarkerType == Marker.Type.Audio && this.ShowAudioMarkers)
                {
                    // Unlike the context-menu hit test, no tolerance is added here, so the click
                    // must fall inside the marker's span.
                    if (marker.Start <= time && marker.End >= time)
                    {
                        allMarkers.Add(marker);
                    }
                }
            }
            // When markers overlap, the longest one wins. Ties are settled by the order of the
            // Markers list, because OrderBy is a stable sort.
            Marker longestMarker = allMarkers.OrderBy(x => x.Duration).LastOrDefault();
            if (longestMarker is not null)
            {
                // A match with the remembered marker is the second click; the view moves to the
                // marker and the memory is cleared for the next pair.
                if (this.selectedMarker == longestMarker)
                {
                    this.graph.Shift(this.selectedMarker.Start, this.selectedMarker.End, true);
                    this.Draw();
                    this.selectedMarker = null;
                }
                else
                {
                    this.selectedMarker = longestMarker;
                }
            }
            else
            {
                this.selectedMarker = null;
            }
        }

        /// <summary>
        /// Matches the timer callback signature so the tick can be re-invoked on the dispatcher.
        /// </summary>
        public delegate void TickDelegate(object state);
        /// <summary>
        /// This is a System.Threading.Timer callback, so it runs on a pool thread. It re-invokes
        /// itself on the dispatcher before touching any WPF element.
        /// </summary>
        private void tmrMessage_Tick(object state)
        {
            if (!CheckAccess())
            {
                TickDelegate del = new TickDelegate(tmrMessage_Tick);
                // Dispatcher.Invoke waits, so the pool thread blocks until the UI thread has run
                // the tick.
                this.Dispatcher.Invoke(del, state);
            }
            else
            {
                // The previous tooltip is closed first; each tick either replaces it or leaves it
                // closed.
                this.tip.IsOpen = false;

                // No hover tooltip appears while a drag selection is visible or the chart's
                // context menu is open. Otherwise the tooltip would cover the selection or the
                // menu.
                if (this.selection.Visibility == Visibility.Visible || Telerik.Windows.Controls.RadContextMenu.GetContextMenu(this.skElement).IsOpen)
                {
                    return; // Don't display tooltip if selection in progress
                }

                // A tick that fires after the pointer has left the control shows nothing.
                if (!this.IsMouseOver)
                {
                    return;
                }

                Point position = Mouse.GetPosition(this);
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                // The pointer is scaled to physical pixels before it is compared with the plot and
                // marker-top rectangles.
                position = new Point(position.X * dpi.DpiScaleX, position.Y * dpi.DpiScaleY);
                Rect rect = new Rect(this.graph.GraphAreaLeft, this.graph.GraphAreaTop, this.graph.GraphAreaWidth, this.graph.GraphAreaHeight);
                // The marker-top strip spans the plot's width from DrawAreaTop down by
                // MarkerTopHeight.
                Rect markerTopRect = new Rect(this.graph.GraphAreaLeft, this.graph.DrawAreaTop, this.graph.GraphAreaWidth, this.graph.MarkerTopHeight);
                if (rect.Contains(position))
                {
                    int graphX = (int)position.X - this.graph.GraphAreaLeft;
                    try
                    {
                        // This is the cursor time; dtWithData may later move to the time of the
                        // data that was actually used.
                        DateTime dt = this.graph.PositionToTime(this.ViewStartTime, graphX);
                        DateTime dtWithData = dt;
                        bool estimated = false;
                        List<SeriesBase> seriesList = new List<SeriesBase>();
                        List<AcousticValue> values = new List<AcousticValue>();
                        bool checkWithTSVIFiles = false;

                        foreach (SeriesBase series in this.SortedSeries)
                        {
                            // Each series gives a level at the cursor plus whether the value was
                            // summarized or recalculated and, when recalculated, the time it came
                            // from.
                            float? level = Graph.GetApproximateValue(series, dt, out DateTime actualTime, out bool summarized, out bool recalculated, ref estimated);

                            if (level != null)
                            {
                                string label = series.Label.Replace("dB", "").Trim();
                                string reference = "";
                                // Recalculated values are tagged and make the header show a second
                                // time; when several series are recalculated, the last one with a
                                // real time decides it.
                                if (recalculated == true)
                                {
                                    checkWithTSVIFiles = true;
                                    if (actualTime != DateTime.MinValue)
                                    {
                                        dtWithData = actualTime;
                                    }
                                    reference = "R"; // raw data
                                }

                                // Assigned after the recalculated check, so a summarized value is
                                // tagged "M" even when it was also recalculated.
                                if (summarized == true)
                                {
                                    reference = "M";
                                }

                                AcousticValue value;
                                if (reference.Length > 0)
                                {
                                    value = new AcousticValue(label, level.Value, Squid.Languages.Language.dB, reference);
                                }
                                else
                                {
                                    value = new AcousticValue(label, level.Value, Squid.Languages.Language.dB);
                                }
                                values.Add(value);
                                seriesList.Add(series);
                            }
                        }

                        string text = Squid.Languages.Language.Time_ + dt.ToLocalTime().ToShortDateString();
                        text += " " + SolvoZo.Betta.Extra.Converter.TimeSpanToString(dt.ToLocalTime().TimeOfDay, 1, true);
                        // The second time is added only when at least one series was recalculated.
                        if (checkWithTSVIFiles)
                        {
                            text += " " + SolvoZo.Squid.Languages.Language.ToTime + " " + dtWithData.ToLocalTime().ToShortDateString();
                            text += " " + SolvoZo.Betta.Extra.Converter.TimeSpanToString(dtWithData.ToLocalTime().TimeOfDay, 1, true);
                        }
                        List<MarkerToolTip> markerList = new List<MarkerToolTip>();
                        
                        // The time is sampled at the cursor pixel and at two pixels on each side.
                        // This lets a zero-length marker narrower than one pixel still be found
                        // within ±2 pixels.
                        DateTime dt1 = this.graph.PositionToTime(this.graph.ViewStartTime, graphX);
                        DateTime dt2 = this.graph.PositionToTime(this.graph.ViewStartTime, graphX - 1);
                        DateTime dt3 = this.graph.PositionToTime(this.graph.ViewStartTime, graphX + 1);
                        DateTime dt4 = this.graph.PositionToTime(this.graph.ViewStartTime, graphX - 2);
                        DateTime dt5 = this.graph.PositionToTime(this.graph.ViewStartTime, graphX + 2);

                        foreach (var marker in this.Markers)
                        {
                            if (marker.MarkerType == Marker.Type.Data || marker.MarkerType == Marker.Type.Other ||
                                marker.MarkerType == Marker.Type.Event && this.ShowEventMarkers || marker.MarkerType == Marker.Type.User && this.ShowUserMarkers ||
                                marker.MarkerType == Marker.Type.Flight && this.ShowFlightMarkers || marker.MarkerType == Marker.Type.Trigger && this.ShowTriggerMarkers ||
                                marker.MarkerType == Marker.Type.Audio && this.ShowAudioMarkers)
                            {
                                if ((marker.Start <= dt1 && marker.End >= dt1) ||
                                    (marker.Start <= dt2 && marker.End >= dt2) ||
                                    (marker.Start <= dt3 && marker.End >= dt3) ||
                                    (marker.Start <= dt4 && marker.End >= dt4) ||
                                    (marker.Start <= dt5 && marker.End >= dt5)
                                    )
                                {
                                    string markerTime = marker.Start.ToLocalTime().ToString();
                                    if (marker.End != marker.Start)
                                    {
                                        markerTime += " " + SolvoZo.Squid.Languages.Language.ToTime + " " + marker.End.ToLocalTime().ToString();
                                    }
                                    // Each matching marker carries summary values over all sorted
                                    // series, and estimated is updated by reference.
                                    markerList.Add(new MarkerToolTip(marker.Name, marker.Description, markerTime, this.SortedSeries.ToList(), Graph.GetMarkerSummaryValues(marker, this.SortedSeries, this.graph.DataEmptyValue, ref estimated, out _, this.ExtraRecalculationData), this.Show2DecimalPlaces));
                                }
                            }
                        }

                        // The level values and marker entries stay in the tooltip. Only the time
                        // header is blanked.
                        if (this.RemoveTimeFromMarkerTooltip)
                        {
                            text = "";
                        }

                        // Header, series values and marker entries are shown together in one
                        // tooltip.
                        this.tip.Content = new GraphToolTip(text, seriesList, values, markerList, estimated, this.Show2DecimalPlaces);
                        this.tip.IsOpen = true;
                    }
                    catch (ArgumentOutOfRangeException aore) { }
                    catch (IndexOutOfRangeException ioore) { }
                    catch (NullReferenceException nre) { }
                }
                else if (markerTopRect.Contains(position))
                {
                    int graphX = (int)position.X - this.graph.GraphAreaLeft;
                    try
                    {
                        // In the marker-top strip, the tolerance is applied in pixels (±3 pixels).
                        // Inside the plot it is applied in seconds (±3 seconds), so the two hit
                        // areas differ at most zoom levels.
                        DateTime timeWhereMouseClicked = this.graph.PositionToTime(this.graph.ViewStartTime, graphX - MARKER_DETECT_TOLERANCE);
                        DateTime timeWhereMouseClicked2 = this.graph.PositionToTime(this.graph.ViewStartTime, graphX + MARKER_DETECT_TOLERANCE);
                        bool estimated = false;
                        List<MarkerToolTip> markerList = new List<MarkerToolTip>();
                        foreach (var marker in this.Markers)
                        {
                            // Only visible user markers are listed in the top strip.
                            if (marker.MarkerType == Marker.Type.User && this.ShowUserMarkers)
                            {
                                // Only the marker start is tested, within the pixel tolerance
                                // window on both sides.
                                if (marker.Start >= timeWhereMouseClicked && marker.Start <= timeWhereMouseClicked2)
                                {
                                    string markerTime = marker.Start.ToLocalTime().ToString();
                                    if (marker.End != marker.Start)
                                    {
                                        markerTime += " " + SolvoZo.Squid.Languages.Language.ToTime + " " + marker.End.ToLocalTime().ToString();
                                    }
                                    markerList.Add(new MarkerToolTip(marker.Name, marker.Description, markerTime, this.SortedSeries.ToList(), Graph.GetMarkerSummaryValues(marker, this.SortedSeries, this.graph.DataEmptyValue, ref estimated, out _, this.ExtraRecalculationData), this.Show2DecimalPlaces));
                                }
                            }
                        }

                        // The strip tooltip has no header or series values, only marker entries.
                        this.tip.Content = new GraphToolTip(null, null, null, markerList, estimated, this.Show2DecimalPlaces);
                        this.tip.IsOpen = true;
                    }
                    catch (ArgumentOutOfRangeException aore) { }
                    catch (IndexOutOfRangeException ioore) { }
                    catch (NullReferenceException nre) { }
                }
            }
        }

        #region Context Menu Events
        private void menuZoom_Click(object sender, RoutedEventArgs e)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // The selection overlay is converted back to graph pixels and then to seconds from the
            // view start. This assumes one sample per second of AddSeconds.
            int start = (int)(this.selection.Margin.Left * dpi.DpiScaleX) - this.graph.GraphAreaLeft;
            // The end is the start plus the overlay width, both in physical pixels from the plot's
            // left edge.
            int end = start + (int)(this.selection.Width * dpi.DpiScaleX);
            double startSample = start * this.graph.SamplesPerPixel;
            double endSample = end * this.graph.SamplesPerPixel;
            DateTime startTime = this.ViewStartTime.AddSeconds(startSample);
            DateTime endTime = this.ViewStartTime.AddSeconds(endSample);
            // The view moves to exactly the selected range, with the space flag off.
            Shift(startTime, endTime, false);
            Draw();
        }

        private void menuMark_Click(object sender, RoutedEventArgs e)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // Uses the same pixel-to-sample conversion as menuZoom_Click.
            int start = (int)(this.selection.Margin.Left * dpi.DpiScaleX) - this.graph.GraphAreaLeft;
            int end = start + (int)(this.selection.Width * dpi.DpiScaleX);
            double startSample = start * this.graph.SamplesPerPixel;
            double endSample = end * this.graph.SamplesPerPixel;
            // A selection narrower than one sample would make a zero-length marker, so nothing is
            // created.
            if (startSample == endSample)
            {
                return;
            }
            DateTime startTime = this.ViewStartTime.AddSeconds(startSample);
            DateTime endTime = this.ViewStartTime.AddSeconds(endSample);
            // The new marker spans the selection, takes the default label and a transparent
            // colour, and is typed as a user marker.
            this.InvokeMarkerCreated(new Marker(startTime, endTime, Squid.Languages.Language.Label, System.Drawing.Color.Transparent, Marker.Type.User));
            this.Draw();
        }

        private void menuCentre_Click(object sender, RoutedEventArgs e)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // Uses the position frozen when the menu opened, not the current pointer.
            int x = (int)(this.contextMenuMousePosition.X * dpi.DpiScaleX) - this.graph.GraphAreaLeft;
            if (x > 0 && x < this.graph.GraphAreaWidth)
            {
                // The offset is truncated to whole samples before centring. The check above
                // ignores clicks on the axis area or past the right edge.
                int sample = (int)(x * this.graph.SamplesPerPixel);
                // The chosen sample offset is added as seconds to the view start.
                this.Centre(this.graph.ViewStartTime.AddSeconds(sample));
                this.Draw();
            }
        }

        /// <summary>
        /// Collects every user marker under the frozen click and asks the handler to remove them.
        /// </summary>
        private void menuRemove_Click(object sender, RoutedEventArgs e)
        {
            Point point = this.contextMenuMousePosition;
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            point = new Point(point.X * dpi.DpiScaleX, point.Y * dpi.DpiScaleY);
            Rect rect = new Rect(this.graph.GraphAreaLeft, this.graph.GraphAreaTop, this.graph.GraphAreaWidth, this.graph.GraphAreaHeight);
            Rect markerTopRect = new Rect(this.graph.GraphAreaLeft, this.graph.DrawAreaTop, this.graph.GraphAreaWidth, this.graph.MarkerTopHeight);
            List<Marker> selectedMarkers = new List<Marker>();
            int graphX = (int)point.X - this.graph.GraphAreaLeft;
            if (rect.Contains(point))
            {
                // Inside the plot, a marker matches when the click falls within its span widened
                // by the tolerance in seconds.
                DateTime pointTime = this.graph.PositionToTime(this.graph.ViewStartTime, graphX);



                foreach (var marker in this.Markers)
                {
                    if (marker.Start.AddSeconds(- MARKER_DETECT_TOLERANCE) <= pointTime)
                    {
                        if (marker.End.AddSeconds(MARKER_DETECT_TOLERANCE) >= pointTime)
                        {
                            if (marker.MarkerType == Marker.Type.User)
                            {
                                selectedMarkers.Add(marker);
                            }
                        }
                    }
                }
            }
            else if (markerTopRect.Contains(point))
            {
                // Only marker starts are matched in the top strip, because the tops are drawn at
                // the start time. The window is ±MARKER_DETECT_TOLERANCE seconds around the
                // clicked time.
                DateTime dt1 = this.graph.PositionToTime(this.graph.ViewStartTime, graphX).AddSeconds(-MARKER_DETECT_TOLERANCE);
                DateTime dt2 = this.graph.PositionToTime(this.graph.ViewStartTime, graphX).AddSeconds(MARKER_DETECT_TOLERANCE);

                foreach (var marker in this.Markers)
                {
                    if (marker.Start >= dt1 && marker.Start <= dt2 && marker.MarkerType == Marker.Type.User)
                    {
                        selectedMarkers.Add(marker);
                    }
                }
            }
            if (selectedMarkers.Count > 0)
            {
                // The event is raised only when at least one user marker was hit. The redraw below
                // still runs either way.
                this.InvokeMarkerRemoved(selectedMarkers.ToArray());
            }
            this.Draw();
        }

        /// <summary>
        /// Graph.ShiftPrevious changes the view; the redraw then shows it.
        /// </summary>
        private void menuZoomPrevious_Click(object sender, RoutedEventArgs e)
        {
            this.graph.ShiftPrevious();
            this.Draw();
        }

        private void menuMarkPeriod_Click(object sender, RoutedEventArgs e)
        {
            // Works from the position frozen when the menu opened, and creates nothing for clicks
            // outside the plot.
            Point point = this.contextMenuMousePosition;
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            point = new Point(point.X * dpi.DpiScaleX, point.Y * dpi.DpiScaleY);
            Rect rect = new Rect(this.graph.GraphAreaLeft, this.graph.GraphAreaTop, this.graph.GraphAreaWidth, this.graph.GraphAreaHeight);
            int graphX = (int)point.X - this.graph.GraphAreaLeft;
            if (rect.Contains(point))
            {
                DateTime pointTime = this.graph.PositionToTime(this.graph.ViewStartTime, graphX);
                // A point click creates a zero-length user marker, with start and end the same.
                this.InvokeMarkerCreated(new Marker(pointTime, pointTime, Squid.Languages.Language.Label, System.Drawing.Color.Transparent, Marker.Type.User));
                this.Draw();
            }
        }

        private void menuMarkAudio_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the audio hit test from menu opening against the frozen click position.
            Point point = this.contextMenuMousePosition;
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            point = new Point(point.X * dpi.DpiScaleX, point.Y * dpi.DpiScaleY);
            Rect rect = new Rect(this.graph.GraphAreaLeft, this.graph.GraphAreaTop, this.graph.GraphAreaWidth, this.graph.GraphAreaHeight);
            int graphX = (int)point.X - this.graph.GraphAreaLeft;
            if (rect.Contains(point))
            {
                // The clicked time is matched with the same seconds tolerance used when the item
                // was shown.
                DateTime pointTime = this.graph.PositionToTime(this.graph.ViewStartTime, graphX);
                foreach (Marker marker in this.Markers)
                {
                    if (marker.Start.AddSeconds(-MARKER_DETECT_TOLERANCE) <= pointTime)
                    {
                        if (marker.End.AddSeconds(MARKER_DETECT_TOLERANCE) >= pointTime)
                        {
                            if (marker.MarkerType == Marker.Type.Audio)
                            {
                                // The new user marker copies the span of the first audio marker
                                // found under the click. The break stops duplicates when audio
                                // markers overlap.
                                Marker newMarker = new Marker(marker.Start, marker.End, Squid.Languages.Language.Label, System.Drawing.Color.Transparent, Marker.Type.User);
                                this.InvokeMarkerCreated(newMarker);
                                this.Draw();
                                break;
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region New Zoom Options

        /// <summary>
        /// Zoom is the ratio of data length to visible span. For example, one hour of data zoomed
        /// to one minute gives 3600 / 60 = 60.
        /// </summary>
        private void menuZoom1Minute_Click(object sender, RoutedEventArgs e)
        {
            this.Zoom = this.graph.DataLength / 60d;
        }
        private void menuZoomMinute_Click(object sender, RoutedEventArgs e)
        {
            // For example, one hour of data with a 10-minute span gives 3600 / 600 = 6.
            this.Zoom = this.graph.DataLength / 600d;
        }
        private void menuZoomHour_Click(object sender, RoutedEventArgs e)
        {
            // An hour span, so a day of data gives 86400 / 3600 = 24.
            this.Zoom = this.graph.DataLength / 3600d;
        }
        private void menuZoomDay_Click(object sender, RoutedEventArgs e)
        {
            // A span of 86400 seconds, one day.
            this.Zoom = this.graph.DataLength / 86400d;
        }
        private void menuZoomWeek_Click(object sender, RoutedEventArgs e)
        {
            // A span of 604800 seconds, seven days.
            this.Zoom = this.graph.DataLength / 604800d;
        }

        private void menuZoomFull_Click(object sender, RoutedEventArgs e)
        {
            // A zoom of 1 shows the whole data length.
            this.Zoom = 1;
        }
        #endregion

        private void menuGoto_Click(object sender, RoutedEventArgs e)
        {
            // The handler chooses the target time; the item is hidden without one and disabled for
            // data of one minute or less.
            this.InvokeGotoClicked();
        }

        private void menuSave_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal and works on the same Graph instance.
            new SaveGraphToImage(this.graph, this.Title, this.NoiseToolsMode, this.NoiseHubMode).ShowDialog();
        }

        private void menuViewSettings_Click(object sender, RoutedEventArgs e)
        {
            // The settings dialog gets this control, so it can change the forwarded properties
            // directly.
            new GraphSettings(this).ShowDialog();
        }

        #endregion

        /// <summary>
        /// Reports true when a middle-button pan starts and false when it ends.
        /// </summary>
        public delegate void PanEventHandler(bool panning);
        public event PanEventHandler PanEvent;

        /// <summary>
        /// Listeners get the current mousePan value, so this must be called after that flag
        /// changes.
        /// </summary>
        public void InvokePan()
        {
            if (PanEvent != null)
            {
                this.PanEvent(this.mousePan);
            }
        }

        /// <summary>
        /// Configures a scroll bar from any Graph's data span, view width and pan; the instance
        /// overload uses this control's Graph.
        /// </summary>
        public static void SetupScrollBar(ScrollBar scrollBar, SolvoZo.Betta.Drawing.Graph graph)
        {
            // Scroll values are in seconds. The maximum is the data length minus the visible
            // width, so the thumb's right edge reaches the data end. For example, 3600 s of data
            // with a 600 s view gives a maximum of 3000.
            scrollBar.Maximum = graph.DataEndTime.Subtract(graph.DataStartTime).TotalSeconds - graph.ViewWidth;
            // One page moves by a full view width, and a small step moves by one X-axis interval.
            scrollBar.LargeChange = graph.ViewWidth;
            scrollBar.SmallChange = graph.XAxisInterval;
            scrollBar.ViewportSize = graph.ViewWidth;
            // The thumb starts at the current Pan value.
            scrollBar.Value = graph.Pan;
        }

        public void SetupScrollBar(ScrollBar scrollBar)
        {
            // Lets callers set up a scroll bar without reaching the internal Graph.
            SetupScrollBar(scrollBar, this.graph);
        }

        private void menuAnnotations_Click(object sender, RoutedEventArgs e)
        {
            // The annotations dialog is modal and gets this control; its menu item is shown only
            // in NoiseToolsMode.
            new Annotations(this).ShowDialog();
        }
    }
}
