/*
 * Renders time-based level series, markers and level annotations onto a SkiaSharp canvas, and
 * computes summary values over marker time ranges. A Graph owns its series collection. Each change
 * to that collection rebuilds the data time range and widens the highest sample rate. Draw fills
 * in a default view, builds approximated block data, derives the vertical level range, and then
 * paints grid, axes, markers, series lines, annotations and an optional title in that order.
 * Initialise creates the fonts and theme paints that drawing and Dispose rely on. Shift, Centre,
 * Zoom, ZoomPoint and Pan all move the view window through Shift, which clamps it to the data
 * range and remembers the window it replaced.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.SMS.Error;
using SolvoZo.Squid.Languages;
using SkiaSharp;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Point = System.Windows.Point;

namespace SolvoZo.Betta.Drawing
{
    /// <summary>
    /// Graph state has two parts. The data range is derived from the series whenever the collection
    /// changes. The view window is the part that navigation moves. Every pixel mapping below
    /// (positions, per-sample steps, approximation ratios) is computed from the view window and
    /// GraphAreaWidth, so changing either one changes all of them on the next Draw.
    /// </summary>
    public class Graph : IDisposable
    {
        /// <summary>
        /// Canvas size in layout units; the constructor defaults it to 400 by 300. The layout
        /// properties subtract DPI-scaled margins and axis strips from it, and DrawTo multiplies it
        /// by its own output scale.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }

        public const float DEFAULT_LINE_WIDTH_OVERALL = 2f;
        public const float DEFAULT_LINE_WIDTH_TIMEHISTORY = 1f;
        /// <summary>
        /// These are static, so a change affects series added afterwards by any Graph instance.
        /// AddSeries copies LineWidthTimeHistory into each new series when it is created, so series
        /// that already exist keep their thickness.
        /// </summary>
        public static float LineWidthOverall { get; set; } = DEFAULT_LINE_WIDTH_OVERALL;
        public static float LineWidthTimeHistory { get; set; } = DEFAULT_LINE_WIDTH_TIMEHISTORY;

        /// <summary>
        /// Each pair couples a typeface and size with the paint that carries its colour. Initialise
        /// fills all four pairs and Dispose releases both parts of each. Before Initialise they
        /// hold default (null) values.
        /// </summary>
        public (SKFont font, SKPaint paint) LabelFont { get; set; }
        public (SKFont font, SKPaint paint) AxisFont { get; set; }
        public (SKFont font, SKPaint paint) TitleFont { get; set; }
        public (SKFont font, SKPaint paint) AnnotationFont { get; set; }

        /// <summary>
        /// Paint caches are keyed by series instance or by colour, filled on first use by the Get*
        /// helpers and released in Dispose. Because the key is the series object, a colour or
        /// thickness change on a series after its first draw does not reach its cached paint.
        /// </summary>
        private readonly Dictionary<SeriesBase, SKPaint> valuePens;
        private readonly Dictionary<SeriesBase, SKPaint> valueBrushes;
        private readonly Dictionary<Colour, SKPaint> markerBrushes;
        private readonly Dictionary<Colour, SKPaint> annotationPens;

        #region Palletes

        /// <summary>
        /// Twelve colours for light mode, handed out in order by GetNextPalletteColour and wrapping
        /// after the last one.
        /// </summary>
        private static readonly Colour[] PALLETTE = new Colour[]
        {
            SKColors.DarkBlue, SKColors.DarkGreen, SKColors.DarkRed,
            SKColors.DarkOrange, SKColors.DarkCyan,
            SKColors.DarkOliveGreen, SKColors.DarkSlateBlue,
            SKColors.Red, SKColors.Green, SKColors.Blue,
            SKColors.Gold, SKColors.Brown
        };

        /// <summary>
        /// The same count of colours, used instead when DarkMode is set at the time a colour is
        /// requested.
        /// </summary>
        private static readonly Colour[] PALLETTE_DARK = new Colour[]
        {
            SKColors.DodgerBlue, SKColors.MediumSeaGreen, SKColors.IndianRed,
            SKColors.Orange, SKColors.Turquoise,
            SKColors.YellowGreen, SKColors.MediumSlateBlue,
            SKColors.Tomato, SKColors.LightGreen, SKColors.SkyBlue,
            SKColors.PaleGoldenrod, SKColors.Tan
        };

        #endregion

        /// <summary>
        /// Layout sizes in unscaled units. Every layout property multiplies them by DPI before use;
        /// for example, DPI 2 turns the 5-unit left margin into 10 pixels.
        /// </summary>
        private const int TOP_OFFSET = 5;
        private const int BOTTOM_OFFSET = 5;
        private const int LEFT_OFFSET = 5;
        private const int RIGHT_OFFSET = 5;
        /// <summary>
        /// DEFAULT_YAXIS_WIDTH includes LEGEND_WIDTH. YAxisWidth drops the legend part when
        /// ShowLegend is off, giving 30 units instead of 35.
        /// </summary>
        private const int DEFAULT_YAXIS_WIDTH = 35;
        private const int DEFAULT_XAXIS_HEIGHT = 30;
        private const int MARKER_TOPAREA_HEIGHT = 10;
        private const int LEGEND_WIDTH = 5;

        /// <summary>
        /// The private setter keeps the same collection instance, so the CollectionChanged handler
        /// attached in the constructor stays connected for the life of the graph.
        /// </summary>
        public ObservableCollection<SeriesBase> Series { get; private set; }
        /// <summary>
        /// Markers can be replaced or set to null; DrawMarkers treats null as an empty list.
        /// </summary>
        public List<Marker> Markers { get; set; }
        public List<Annotation> Annotations { get; set; }

        /// <summary>
        /// The data range spans every block of every series and is recomputed by
        /// CalculateStartEndTimes. The view window is the displayed part. It stays at
        /// default(DateTime) until Draw or a navigation call sets it.
        /// </summary>
        public DateTime DataStartTime { get; private set; }
        public DateTime DataEndTime { get; private set; }
        public DateTime ViewStartTime { get; private set; }
        public DateTime ViewEndTime { get; private set; }
        /// <summary>
        /// Tick step in seconds chosen by the last DrawXAxis call. It keeps its earlier value while
        /// the X axis is hidden.
        /// </summary>
        public double XAxisInterval { get; private set; }
        /// <summary>
        /// Lengths in seconds. For example, a view from 10:00:00 to 10:05:00 has ViewWidth 300.
        /// </summary>
        public double ViewWidth { get { return ViewEndTime.Subtract(ViewStartTime).TotalSeconds; } }
        public double DataLength { get { return DataEndTime.Subtract(DataStartTime).TotalSeconds; } }
        /// <summary>
        /// Because REFERENCE_SAMPLE_RATE is 1, this is seconds per pixel. TimeToPosition and
        /// PositionToTime use it to convert between seconds and pixels.
        /// </summary>
        public double SamplesPerPixel { get { return GetSamplesPerPixel(REFERENCE_SAMPLE_RATE); } }
        /// <summary>
        /// This value only grows. The collection handler takes the maximum of it and the rate of
        /// each block that has data, and Clear does not reset it.
        /// </summary>
        public double HighestSampleRate { get; private set; }

        /// <summary>
        /// Set by Initialise. It also selects the palette in GetNextPalletteColour, so colours
        /// already handed out keep the palette that was active at the time.
        /// </summary>
        public bool DarkMode { get; set; }
        /// <summary>
        /// Multiplier applied to layout sizes, font sizes and stroke widths. Initialise defaults it
        /// to 1. Dispose releases the paints only when it is non-zero.
        /// </summary>
        public float DPI { get; set; }
        public bool ShowMarkerTops { get; set; }
        public bool ShowEventMarkers { get; set; }
        public bool ShowUserMarkers { get; set; }
        public bool ShowFlightMarkers { get; set; }
        public bool ShowTriggerMarkers { get; set; }
        public bool ShowAudioMarkers { get; set; }
        public bool ShowDoseMarkers { get; set; }
        public bool ShowLastValue { get; set; }
        /// <summary>
        /// When set, DrawXAxis labels each tick with the time mirrored across the view, so the
        /// labels run from the view end back to its start.
        /// </summary>
        public bool ReverseTimeAxisLabels { get; set; }
        /// <summary>
        /// Selects how CalculateMinMaxLevels sets MaximumLevel and MinimumLevel on each Draw.
        /// </summary>
        public AxisScalingMode AxisScaling { get; set; }
        /// <summary>
        /// The vertical range in level units. Each Draw rewrites it unless AxisScaling is Manual,
        /// and replaces it with 20 to 140 whenever both values are equal.
        /// </summary>
        public float MaximumLevel { get; set; }
        public float MinimumLevel { get; set; }
        public IComparer<string>? SeriesComparer { get; set; }
        /// <summary>
        /// Sorts by label with any "dB" text removed and the result trimmed; for example, "LAeq dB"
        /// compares as "LAeq". Without a comparer the collection order is kept. The legend in
        /// DrawYAxis uses this order.
        /// </summary>
        public IEnumerable<SeriesBase> SortedSeries { get { return SeriesComparer != null ? Series.OrderBy(x => x.Label.Replace("dB", "").Trim(), SeriesComparer) : Series; } }
        public bool Show2DecimalPlaces { get; set; }
        /// <summary>
        /// When cleared, GenerateApproximateData sets each visible block's approximation to None,
        /// so raw values are drawn and scanned.
        /// </summary>
        public bool ApproximationEnabled { get; set; }
        public bool ShowXAxis { get; set; }
        public bool ShowYAxis { get; set; }
        public bool ShowLegend { get; set; }
        public bool ShowGridStrips { get; set; }
        public bool ShowGrid { get; set; }
        public bool ShowElapsedTime { get; set; }
        /// <summary>
        /// Drawn as a centred boxed title when non-empty. Export sets it for one render and sets it
        /// back to null afterwards.
        /// </summary>
        public string? ExportTitle { get; set; }
        /// <summary>
        /// Enables two things. When a series is added, gaps are filled unless DisableFillGaps is
        /// set. While drawing, the first point of a block is joined to the previous block's end
        /// when the two are within a couple of pixels.
        /// </summary>
        public bool LinkCloseBlocks { get; set; }
        public bool DisableFillGaps { get; set; }
        /// <summary>
        /// A sample equal to this value counts as missing: level scans skip it and line drawing
        /// breaks around it. The constructor sets it to 0, so with that default, zero-valued
        /// samples count as missing.
        /// </summary>
        public float DataEmptyValue { get; set; }
        /// <summary>
        /// True when any visible block of a time history series is currently approximating. It
        /// reflects the flags left by the last GenerateApproximateData run, which happens inside
        /// Draw.
        /// </summary>
        public bool IsApproximating
        {
            get
            {
                foreach (var series in Series)
                {
                    if (series is TimeHistorySeries thSeries)
                    {
                        if (thSeries.FindBlocks(ViewStartTime, ViewEndTime).Any(x => x.IsApproximating))
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Tolerance passed to FillGaps and Overlaps when blocks are linked or checked for overlap;
        /// those methods decide its unit.
        /// </summary>
        public const int MAX_BLOCK_GAP = 5;
        /// <summary>
        /// A rate of one sample per second, so pixel mappings that use it convert seconds directly.
        /// This is also why MaxZoom equals DataLength.
        /// </summary>
        public const float REFERENCE_SAMPLE_RATE = 1.0f;
        const float DEFAULT_RESOLUTION = 96f; // DPI
        /// <summary>
        /// Candidate tick steps in level units, tried in order by CalculateYAxisScale before it
        /// falls back to adding 10.
        /// </summary>
        private static readonly double[] YAXIS_INTERVALS = { 1, 2, 5, 10 };
        /// <summary>
        /// Tick steps in seconds, from 0.1 s to one day. Each comes with a function that turns the
        /// step and the local view start into the offset of the first tick. From 5 s upward, the
        /// offset subtracts the time already past the last boundary; for example, step 10 at
        /// 12:00:07.250 gives 10 - 7.25 = 2.75, so the first tick falls at 12:00:10. Steps of two
        /// hours and above align only to whole hours, and the one-day step aligns to local
        /// midnight.
        /// </summary>
        private static readonly (double interval, Func<double, DateTime, double> offset)[] XAXIS_INTERVALS
        = {
            (0.1,     (i, t) => i - t.Millisecond / 1000f),
            (1,       (i, t) => i - t.Millisecond / 1000f),
            (5,       (i, t) => i - ((t.Second % 5) + t.Millisecond / 1000f)),
            (10,      (i, t) => i - ((t.Second % 10) + t.Millisecond / 1000f)),
            (30,      (i, t) => i - ((t.Second % 30) + t.Millisecond / 1000f)),
            (60,      (i, t) => i - (t.Second + t.Millisecond / 1000f)),
            (5 * 60,  (i, t) => i - (((t.Minute % 5) * 60) + t.Second + t.Millisecond / 1000f)),
            (10 * 60, (i, t) => i - (((t.Minute % 10) * 60) + t.Second + t.Millisecond / 1000f)),
            (30 * 60, (i, t) => i - (((t.Minute % 30) * 60) + t.Second + t.Millisecond / 1000f)),
            (60 * 60, (i, t) => i - (((t.Minute) * 60) + t.Second + t.Millisecond / 1000f)),
            (2 * 3600, (i, t) => i - (((t.Minute) * 60) + t.Second + t.Millisecond / 1000f)),
            (4 * 3600, (i, t) => i - (((t.Minute) * 60) + t.Second + t.Millisecond / 1000f)),
            (6 * 3600, (i, t) => i - (((t.Minute) * 60) + t.Second + t.Millisecond / 1000f)),
            (12 * 3600, (i, t) => i - (((t.Minute) * 60) + t.Second + t.Millisecond / 1000f)),
            (24 * 3600, (i, t) => i - (t.Hour * 3600 + t.Minute * 60 + t.Second + t.Millisecond / 1000f)),
        };

        /// <summary>
        /// The window in place before the last successful Shift, restored by ShiftPrevious. Clear
        /// resets it to default.
        /// </summary>
        private DateTime previousStartTime;
        private DateTime previousEndTime;

        /// <summary>
        /// Theme paints created by Initialise; they stay null until it runs.
        /// </summary>
        private SKPaint? axisPen, gridPen, gridBrush;
        private SKPaint? markerTopPen, markerTopBrush;
        private SKPaint? annotationPen, annotationBrush;

        /// <summary>
        /// End point of the last drawn block, in canvas pixels. It is shared between successive
        /// DrawLine* calls so adjacent blocks of one series can be joined. Draw zeroes it after
        /// each series so one series' end is not carried into the next, and zero is the "no
        /// previous block" value tested in the link checks.
        /// </summary>
        private float prevBlockLastX;
        private float prevBlockLastY;
        /// <summary>
        /// Counts every colour handed out; modulo wraps it onto the palette. ResetPalletteColours
        /// sets it back to 0, and Clear leaves it alone.
        /// </summary>
        private int nextPalletteIndex;

        /// <summary>
        /// Because the reference rate is 1, this equals DataLength. Since Zoom is DataLength /
        /// ViewWidth, reaching MaxZoom means a view one second wide.
        /// </summary>
        public double MaxZoom
        {
            get { return DataLength / REFERENCE_SAMPLE_RATE; }
        }

        // Drawing area
        public int DrawAreaLeft { get { return (int)(LEFT_OFFSET * DPI); } }
        /// <summary>
        /// The draw area is the canvas less a DPI-scaled margin of 5 units on each side. For
        /// example, 400 by 300 at DPI 1 gives a 390 by 290 area starting at (5, 5).
        /// </summary>
        public int DrawAreaTop { get { return (int)(TOP_OFFSET * DPI); } }
        public int DrawAreaWidth { get { return Width - (int)((LEFT_OFFSET + RIGHT_OFFSET) * DPI); } }
        public int DrawAreaHeight { get { return Height - (int)((TOP_OFFSET + BOTTOM_OFFSET) * DPI); } }
        public int DrawAreaRight { get { return DrawAreaLeft + DrawAreaWidth; } }
        public int DrawAreaBottom { get { return DrawAreaTop + DrawAreaHeight; } }

        // Axis Areas
        public int YAxisWidth { get { return ShowYAxis ? (int)((ShowLegend ? DEFAULT_YAXIS_WIDTH : DEFAULT_YAXIS_WIDTH - LEGEND_WIDTH) * DPI) : 0; } }
        /// <summary>
        /// Axis strips reduce the graph area only when they are shown. The Y strip is 35 units with
        /// the legend and 30 without, and the X strip is 30 units, all multiplied by DPI.
        /// </summary>
        public int XAxisHeight { get { return ShowXAxis ? (int)(DEFAULT_XAXIS_HEIGHT*DPI) : 0; } }
        /// <summary>
        /// Space reserved above the plot for marker tops. DrawMarkers draws the user-marker flags
        /// between DrawAreaTop and GraphAreaTop, inside this strip.
        /// </summary>
        public int MarkerTopHeight { get { return ShowMarkerTops ? (int)(MARKER_TOPAREA_HEIGHT * DPI) : 0; } }

        // Core Graphing Area
        public int GraphAreaLeft { get { return DrawAreaLeft + YAxisWidth; } }
        /// <summary>
        /// The plot area is the draw area less the Y strip on the left, the marker-top strip above
        /// and the X strip below. For example, at 400 by 300, DPI 1, both axes and the legend on
        /// and no marker tops: left 40, top 5, width 355, height 260, so right is 395 and bottom
        /// 265.
        /// </summary>
        public int GraphAreaTop { get { return DrawAreaTop + MarkerTopHeight; } }
        public int GraphAreaWidth { get { return DrawAreaWidth - YAxisWidth; } }
        public int GraphAreaHeight { get { return DrawAreaHeight - XAxisHeight - MarkerTopHeight; } }
        public int GraphAreaRight { get { return GraphAreaLeft + GraphAreaWidth; } }
        public int GraphAreaBottom { get { return GraphAreaTop + GraphAreaHeight; } }

        /// <summary>
        /// The collection handler is attached before Clear runs, so every later Series.Add
        /// recomputes the data range. Fonts and theme paints still need Initialise before Draw.
        /// </summary>
        public Graph()
        {
            Series = new ObservableCollection<SeriesBase>();
            Series.CollectionChanged += Series_CollectionChanged;

            DataEmptyValue = 0;
            Width = 400;
            Height = 300;
            Markers = new List<Marker>();
            Annotations = new List<Annotation>();
            ShowMarkerTops = false;
            AxisScaling = AxisScalingMode.AutoView;
            ApproximationEnabled = true;
            ShowLastValue = false;
            ShowXAxis = true;
            ShowYAxis = true;
            ShowLegend = true;
            ShowGridStrips = true;
            ShowGrid = false;
            ShowEventMarkers = false;
            ShowUserMarkers = false;
            ShowFlightMarkers = false;
            ShowTriggerMarkers = true;
            ShowAudioMarkers = false;
            ShowDoseMarkers = false;
            LinkCloseBlocks = false;

            valuePens = new Dictionary<SeriesBase, SKPaint>();
            valueBrushes = new Dictionary<SeriesBase, SKPaint>();
            markerBrushes = new Dictionary<Colour, SKPaint>();
            annotationPens = new Dictionary<Colour, SKPaint>();

            Clear();
        }

        /// <summary>
        /// Applies the size after the parameterless constructor has set all other defaults.
        /// </summary>
        public Graph(int width, int height) : this()
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Series.Clear raises a Reset change, so the handler recomputes the now-empty data range
        /// before the explicit resets below. Paint caches, the palette index and HighestSampleRate
        /// are left as they are.
        /// </summary>
        public void Clear()
        {
            Series.Clear();
            DataStartTime = default(DateTime);
            DataEndTime = default(DateTime);
            ViewStartTime = default(DateTime);
            ViewEndTime = default(DateTime);
            MaximumLevel = 0;
            MinimumLevel = 0;
            // The previous window becomes the empty cleared view, so a ShiftPrevious right after
            // Clear leaves the view unchanged: Shift rejects a window whose end is not after its
            // start.
            previousStartTime = ViewStartTime;
            previousEndTime = ViewEndTime;
        }

        /// <summary>
        /// Builds the four fonts (14, 12, 16 and 14 units times dpi for label, axis, title and
        /// annotation) and the theme paints. Stroke widths are also scaled by dpi. The two branches
        /// differ only in colours.
        /// </summary>
        public void Initialise(bool darkMode, float dpi = 1f)
        {
            DarkMode = darkMode;
            DPI = dpi;

            if (DarkMode)
            {
                LabelFont = CreateFontPaint(14f * dpi, SKFontStyle.Normal, SKColors.White);
                AxisFont = CreateFontPaint(12f * dpi, SKFontStyle.Normal, SKColors.White);
                TitleFont = CreateFontPaint(16f * dpi, SKFontStyle.Bold, SKColors.White);
                AnnotationFont = CreateFontPaint(14f * dpi, SKFontStyle.Bold, SKColors.White);
                axisPen = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.White, StrokeWidth = 1f * dpi, IsAntialias = true };
                gridBrush = new SKPaint { Style = SKPaintStyle.Fill, Color = new SKColor(20, 25, 35), IsAntialias = true };
                gridPen = new SKPaint { Style = SKPaintStyle.Stroke, Color = new SKColor(35, 45, 50), StrokeWidth = 2f * dpi, IsAntialias = true };
                markerTopPen = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.DarkSlateGray, StrokeWidth = 1f * dpi, StrokeJoin = SKStrokeJoin.Round, IsAntialias = true };
                markerTopBrush = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.Black, IsAntialias = true };
                // An alpha of 180 out of 255 keeps the annotation and title boxes partly
                // see-through over the plot.
                annotationBrush = new SKPaint { Style = SKPaintStyle.Fill, Color = new SKColor(0, 0, 0, 180), IsAntialias = true };
                annotationPen = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.White, StrokeWidth = 1f * dpi, StrokeJoin = SKStrokeJoin.Round, IsAntialias = true };
            }
            else
            {
                LabelFont = CreateFontPaint(14f * dpi, SKFontStyle.Normal, SKColors.Black);
                AxisFont = CreateFontPaint(12f * dpi, SKFontStyle.Normal, SKColors.Black);
                TitleFont = CreateFontPaint(16f * dpi, SKFontStyle.Bold, SKColors.Black);
                AnnotationFont = CreateFontPaint(14f * dpi, SKFontStyle.Bold, SKColors.Black);
                axisPen = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = 1f * dpi, IsAntialias = true };
                gridBrush = new SKPaint { Style = SKPaintStyle.Fill, Color = new SKColor(243, 248, 255), IsAntialias = true };
                gridPen = new SKPaint { Style = SKPaintStyle.Stroke, Color = new SKColor(219, 223, 230), StrokeWidth = 2f * dpi, IsAntialias = true };
                markerTopPen = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.DarkSlateGray, StrokeWidth = 1f * dpi, IsAntialias = true, StrokeJoin = SKStrokeJoin.Round };
                markerTopBrush = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White, IsAntialias = true };
                annotationBrush = new SKPaint { Style = SKPaintStyle.Fill, Color = new SKColor(255, 255, 255, 180), IsAntialias = true };
                annotationPen = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = 1f * dpi, StrokeJoin = SKStrokeJoin.Round, IsAntialias = true };
            }
        }

        /// <summary>
        /// Each series added here is a stepped time history with a single block. Labels ending in
        /// Hz, Hz3 or eq, or starting with Lavg, get Leq recalculation, both approximation types
        /// and the given integrator. Any other label gets MinMax recalculation, Max approximation
        /// and no integrator. For example, "LAeq" takes the first branch and "LAFmax" the second.
        /// </summary>
        public void AddSeries(string label, DateTime start, IList<float> data, double sampleRate, Integrator? integrator = null)
        {
            // Only Lavg labels insist on an integrator here; the other labels of the first branch
            // accept a null one.
            if (label.StartsWith("Lavg") && integrator == null)
                throw new ArgumentException("Need to pass an integrator");

            if (label.EndsWith("Hz") || label.EndsWith("Hz3") || label.EndsWith("eq") || label.StartsWith("Lavg"))
            {
                var thSeries = new TimeHistorySeries(label, GraphLineStyle.Stepped, LineWidthTimeHistory, GetNextPalletteColour(), GraphApproximationType.Both, GraphRecalculationType.Leq, integrator);
                // The block is added before Series.Add, so the collection handler's range and
                // sample-rate scans already see this data.
                thSeries.AddBlock(start, sampleRate, data);
                Series.Add(thSeries);
            }
            else
            {
                var thSeries = new TimeHistorySeries(label, GraphLineStyle.Stepped, LineWidthTimeHistory, GetNextPalletteColour(), GraphApproximationType.Max, GraphRecalculationType.MinMax, null);
                thSeries.AddBlock(start, sampleRate, data);
                Series.Add(thSeries);
            }
        }

        /// <summary>
        /// Runs for every change to Series. Overlap removal and gap filling apply only to newly
        /// added time history series, and only when LinkCloseBlocks is set and DisableFillGaps is
        /// clear. After that the data range is rebuilt from all series, and the highest sample rate
        /// is widened by every block that has data.
        /// </summary>
        private void Series_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (!DisableFillGaps && LinkCloseBlocks && e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
            {
                foreach (var newItem in e.NewItems)
                {
                    if (newItem is TimeHistorySeries thSeries)
                    {
                        thSeries.RemoveOverlaps();
                        thSeries.FillGaps(MAX_BLOCK_GAP);
                    }
                }
            }

            CalculateStartEndTimes();

            // Calculate max. sample rate
            foreach (var thSeries in Series.Where(x => x is TimeHistorySeries).Cast<TimeHistorySeries>())
            {
                foreach (var block in thSeries.Blocks.Where(x => x.HasData))
                {
                    HighestSampleRate = Math.Max(HighestSampleRate, block.SampleRate);
                }
            }
        }

        /// <summary>
        /// Paints a full frame in a fixed order. Later layers cover earlier ones, so marker bands
        /// sit under the series lines and annotations and the title sit over both.
        /// </summary>
        public void Draw(SKCanvas gfx)
        {
            // A view that was never set, or was reset by Clear, falls back to the full data range.
            if (ViewStartTime == DateTime.MinValue || ViewEndTime == DateTime.MinValue)
            {
                ViewStartTime = DataStartTime;
                ViewEndTime = DataEndTime;
            }

            // Approximation must run before the level scan, because AutoView scaling reads
            // whichever data, raw or approximated, GenerateApproximateData chose for this view.
            GenerateApproximateData();
            CalculateMinMaxLevels();

            // Here hScale is horizontal pixels per second and wScale is vertical pixels per level
            // unit. The helper methods name their scale parameters the other way round, so
            // arguments are matched by position.
            float hScale = (float) GetPixelsPerSample(REFERENCE_SAMPLE_RATE);
            // Equal levels would make the vertical scale infinite, so a fixed range of 20 to 140
            // is used instead. This also covers an empty graph, where the level scan leaves both
            // at 0.
            if (MaximumLevel == MinimumLevel)
            {
                MaximumLevel = 140;
                MinimumLevel = 20;
            }

            // For example, a 260-pixel tall plot with levels 30 to 100 gives 260 / 70, about 3.71
            // pixels per level unit.
            float wScale = GraphAreaHeight / (MaximumLevel - MinimumLevel);

            // A reversed view or level range gives a negative scale, and a zero-length view gives
            // an infinite one. In either case drawing stops before the canvas is even cleared.
            if (hScale < 0 || wScale < 0 || float.IsInfinity(hScale) || float.IsInfinity(wScale))
                return;

            if (DarkMode)
            {
                gfx.Clear(SKColors.Black);
                using (var paint = new SKPaint() { Style = SKPaintStyle.Fill, Color = SKColors.Black, IsAntialias = true })
                    gfx.DrawRect(GraphAreaLeft, GraphAreaTop, GraphAreaWidth, GraphAreaHeight, paint);
            }
            else
            {
                gfx.Clear(SKColors.White);
                using (var paint = new SKPaint() { Style = SKPaintStyle.Fill, Color = SKColors.White, IsAntialias = true })
                    gfx.DrawRect(GraphAreaLeft, GraphAreaTop, GraphAreaWidth, GraphAreaHeight, paint);
            }

            // Draw grid or grid strips
            if (ShowGrid)
            {
                try
                {
                    // Grid lines are spaced every 10 level units. The y formula places each line
                    // at level i + 10, so with levels 30 to 100 the lines fall at 40, 50 and so on
                    // up to 100.
                    for (int i = (int)MinimumLevel; i < MaximumLevel; i += 10)
                    {
                        int y = GraphAreaTop + (int)(wScale * (MaximumLevel - i - 10));
                        gfx.DrawLine(GraphAreaLeft, y, GraphAreaRight, y, gridPen);
                    }
                }
                catch (OverflowException) { }
            }
            else if (ShowGridStrips)
            {
                try
                {
                    // Strips are 10 units tall, one every 20 units, each covering level i up to i
                    // + 10. For example, levels 30 to 100 shade 30 to 40, 50 to 60, 70 to 80 and
                    // 90 to 100.
                    for (int i = (int)MinimumLevel; i < MaximumLevel; i += 20)
                    {
                        int y = GraphAreaTop + (int)(wScale * (MaximumLevel - i - 10));
                        gfx.DrawRect(GraphAreaLeft + 1, y, GraphAreaWidth - 2, (int)(wScale * 10), gridBrush);
                    }
                }
                catch (OverflowException) { }
            }

            // With an empty view only the background and grid are drawn; axes, markers and data
            // are skipped.
            if (ViewStartTime == ViewEndTime)
                return;

            DrawYAxis(wScale, gfx);
            DrawXAxis(hScale, gfx);

            try
            {
                // This try covers markers, series and annotations, so a collection changed in the
                // middle of a draw surfaces to the caller as DataModifiedException after being
                // logged.
                DrawMarkers(gfx);

                foreach (var thSeries in Series.Where(x => x is TimeHistorySeries).Cast<TimeHistorySeries>())
                {
                    foreach (TimeHistoryBlock block in thSeries.FindBlocks(ViewStartTime, ViewEndTime))
                    {
                        // Maps the visible slice of the block to a canvas offset, a per-sample
                        // pixel step and an index range. When the block is approximating, it
                        // switches to the approximated values.
                        GetDrawingParameters(thSeries, block, out int drawStartPosition, out double tempXScale, out GraphLineStyle lineStyle, out var data, out int drawStartIndex, out int samplesCount);

                        // Draw block
                        if (lineStyle == GraphLineStyle.Stepped)
                            DrawLineStep(data, MaximumLevel, gfx, (float)tempXScale, wScale, GetSeriesPen(thSeries), drawStartPosition, drawStartIndex, samplesCount);
                        else if (lineStyle == GraphLineStyle.SolidLine || thSeries.LineStyle == GraphLineStyle.DashLine)
                            DrawLineNormal(data, MaximumLevel, gfx, (float)tempXScale, wScale, GetSeriesPen(thSeries), drawStartPosition, drawStartIndex, samplesCount);
                        else if (lineStyle == GraphLineStyle.Dots)
                            DrawLineDots(data, MaximumLevel, gfx, (float)tempXScale, wScale, GetSeriesBrush(thSeries), thSeries.LineThickness * DPI, drawStartPosition, drawStartIndex, samplesCount);
                    }

                    // Zeroing the join point ends linking at the series boundary.
                    prevBlockLastX = 0;
                    prevBlockLastY = 0;
                }

                foreach (var olSeries in Series.Where(x => x is OverallSeries).Cast<OverallSeries>())
                {
                    foreach (OverallBlock block in olSeries.FindBlocks(ViewStartTime, ViewEndTime))
                    {
                        GetDrawingParameters(block, out int drawStartPosition, out double tempXScale);
                        // An overall block draws as a flat two-point line at its value. Its
                        // tempXScale is the whole visible length of the block in pixels, so the
                        // second point lands at the block's visible end.
                        DrawLineNormal(new float[2] { block.Value, block.Value }, MaximumLevel, gfx, (float)tempXScale, wScale, GetSeriesPen(olSeries), drawStartPosition, 0, 2);
                    }

                    prevBlockLastX = 0;
                    prevBlockLastY = 0;
                }

                foreach (var annotation in Annotations)
                {
                    if (!annotation.IsEnabled)
                        continue;

                    // Only LevelAnnotation instances are drawn; disabled annotations and any other
                    // annotation type are skipped.
                    if (annotation is LevelAnnotation levelAnnotation)
                    {
                        // The label box is the text width plus 6 and the font size plus 2. It sits
                        // right-aligned just above the level line, with the text inset 3 pixels.
                        int width = (int)AnnotationFont.font.MeasureText(levelAnnotation.Label) + 6;
                        int height = (int)AnnotationFont.font.Size + 2;
                        int yPos = GraphAreaTop + (int)((MaximumLevel - levelAnnotation.Level) * wScale);
                        gfx.DrawRect(GraphAreaRight - width, yPos - height - 1, width, height, annotationBrush);
                        gfx.DrawRect(GraphAreaRight - width, yPos - height - 1, width, height, annotationPen);
                        gfx.DrawText(levelAnnotation.Label, GraphAreaRight - width + 3, yPos - 4, AnnotationFont.font, AnnotationFont.paint);
                        gfx.DrawLine(GraphAreaLeft, yPos, GraphAreaRight, yPos, GetAnnotationPen(levelAnnotation.Colour));
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                Logger.Error("InvalidOperationException", "draw", ex.Message);
                throw new DataModifiedException();
            }

            // The title box is the text width plus 10 and the font size plus 5, centred
            // horizontally over the graph area near the top of the canvas. It is drawn last so it
            // stays on top.
            if (!string.IsNullOrEmpty(ExportTitle))
            {
                int width = (int)TitleFont.font.MeasureText(ExportTitle) + 10;
                int height = (int)TitleFont.font.Size + 5;
                int titleLeft = GraphAreaLeft + ((GraphAreaWidth / 2) - (width / 2));
                gfx.DrawRect(titleLeft, 1, width, height, annotationBrush);
                gfx.DrawRect(titleLeft, 1, width, height, annotationPen);
                gfx.DrawText(ExportTitle, titleLeft + 5, height - 4, TitleFont.font, TitleFont.paint);
            }
        }

        /// <summary>
        /// Produces, for one block, the pixel offset from GraphAreaLeft of the first drawn sample,
        /// the pixel step between samples, and the index slice of data to draw. Worked example: a
        /// view of 0 to 100 s over 500 pixels, and a 1 Hz block of 200 values starting at 10 s.
        /// This gives position 50, step 5, start index 0, end index 90 and 91 samples.
        /// </summary>
        private void GetDrawingParameters(TimeHistorySeries thSeries, TimeHistoryBlock block, out int drawStartPosition, out double tempXScale, out GraphLineStyle lineStyle, out IList<float> data, out int drawStartIndex, out int samplesCount)
        {
            // startInRange is true when the block begins before the view start, which means
            // drawing starts part-way into the block.
            bool startInRange = block.StartTime < ViewStartTime;
            int pos = TimeToPosition(ViewStartTime, block.StartTime);
            var ratio = block.SampleRateRatio;

            if (startInRange)
            {
                // Here pos is negative, and offset is negative as well because TimeToIndex gets
                // the times in reverse order. For example, with a SampleRateRatio of 1, a 1 Hz
                // block starting 20 s before the view at 5 pixels per second gives pos -100 and
                // offset -100, so the first drawn sample, index 20, lands at position 0.
                int offset = (int)(TimeToIndex(ViewStartTime, block.StartTime, block.SampleRate) * ratio * GetPixelsPerSample(REFERENCE_SAMPLE_RATE));
                drawStartPosition = pos - offset;
            }
            else
            {
                drawStartPosition = pos;
            }

            tempXScale = GetPixelsPerSample(block.SampleRate);
            lineStyle = thSeries.LineStyle;
            data = block.Values;

            if (startInRange)
                drawStartIndex = TimeToIndex(block.StartTime, ViewStartTime, block.SampleRate);
            else
                drawStartIndex = 0;

            // The end index can point past the block; it is capped below.
            int endIndex = TimeToIndex(block.StartTime, ViewEndTime, block.SampleRate);
            // Approximated data holds one value per ApproximationRatio raw samples. The pixel step
            // is therefore multiplied by the ratio and both indices divided by it; for example,
            // ratio 4 turns a 0.5-pixel step into 2 and index 20 into 5. A stepped style is drawn
            // as a solid line in this case.
            if (block.IsApproximating)
            {
                tempXScale *= block.ApproximationRatio;
                if (lineStyle == GraphLineStyle.Stepped)
                    lineStyle = GraphLineStyle.SolidLine;
                data = block.ApproxValues;
                if (startInRange)
                    drawStartIndex = (int)(drawStartIndex / block.ApproximationRatio);
                endIndex = (int)(endIndex / block.ApproximationRatio);
            }

            // Caps both indices at the last value and raises a negative start to 0. For example,
            // end index 250 in a 200-value block becomes 199.
            drawStartIndex = Math.Min(Math.Max(drawStartIndex, 0), data.Count - 1);
            endIndex = Math.Min(endIndex, data.Count - 1);

            // The count includes both ends of the slice.
            samplesCount = endIndex - drawStartIndex + 1;
        }

        /// <summary>
        /// Computes the same index slice as the instance overload, but for any time range, always
        /// over raw values, and with no pixel mapping. GetRecalculatedValue uses it for marker
        /// ranges. For example, a 2 Hz block starting at 0 s and a range of 3 to 8 s give start
        /// index 6, end index 16 and 11 samples.
        /// </summary>
        public static void GetDrawingParameters(TimeHistoryBlock block, DateTime startTime, DateTime endTime, out int drawStartIndex, out int sampleCount)
        {
            if (block.StartTime < startTime)
                drawStartIndex = TimeToIndex(block.StartTime, startTime, block.SampleRate);
            else
                drawStartIndex = 0;
            int endIndex = TimeToIndex(block.StartTime, endTime, block.SampleRate);

            drawStartIndex = Math.Min(Math.Max(drawStartIndex, 0), block.Values.Count - 1);
            endIndex = Math.Min(endIndex, block.Values.Count - 1);

            sampleCount = endIndex - drawStartIndex + 1;
        }

        /// <summary>
        /// An overall block covers a time span with one value. Its visible span is treated as a
        /// single sample period, so GetPixelsPerSample returns the span's width in pixels. For
        /// example, a view of 0 to 100 s over 500 pixels and a block from 20 to 60 s give position
        /// 100, a 40 s span, a rate of 0.025, and a width of 500 / (100 × 0.025) = 200 pixels,
        /// which the cap below keeps within the plot width.
        /// </summary>
        private void GetDrawingParameters(OverallBlock block, out int drawStartPosition, out double tempXScale)
        {
            DateTime startDateTime;
            if (block.StartTime < ViewStartTime)
            {
                // A block that starts before the view is drawn from the left edge, and its span is
                // measured from the view start.
                drawStartPosition = 0;
                startDateTime = ViewStartTime;
            }
            else
            {
                drawStartPosition = TimeToPosition(ViewStartTime, block.StartTime);
                startDateTime = block.StartTime;
            }

            DateTime endDateTime = block.EndTime;
            if (block.EndTime > ViewEndTime)
                endDateTime = ViewEndTime;

            double seconds = endDateTime.Subtract(startDateTime).TotalSeconds;
            double sampleRate = 1 / seconds;
            tempXScale = GetPixelsPerSample(sampleRate);

            if (tempXScale > GraphAreaWidth)
                tempXScale = GraphAreaWidth;
        }

        /// <summary>
        /// Decides, per visible block, how to thin the data from the number of samples that share
        /// one pixel. Above 200 per pixel it keeps Max values; above 1 it uses Leq; otherwise raw
        /// values are drawn. For example, a 100 Hz block in a 3600 s view over 1000 pixels has 360
        /// samples per pixel and gets Max. The flags set here are later read by
        /// GetDrawingParameters, IsApproximating and GetApproximateValue.
        /// </summary>
        private void GenerateApproximateData()
        {
            try
            {
                foreach (var thSeries in Series.Where(x => x is TimeHistorySeries).Cast<TimeHistorySeries>())
                {
                    foreach (var block in thSeries.FindBlocks(ViewStartTime, ViewEndTime))
                    {
                        if (ApproximationEnabled)
                        {
                            double samplesPerPixel = GetSamplesPerPixel(block.SampleRate);
                            if (samplesPerPixel > 200)
                                block.CalculateApproximateValues(GraphApproximationType.Max, samplesPerPixel);
                            else if (samplesPerPixel > 1)
                                block.CalculateApproximateValues(GraphApproximationType.Leq, samplesPerPixel);
                            else
                                block.CurrentApproximation = GraphApproximationType.None;
                        }
                        else
                        {
                            block.CurrentApproximation = GraphApproximationType.None;
                        }
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                Logger.Error("InvalidOperationException", "approx graph data", ex.Message);
                throw new DataModifiedException();
            }
        }

        /// <summary>
        /// Draws straight segments between consecutive samples and leaves its last point in
        /// prevBlockLastX and prevBlockLastY for the next block. The parameter wScale is the
        /// horizontal pixel step and hScale the vertical pixels per level unit. Each y is
        /// GraphAreaTop + (maxLevel - value) × hScale, so maxLevel maps to the top edge of the
        /// plot.
        /// </summary>
        private void DrawLineNormal(IList<float> data, float maxLevel, SKCanvas gfx, float wScale, float hScale, SKPaint valuePen, int drawPos, int drawStart, int samplesCount)
        {
            if (samplesCount == 0 || drawStart >= data.Count)
                return;

            float lastValue = data[drawStart];
            float lastX = GraphAreaLeft + drawPos;
            float lastY = GraphAreaTop + (maxLevel - lastValue) * hScale;

            // A single sample has no segment of its own, so it is joined to the previous block's
            // end. When that end lies more than 2 pixels to its left, a 1-pixel stub is drawn
            // instead. For example, a previous end at x 100 and a sample at 101 draw 100 to 101,
            // while a sample at 110 draws 109 to 110.
            if (samplesCount == 1)
            {
                if (lastValue != DataEmptyValue)
                {
                    if (!(lastX <= prevBlockLastX + 2))
                    {
                        // Blocks are non-contiguous 
                        prevBlockLastX = lastX - 1;
                        prevBlockLastY = lastY;
                    }

                    // A segment is drawn when either end is vertically inside the plot, with both
                    // ends clamped to the top or bottom edge, so a line leaving the plot is cut at
                    // the border.
                    if (IsYInGraph(prevBlockLastY) || IsYInGraph(lastY))
                    {
                        float y1 = CropY(prevBlockLastY);
                        float y2 = CropY(lastY);
                        gfx.DrawLine((int)prevBlockLastX, (int)y1, (int)lastX, (int)y2, valuePen);
                    }
                }
            }
            else
            {
                // With LinkCloseBlocks, a block whose first point lies between 1 pixel before and
                // 2 pixels after the previous block's end starts its line from that end, closing
                // the small gap. The prevBlockLastX > 0 test excludes the zero value Draw uses for
                // "no previous block".
                if (LinkCloseBlocks && lastValue != DataEmptyValue && prevBlockLastX > 0 && lastX >= prevBlockLastX - 1 && lastX <= prevBlockLastX + 2)
                {
                    lastX = prevBlockLastX;
                    lastY = prevBlockLastY;
                }

                for (int i = drawStart + 1; i < drawStart + samplesCount; i++)
                {
                    float value = data[i];
                    float x = GraphAreaLeft + drawPos + (i - drawStart) * wScale;
                    float y = GraphAreaTop + (maxLevel - value) * hScale;

                    // The segment is skipped when either end equals DataEmptyValue, leaving a gap,
                    // but the position still advances past it.
                    if (lastValue != DataEmptyValue && value != DataEmptyValue)
                    {
                        if (IsYInGraph(lastY) || IsYInGraph(y))
                        {
                            float y1 = CropY(lastY);
                            float y2 = CropY(y);
                            gfx.DrawLine((int)lastX, (int)y1, (int)x, (int)y2, valuePen);
                        }
                    }

                    lastValue = value;
                    lastX = x;
                    lastY = y;
                }
            }

            // The last point is saved even when it is empty or off the plot; the next block's own
            // checks decide whether to join it.
            prevBlockLastX = lastX;
            prevBlockLastY = lastY;
        }

        /// <summary>
        /// Draws a filled circle for each non-empty sample whose y lies strictly inside the plot.
        /// Points on or beyond an edge are dropped rather than clamped.
        /// </summary>
        private void DrawLineDots(IList<float> data, float maxLevel, SKCanvas gfx, float wScale, float hScale, SKPaint valueBrush, float size, int drawPos, int drawStart, int samplesCount)
        {
            if (samplesCount == 0 || drawStart >= data.Count)
                return;

            for (int i = drawStart; i < drawStart + samplesCount; i++)
            {
                float v = data[i];
                float x = GraphAreaLeft + drawPos + (i - drawStart) * wScale;
                float y = GraphAreaTop + (maxLevel - v) * hScale;

                if (v != DataEmptyValue && IsYInGraph(y))
                    gfx.DrawCircle((int)(x - size), (int)(y - size), (int)size * 3, valueBrush);
            }
        }

        /// <summary>
        /// Draws each sample as a horizontal run to the next sample's x, followed by a vertical
        /// riser at that x, so each value holds until the next one. For example, values 50 then 60
        /// with a 5-pixel step from x 40 draw a run from 40 to 45 at level 50, a riser at 45 up to
        /// level 60, and then a final 5-pixel run at 60 from 45 to 50.
        /// </summary>
        private void DrawLineStep(IList<float> data, float maxLevel, SKCanvas gfx, float wScale, float hScale, SKPaint valuePen, int drawPos, int drawStart, int samplesCount)
        {
            if (samplesCount == 0 || drawStart >= data.Count)
                return;

            float lastValue = data[drawStart];
            float lastX = GraphAreaLeft + drawPos;
            float lastY = GraphAreaTop + (maxLevel - lastValue) * hScale;

            // With LinkCloseBlocks, a connector runs from the previous block's end to this block's
            // first point when they are at most 2 pixels apart. The previous end is clamped into
            // the plot; this point is not.
            if (LinkCloseBlocks && lastValue != DataEmptyValue && prevBlockLastX > 0 && lastX >= prevBlockLastX - 1 && lastX <= prevBlockLastX + 2)
                gfx.DrawLine((int)CropX(prevBlockLastX), (int)CropY(prevBlockLastY), (int)lastX, (int)lastY, valuePen);

            for (int i = drawStart + 1; i < drawStart + samplesCount; i++)
            {
                float value = data[i];
                float x = GraphAreaLeft + drawPos + (i - drawStart) * wScale;
                float y = GraphAreaTop + (maxLevel - value) * hScale;

                if (lastValue != DataEmptyValue && value != DataEmptyValue)
                {
                    if (IsYInGraph(lastY) || IsYInGraph(y))
                    {
                        // Crop the horizontal line so it doesn't go into markers area
                        if (IsYInGraph(lastY))
                            gfx.DrawLine((int)CropX(lastX), (int)lastY, (int)CropX(x), (int)lastY, valuePen);

                        // Crop the vertical line so it gets split into sections
                        float ypos1 = CropY(lastY);
                        // The riser is drawn at the new sample's x with both ends clamped, so a
                        // jump from inside the plot to outside still reaches the edge.
                        float ypos2 = CropY(y);

                        gfx.DrawLine((int)x, (int)ypos1, (int)x, (int)ypos2, valuePen);
                    }
                }

                lastValue = value;
                lastX = x;
                lastY = y;
            }

            // The last sample gets a run one step wide, ending no later than GraphAreaRight. Its
            // clamped end becomes the join point for the next block.
            if (IsYInGraph(lastY))
            {
                // Draw last line segment
                try
                {
                    float x2 = CropX(lastX + wScale);
                    gfx.DrawLine((int)CropX(lastX), (int)lastY, (int)x2, (int)lastY, valuePen);
                    prevBlockLastX = x2;
                    prevBlockLastY = lastY;
                }
                catch (OverflowException) { }
            }
            else
            {
                // An off-plot last point is stored unclamped; a following connector clamps it when
                // drawing.
                prevBlockLastX = lastX;
                prevBlockLastY = lastY;
            }
        }

        /// <summary>
        /// The bounds are strict: a y exactly on the top or bottom edge counts as outside. At 400
        /// by 300 and DPI 1, y 5 is outside and y 6 is inside.
        /// </summary>
        private bool IsYInGraph(float y)
        {
            return y > GraphAreaTop && y < GraphAreaBottom;
        }

        /// <summary>
        /// Keeps x between the plot's left and right edges, so runs and connectors do not spill
        /// into the axis strip or right margin.
        /// </summary>
        private float CropX(float x)
        {
            return Math.Clamp(x, GraphAreaLeft, GraphAreaRight);
        }

        private float CropY(float y)
        {
            return Math.Clamp(y, GraphAreaTop, GraphAreaBottom);
        }

        /// <summary>
        /// Fills a full-height band for each visible marker that overlaps the view, clamped
        /// horizontally to the plot. A point marker whose start and end are equal still gets a
        /// 1-pixel band because of the + 1 on the right edge.
        /// </summary>
        private void DrawMarkers(SKCanvas gfx)
        {
            if (Markers == null || Markers.Count == 0)
                return;

            foreach (var marker in Markers.Where(x => IsMarkerVisible(x) && x.End >= ViewStartTime && x.Start <= ViewEndTime))
            {
                // Marker times become pixels relative to the view start, e.g. 30 s after the view
                // start at 0.2 s per pixel lands 150 pixels right of GraphAreaLeft.
                int posStart = Math.Clamp(TimeToPosition(ViewStartTime, marker.Start) + GraphAreaLeft, GraphAreaLeft, GraphAreaRight);
                int posEnd = Math.Clamp(TimeToPosition(ViewStartTime, marker.End) + GraphAreaLeft, GraphAreaLeft, GraphAreaRight);
                var rect = new SKRect(posStart, GraphAreaTop, posEnd + 1, GraphAreaBottom);

                var pen = GetMarkerBrush(marker.Colour);
                gfx.DrawRect(rect, pen);

                if (ShowMarkerTops)
                {
                    // Tops are drawn only for user markers that start inside the view. Each is a
                    // five-point flag hanging from DrawAreaTop whose tip meets GraphAreaTop at the
                    // band's left edge, filled with the marker colour and outlined with the theme
                    // pen.
                    if (marker.MarkerType == Marker.Type.User && marker.Start > ViewStartTime)
                    {
                        // Draw pentagon 
                        using (var path = new SKPath())
                        {
                            path.MoveTo(rect.Left - 3, DrawAreaTop);
                            path.LineTo(rect.Left + 4, DrawAreaTop);
                            path.LineTo(rect.Left + 4, DrawAreaTop + 6);
                            path.LineTo(rect.Left, GraphAreaTop);
                            path.LineTo(rect.Left - 3, DrawAreaTop + 6);
                            path.Close();
                            gfx.DrawPath(path, pen);
                            gfx.DrawPath(path, markerTopPen);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Data and Other markers are always shown. Each other type listed here follows its own
        /// Show flag, and any unlisted type is hidden. User and Dose markers have separate flags
        /// here, even though Export sets both from one argument.
        /// </summary>
        public bool IsMarkerVisible(Marker marker)
        {
            if (marker.MarkerType == Marker.Type.Data || marker.MarkerType == Marker.Type.Other)
                return true;
            if (marker.MarkerType == Marker.Type.Event && ShowEventMarkers)
                return true;
            if (marker.MarkerType == Marker.Type.User && ShowUserMarkers)
                return true;
            if (marker.MarkerType == Marker.Type.Flight && ShowFlightMarkers)
                return true;
            if (marker.MarkerType == Marker.Type.Trigger && ShowTriggerMarkers)
                return true;
            if (marker.MarkerType == Marker.Type.Audio && ShowAudioMarkers)
                return true;
            if (marker.MarkerType == Marker.Type.Dose && ShowDoseMarkers)
                return true;
            return false;
        }

        /// <summary>
        /// Draws the time axis: a baseline, then a 5-pixel tick and centred label at each interval
        /// with optional vertical grid lines. Below that it writes a caption at the canvas bottom,
        /// made of the view's start and end date-times around the axis title when data times are
        /// set. The parameter named wScale is horizontal pixels per second.
        /// </summary>
        private void DrawXAxis(float wScale, SKCanvas gfx)
        {
            if (!ShowXAxis) return;

            // Seconds from the data start to the view start. Labels are built from the data start
            // plus this value plus each tick's offset, so every label shows that tick's own time.
            double valueStart = ViewStartTime.Subtract(DataStartTime).TotalSeconds;
            CalculateXAxisScale(wScale, out double axisInterval, out double axisOffset, out var axisValueCreator);

            string lbl = Language.Time;
            if (ShowElapsedTime)
                lbl = SolvoZo.Goldfish.Languages.Language.ElapsedTime;

            float width = LabelFont.font.MeasureText(lbl);
            XAxisInterval = axisInterval;

            // Draw
            
            gfx.DrawLine(GraphAreaLeft, GraphAreaBottom, GraphAreaRight, GraphAreaBottom, axisPen);
            try
            {
                // Ticks run from the aligned first offset up to the view width in seconds. For
                // example, a view starting at 12:00:07.25 with a 10 s step puts ticks at 2.75,
                // 12.75 and so on, labelled 12:00:10, 12:00:20 and onward.
                for (double i = axisOffset; i <= ViewWidth; i += axisInterval)
                {
                    string label = axisValueCreator(valueStart + i);
                    // A reversed label uses the mirrored time, with ViewWidth - i truncated to
                    // whole seconds. In a 60 s view, the tick at 10 s is labelled with the time 50
                    // s after the view start.
                    if (ReverseTimeAxisLabels)
                    {
                        label = axisValueCreator(valueStart + (int)(ViewWidth - i));
                    }

                    int xPos = GraphAreaLeft + (int)(wScale * i);
                    gfx.DrawLine(xPos, GraphAreaBottom, xPos, GraphAreaBottom + 5, axisPen);
                    gfx.DrawText(label, xPos - AxisFont.font.MeasureText(label) / 2 + 5, GraphAreaBottom + AxisFont.font.Size + 5, AxisFont.font, AxisFont.paint);

                    if (ShowGrid && xPos > GraphAreaLeft && xPos < GraphAreaRight)
                        gfx.DrawLine(xPos, GraphAreaTop, xPos, GraphAreaBottom, gridPen);
                }
            }
            catch (ArithmeticException) { }

            // The date-time caption appears only when the data has a real start date. With default
            // times, only the axis title is written, centred under the graph area.
            if (DataStartTime.Date != DateTime.MinValue.Date)
            {
                // These strings use the current culture's default date and time format.
                string dt1 = ViewStartTime.ToLocalTime().ToString();
                string dt2 = ViewEndTime.ToLocalTime().ToString();
                var w1 = LabelFont.font.MeasureText(dt1);
                var w2 = LabelFont.font.MeasureText(dt2);
                gfx.DrawText(dt1, GraphAreaLeft, Height, LabelFont.font, LabelFont.paint);
                gfx.DrawText(dt2, DrawAreaWidth - w2, Height, LabelFont.font, LabelFont.paint);
                float mid = DrawAreaWidth - w2 - (GraphAreaLeft + w1);
                gfx.DrawText(lbl, GraphAreaLeft + w2 + mid / 2 - width / 2, Height, LabelFont.font, LabelFont.paint);
            }
            else
            {
                gfx.DrawText(lbl, (GraphAreaWidth / 2) - width / 2, Height, LabelFont.font, LabelFont.paint);
            }
        }

        /// <summary>
        /// Draws the level axis with a tick and a right-aligned label at each interval from
        /// MinimumLevel upward, then the legend. Its parameter hScale is vertical pixels per level
        /// unit.
        /// </summary>
        private void DrawYAxis(float hScale, SKCanvas gfx)
        {
            if (!ShowYAxis || float.IsInfinity(hScale))
                return;

            CalculateYAxisScale(hScale, out double axisInterval, out double axisOffset, out var axisValueCreator);

            // Draw
            gfx.DrawLine(GraphAreaLeft, GraphAreaTop, GraphAreaLeft, GraphAreaBottom, axisPen);
            try
            {
                // For example, levels 30 to 100 at about 3.71 pixels per unit get a step of 20
                // from CalculateYAxisScale, labelling 30, 50, 70 and 90.
                for (double i = MinimumLevel; i <= MaximumLevel; i += axisInterval)
                {
                    string label = axisValueCreator(i);
                    int yPos = GraphAreaTop + (int)(hScale * (MaximumLevel - i));
                    gfx.DrawLine(GraphAreaLeft - 5, yPos, GraphAreaLeft, yPos, axisPen);
                    gfx.DrawText(label, YAxisWidth - AxisFont.font.MeasureText(label) - 5, yPos + 5, AxisFont.font, AxisFont.paint);
                }

                // Series labels are written along the Y strip, rotated 90 degrees and centred on
                // half the graph height measured from the canvas top, each in its series colour
                // with 5 pixels between labels. After the rotation, x runs down the canvas and y 0
                // is the left edge, so the text sits against that edge.
                if (ShowLegend)
                {
                    var widths = new Dictionary<SeriesBase, float>(Series.Count);
                    foreach (var series in SortedSeries)
                    {
                        // Measure font
                        widths.Add(series, LabelFont.font.MeasureText(series.Label));
                    }
                    float totalWidth = widths.Sum(x => x.Value);

                    // Draw legend starting from center and spanning out
                    int currentPos = (int)(GraphAreaHeight / 2 - totalWidth / 2);
                    gfx.Save();
                    gfx.RotateDegrees(90); // Rotate 90 degrees
                    foreach (var series in SortedSeries)
                    {
                        var brush = GetSeriesBrush(series);
                        // A font and paint are created per label to carry the series colour, and
                        // both are disposed right after drawing.
                        var (font, paint) = CreateFontPaint(LabelFont.font.Size, LabelFont.font.Typeface.FontStyle, brush.Color);
                        gfx.DrawText(series.Label, currentPos, 0, font, paint);
                        currentPos += (int)widths[series] + 5;
                        font.Dispose();
                        paint.Dispose();
                    }
                    gfx.Restore();
                }
            }
            catch (ArithmeticException) { }
        }

        /// <summary>
        /// Picks the smallest step in XAXIS_INTERVALS whose tick spacing is at least 60 × DPI
        /// pixels, together with its first-tick offset and a label formatter. For example, at 0.5
        /// pixels per second and DPI 1, a 60 s step gives only 30 pixels, so 300 s (150 pixels) is
        /// chosen.
        /// </summary>
        private void CalculateXAxisScale(double scale, out double axisInterval, out double axisOffset, out Func<double, string> axisValueCreator)
        {
            float axisWidth = 60 * DPI; // Min width before next interval is tested

            // Set defaults
            int i = 0;
            axisInterval = XAXIS_INTERVALS[i].interval;
            axisOffset = XAXIS_INTERVALS[i].offset(axisInterval, ViewStartTime.ToLocalTime());
            // Without a data start time, labels show elapsed time as hh:mm:ss. Otherwise they show
            // local clock times in the culture's long time pattern with a fractional second added,
            // so a pattern of HH:mm:ss becomes HH:mm:ss.F.
            if (DataStartTime == DateTime.MinValue)
                axisValueCreator = (x) => TimeSpan.FromSeconds(Math.Round(x, 2)).ToString("hh\\:mm\\:ss");
            else
            {
                string pattern = DateTimeFormatInfo.CurrentInfo.LongTimePattern.Replace("ss", "ss.F");
                axisValueCreator = (x) => DataStartTime.ToLocalTime().AddSeconds(x).ToString(pattern);
            }

            // A non-positive scale keeps the 0.1 s defaults.
            if (scale <= 0) return;

            // Find first interval that fits
            while (i < XAXIS_INTERVALS.Length)
            {
                (axisInterval, var offset) = XAXIS_INTERVALS[i];
                axisOffset = offset(axisInterval, ViewStartTime.ToLocalTime());
                if (scale * axisInterval >= axisWidth)
                    break;
                i++;
            }

            // If even the one-day step is too narrow, the step doubles until ticks are at least 20
            // pixels apart, with the offset aligned to local midnight, and labels switch to day
            // numbers. For example, at 0.0001 pixels per second, one day gives 8.64 pixels, two
            // days 17.28, and four days 34.56, which is chosen.
            if (scale * axisInterval >= axisWidth)
                return;

            // If the last interval was still too small, we now need to count up by days
            while (scale * axisInterval < 20)
            {
                axisInterval = axisInterval * 2;
                axisOffset = XAXIS_INTERVALS[^1].offset(axisInterval, ViewStartTime.ToLocalTime());
            }

            // If data start time is not set, we cannot determine the date, so only return a number otherwise work out the date
            if (DataStartTime == DateTime.MinValue)
                axisValueCreator = (x) => TimeSpan.FromSeconds(x).Days.ToString();
            else
                axisValueCreator = (x) => DataStartTime.ToLocalTime().AddSeconds(x).Day.ToString();
        }

        /// <summary>
        /// Tries steps of 1, 2, 5 and 10 level units and takes the first whose spacing reaches 40
        /// pixels. Past 10 it adds 10 until the spacing fits, giving 20, 30 and so on. The offset
        /// stays 0, labels are whole numbers, and the 40-pixel limit is not scaled by DPI.
        /// </summary>
        private static void CalculateYAxisScale(double scale, out double axisInterval, out double axisOffset, out Func<double, string> axisValueCreator)
        {
            float axisHeight = 40; // Min number of pixels between each interval

            // Set defaults
            int i = 0;
            axisInterval = YAXIS_INTERVALS[i];
            axisOffset = 0;
            axisValueCreator = x => x.ToString("0");

            if (scale <= 0) return;

            while (i < YAXIS_INTERVALS.Length)
            {
                axisInterval = YAXIS_INTERVALS[i];
                if (scale * axisInterval >= axisHeight)
                    break;
                i++;
            }

            while (scale * axisInterval < axisHeight)
                axisInterval = axisInterval + 10;
        }

        /// <summary>
        /// Manual keeps the levels set by the caller. AutoView scans only the visible samples,
        /// including approximated ones. AutoData scans all blocks and keeps an earlier range unless
        /// the sentinels remain or both levels are equal, as after Clear. Overall series always
        /// widen the range.
        /// </summary>
        private void CalculateMinMaxLevels()
        {
            try
            {
                if (AxisScaling == AxisScalingMode.Manual)
                    return;

                if (AxisScaling == AxisScalingMode.AutoView)
                {
                    // Any exception in this scan, including InvalidOperationException from a
                    // changed collection, is swallowed here. The levels reached so far are kept
                    // and the code below carries on.
                    try
                    {
                        // Sentinel starting values: any real sample replaces them, and if none
                        // does, the check after the scans turns both into 0.
                        MaximumLevel = int.MinValue;
                        MinimumLevel = int.MaxValue;
                        foreach (var thSeries in Series.Where(x => x is TimeHistorySeries).Cast<TimeHistorySeries>())
                        {
                            foreach (var block in thSeries.FindBlocks(ViewStartTime, ViewEndTime))
                            {
                                GetDrawingParameters(thSeries, block, out int startPosition, out double tempXScale, out var lineStyle, out var data, out int drawStartIndex, out int samplesCount);
                                for (int i = drawStartIndex; i < drawStartIndex + samplesCount; i++)
                                {
                                    var d = data[i];
                                    if (d != DataEmptyValue)
                                    {
                                        MaximumLevel = Math.Max(MaximumLevel, d);
                                        MinimumLevel = Math.Min(MinimumLevel, d);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }
                else if (AxisScaling == AxisScalingMode.AutoData)
                {
                    // Returning here leaves the whole method, so when an earlier range is kept,
                    // neither the overall series nor the padding and rounding below are applied
                    // again.
                    if (MaximumLevel != MinimumLevel && MaximumLevel != int.MinValue && MinimumLevel != int.MaxValue)
                        return;

                    MaximumLevel = int.MinValue;
                    MinimumLevel = int.MaxValue;
                    foreach (var thSeries in Series.Where(x => x is TimeHistorySeries).Cast<TimeHistorySeries>())
                    {
                        foreach (var block in thSeries.Blocks.Where(x => x.HasData))
                        {
                            foreach (var d in block.Values)
                            {
                                if (d != DataEmptyValue)
                                {
                                    MaximumLevel = Math.Max(MaximumLevel, d);
                                    MinimumLevel = Math.Min(MinimumLevel, d);
                                }
                            }
                        }
                    }
                }


                foreach (var olSeries in Series.Where(x => x is OverallSeries).Cast<OverallSeries>())
                {
                    foreach (var block in olSeries.Blocks)
                    {
                        var d = block.Value;
                        if (d != DataEmptyValue)
                        {
                            MaximumLevel = Math.Max(MaximumLevel, d);
                            MinimumLevel = Math.Min(MinimumLevel, d);
                        }
                    }
                }

                // No value was found, so the sentinels become 0 and 0, and Draw then substitutes
                // 20 to 140.
                if (MinimumLevel == int.MaxValue || MaximumLevel == int.MinValue)
                {
                    MinimumLevel = 0;
                    MaximumLevel = 0;
                }
                else
                {
                    // Pads by 1 and then rounds outward to multiples of 10. For example, data from
                    // 42.3 to 87.6 pads to 41.3 and 88.6 and rounds to 40 and 90; a maximum of
                    // 89.5 becomes 90.5 and then 100; a minimum of -3 becomes -4 and then -10.
                    MaximumLevel += 1;
                    MinimumLevel -= 1;

                    // Round to the nearest 10
                    try
                    {
                        MaximumLevel = ((int)(MaximumLevel / 10) + 1) * 10;

                        if (MinimumLevel < 0)
                            MinimumLevel = ((int)(MinimumLevel / 10) - 1) * 10;
                        else
                            MinimumLevel = (int)(MinimumLevel / 10) * 10;
                    }
                    catch (ArithmeticException) { }
                }
            }
            catch (InvalidOperationException ex)
            {
                // As in Draw, a collection changed during the scan is logged and reported as
                // DataModifiedException.
                Logger.Error("InvalidOperationException", "calc min max", ex.Message);
                throw new DataModifiedException();
            }
        }

        /// <summary>
        /// Rebuilds the data range from the blocks of both series kinds, skipping time history
        /// blocks without data. Both times are reset first, so a graph with no data keeps default
        /// times.
        /// </summary>
        private void CalculateStartEndTimes()
        {
            DataStartTime = default(DateTime);
            DataEndTime = default(DateTime);

            DateTime minTime = DateTime.MaxValue;
            DateTime maxTime = DateTime.MinValue;
            foreach (var tSeries in Series)
            {
                if (tSeries is TimeHistorySeries thSeries)
                {
                    foreach (var block in thSeries.Blocks.Where(x => x.HasData))
                    {
                        if (block.StartTime < minTime)
                            minTime = block.StartTime;
                        if (block.EndTime > maxTime)
                            maxTime = block.EndTime;
                    }
                }
                else if (tSeries is OverallSeries olSeries)
                {
                    foreach (var block in olSeries.Blocks)
                    {
                        if (block.StartTime < minTime)
                            minTime = block.StartTime;
                        if (block.EndTime > maxTime)
                            maxTime = block.EndTime;
                    }
                }
            }

            // Only update start end parameters if data is found
            if (minTime != DateTime.MaxValue && maxTime != DateTime.MinValue)
            {
                DataStartTime = minTime;
                DataEndTime = maxTime;
            }
        }

        /// <summary>
        /// Computes one value for a series over a time range. Each overlapping block's slice is
        /// recalculated, and the per-block results are then combined by the series' recalculation
        /// type. It returns null for labels containing a comma, for overlapping blocks (also
        /// setting overlapError), and for unsupported types or argument errors; a reversed range
        /// gives NaN. overlapError is only ever set here, never cleared, so a caller can accumulate
        /// it across calls.
        /// </summary>
        public static float? GetRecalculatedValue(TimeHistorySeries series, DateTime startTime, DateTime endTime, float emptyValue, ref bool overlapError)
        {
            if (series.Label.Contains(','))
            {
                return null; // We cannot recalculate stereo audio levels, so just return a marker value
            }

            if (endTime < startTime)
                return float.NaN;

            // With no blocks, the overlap test is skipped and the combination below runs on empty
            // lists: MinMax gives 0, TWA gives NaN, and Leq gives whatever CombineLeq returns for
            // an empty list.
            var blocks = series.FindBlocks(startTime, endTime);
            if (blocks.Count > 0)
            {
                bool overlaps = false;
                // Every pair of distinct blocks is compared using the MAX_BLOCK_GAP tolerance, and
                // the search stops at the first overlapping pair.
                foreach (var block1 in blocks)
                {
                    foreach (var block2 in blocks)
                    {
                        if (!ReferenceEquals(block1, block2) && block1.Overlaps(block2, MAX_BLOCK_GAP))
                        {
                            overlaps = true;
                            break;
                        }
                    }
                    if (overlaps)
                        break;
                }

                if (overlaps)
                {
                    overlapError = true;
                    return null;
                }
            }

            List<float> results = new();
            List<float> durations = new();

            foreach (var block in blocks)
            {
                // Get data coordinates
                GetDrawingParameters(block, startTime, endTime, out int drawStartIndex, out int drawSampleCount);

                try
                {
                    // If only one sample, take the value
                    if (drawSampleCount == 1)
                    {
                        // With a single sample there is nothing to average, so that sample is
                        // combined with the other blocks in the range using a weight of one.
                        results.Add(block.Values[drawStartIndex]);
                        durations.Add(1);
                        continue;
                    }

                    // Otherwise, recalculate the value
                    if (series.Label.StartsWith("TWA"))
                    {
                        // Calculate TWA values
                        int endIndex = Math.Min(drawStartIndex + drawSampleCount, block.Values.Count - 1);
                        var energyStart = CalcHelper.ConvertTWAToEnergy(block.Values[drawStartIndex], 1 / block.SampleRate, drawStartIndex, series.Integrator!);
                        var energyEnd = CalcHelper.ConvertTWAToEnergy(block.Values[endIndex], 1 / block.SampleRate, drawSampleCount, series.Integrator!);
                        results.Add(CalcHelper.Calc_TWAFromEnergy(new double[1] { energyEnd - energyStart }, new double[1] { drawSampleCount / block.SampleRate }, series.Integrator!));
                    }
                    else if (series.SupportedRecalculation == GraphRecalculationType.Leq)
                    {
                        // Calculate LEQ values using converter code
                        results.Add(Converter.RecalculateLeq(block.Values, drawSampleCount, drawStartIndex, drawSampleCount, false, series.Integrator!, true, InputEmptyValue: emptyValue, OutputEmptyValue: emptyValue)[0]);
                        durations.Add(drawSampleCount);
                    }
                    else if (series.SupportedRecalculation == GraphRecalculationType.MinMax)
                    {
                        // Calculate minimum-maximum values
                        float p = 0f;
                        for (int i = drawStartIndex; i < drawStartIndex + drawSampleCount; i++)
                        {
                            p = Math.Max(p, block.Values[i]);
                        }
                        results.Add(p);
                    }
                }
                catch (ArgumentException e)
                {
                    Logger.Information(e, "Graph.Info", "Marker recalculate error", "Cannot get data values at the first stage. " + series.Label + "  " + series.SupportedRecalculation.ToString());
                }
            }

            try
            {
                // Return all results, recalculting if required
                if (series.Label.StartsWith("TWA"))
                {
                    // TWA yields a value only when exactly one block contributed; zero blocks or
                    // several blocks both give NaN.
                    if (results.Count == 1)
                        return results[0];
                    else
                        return float.NaN;
                }
                else if (series.SupportedRecalculation == GraphRecalculationType.Leq)
                {
                    // Pairs each block's result with its sample count as the weight. For example,
                    // blocks of 60 and 30 samples are combined with weights 60 and 30.
                    List<Tuple<float, float>> combine = new();
                    for (int i = 0; i < results.Count; i++)
                        combine.Add(Tuple.Create(results[i], durations[i]));
                    return Converter.CombineLeq(combine, series.Integrator!);
                }
                else if (series.SupportedRecalculation == GraphRecalculationType.MinMax)
                {
                    float m = 0f;
                    foreach (float p in results)
                        m = Math.Max(m, p);
                    return m;
                }
            }
            catch (ArgumentException e)
            {
                Logger.Information(e, "Graph.Info", "Marker recalculate error", "Cannot get a value or duration at the final stage. " + series.Label + "  " + series.SupportedRecalculation.ToString());
            }

            return null;
        }

        /// <summary>
        /// Looks up the value shown at one instant. It returns null when no block covers the
        /// instant, null with overlapError set when more than one does, the raw sample for a plain
        /// block, or the approximated value when the block is approximating. It reads the
        /// approximation state left by the last Draw, so the result follows the current zoom.
        /// </summary>
        public static float? GetApproximateValue(SeriesBase series, DateTime time, out DateTime endTime, out bool isMaximum, out bool isApproximate, ref bool overlapError)
        {
            float? result = null;
            isMaximum = false;
            isApproximate = false;
            endTime = default;

            if (series is TimeHistorySeries thSeries)
            {
                var blocks = thSeries.FindBlocks(time);

                if (blocks.Count > 1)
                {
                    overlapError = true;
                    return null;
                }

                if (blocks.Count == 1)
                {
                    var block = blocks[0];
                    // For example, a 10 Hz block starting at 12:00:00 and a time of 12:00:03.46
                    // give index 34; with an approximation ratio of 4, the approximated index is
                    // 8.
                    int index = TimeToIndex(block.StartTime, time, block.SampleRate);

                    if (block.IsApproximating)
                    {
                        index = (int)(index / block.ApproximationRatio);
                        result = block.ApproxValues[index];
                        isMaximum = block.CurrentApproximation == GraphApproximationType.Max;
                        isApproximate = true;
                        // endTime marks the end of the combined span; for example, a combine count
                        // of 50 at 10 Hz ends 5 s after time. isMaximum tells whether the Max
                        // method produced the value.
                        endTime = time.AddSeconds(block.ApproxCombineCount / block.SampleRate);
                    }
                    else
                    {
                        result = block.Values[index];
                    }
                }
            }
            else if (series is OverallSeries olSeries)
            {
                var blocks = olSeries.FindBlocks(time);

                if (blocks.Count > 1)
                {
                    overlapError = true;
                    return null;
                }

                if (blocks.Count == 1)
                {
                    var block = blocks[0];
                    result = block.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns one entry per input series, in input order, with null where no value can be
        /// produced. Callers can then line results up against series by index. Ln, takt-max and LAE
        /// series need extraRecalculationData keyed by data type; without it they get null.
        /// </summary>
        public static IList<AcousticValue> GetMarkerSummaryValues(Marker mark, IEnumerable<SeriesBase> series, float emptyValue, ref bool overlapError, out bool displayAccuracyWarning, Dictionary<string, TimeHistorySeries>? extraRecalculationData)
        {
            displayAccuracyWarning = false;
            List<AcousticValue> results = new List<AcousticValue>();
            foreach (var thSeries in series)
            {
                // Time history series are recalculated directly from their blocks over the marker
                // span. Other series are handled only if their label is an Ln, takt-max or LAE
                // kind, and a series matching none of these adds no entry.
                if (thSeries is TimeHistorySeries)
                {
                    // Find time history data
                    float? result = GetRecalculatedValue((TimeHistorySeries)thSeries, mark.Start, mark.End, emptyValue, ref overlapError);
                    if (result != null)
                        results.Add(new AcousticValue(thSeries.Label.Replace("dB", "").Trim(), Math.Round((double)result, 2), Language.dB));
                    else
                        results.Add(null!);
                }
                else
                {
                    try
                    {
                        if (CalcHelper.IsLnType(thSeries.Label))
                        {
                            if (mark.End.Subtract(mark.Start).TotalDays > 30)  // has to be less than 31, +1 day to allow for rounding
                            {
                                results.Add(null!);
                                continue;
                            }

                            // Each Ln series runs its own single-period engine calculation over
                            // the marker span, using the extra series stored under the data type
                            // parsed from its label.
                            var eng = new PeriodicCalculation.Engine(Core.CurrentCore);
                            string type;
                            float ln = CalcHelper.GetLnIndexAndType(thSeries.Label, out type);
                            if (!extraRecalculationData!.ContainsKey(type))
                            {
                                results.Add(null!);
                                continue;
                            }

                            var cal = new PeriodicCalculation.Calculation();
                            cal.CalcType = PeriodicCalculation.CalculationType.Ln;
                            cal.DataType = type;
                            cal.Ln = ln;

                            eng.Calculate(mark.Start, mark.Start, mark.End, PeriodicCalculation.PeriodType.Single, new TimeSpan(), null, PeriodicCalculation.MarkerUsage.Default, true, null, new[] {
                                cal
                            }, extraRecalculationData[type], null);

                            results.Add(new AcousticValue(thSeries.Label.Replace("dB", "").Trim(), Math.Round((double)eng.Results[0].GetValue(cal), 2), Language.dB));
                            // The accuracy warning reflects only the last Ln series calculated,
                            // because each one overwrites it.
                            displayAccuracyWarning = eng.Results[0].LnAccuracyWarning;
                        }
                        else if (CalcHelper.IsTaktMaxType(thSeries.Label))
                        {
                            if (mark.End.Subtract(mark.Start).TotalDays > 30)  // has to be less than 31, +1 day to allow for rounding
                            {
                                results.Add(null!);
                                continue;
                            }

                            var eng = new PeriodicCalculation.Engine(Core.CurrentCore);
                            int secs;
                            string type = CalcHelper.GetTaktMaxTypeAndTime(thSeries.Label, out secs);
                            if (!extraRecalculationData!.ContainsKey(type))
                            {
                                results.Add(null!);
                                continue;
                            }

                            var cal = new PeriodicCalculation.Calculation();
                            cal.CalcType = PeriodicCalculation.CalculationType.TaktMax;
                            cal.DataType = type;
                            cal.TaktMaxTime = secs;

                            eng.Calculate(mark.Start, mark.Start, mark.End, PeriodicCalculation.PeriodType.Single, new TimeSpan(), null, PeriodicCalculation.MarkerUsage.Default, true, null, new[] {
                                cal
                            }, extraRecalculationData[type], null);

                            results.Add(new AcousticValue(thSeries.Label.Replace("dB", "").Trim(), Math.Round((double)eng.Results[0].GetValue(cal), 2), Language.dB));
                        }
                        else if (thSeries.Label == "LAE")
                        {
                            if (mark.End.Subtract(mark.Start).TotalDays > 30)  // has to be less than 31, +1 day to allow for rounding
                            {
                                results.Add(null!);
                                continue;
                            }
                            if (!extraRecalculationData!.ContainsKey("LAeq"))
                            {
                                results.Add(null!);
                                continue;
                            }

                            // LAE always reads the LAeq entry and adds null when the engine
                            // returns no result.
                            var eng = new PeriodicCalculation.Engine(Core.CurrentCore);

                            var cal = new PeriodicCalculation.Calculation();
                            cal.CalcType = PeriodicCalculation.CalculationType.LE;
                            cal.DataType = "LAeq";

                            eng.Calculate(mark.Start, mark.Start, mark.End, PeriodicCalculation.PeriodType.Single, new TimeSpan(), null, PeriodicCalculation.MarkerUsage.Default, true, null, new[] {
                                cal
                            }, extraRecalculationData["LAeq"], null);

                            if (eng.Results.Length == 0 || eng.Results[0] == null)
                            {
                                results.Add(null!);
                                continue;
                            }

                            results.Add(new AcousticValue(thSeries.Label.Replace("dB", "").Trim(), Math.Round((double)eng.Results[0].GetValue(cal), 2), Language.dB));
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        results.Add(null!);
                    }
                }
            }
            return results;
        }

        public static IList<AcousticValue> GetMarkerSummaryValues(Marker mark, IEnumerable<SeriesBase> series, float emptyValue, ref bool overlapError)
        {
            // Passes an empty extra-data dictionary, so every Ln, takt-max and LAE series comes
            // back as null, and the accuracy warning is discarded.
            return GetMarkerSummaryValues(mark, series, emptyValue, ref overlapError, out bool acc, new Dictionary<string, TimeHistorySeries>());
        }

        /// <summary>
        /// Combines several markers into one value per supported series, skipping excluded markers
        /// when allowExclude is set. Time history series without a comma in the label are
        /// recalculated over merged marker spans and combined. Ln and takt-max series run one
        /// engine calculation across the marker groups. duration receives the covered seconds.
        /// Series matching neither path add no entry.
        /// </summary>
        public static IList<AcousticValue> GetMarkerGroupSummaryValues(List<Marker> markers, IEnumerable<SeriesBase> series, bool allowExclude, float emptyValue, ref bool overlapError, out bool displayAccuracyWarning, Dictionary<string, TimeHistorySeries>? extraRecalculationData, out double duration)
        {
            duration = 0;
            displayAccuracyWarning = false;
            List<AcousticValue> results = new List<AcousticValue>();
            foreach (var thSeries in series)
            {
                if (thSeries is TimeHistorySeries tms)
                {
                    // Find time history data
                    if (!tms.Label.Contains(','))
                    {
                        float? result = null;
                        List<float> sums = new List<float>();
                        List<float> durations = new List<float>();

                        // Calculate values for each marker section
                        List<(DateTime Start, DateTime End)> marks = new();
                        // Markers are taken in start order and merged. One inside an existing span
                        // is dropped, one that starts inside a span and runs past its end extends
                        // that span, and any other starts a new span. For example, 10-20, 12-15
                        // and 18-30 merge into one 10-30 span, while 35-40 is added separately.
                        foreach (var mark in markers.OrderBy(x => x.Start))
                        {
                            if (allowExclude && mark.Exclude)
                                continue;

                            if (marks.Count == 0)
                            {
                                // The first kept marker's times are copied, so merging never
                                // changes the caller's Marker instances.
                                marks.Add((mark.Start, mark.End));
                                continue;
                            }
                            else
                            {
                                int merge = marks.FindIndex(x => x.Start <= mark.Start && x.End >= mark.End);
                                if (merge < 0)
                                {
                                    merge = marks.FindIndex(x => x.Start <= mark.Start && x.End >= mark.Start && x.End <= mark.End);
                                    if (merge >= 0)
                                        marks[merge] = (marks[merge].Start, mark.End);
                                    else
                                        marks.Add((mark.Start, mark.End));
                                }
                            }
                        }

                        foreach (var mark in marks)
                        {
                            float? localResult = GetRecalculatedValue(tms, mark.Start, mark.End, emptyValue, ref overlapError);
                            if (localResult != null)
                            {
                                sums.Add((float)localResult);
                                // The weights are the merged span lengths in seconds, not the
                                // amount of data found within them.
                                durations.Add((float)mark.End.Subtract(mark.Start).TotalSeconds);
                            }
                        }

                        // Because && binds tighter than ||, this reads: not an Ln label, or (the
                        // last series and duration still 0). duration keeps the largest summed
                        // span seen across series.
                        if (!CalcHelper.IsLnType(tms.Label) || series.Last() == thSeries && duration == 0)
                            duration = (durations.Sum() > duration ? durations.Sum() : duration);
                        // Recalculate values as necessary
                        if (tms.Label.StartsWith("TWA"))
                        {
                            // Calculate TWA values
                            if (sums.Count == 1)
                                result = sums[0];
                            else
                                result = float.NaN;
                        }
                        // This is an else-if after the TWA branch, so a TWA series keeps its TWA
                        // result whatever its recalculation type.
                        else if (tms.SupportedRecalculation == GraphRecalculationType.Leq)
                        {
                            // Calculate LEQ values using converter code
                            List<Tuple<float, float>> combine = new();
                            // sums and durations are filled together, so their indices line up.
                            for (int i = 0; i < sums.Count; i++)
                                combine.Add(Tuple.Create(sums[i], durations[i]));
                            result = Converter.CombineLeq(combine, tms.Integrator!);
                        }
                        else if (tms.SupportedRecalculation == GraphRecalculationType.MinMax)
                        {
                            // Calculate minimum-maximum values
                            float p = 0f;
                            foreach (float s in sums)
                                p = Math.Max(p, s);
                            result = p;
                        }

                        // Store result
                        if (result != null)
                            results.Add(new AcousticValue(tms.Label.Replace("dB", "").Trim(), Math.Round((double)result, 2), Language.dB));
                        else
                            results.Add(null!);
                    }
                }
                else if (CalcHelper.IsLnType(thSeries.Label) || CalcHelper.IsTaktMaxType(thSeries.Label))
                {
                    // The overall span, from the earliest start to the latest end of the kept
                    // markers, must fit the 30-day limit. The engine then runs once over that
                    // span, using the marker groups and the kept markers with custom marker usage.
                    DateTime mn = DateTime.MaxValue;
                    DateTime mx = DateTime.MinValue;
                    List<Marker> avail = new();
                    foreach (var mark in markers)
                    {
                        if (allowExclude && mark.Exclude)
                            continue;
                        avail.Add(mark);
                        if (mark.Start < mn)
                            mn = mark.Start;
                        if (mark.End > mx)
                            mx = mark.End;
                    }

                    if (mx.Subtract(mn).TotalDays > 30)  // has to be less than 31, +1 day to allow for rounding
                    {
                        results.Add(null!);
                        continue;
                    }

                    if (avail.Count == 0)
                    {
                        results.Add(null!);
                        continue;
                    }

                    try
                    {
                        // Find time history data
                        var eng = new PeriodicCalculation.Engine(Core.CurrentCore);

                        PeriodicCalculation.Calculation cal = null!;
                        string type = "";
                        if (CalcHelper.IsLnType(thSeries.Label))
                        {
                            float ln = CalcHelper.GetLnIndexAndType(thSeries.Label, out type);

                            cal = new PeriodicCalculation.Calculation();
                            cal.CalcType = PeriodicCalculation.CalculationType.Ln;
                            cal.DataType = type;
                            cal.Ln = ln;
                        }
                        else if (CalcHelper.IsTaktMaxType(thSeries.Label))
                        {
                            int secs;
                            type = CalcHelper.GetTaktMaxTypeAndTime(thSeries.Label, out secs);

                            cal = new PeriodicCalculation.Calculation();
                            cal.CalcType = PeriodicCalculation.CalculationType.TaktMax;
                            cal.DataType = type;
                            cal.TaktMaxTime = secs;
                        }

                        if (!extraRecalculationData!.ContainsKey(type))
                        {
                            results.Add(null!);
                            continue;
                        }

                        // GetMarkerGroups receives the full markers list, while the kept list
                        // avail is passed to the engine separately.
                        var tp = MarkerGroup.GetMarkerGroups(markers, true, true, true, false);
                        List<MarkerGroup> markerGroups = new List<MarkerGroup>();
                        foreach (var t in tp)
                        {
                            markerGroups.Add(new MarkerGroup(t, null, TimeSpan.Zero, null, null));
                        }

                        eng.Calculate(mn, mn, mx, PeriodicCalculation.PeriodType.Single, new TimeSpan(), null, PeriodicCalculation.MarkerUsage.Custom, true, markerGroups, new[] {
                            cal
                        }, extraRecalculationData[type], avail);

                        results.Add(new AcousticValue(thSeries.Label.Replace("dB", "").Trim(), Math.Round((double)eng.Results[0].GetValue(cal), 2), Language.dB));
                        // Unlike the single-marker method, the warning here is sticky: once any
                        // series raises it, it stays set.
                        if (!displayAccuracyWarning)
                            displayAccuracyWarning = eng.Results[0].LnAccuracyWarning;
                    }
                    catch (InvalidOperationException)
                    {
                        results.Add(null!);
                    }
                }
            }
            return results;
        }

        public static IList<AcousticValue> GetMarkerGroupSummaryValues(List<Marker> markers, IEnumerable<SeriesBase> series, bool allowExclude, float emptyValue, ref bool overlapError)
        {
            // Passes an empty extra-data dictionary, so Ln and takt-max series come back as null,
            // and the warning and duration are discarded.
            return GetMarkerGroupSummaryValues(markers, series, allowExclude, emptyValue, ref overlapError, out bool acc, new Dictionary<string, TimeHistorySeries>(), out double dur);
        }

        /// <summary>
        /// Builds the name, an optional description and a time line. A ranged marker shows its
        /// start, Language.ToTime and its end on one line; equal times show only the start. The
        /// times use DateTime's default current-culture format.
        /// </summary>
        public string GetMarkerShortSummary(Marker mark)
        {
            var summary = new StringBuilder();
            summary.AppendLine(mark.Name);
            if (mark.Description != null && mark.Description.Length > 0)
                summary.AppendLine(mark.Description);

            summary.Append(mark.Start);
            if (mark.End != mark.Start)
            {
                summary.Append(Language.ToTime);
                summary.Append(mark.End);
            }
            summary.AppendLine();

            return summary.ToString();
        }

        /// <summary>
        /// Shifts window but maintains graph width. Clamps at start/end of file.
        /// </summary>
        public void Shift(DateTime start, DateTime end, bool space)
        {
            // space widens the requested window by 10 % of the current view width on each side.
            // For example, a 100 s view adds 10 s before the start and 10 s after the end.
            if (space)
            {
                double mid = ViewWidth * 0.1;
                start = start.AddSeconds(-mid);
                end = end.AddSeconds(mid);
            }

            if (start < DataStartTime)
                start = DataStartTime;
            if (end > DataEndTime)
                end = DataEndTime;

            // Windows lying entirely outside the data, or empty after clamping, are ignored,
            // leaving both the view and the saved previous window unchanged.
            if (start > DataEndTime || end < DataStartTime || end <= start)
                return; // Invalid input

            // The outgoing window is saved before being replaced, so calling ShiftPrevious twice
            // toggles between two windows.
            previousStartTime = ViewStartTime;
            previousEndTime = ViewEndTime;
            ViewStartTime = start;
            ViewEndTime = end;
        }

        public void ShiftPrevious()
        {
            Shift(previousStartTime, previousEndTime, false);
        }

        /// <summary>
        /// Keeps ViewWidth and puts time in the middle; times outside the data are ignored. The end
        /// adds ViewWidth % 2, which is 0 or 1 second for a whole-second width. Near the data
        /// edges, Shift clamps the side that overflows, so the window shrinks rather than slides.
        /// </summary>
        public void Centre(DateTime time)
        {
            if (time < DataStartTime || time > DataEndTime)
                return;

            DateTime startView = time.AddSeconds(-0.5 * ViewWidth);
            DateTime endView = time.AddSeconds(0.5 * ViewWidth + (ViewWidth % 2));
            Shift(startView, endView, false);
        }

        public void ZoomAndCentre(double zoom, DateTime time)
        {
            // Centring happens first at the current width; Zoom then resizes around the centre of
            // the new window.
            Centre(time);
            Zoom = zoom;
        }

        /// <summary>
        /// Resizes the view to DataLength / zoom while keeping time at the same relative position.
        /// The width change is split between the two sides in proportion to time's distance from
        /// each edge. For example, view 0 to 100 s resized to width 50 at time 20 s splits the
        /// change of 50 as 20:80, giving 10 to 60 s. A time outside the view splits the change
        /// evenly.
        /// </summary>
        public void ZoomPoint(double zoom, DateTime time)
        {
            if (zoom < 1) zoom = 1;
            double newWidth = DataEndTime.Subtract(DataStartTime).TotalSeconds / zoom;
            double widthDifference = ViewWidth - newWidth;

            double offsetLeft = time.Subtract(ViewStartTime).TotalSeconds;
            double offsetRight = ViewEndTime.Subtract(time).TotalSeconds;

            if (offsetLeft <= 0 || offsetRight <= 0)
            {
                offsetLeft = 1;
                offsetRight = 1;
            }

            double startTimeSeconds = ViewStartTime.Subtract(DataStartTime).TotalSeconds;
            double endTimeSeconds = ViewEndTime.Subtract(DataStartTime).TotalSeconds;

            DateTime startView;
            DateTime endView;

            double tempValue = startTimeSeconds + widthDifference * (offsetLeft / (offsetLeft + offsetRight));
            try
            {
                // A non-positive start maps to new DateTime(), the minimum date, which the last
                // bounds check replaces with DataStartTime unless an earlier check applies.
                if (tempValue > 0)
                    startView = DataStartTime.AddSeconds(tempValue);
                else
                    startView = new DateTime();

                tempValue = endTimeSeconds - widthDifference * (offsetRight / (offsetLeft + offsetRight));
                if (tempValue > 0)
                    endView = DataStartTime.AddSeconds(tempValue);
                else
                    endView = new DateTime();

                // Check over bounds
                if (DataStartTime.AddSeconds(newWidth) > DataEndTime)
                {
                    startView = DataStartTime;
                    endView = DataEndTime;
                }
                else if (endView > DataEndTime)
                {
                    startView = DataEndTime.AddSeconds(-newWidth);
                    endView = DataEndTime;
                }
                else if (startView < DataStartTime)
                {
                    startView = DataStartTime;
                    endView = DataStartTime.AddSeconds(newWidth);
                }
            }
            catch (ArgumentOutOfRangeException e)
            {
                Logger.Error("Zooming before loaded", "Zooming before loaded", e.Message);
                return;
            }
                

            // Set graph to correct location and size
            Shift(startView, endView, false);
        }

        /// <summary>
        /// The view start's offset from the data start, in seconds. Setting it keeps ViewWidth and
        /// moves the start there. If the window would run past DataEndTime, it slides back to end
        /// exactly there. Negative values are ignored.
        /// </summary>
        public double Pan
        {
            get
            {
                return ViewStartTime.Subtract(DataStartTime).TotalSeconds;
            }
            set
            {
                if (value < 0)
                    return;

                var startView = DataStartTime.AddSeconds(value);
                var endView = startView.AddSeconds(ViewWidth);
                if (endView > DataEndTime)
                {
                    startView = DataEndTime.AddSeconds(-ViewWidth);
                    endView = DataEndTime;
                }

                // Shift graph to correct location and size
                Shift(startView, endView, false);
            }
        }

        /// <summary>
        /// The ratio of data length to view width; for example, 3600 s of data viewed 600 s at a
        /// time is zoom 6.
        /// </summary>
        public double Zoom
        {
            get
            {
                try
                {
                    return DataLength / ViewWidth;
                }
                catch (OverflowException)
                {
                    return 1;
                }
                catch (ArithmeticException)
                {
                    return 1;
                }
            }
            set
            {
                // Values below 1 become 1, which shows the full data range.
                if (value < 1)
                    value = 1;

                previousStartTime = ViewStartTime;
                previousEndTime = ViewEndTime;

                try
                {
                    double width = DataLength / value;
                    double widthDifference = ViewWidth - width;
                    // A zero difference adds one second to the width, so setting the current zoom
                    // again still produces a different window.
                    if (widthDifference == 0)
                        width++;
                    DateTime startView;
                    DateTime endView;

                    // Determine new start and end points
                    if (DataStartTime.AddSeconds(width) > DataEndTime)
                    {
                        startView = DataStartTime;
                        endView = DataEndTime;
                    }
                    else if (ViewStartTime.AddSeconds(width) > DataEndTime)
                    {
                        startView = DataEndTime.AddSeconds(-width);
                        endView = DataEndTime;
                    }
                    else if (ViewStartTime.AddSeconds(widthDifference / 2) < DataStartTime)
                    {
                        startView = DataStartTime;
                        endView = DataStartTime.AddSeconds(width);
                    }
                    else if (ViewStartTime.AddSeconds(widthDifference / 2 + width) > DataEndTime)
                    {
                        startView = DataEndTime.AddSeconds(-width);
                        endView = DataEndTime;
                    }
                    else
                    {
                        startView = ViewStartTime.AddSeconds(widthDifference / 2);
                        endView = startView.AddSeconds(width);
                    }

                    // Guarantees a window at least one second long before handing it to Shift.
                    if (endView <= startView)
                        endView = startView.AddSeconds(1);

                    // Shift graph to correct location and size
                    Shift(startView, endView, false);
                }
                catch (OverflowException)
                {

                }
            }
        }

        /// <summary>
        /// Clears the series and then, when DPI is non-zero, disposes the fonts, the theme paints
        /// and every cached paint.
        /// </summary>
        public void Dispose()
        {
            Clear();
            if (DPI == 0)
                return;
            AnnotationFont.font.Dispose();
            AnnotationFont.paint.Dispose();
            AxisFont.font.Dispose();
            AxisFont.paint.Dispose();
            LabelFont.font.Dispose();
            LabelFont.paint.Dispose();
            TitleFont.font.Dispose();
            TitleFont.paint.Dispose();

            foreach (var pen in valuePens.Values)
                pen.Dispose();

            foreach (var brush in valueBrushes.Values)
                brush.Dispose();

            foreach (var pen in markerBrushes.Values)
                pen.Dispose();

            foreach (var pen in annotationPens.Values)
                pen.Dispose();

            axisPen.Dispose();
            gridBrush.Dispose();
            gridPen.Dispose();
            markerTopPen.Dispose();
            markerTopBrush.Dispose();
            annotationBrush.Dispose();
            annotationPen.Dispose();
        }

        /// <summary>
        /// Renders to a PNG stream and decodes it into a frozen WPF image. OnLoad caching reads the
        /// stream fully during EndInit, so the image no longer needs the stream once the using
        /// block disposes it, and Freeze lets other threads use the image. Any failure is logged
        /// and returns null.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource? DrawBitmapSource()
        {
            try
            {
                using (MemoryStream msImage = DrawTo())
                {
                    var item = new System.Windows.Media.Imaging.BitmapImage();
                    item.BeginInit();
                    msImage.Position = 0;
                    item.StreamSource = msImage;
                    item.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    item.EndInit();
                    item.Freeze();
                    return item;
                }
            }
            catch (Exception e)
            {
                SolvoZo.SMS.Error.Logger.Exception(e, "Error.Graph");
                return null;
            }
        }

        public MemoryStream DrawTo()
        {
            return DrawTo(SKEncodedImageFormat.Png);
        }

        /// <summary>
        /// Renders at 3.125 times Width and Height by scaling the canvas, so layout stays in the
        /// same units while the output has more pixels; for example, 400 by 300 becomes 1250 by
        /// 937. The returned stream is left positioned at its end, so callers reset Position or use
        /// WriteTo.
        /// </summary>
        public MemoryStream DrawTo(SKEncodedImageFormat format)
        {
            float scale = 3.125F;
            using (SKBitmap bitmap = new SKBitmap((int)(Width * scale), (int)(Height * scale), false))
            {
                using (SKCanvas canvas = new SKCanvas(bitmap))
                {
                    canvas.Scale(scale, scale);
                    Draw(canvas);
                    MemoryStream output = new MemoryStream();
                    bitmap.Encode(output, format, 100);
                    return output;
                }
            }
        }

        public void DrawTo(Stream output)
        {
            DrawTo(output, SKEncodedImageFormat.Png);
        }

        public void DrawTo(Stream output, SKEncodedImageFormat format)
        {
            // WriteTo copies the whole buffer regardless of the stream's Position.
            using (MemoryStream memoryStreamImage = DrawTo(format))
            {
                memoryStreamImage.WriteTo(output);
            }
        }

        public void DrawTo(string fileName)
        {
            DrawTo(fileName, SKEncodedImageFormat.Png);
        }

        public void DrawTo(string fileName, SKEncodedImageFormat format)
        {
            using (MemoryStream memoryStreamImage = DrawTo(format))
            {
                // File.Create replaces any existing file of that name.
                using (FileStream fileStreamImage = File.Create(fileName))
                {
                    memoryStreamImage.WriteTo(fileStreamImage);
                }
            }
        }

        public void Export(string fileName)
        {
            // Exports at the current size with no title and every marker kind shown.
            Export(fileName, 0, 0, null, true, true, true, true, true);
        }

        /// <summary>
        /// Temporarily applies export settings: marker tops hidden, the title, marker visibility,
        /// the legend and optionally the size. It then renders to the file in a format chosen from
        /// the file name and restores the saved flags and size.
        /// </summary>
        public void Export(string fileName, int width, int height, string? title, bool events, bool flights, bool triggers, bool audio, bool markers)
        {
            ShowMarkerTops = false;
            bool oldEvents = ShowEventMarkers;
            bool oldFlights = ShowFlightMarkers;
            bool oldTriggers = ShowTriggerMarkers;
            bool oldAudio = ShowAudioMarkers;
            bool oldUser = ShowUserMarkers;
            bool oldDose = ShowDoseMarkers;
            bool oldLegend = ShowLegend;
            int prevHeight = Height;
            int prevWidth = Width;
            ExportTitle = title;
            ShowEventMarkers = events;
            ShowFlightMarkers = flights;
            ShowTriggerMarkers = triggers;
            ShowAudioMarkers = audio;
            ShowUserMarkers = markers;
            ShowDoseMarkers = markers;
            ShowLegend = true;
            var enc = SKEncodedImageFormat.Png;
            // Matched on the end of the file name: .jpg and .jpeg give JPEG, .bmp gives BMP, and
            // anything else gives PNG.
            if (fileName.EndsWith(".jpg") || fileName.EndsWith(".jpeg"))
                enc = SKEncodedImageFormat.Jpeg;
            else if (fileName.EndsWith(".bmp"))
                enc = SKEncodedImageFormat.Bmp;


            // The size changes only when both values are positive, which lets the short overload
            // pass 0 and keep the current size.
            if (width > 0 && height > 0)
            {
                Height = height;
                Width = width;
            }

            DrawTo(fileName, enc);

            ShowMarkerTops = true;
            ShowEventMarkers = oldEvents;
            ShowFlightMarkers = oldFlights;
            ShowTriggerMarkers = oldTriggers;
            ShowAudioMarkers = oldAudio;
            ShowUserMarkers = oldUser;
            ShowDoseMarkers = oldDose;
            ShowLegend = oldLegend;
            ExportTitle = null;
            Width = prevWidth;
            Height = prevHeight;
        }

        /// <summary>
        /// Walks a logarithmic ladder of zoom levels from 1 to maxZoom with steps + 1 rungs. It
        /// returns the first rung more than 1 % above the current zoom when zooming in, or below it
        /// when zooming out, or the current zoom when no rung qualifies. Only the sign of delta
        /// matters, and 0 counts as zooming out.
        /// </summary>
        public static double GetNewZoomLevel(double currentZoom, double maxZoom, double totalDuration, int delta)
        {
            double newZoom = currentZoom;
            
            int steps = 30;
            if (totalDuration > 3600 * 24)
            {
                // Durations over one day get more rungs; for example, 10 days gives 30 × (1 + 1) =
                // 60 steps.
                steps = (int)(30 * (1 + Math.Log10(totalDuration / (3600 * 24))));
            }

            if (delta > 0)
            {
                // zoom in 
                for (int j = 0; j < steps; j++)
                {
                    // Rung j equals maxZoom raised to j / steps. With maxZoom 3600 and 30 steps,
                    // neighbouring rungs differ by a factor of about 1.31.
                    var z = 1 * Math.Pow(10, ((double)j / steps) * ((Math.Log10(maxZoom) - Math.Log10(1))));

                    if (Math.Round(z, 2) / Math.Round(currentZoom, 2) > 1.01)
                    {
                        newZoom = z;
                        break;
                    }
                }
            }
            else
            {
                // zoom out
                for (int j = steps; j >= 0; j--)
                {
                    var z = 1 * Math.Pow(10, ((double)j / steps) * ((Math.Log10(maxZoom) - Math.Log10(1))));

                    if (Math.Round(currentZoom, 2) / Math.Round(z, 2) > 1.01)
                    {
                        newZoom = z;
                        break;
                    }
                }
            }

            return newZoom;
        }

        /// <summary>
        /// Cached per series instance. The stroke width is the series thickness times DPI, and
        /// dashed series get dashes of 3 on and 5 off.
        /// </summary>
        private SKPaint GetSeriesPen(SeriesBase series)
        {
            if (!valuePens.ContainsKey(series))
            {
                var pen = new SKPaint() { Style = SKPaintStyle.Stroke, Color = (SKColor)series.Colour, StrokeWidth = series.LineThickness * DPI, StrokeCap = SKStrokeCap.Square, IsAntialias = true };
                if (series.LineStyle == GraphLineStyle.DashLine)
                {
                    pen.PathEffect = SKPathEffect.CreateDash(new float[2] { 3f, 5f }, 0);
                }
                valuePens.Add(series, pen);
            }
            return valuePens[series];
        }

        /// <summary>
        /// The fill paint in series colour, used for dots and for the legend text colour.
        /// </summary>
        private SKPaint GetSeriesBrush(SeriesBase series)
        {
            if (!valueBrushes.ContainsKey(series))
            {
                valueBrushes.Add(series, new SKPaint() { Style = SKPaintStyle.Fill, Color = (SKColor)series.Colour, IsAntialias = true });
            }
            return valueBrushes[series];
        }

        /// <summary>
        /// One paint per colour, shared by every marker with that colour.
        /// </summary>
        private SKPaint GetMarkerBrush(Colour colour)
        {
            if (!markerBrushes.ContainsKey(colour))
            {
                var p = new SKPaint() { Style = SKPaintStyle.Fill, Color = (SKColor)colour, IsAntialias = true };
                markerBrushes.Add(colour, p);
            }
            return markerBrushes[colour];
        }

        /// <summary>
        /// The level-line paint per annotation colour, 2 × DPI wide.
        /// </summary>
        private SKPaint GetAnnotationPen(Colour colour)
        {
            if (!annotationPens.ContainsKey(colour))
            {
                annotationPens.Add(colour, new SKPaint { Style = SKPaintStyle.Stroke, Color = (SKColor)colour, StrokeWidth = 2 * DPI, StrokeCap = SKStrokeCap.Square, IsAntialias = true });
            }
            return annotationPens[colour];
        }

        /// <summary>
        /// Cycles through 12 colours, so the 13th call returns the first colour again. The palette
        /// follows DarkMode at the time of the call.
        /// </summary>
        public Colour GetNextPalletteColour()
        {
            if (DarkMode)
                return PALLETTE_DARK[nextPalletteIndex++ % PALLETTE_DARK.Length];

            return PALLETTE[nextPalletteIndex++ % PALLETTE.Length];
        }

        public void ResetPalletteColours()
        {
            nextPalletteIndex = 0;
        }

        /// <summary>
        /// The inverse of TimeToIndex apart from truncation; for example, index 34 at 10 Hz gives
        /// refTime plus 3.4 s.
        /// </summary>
        public static DateTime IndexToTime(DateTime refTime, int index, double sampleRate)
        {
            return Converter.AddSecondsAccurately(refTime, index / sampleRate);
        }

        /// <summary>
        /// Truncates toward zero. A time 3.46 s after refTime at 10 Hz gives 34, and a time before
        /// refTime gives a negative index, e.g. -2.5 s gives -25.
        /// </summary>
        public static int TimeToIndex(DateTime refTime, DateTime time, double sampleRate)
        {
            return (int)(time.Subtract(refTime).TotalSeconds * sampleRate);
        }

        /// <summary>
        /// The position is multiplied by seconds per pixel, so position 150 at 0.2 s per pixel is
        /// 30 s after refTime.
        /// </summary>
        public DateTime PositionToTime(DateTime refTime, int position)
        {
            return Converter.AddSecondsAccurately(refTime, position * SamplesPerPixel);
        }

        /// <summary>
        /// For example, a 100 s view over 500 pixels is 0.2 s per pixel, so a time 30 s after
        /// refTime is position 150.
        /// </summary>
        public int TimeToPosition(DateTime refTime, DateTime time)
        {
            return (int)(time.Subtract(refTime).TotalSeconds / SamplesPerPixel);
        }

        /// <summary>
        /// For example, a 100 s view at 10 Hz over 500 pixels gives 2 samples per pixel.
        /// </summary>
        private double GetSamplesPerPixel(double sampleRate)
        {
            // Samples per pixel
            return ViewEndTime.Subtract(ViewStartTime).TotalSeconds * sampleRate / GraphAreaWidth;
        }

        /// <summary>
        /// The reciprocal of GetSamplesPerPixel; for example, 0.5 pixels per sample for the case
        /// above. A zero-length view with a positive plot width gives infinity, which Draw checks
        /// for.
        /// </summary>
        private double GetPixelsPerSample(double sampleRate)
        {
            // Pixels per sample
            double duration = ViewEndTime.Subtract(ViewStartTime).TotalSeconds;
            return GraphAreaWidth / (duration * sampleRate);
        }

        /// <summary>
        /// The font carries the typeface, size and subpixel settings; the paint carries only the
        /// colour and antialiasing. The caller disposes both.
        /// </summary>
        private static (SKFont font, SKPaint paint) CreateFontPaint(float size, SKFontStyle style, SKColor color)
        {
            return (new SKFont() { Typeface = LoadTypeface(style), Size = size, Hinting = SKFontHinting.Full, Subpixel = true, Edging = SKFontEdging.SubpixelAntialias },
                new SKPaint() { Color = color, IsAntialias = true });
        }

        /// <summary>
        /// In a browser, only upright styles of weight 700 and 400 (bold and normal) are available,
        /// from embedded resources; any other style throws NotSupportedException.
        /// </summary>
        private static SKTypeface LoadTypeface(SKFontStyle style)
        {
            if (OperatingSystem.IsBrowser())
            {
                if (style.Weight == 700 && style.Slant == SKFontStyleSlant.Upright)
                    return LoadTypeface("SolvoZo.Blazor.GraphUI.Resources.Roboto-Bold.ttf");
                else if (style.Weight == 400 && style.Slant == SKFontStyleSlant.Upright)
                    return LoadTypeface("SolvoZo.Blazor.GraphUI.Resources.Roboto-Regular.ttf");
                throw new NotSupportedException("Font style not available!");
            }
            // Elsewhere the system font manager stands in the nearest font where Segoe UI is missing.
            return SKTypeface.FromFamilyName("Segoe UI", style);
        }

        /// <summary>
        /// Each embedded typeface is cached by resource name in a static dictionary, so all graphs
        /// share one instance per font, and nothing in this class removes entries.
        /// </summary>
        private static SKTypeface LoadTypeface(string resourceName)
        {
            if (typefaceCache.ContainsKey(resourceName))
                return typefaceCache[resourceName];

            var typeface = SKTypeface.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName));

            typefaceCache.Add(resourceName, typeface);
            return typeface;
        }

        private static readonly Dictionary<string, SKTypeface> typefaceCache = new Dictionary<string, SKTypeface>();

        /// <summary>
        /// The modes read by CalculateMinMaxLevels; the constructor selects AutoView.
        /// </summary>
        public enum AxisScalingMode
        {
            AutoView,
            AutoData,
            Manual
        }
    }
}
