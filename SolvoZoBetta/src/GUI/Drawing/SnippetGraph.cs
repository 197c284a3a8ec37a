/*
 * Renders a time-ordered set of audio snippets with SkiaSharp as a waveform strip, or as plain
 * blocks, inside a zoomable and scrollable time window, and exports the picture as PNG or as a WPF
 * bitmap. SetSnippets copies the list and computes the overall data range. When thumbnails are on,
 * it also reads each uncached snippet through the AudioManager and reduces it to one envelope
 * value per second, stored on the snippet. Draw maps times to pixels through the current view
 * range, where REFERENCE_SAMPLE_RATE of 1 makes each "sample" one second, and paints markers
 * first, then snippets over them. Apart from Clear and Draw's fallback to the full data range,
 * view changes go through Shift, which keeps the prior range for ShiftPrevious. Initialise must
 * run before Draw or Dispose, because it is the only place the value paints are created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Extra;
using SolvoZo.SMS.Error;
using SkiaSharp;

namespace SolvoZo.Betta.GUI.Drawing;

public class SnippetGraph : IDisposable
{
    
    /// <summary>
    /// Decimation step for thumbnail reads. CreateThumbnail passes it to ReadIntsQuick and divides
    /// the wave's sample rate by it, so the result is the number of read values per second of
    /// audio, e.g. 44100 Hz gives 441.
    /// </summary>
    private const int SKIP = 100;

    private const int TOP_OFFSET = 0;
    private const int BOTTOM_OFFSET = 0;
    /// <summary>
    /// Left and right margins of 5 pixels narrow the drawing width, e.g. a 400 wide graph draws
    /// across 390 pixels; top and bottom have none.
    /// </summary>
    private const int LEFT_OFFSET = 5;
    private const int RIGHT_OFFSET = 5;

    /// <summary>
    /// Height of the band reserved above the graph when ShowMarkerTops is on; MarkerTopHeight adds
    /// it, which moves GraphAreaTop down and shrinks GraphAreaHeight.
    /// </summary>
    private const int MARKER_TOPAREA_HEIGHT = 10;

    /// <summary>
    /// With a rate of 1, every sample in the scale calculations is one second, matching thumbnails
    /// that hold one value per second. SamplesPerPixel then means seconds per pixel, and MaxZoom is
    /// the zoom that gives a one-second view.
    /// </summary>
    public const float REFERENCE_SAMPLE_RATE = 1; 

    
    /// <summary>
    /// DrawTo divides 300 by this value to get the bitmap scale of 3.125, so a 400 x 300 graph
    /// encodes as 1250 x 937 pixels.
    /// </summary>
    private const float DEFAULT_RESOLUTION = 96f;


    /// <summary>
    /// View range before the last change; ShiftPrevious returns to it, and because Shift stores the
    /// current range here, two calls in a row swap back and forth.
    /// </summary>
    private DateTime previousStartTime, previousEndTime;
    private SKPaint valuePen;
    private SKPaint valueBrush;
    private SKPaint fakeValuePen;
    private SKPaint fakeValueBrush;
    /// <summary>
    /// One fill paint per marker colour, created on first use by GetMarkerBrush and disposed in
    /// Dispose.
    /// </summary>
    private Dictionary<Colour, SKPaint> markerBrushes;

    public int Width { get; set; }
    public int Height { get; set; }

    /// <summary>
    /// Own copy made by SetSnippets, so clearing it never touches the caller's list; it is null
    /// after SetSnippets(null).
    /// </summary>
    public List<AudioSnippet> Snippets { get; private set; }
    public List<Marker> Markers { get; set; }

    /// <summary>
    /// Earliest start and latest end over Snippets, set by CalculateStartEndTimes or DataTimeSet;
    /// the default DateTime, equal to MinValue, means no data.
    /// </summary>
    public DateTime DataStartTime { get; private set; } 
    public DateTime DataEndTime { get; private set; }

    /// <summary>
    /// Visible range; it stays at MinValue after Clear until the first Draw widens it to the data
    /// range.
    /// </summary>
    public DateTime ViewStartTime { get; private set; } 
    public DateTime ViewEndTime { get; private set; }

    /// <summary>
    /// Chooses between waveform thumbnails and plain blocks in Draw, and decides whether
    /// SetSnippets reads audio to build thumbnails at all.
    /// </summary>
    public bool UseThumbnails { get; set; }
    public bool DarkMode { get; set; }
    
    public bool ShowMarkerTops { get; set; }
    public bool ShowEventMarkers { get; set; }
    public bool ShowUserMarkers { get; set; }
    public bool ShowFlightMarkers { get; set; }
    public bool ShowTriggerMarkers { get; set; }
    public bool ShowDoseMarkers { get; set; }

    public double ViewWidth
    {
        get
        {
            return ViewEndTime.Subtract(ViewStartTime).TotalSeconds;
        }
    }

    public double DataLength { get { return DataEndTime.Subtract(DataStartTime).TotalSeconds; } }

    /// <summary>
    /// Seconds covered by one pixel in the current view, e.g. a 60 s view over 390 pixels gives
    /// about 0.154.
    /// </summary>
    public double SamplesPerPixel
    {
        get
        {
            return GetSamplesPerPixel(REFERENCE_SAMPLE_RATE);
        }
    }

    public int DrawAreaLeft { get { return LEFT_OFFSET; } }
    public int DrawAreaTop { get { return TOP_OFFSET; } }
    public int DrawAreaWidth { get { return Width - LEFT_OFFSET - RIGHT_OFFSET; } }
    public int DrawAreaHeight { get { return Height; } }

    public int DrawAreaRight { get { return DrawAreaLeft + DrawAreaWidth; } }
    public int DrawAreaBottom { get { return DrawAreaTop + DrawAreaHeight; } }

    /// <summary>
    /// Zero when ShowMarkerTops is off, so the graph area then equals the draw area.
    /// </summary>
    public int MarkerTopHeight { get { return ShowMarkerTops ? MARKER_TOPAREA_HEIGHT : 0; } }

    public int GraphAreaLeft { get { return DrawAreaLeft; } }
    public int GraphAreaTop { get { return DrawAreaTop + MarkerTopHeight; } }
    public int GraphAreaWidth { get { return DrawAreaWidth; } }
    public int GraphAreaHeight { get { return DrawAreaHeight - MarkerTopHeight; } }
    public int GraphAreaRight { get { return GraphAreaLeft + GraphAreaWidth; } }
    public int GraphAreaBottom { get { return GraphAreaTop + GraphAreaHeight; } }

    /// <summary>
    /// Sets the default size and marker flags; ShowDoseMarkers keeps its default of false. Clear
    /// then resets all times to default, so the first Draw shows the full data range.
    /// </summary>
    public SnippetGraph()
    {
        Snippets = new List<AudioSnippet>();
        Markers = new List<Marker>();

        Width = 400;
        Height = 300;

        UseThumbnails = true;
        
        ShowMarkerTops = false;
        ShowEventMarkers = false;
        ShowUserMarkers = true;
        ShowFlightMarkers = false;
        ShowTriggerMarkers = true;

        markerBrushes = new Dictionary<Colour, SKPaint>();

        Clear();
    }

    /// <summary>
    /// Width and height are assigned after the default constructor has run, replacing its 400 x
    /// 300.
    /// </summary>
    public SnippetGraph(int width, int height) : this()
    {
        Width = width;
        Height = height;
    }

    /// <summary>
    /// Creates the four value paints for the chosen theme. The fake pair is identical in both
    /// themes and is used for snippets flagged NotDownloaded. Draw, DrawLineOrArea and Dispose rely
    /// on these paints, so this must be called first.
    /// </summary>
    public void Initialise(bool darkMode)
    {
        DarkMode = darkMode;

        if (DarkMode)
        {
            valuePen = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.DodgerBlue, StrokeWidth = 2, IsAntialias = true };
            valueBrush = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColor.Parse("6666ff"), IsAntialias = true };

            fakeValuePen = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.DimGray, StrokeWidth = 2, IsAntialias = true };
            fakeValueBrush = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.LightGray, IsAntialias = true };
        }
        else
        {
            valuePen = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.DarkBlue, StrokeWidth = 2, IsAntialias = true };
            valueBrush = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColor.Parse("A1A1FF"), IsAntialias = true };

            fakeValuePen = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.DimGray, StrokeWidth = 2, IsAntialias = true };
            fakeValueBrush = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.LightGray, IsAntialias = true };
        }
    }

    /// <summary>
    /// Empties the snippet list, where the ?. covers the null left by SetSnippets(null), and resets
    /// the data, view and previous ranges to default DateTime, which Draw treats as "show
    /// everything".
    /// </summary>
    public void Clear()
    {
        Snippets?.Clear();

        DataStartTime = new DateTime();
        DataEndTime = new DateTime();

        ViewStartTime = new DateTime();
        ViewEndTime = new DateTime();

        previousStartTime = ViewStartTime;
        previousEndTime = ViewEndTime;
    }

    /// <summary>
    /// Returns false for the same list instance or for null, and null also leaves Snippets null.
    /// Otherwise the list is copied, but the snippet objects stay shared, so flags, sample format
    /// and thumbnails set here appear on the caller's items. Only the data range is recomputed; the
    /// view is left as it is. The result is true once any thumbnail has been built.
    /// </summary>
    public bool SetSnippets(IList<AudioSnippet> value, AudioManager manager)
    {
        
        if (Snippets == value)
            return false;

        if (value == null)
        {
            Snippets = null;
            return false;
        }

        Snippets = new List<AudioSnippet>(value);
        var res = false;

        CalculateStartEndTimes();
        
        // Snippets already flagged NotDownloaded or NotAvailable are marked NotAvailable and
        // skipped. Every other snippet needs a thumbnail unless it is cached with a known bit
        // depth and sample rate.
        if (UseThumbnails)
        {
            var needThumbnails = new List<AudioSnippet>();

            foreach (var item in Snippets)
            {
                if (item.NotDownloaded || item.NotAvailable)
                {
                    item.NotAvailable = true;
                }
                else if (!item.IsCached || item.BitsPerSample <= 0 || item.SampleRate <= 0)
                {
                    needThumbnails.Add(item);
                }
            }

            if (needThumbnails.Count > 0)
            {
                // Open, the reads and Close each have their own handler. A failed open still lets
                // Close run, and an error on one snippet stops the remaining reads but is only
                // logged.
                try
                {
                    manager.Open(false);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error.SnippetGraph", "Failed to open audio manager");
                }
                
                try
                {
                    // Reads happen only while the manager reports itself open.
                    if (manager.IsOpen)
                    {
                        foreach (var item in needThumbnails)
                        {
                            // Items the manager cannot find are flagged NotAvailable, so later
                            // calls skip them without opening the manager.
                            if (!manager.Exists(item))
                            {
                                item.NotAvailable = true;
                                continue;
                            }

                            res = CreateThumbnail(manager, item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error.SnippetGraph", "Failed to load audio");
                }
                
                try
                {
                    manager.Close();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error.SnippetGraph", "Problem closing audio manager");
                }
            }
        }

        return res;
    }

    /// <summary>
    /// Reads the snippet's audio and records its bit depth and rate on the snippet, then tapers the
    /// first and last second. It reduces the audio to one envelope value per second, roughly 0 to
    /// 100, stores it as Thumbnail and sets IsCached. It either returns true or throws.
    /// </summary>
    private bool CreateThumbnail(AudioManager manager, AudioSnippet item)
    {
        int[] data;
        int sampleRate;
        using (var wave = manager.GetStream<WaveStream>(item, false))
        {
            item.BitsPerSample = wave.BitsPerSample;
            item.SampleRate = wave.SampleRate;

            // The sample count is the stream length in bytes divided by bytes per sample, e.g.
            // 1,764,000 bytes of 16-bit data gives 882,000.
            data = wave.ReadIntsQuick((int) (wave.Length / (wave.BitsPerSample / 8)), SKIP);

            // Number of decimated values per second, used both as the taper length and as the
            // group size for one thumbnail value.
            sampleRate = wave.SampleRate / SKIP;
        }

        
        // Only data longer than two seconds gets the taper, so the two one-second windows never
        // overlap. Each value is multiplied by the AudioTools.HalfWindow weight for its index, 0
        // to sampleRate - 1, within the window.
        if (data.Length > sampleRate * 2)
        {
            for (var i = 0; i < sampleRate; i++)
            {
                data[i] = (int) (data[i] * AudioTools.HalfWindow(HalfWindowType.FirstHalfCosine, i, sampleRate));
            }

            for (var i = data.Length - sampleRate; i < data.Length; i++)
            {
                data[i] = (int) (data[i] * AudioTools.HalfWindow(HalfWindowType.SecondHalfCosine, i - (data.Length - sampleRate), sampleRate));
            }
        }

        int largestPossible;
        
        // Peak value that maps to a thumbnail height of 100, chosen by bit depth first and then by
        // sample rate, e.g. the last branch gives 2^17 / 2 - 1 = 65535.
        if (item.BitsPerSample == 32)
            largestPossible = (int) ((Math.Pow(2, 26) / 2) - 1);
        else if (item.BitsPerSample == 24)
            largestPossible = (int) ((Math.Pow(2, 25) / 2) - 1);
        else if (item.SampleRate == 24000)
            largestPossible = (int) ((Math.Pow(2, 15) / 2) - 1);
        else 
            largestPossible = (int) ((Math.Pow(2, 17) / 2) - 1);

        
        // Thumbnail values are sqrt(peak) * 100 / sqrt(largestPossible), so a peak of
        // largestPossible gives 100 and a quarter of it gives 50; the square root lifts quiet
        // passages.
        var scaleFactor = 100 / Math.Sqrt(largestPossible);
        // Grouping one second of decimated values per thumbnail value matches
        // REFERENCE_SAMPLE_RATE of 1.
        var samplesPerPixel = sampleRate;
        CalculateApproximation(data, samplesPerPixel, scaleFactor, out var resData);

        // When there are no more values than whole seconds, the last value is repeated so the
        // drawn shape, whose points are one second apart, spans the full duration, e.g. 10 values
        // for a 10 s clip become 11 points across 10 s.
        if (resData.Length <= item.Duration.TotalSeconds)
        {
            resData = resData.Append(resData.Last()).ToArray();
        }

        item.Thumbnail = resData;
        item.IsCached = true;
        return true;
    }

    /// <summary>
    /// Paints the background, then the markers, then each snippet that overlaps the view, so
    /// snippets sit on top of markers. The x scale is pixels per second, and the y scale maps a
    /// level range of 0 to 200 onto the graph height.
    /// </summary>
    public void Draw(SKCanvas gfx)
    {
        // A MinValue view means none has been set since Clear, so the full data range is shown.
        if (ViewStartTime == DateTime.MinValue || ViewEndTime == DateTime.MinValue)
        {
            ViewStartTime = DataStartTime;
            ViewEndTime = DataEndTime;
        }

        // Thumbnail values are drawn symmetrically around level 100, so a value of 100 reaches
        // from the top to the bottom of the graph.
        var maxLevel = 200f;
        var xScale = (float) GetPixelsPerSample(REFERENCE_SAMPLE_RATE);
        var yScale = GraphAreaHeight / maxLevel;

        if (DarkMode)
        {
            gfx.Clear(SKColors.Black);

            using (var backgroundBrush = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.Black, IsAntialias = true })
            {
                gfx.DrawRect(GraphAreaLeft, GraphAreaTop, GraphAreaWidth, GraphAreaHeight, backgroundBrush);
            }
        }
        else
        {
            gfx.Clear(SKColors.White);

            using (var backgroundBrush = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White, IsAntialias = true })
            {
                gfx.DrawRect(GraphAreaLeft, GraphAreaTop, GraphAreaWidth, GraphAreaHeight, backgroundBrush);
            }
        }

        // With an empty view range no time can be placed on the x axis, so only the background is
        // drawn.
        if (ViewStartTime == ViewEndTime)
            return;

        
        DrawMarkers(gfx);
        

        if (UseThumbnails)
        {
            for (var i = 0; i < Snippets.Count; i++)
            {
                
                // Snippets wholly before or after the view are skipped; a snippet that only
                // touches an edge counts as visible.
                if (Snippets[i].EndTime < ViewStartTime)
                    continue;
                if (Snippets[i].StartTime > ViewEndTime)
                    continue;
                
                // Pixel offset of the snippet start from the graph's left edge, negative when the
                // snippet starts before the view; DrawLineOrArea does not clip such points.
                var startPos = TimeToPosition(ViewStartTime, Snippets[i].StartTime);

                if (Snippets[i].Thumbnail != null)
                {
                    DrawLineOrArea(Snippets[i].Thumbnail, (int) (maxLevel / 2), gfx, xScale, yScale, startPos, Snippets[i].NotDownloaded);
                }
            }
        }
        else
        {
            for (var i = 0; i < Snippets.Count; i++)
            {
                if (Snippets[i].EndTime < ViewStartTime)
                    continue;
                if (Snippets[i].StartTime > ViewEndTime)
                    continue;

                var startPos = TimeToPosition(ViewStartTime, Snippets[i].StartTime);
                
                // Block mode draws each snippet as a rectangle whose width is its duration in
                // pixels.
                var outline = valuePen;
                var fill = valueBrush;

                if (Snippets[i].NotDownloaded)
                {
                    outline = fakeValuePen;
                    fill = fakeValueBrush;
                }
                
                var width = (float) Snippets[i].Duration.TotalSeconds * xScale;
                var left = (float) startPos;
                // The rectangle is kept inside the graph: left is at least 1, the right edge is at
                // most GraphAreaWidth - 1, and the width is at least 1. For example, a start at
                // -20 with a 50 px width moves to left 1 and keeps its 50 px.
                if (left <= 0)
                    left = 1;
                if (left + width >= GraphAreaWidth)
                    width = GraphAreaWidth - left - 1;
                if (width < 1)
                    width = 1;

                // The rectangle is inset 4 px at the top and bottom; fill is drawn before outline
                // so the stroke stays visible.
                gfx.DrawRect(GraphAreaLeft + left, GraphAreaTop + 4, width, GraphAreaHeight - 1 - 8, fill);
                gfx.DrawRect(GraphAreaLeft + left, GraphAreaTop + 4, width, GraphAreaHeight - 1 - 8, outline);
                
            }
        }
    }

    /// <summary>
    /// Each visible marker that overlaps the view becomes a full-height filled band from its start
    /// to its end, clamped to the graph area.
    /// </summary>
    private void DrawMarkers(SKCanvas gfx)
    {
        if (Markers == null || Markers.Count <= 0)
            return;

        foreach (var marker in Markers.Where(x => IsMarkerVisible(x) && x.End >= ViewStartTime && x.Start <= ViewEndTime))
        {
            var topX = TimeToPosition(ViewStartTime, marker.Start) + GraphAreaLeft;
            var bottomX = TimeToPosition(ViewStartTime, marker.End) + GraphAreaLeft;

            topX = Math.Clamp(topX, GraphAreaLeft, GraphAreaRight);
            bottomX = Math.Clamp(bottomX, GraphAreaLeft, GraphAreaRight);

            // The +1 keeps a marker whose start and end fall on the same pixel one pixel wide.
            var rect = new SKRect(topX, GraphAreaTop, bottomX + 1, GraphAreaBottom);

            var brush = GetMarkerBrush(marker.Colour);
            
            gfx.DrawRect(rect, brush);
        }
    }

    /// <summary>
    /// Data and Other markers are always shown; Event, User, Flight, Trigger and Dose markers only
    /// when their flag is on; any other type is hidden.
    /// </summary>
    public bool IsMarkerVisible(Marker marker)
    { 
        if (marker.MarkerType == Marker.Type.Data
            || marker.MarkerType == Marker.Type.Other)
            return true;
        
        if (marker.MarkerType == Marker.Type.Event && ShowEventMarkers)
            return true;

        if (marker.MarkerType == Marker.Type.User && ShowUserMarkers)
            return true;
        
        if (marker.MarkerType == Marker.Type.Flight && ShowFlightMarkers)
            return true;

        if (marker.MarkerType == Marker.Type.Trigger && ShowTriggerMarkers)
            return true;
        
        if (marker.MarkerType == Marker.Type.Dose && ShowDoseMarkers)
            return true;

        return false;
    }


    /// <summary>
    /// Builds one closed outline: the top edge left to right, then the bottom edge right to left,
    /// both smoothed by AddCurve, then fills and strokes it. Points are xScale pixels apart,
    /// starting at startPos.
    /// </summary>
    private void DrawLineOrArea(int[] data, int maxLevel, SKCanvas gfx, float xScale, float yScale, int startPos, bool notDownloaded)
    {
        if (data.Length == 0)
            return;

        var outline = valuePen;
        var fill = valueBrush;

        if (notDownloaded)
        {
            outline = fakeValuePen;
            fill = fakeValueBrush;
        }

        
        var topPoints = new SKPoint[data.Length];
        var bottomPoints = new SKPoint[data.Length];

        try
        {
            for (var i = 0; i < data.Length; i++)
            {
                var x = startPos + i * xScale + GraphAreaLeft;
                // A value v gives a top of (maxLevel - v) * yScale and a bottom of (maxLevel + v)
                // * yScale, each pushed 2 px outward so silence still shows a 4 px band. For
                // example, maxLevel 100, yScale 1.5 and v 20 give 118 to 182 below GraphAreaTop.
                var yTop = (maxLevel - data[i]) * yScale + GraphAreaTop - 2;
                var yBottom = (maxLevel + data[i]) * yScale + GraphAreaTop + 2;

                // Both edges are clamped 5 px inside the graph so loud values stop short of its
                // border.
                if (yTop < GraphAreaTop+5)
                    yTop = GraphAreaTop+5;
                if (yBottom > GraphAreaBottom-5)
                    yBottom = GraphAreaBottom-5;

                topPoints[i] = new SKPoint(x, yTop);
                
                // Bottom points are stored in reverse order, so the path can continue from the
                // right end back to the left.
                bottomPoints[data.Length - 1 - i] = new SKPoint(x, yBottom);
            }
        }
        catch (OverflowException)
        {
        }

        using (var path = new SKPath())
        {
            
            // A single value cannot form a curve, so a vertical line is drawn from its top point
            // to its bottom point.
            if (topPoints.Length == 1)
            {
                path.MoveTo(topPoints[0]);
                path.LineTo(bottomPoints[0]);
            }
            else
            {
                path.MoveTo(topPoints[0]);
                AddCurve(path, topPoints);
                
                // Joins the last top point to the rightmost bottom point; the final LineTo closes
                // the outline back at the start.
                path.LineTo(bottomPoints[0]);
                AddCurve(path, bottomPoints);
                
                path.LineTo(topPoints[0]);
            }

            
            gfx.DrawPath(path, fill);
            gfx.DrawPath(path, outline);
        }
    }

    /// <summary>
    /// Appends one quadratic segment per pair of points, using the current point as the control and
    /// ending at the midpoint to the next one. The line therefore bends smoothly through the
    /// midpoints. The path must already be at the first point.
    /// </summary>
    private void AddCurve(SKPath path, SKPoint[] points)
    {
        for (var i = 0; i < points.Length - 1; i++)
        {
            var p0 = points[i];
            var p1 = points[i + 1];

            // Mid-point of the two points
            var mid = new SKPoint((p0.X + p1.X) / 2, (p0.Y + p1.Y) / 2);

            // Draw a quadratic Bezier curve from p0 to p1 using mid as the control point
            path.QuadTo(p0.X, p0.Y, mid.X, mid.Y);
            // After the last pair the path stands at the final midpoint, so a degenerate curve
            // carries it on to the last point itself.
            if (i == points.Length - 2)
            {
                path.QuadTo(p1.X, p1.Y, p1.X, p1.Y); // Ensure the last point is drawn
            }
        }
    }

    /// <summary>
    /// Splits data into consecutive groups of samplesPerPixel values, the last group possibly
    /// shorter. For each group it emits sqrt of the largest absolute value times scaleFactor,
    /// truncated to int. For example, 2,500 values in groups of 441 give 6 results, the last from
    /// 295 values.
    /// </summary>
    private void CalculateApproximation(int[] data, int samplesPerPixel, double scaleFactor, out int[] resValue)
    {
        var list = new List<int>(data.Length / samplesPerPixel + 1);
        
        for (var i = 0; i < data.Length;)
        {
            var max = int.MinValue;
            var min = int.MaxValue;

            // The inner loop advances i itself, so the outer loop has no step of its own and ends
            // once all data is consumed.
            for (var j = 0; j < samplesPerPixel && i < data.Length; i++, j++)
            {
                if (data[i] > max)
                    max = data[i];
                if (data[i] < min)
                    min = data[i];
            }

            var largest = Math.Max(Math.Abs(max), Math.Abs(min));
            
            list.Add((int) (Math.Sqrt(largest) * scaleFactor));
        }

        // A first value above 80 is cut to 75 percent, e.g. 96 becomes 72.
        if (list[0] > 80)
        {
            list[0] = (int) (list[0] * 0.75f); 
        }

        resValue = list.ToArray();
    }

    /// <summary>
    /// Takes the earliest start and the latest end over all snippets. With no snippets both stay at
    /// default, which Draw and the Pan setter treat as no data.
    /// </summary>
    private void CalculateStartEndTimes()
    {
        DataStartTime = new DateTime();
        DataEndTime = new DateTime();

        var start = DateTime.MaxValue;
        var end = DateTime.MinValue;

        foreach (var snip in Snippets)
        {
            if (snip.StartTime < start)
                start = snip.StartTime;
            if (snip.EndTime > end)
                end = snip.EndTime;
        }

        if (start != DateTime.MaxValue && end != DateTime.MinValue)
        {
            DataStartTime = start;
            DataEndTime = end;
        }
    }

    /// <summary>
    /// Sets the view and records the old one for ShiftPrevious. With space set, 10 percent of the
    /// current view width is added on each side, e.g. a 60 s view widens the new range by 6 s at
    /// both ends. A range wholly outside the data, or of zero or negative length, is ignored, and
    /// the previous range is left untouched.
    /// </summary>
    public void Shift(DateTime start, DateTime end, bool space)
    {
        if (space)
        {
            var newWidth = ViewWidth * 0.1;
            start = start.AddSeconds(-newWidth);
            end = end.AddSeconds(newWidth);
        }

        
        if (start > DataEndTime || end < DataStartTime  || end <= start)
            return;

        previousStartTime = ViewStartTime;
        previousEndTime = ViewEndTime;

        ViewStartTime = start;
        ViewEndTime = end;
    }

    /// <summary>
    /// Because Shift saves the current view as previous, repeated calls alternate between two
    /// ranges.
    /// </summary>
    public void ShiftPrevious()
    {
        Shift(previousStartTime, previousEndTime, false);
    }

    /// <summary>
    /// Keeps the current width and places the time in the middle; times outside the data are
    /// ignored. ViewWidth % 2 adds the remainder of the width modulo 2 seconds to the end, e.g. a
    /// 61 s view centred on t runs from t - 30.5 s to t + 31.5 s.
    /// </summary>
    public void Centre(DateTime time)
    {
        if (time < DataStartTime || time > DataEndTime)
            return;
        
        var start = time.AddSeconds(-(ViewWidth / 2));
        var end = time.AddSeconds(ViewWidth / 2 + (ViewWidth % 2));

        Shift(start, end, false);
    }

    /// <summary>
    /// Centres at the old width first, then zooms around that new view; the Zoom setter records the
    /// centred view as previous.
    /// </summary>
    public void ZoomAndCentre(double zoom, DateTime time)
    {
        Centre(time);
        Zoom = zoom;
    }

    /// <summary>
    /// Sets the view width to the data length divided by zoom while keeping the time at the same
    /// fraction of the view. The width change is split between start and end in proportion to the
    /// time's distance from each edge. For example, data 0-1000 s, view 0-100 s, zoom 20 and time
    /// 20 s give a new view of 10-60 s, with 20 s still at 20 percent.
    /// </summary>
    public void ZoomPoint(double zoom, DateTime time)
    {
        if (zoom < 1)
            zoom = 1;
        
        var zoomedWidth = DataEndTime.Subtract(DataStartTime).TotalSeconds / zoom;

        var difference = ViewWidth - zoomedWidth;

        var timeDifferenceStart = time.Subtract(ViewStartTime).TotalSeconds;
        var timeDifferenceEnd = ViewEndTime.Subtract(time).TotalSeconds;

        // A time on or outside a view edge falls back to equal weights, so the zoom then centres
        // on the view.
        if (timeDifferenceStart <= 0 || timeDifferenceEnd <= 0)
        {
            timeDifferenceStart = 1;
            timeDifferenceEnd = 1;
        }

        var start = ViewStartTime.Subtract(DataStartTime).TotalSeconds;
        var end = ViewEndTime.Subtract(DataStartTime).TotalSeconds;

        var startDate = DataStartTime;
        var endDate = DataEndTime;

        try
        {
            startDate = DataStartTime.AddSeconds(start + difference * (timeDifferenceStart / (timeDifferenceStart + timeDifferenceEnd)));
            endDate = DataStartTime.AddSeconds(end - difference * (timeDifferenceEnd / (timeDifferenceStart + timeDifferenceEnd)));

            // Corrections are checked in order: a width larger than the data, or a start past the
            // data end, shows everything. An end past the data is pinned to the data end, and a
            // start before the data is pinned to the data start, both keeping the zoomed width.
            if (DataStartTime.AddSeconds(zoomedWidth) > DataEndTime)
            {
                startDate = DataStartTime;
                endDate = DataEndTime;
            }
            else if (DataEndTime < startDate)
            {
                startDate = DataStartTime;
                endDate = DataEndTime;
            }
            else if (endDate > DataEndTime)
            {
                startDate = DataEndTime.AddSeconds(-zoomedWidth);
                endDate = DataEndTime;
            }
            else if (startDate < DataStartTime)
            {
                startDate = DataStartTime;
                endDate = DataStartTime.AddSeconds(zoomedWidth);
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            
        }

        // If AddSeconds leaves the DateTime range, the values assigned before the throw are used,
        // which is the full data range when neither assignment succeeded.
        Shift(startDate, endDate, false);
    }

    /// <summary>
    /// Seconds from the data start to the view start. Setting it keeps the view width and pins the
    /// view to the data end if it would run past it. Negative values, or an unset data range, are
    /// ignored.
    /// </summary>
    public double Pan
    {
        get { return ViewStartTime.Subtract(DataStartTime).TotalSeconds; }
        set
        {
            if (value < 0 || DataStartTime == new DateTime() || DataEndTime == new DateTime())
                return;

            var start = DataStartTime.AddSeconds(value);
            var end = start.AddSeconds(ViewWidth);

            if (end > DataEndTime)
            {
                start = DataEndTime.AddSeconds(-ViewWidth);
                end = DataEndTime;
            }

            Shift(start, end, false);
        }
    }

    /// <summary>
    /// Ratio of data length to view length, e.g. 1000 s of data in a 50 s view gives 20; a value of
    /// 1 means everything is visible.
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

        // Values below 1 become 1. The new width is the data length divided by the zoom, and the
        // view shrinks or grows equally at both sides, e.g. a 100-200 s view zoomed to a 50 s
        // width becomes 125-175 s.
        set
        {
            if (value < 1)
                value = 1;

            previousStartTime = ViewStartTime;
            previousEndTime = ViewEndTime;

            try
            {
                var newWidth = DataLength / value;
                var difference = ViewWidth - newWidth;
                // Setting the current zoom again still widens the view by one second, so the call
                // is never a no-op.
                if (difference == 0)
                    newWidth += 1;

                DateTime start, end;
                // Clamps are checked in order: wider than the data shows everything, a range
                // running past the data end is pinned there, and a centred start before the data
                // is pinned to the data start.
                if (DataStartTime.AddSeconds(newWidth) > DataEndTime)
                {
                    start = DataStartTime;
                    end = DataEndTime;
                }
                else if (ViewStartTime.AddSeconds(newWidth) > DataEndTime)
                {
                    start = DataEndTime.AddSeconds(-newWidth);
                    end = DataEndTime;
                }
                else if (ViewStartTime.AddSeconds(difference / 2) < DataStartTime)
                {
                    start = DataStartTime;
                    end = DataStartTime.AddSeconds(newWidth);
                }
                else if (ViewStartTime.AddSeconds(difference / 2 + newWidth) > DataEndTime)
                {
                    start = DataEndTime.AddSeconds(-newWidth);
                    end = DataEndTime;
                }
                else
                {
                    start = ViewStartTime.AddSeconds(difference / 2);
                    end = start.AddSeconds(newWidth);
                }

                // Ensures Shift receives a range at least one second long, so it does not discard
                // the change.
                if (end <= start)
                {
                    end = start.AddSeconds(1);
                }

                Shift(start, end, false);
            }
            catch (OverflowException)
            {
                
            }
        }
    }

    /// <summary>
    /// Zoom at which the view is one second wide, i.e. one thumbnail value spread across the graph;
    /// it equals the data length in seconds.
    /// </summary>
    public double MaxZoom
    {
        get
        {
            return DataLength / REFERENCE_SAMPLE_RATE;
        }
    }

    /// <summary>
    /// Overrides the data range directly, without reference to Snippets; the next SetSnippets
    /// replaces it.
    /// </summary>
    public void DataTimeSet(DateTime s, DateTime e)
    {
        DataStartTime = s;
        DataEndTime = e;
    }

    /// <summary>
    /// Releases the marker brushes and the four value paints, which come from Initialise.
    /// </summary>
    public void Dispose()
    {
        Clear();

        foreach (var brush in markerBrushes.Values)
        {
            brush.Dispose();
        }

        valuePen.Dispose();
        valueBrush.Dispose();
        fakeValuePen.Dispose();
        fakeValueBrush.Dispose();
    }

    /// <summary>
    /// Renders to PNG and decodes the result into a frozen WPF image. OnLoad makes it read all the
    /// data during EndInit, so the stream can be disposed on return, and Freeze lets the image be
    /// used from other threads. Errors are logged and give null.
    /// </summary>
    public BitmapSource DrawBitmapSource()
    {
        try
        {
            using (var memory = DrawTo())
            {
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // Encode leaves the stream at its end, so it is rewound before decoding.
                memory.Position = 0;
                bitmapImage.StreamSource = memory;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();

                return bitmapImage;
            }
        }
        catch (Exception e)
        {
            Logger.Exception(e, "Error.Graph");
            return null;
        }
    }

    public MemoryStream DrawTo()
    {
        return DrawTo(SKEncodedImageFormat.Png);
    }

    /// <summary>
    /// Renders at 300 / 96 times the logical size, scaling the canvas so Draw still works in Width
    /// x Height units. The caller owns the returned stream, which is left positioned after the
    /// encoded data.
    /// </summary>
    public MemoryStream DrawTo(SKEncodedImageFormat format)
    {
        var scale = 300f / DEFAULT_RESOLUTION;

        using (var bitmap = new SKBitmap((int) (Width * scale), (int) (Height * scale), false))
        {
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Scale(scale, scale);
                
                Draw(canvas);

                var memoryStream = new MemoryStream();
                bitmap.Encode(memoryStream, format, 100);

                return memoryStream;
            }
        }
    }

    public void DrawTo(Stream output)
    {
        DrawTo(output, SKEncodedImageFormat.Png);
    }

    public void DrawTo(Stream output, SKEncodedImageFormat format)
    {
        using (var memoryStream = DrawTo(format))
        {
            // WriteTo copies the whole buffer regardless of the stream's position, so no rewind is
            // needed.
            memoryStream.WriteTo(output);
        }
    }

    public void DrawTo(string fileName)
    {
        DrawTo(fileName, SKEncodedImageFormat.Png);
    }

    public void DrawTo(string fileName, SKEncodedImageFormat format)
    {
        using (var memoryStream = DrawTo(format))
        {
            // File.Create overwrites any existing file of that name.
            using (var fileStream = File.Create(fileName))
            {
                memoryStream.WriteTo(fileStream);
            }
        }
    }

    /// <summary>
    /// Returns the index of the snippet under the x coordinate, or -1. Downloaded snippets are
    /// tried first and then not-downloaded ones, so a downloaded snippet wins where both overlap.
    /// If neither matches, snippets widened by 5 px on each side are checked, and the one with the
    /// smallest Math.Min edge distance wins. Any selectedSnippet other than -1 is first copied into
    /// previousSelected.
    /// </summary>
    public int FindNearestSnippet(Point point, int selectedSnippet, ref int previousSelected)
    {
        if (selectedSnippet != -1)
        {
            previousSelected = selectedSnippet;
        }

        selectedSnippet = -1;

        for (var i = 0; i < Snippets.Count; i++)
        {
            if (Snippets[i].NotDownloaded)
                continue;

            // Positions include GraphAreaLeft, so point.X is compared in the graph's own pixel
            // coordinates, left margin included.
            var left = GraphAreaLeft + TimeToPosition(ViewStartTime, Snippets[i].StartTime);
            var right = GraphAreaLeft + TimeToPosition(ViewStartTime, Snippets[i].EndTime);

            if (point.X >= left && point.X <= right)
            {
                selectedSnippet = i;
                return selectedSnippet;
            }
        }
        
        for (var i = 0; i < Snippets.Count; i++)
        {
            if (!Snippets[i].NotDownloaded)
                continue;

            var left = GraphAreaLeft + TimeToPosition(ViewStartTime, Snippets[i].StartTime);
            var right = GraphAreaLeft + TimeToPosition(ViewStartTime, Snippets[i].EndTime);

            if (point.X >= left && point.X <= right)
            {
                selectedSnippet = i;
                return selectedSnippet;
            }
        }

        var closestIndex = -1;
        var minDistance = double.MaxValue;

        for (var i = 0; i < Snippets.Count; i++)
        {
            double left = GraphAreaLeft + TimeToPosition(ViewStartTime, Snippets[i].StartTime);
            double right = GraphAreaLeft + TimeToPosition(ViewStartTime, Snippets[i].EndTime);

            left -= 5;
            right += 5;

            if (point.X >= left && point.X <= right)
            {
                var distance = Math.Min(point.X - left, right - point.X);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    closestIndex = i;
                }
            }
        }

        if (closestIndex >= 0)
        {
            selectedSnippet = closestIndex;
        }

        return selectedSnippet;
    }

    /// <summary>
    /// Converts an x position to a time by adding X times the seconds per pixel to the view start;
    /// the fraction of X is dropped.
    /// </summary>
    public DateTime GetJumpTime(Point point)
    {
        return PositionToTime(ViewStartTime, (int) point.X);
    }

    /// <summary>
    /// Paints are cached per colour, and the Colour is converted with its explicit SKColor cast.
    /// </summary>
    private SKPaint GetMarkerBrush(Colour colour)
    {
        if (!markerBrushes.ContainsKey(colour))
            markerBrushes.Add(colour, new SKPaint{Style = SKPaintStyle.Fill, Color = (SKColor) colour, IsAntialias = true});
            
        return markerBrushes[colour];
    }

    /// <summary>
    /// Returns, in list order, the snippets overlapping start to end with both boundaries
    /// inclusive; the result is empty when Snippets is null.
    /// </summary>
    public AudioSnippet[] GetSnippetsFromDate(DateTime start, DateTime end)
    {
        var list = new List<AudioSnippet>();

        if (Snippets != null)
        {
            for (var i = 0; i < Snippets.Count; i++)
            {
                
                if (Snippets[i].EndTime < start)
                    continue;
                if (Snippets[i].StartTime > end)
                    continue;

                list.Add(Snippets[i]);
            }
        }

        return list.ToArray();
    }

    /// <summary>
    /// Uses the same overlap test but returns indexes into Snippets and skips snippets flagged
    /// NotDownloaded; snippets flagged NotAvailable are still included.
    /// </summary>
    public int[] GetAvailableSnippetsIndexFromDate(DateTime start, DateTime end)
    {
        var list = new List<int>();

        if (Snippets != null)
        {
            for (var i = 0; i < Snippets.Count; i++)
            {
                
                if (Snippets[i].EndTime < start)
                    continue;
                if (Snippets[i].StartTime > end)
                    continue;
                if (Snippets[i].NotDownloaded)
                    continue;

                list.Add(i);
            }
        }

        return list.ToArray();
    }

    /// <summary>
    /// Position is in pixels from refTime, e.g. at 0.154 s per pixel, position 195 is about 30 s
    /// after it.
    /// </summary>
    public DateTime PositionToTime(DateTime refTime, int position)
    {
        return refTime.AddSecondsAccurately(position * SamplesPerPixel);
    }

    /// <summary>
    /// Inverse of PositionToTime, truncated toward zero, with times before refTime giving negative
    /// positions; e.g. 30 s into a 60 s view over 390 px is pixel 195.
    /// </summary>
    public int TimeToPosition(DateTime refTime, DateTime time)
    {
        return (int)(time.Subtract(refTime).TotalSeconds / SamplesPerPixel);
    }

    /// <summary>
    /// View seconds times the rate, divided by the width; with REFERENCE_SAMPLE_RATE this is
    /// seconds per pixel.
    /// </summary>
    private double GetSamplesPerPixel(double sampleRate)
    {
        return ViewEndTime.Subtract(ViewStartTime).TotalSeconds * sampleRate / GraphAreaWidth;
    }

    /// <summary>
    /// Reciprocal of GetSamplesPerPixel, used by Draw as the x spacing of thumbnail points one
    /// second apart.
    /// </summary>
    private double GetPixelsPerSample(double sampleRate)
    {
        var dist = ViewEndTime.Subtract(ViewStartTime).TotalSeconds;
        return GraphAreaWidth / (dist * sampleRate);
    }
}
