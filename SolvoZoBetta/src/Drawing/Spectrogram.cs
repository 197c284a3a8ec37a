/*
 * Renders a time history of octave or third-octave band levels as a colored spectrogram bitmap
 * with time and frequency axes, and keeps the visible time window. Assigning SourceData computes
 * the auto-scale limits, the overall data time span, optional block joining, the band layout and
 * the frequency-weighting correction. DrawBitmap recomputes per-block approximations only when the
 * view or weighting has changed since the last render, then paints every visible band sample as
 * bicubically interpolated sub-rectangles and draws the border and axes. Shift, ShiftPrevious,
 * Centre, Zoom, ZoomPoint and Pan all end in Shift, which records the prior window. SourceData
 * must be assigned before FrequencyWeighting is changed, because the correction lookup reads the
 * series type.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Extra;
using SolvoZo.Squid.Languages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;

namespace SolvoZo.Betta.Drawing
{
    /// <summary>
    /// Holds the view window, the color scale and the layout geometry that all drawing and
    /// navigation members share; rows are band indexes and columns are time samples of each block.
    /// </summary>
    public class Spectrogram
    {
        #region Constants
        /// <summary>
        /// Pixel margins between the bitmap edge and the drawing area on each side.
        /// </summary>
        private const int TOP_OFFSET = 5;
        private const int LEFT_OFFSET = 5;
        private const int RIGHT_OFFSET = 5;
        private const int BOTTOM_OFFSET = 5;
        /// <summary>
        /// Bounds that CalculateAutoAxisMinMax clamps the automatic scale to, in the same units as
        /// the block values.
        /// </summary>
        private const float AUTOSCALE_LIMIT_MIN = 0F;
        private const float AUTOSCALE_LIMIT_MAX = 140F;
        /// <summary>
        /// Space reserved for tick labels, used only while the matching ShowYAxisTicks or
        /// ShowXAxisTicks flag is set.
        /// </summary>
        private const int DEFAULT_YAXIS_WIDTH = 35;
        private const int DEFAULT_XAXIS_HEIGHT = 30;
        /// <summary>
        /// Caps on how many interpolated sub-rectangles one sample cell is split into along each
        /// axis, which bounds the FillRectangle calls per cell at 100.
        /// </summary>
        private const int INTERPOLATE_MAX_STEP_X = 10;
        private const int INTERPOLATE_MAX_STEP_Y = 10;

        #endregion

        #region Fields
        /// <summary>
        /// The constructor sets these to stock black objects, so Dispose leaves them alone.
        /// </summary>
        private readonly Pen AXIS_PEN;
        private readonly Brush LABEL_BRUSH;

        /// <summary>
        /// Third-octave layout with 36 rows; each label Index counts rows from the top of the
        /// graph, so Index 0 marks the top row, which holds the highest band because bands are
        /// drawn bottom-up.
        /// </summary>
        private readonly Config CONFIG_THIRD_OCTAVE = new()
        {
            BandCount = 36,
            Labels =
            [
                new()
                {
                    Name = "20 kHz",
                    Index = 0,
                },
                new()
                {
                    Name = "2 kHz",
                    Index = 10,
                },
                new()
                {
                    Name = "200 Hz",
                    Index = 20,
                },
                new()
                {
                    Name = "20 Hz",
                    Index = 30,
                }
            ]
        };
        /// <summary>
        /// Octave layout with 10 band rows and 16 kHz at the top row.
        /// </summary>
        private readonly Config CONFIG_OCTAVE = new()
        {
            BandCount = 10,
            Labels =
            [
                new()
                {
                    Name = "16 kHz",
                    Index = 0,
                },
                new()
                {
                    Name = "1 kHz",
                    Index = 4,
                },
                new()
                {
                    Name = "125 Hz",
                    Index = 7,
                }
            ]
        };

        /// <summary>
        /// Stays null until SourceData is assigned; DrawBitmap treats null as nothing to draw.
        /// </summary>
        private SpectrogramSeries sourceData;
        /// <summary>
        /// The window before the last Shift or Zoom change, which ShiftPrevious returns to.
        /// </summary>
        private DateTime previousStartTime;
        private DateTime previousEndTime;
        /// <summary>
        /// The view bounds the block approximations were last computed for, compared in DrawBitmap
        /// to skip recomputing them.
        /// </summary>
        private DateTime renderStartTime;
        private DateTime renderEndTime;
        /// <summary>
        /// Default fixed color-scale limits, used whenever AutoScale is off.
        /// </summary>
        private float fixedScaleMin = 40;
        private float fixedScaleMax = 90;
        /// <summary>
        /// Chosen from the series type each time SourceData is assigned; the constructor starts
        /// with the third-octave layout.
        /// </summary>
        private Config graphConfig;

        /// <summary>
        /// The active weighting and the weighting the approximations were last computed under,
        /// compared in DrawBitmap.
        /// </summary>
        private FrequencyWeighting _frequencyWeighting;
        private FrequencyWeighting prevFreqWeightingRender;

        /// <summary>
        /// autoScaleMin and autoScaleMax are filled by CalculateAutoAxisMinMax and copied to
        /// ScaleMin and ScaleMax by SetScale when AutoScale is on.
        /// </summary>
        private bool autoScale;
        private float autoScaleMin;
        private float autoScaleMax;

        /// <summary>
        /// Lookup tables of precomputed brushes; InitScaleBrushes fills the gray table with 256
        /// entries and the color table with 1024.
        /// </summary>
        private bool grayScale;
        private List<SolidBrush> colorBrushes;
        private List<SolidBrush> grayScaleBrushes;
        #endregion

        /// <summary>
        /// Releases the GDI bitmap handle that DrawBitmapSource obtains from GetHbitmap.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        #region Properties
        public Font AxisFont { get; set; }
        public Font LabelFont { get; set; }
        public bool ShowXAxisTicks { get; set; }
        public bool ShowYAxisTicks { get; set; }
        public bool ShowBorder { get; set; }
        /// <summary>
        /// Read only in the SourceData setter, so changing it takes effect on the next assignment
        /// of SourceData.
        /// </summary>
        public bool LinkCloseBlocks { get; set; }

        public SpectrogramSeries SourceData
        {
            get
            {
                return sourceData;
            }
            set
            {
                // Every step below reads the new series, so the value must not be null. The auto
                // limits are computed first so that SetScale can pick them up when AutoScale is
                // on.
                sourceData = value;
                CalculateAutoAxisMinMax();
                SetScale();
                // Runs before the optional overlap and gap handling, so DataStartTime and
                // DataEndTime come from the blocks as they were assigned.
                CalculateDataStartEndTimes();

                if (LinkCloseBlocks)
                {
                    sourceData.RemoveOverlaps();
                    sourceData.FillGaps(Graph.MAX_BLOCK_GAP);
                }

                // Any type string other than "ThirdOctave" selects the octave layout.
                if (sourceData.Type == "ThirdOctave")
                {
                    graphConfig = CONFIG_THIRD_OCTAVE;
                }
                else
                {
                    graphConfig = CONFIG_OCTAVE;
                }

                // Runs last because the correction table depends on the series type.
                GetFWCorrection();
            }
        }
        public DateTime DataStartTime { get; set; }
        public DateTime DataEndTime { get; set; }
        /// <summary>
        /// Set only through Shift, so every navigation member passes through its range checks.
        /// </summary>
        public DateTime ViewStartTime { get; private set; }
        public DateTime ViewEndTime { get; private set; }
        /// <summary>
        /// Visible span in seconds; zero until a window has been set, since both bounds start at
        /// the default DateTime.
        /// </summary>
        public double ViewWidth
        {
            get
            {
                return ViewEndTime.Subtract(ViewStartTime).TotalSeconds;
            }
        }
        public double DataLength
        {
            get
            {
                return DataEndTime.Subtract(DataStartTime).TotalSeconds;
            }
        }
        /// <summary>
        /// Per-band offsets added to each value in FillInterpolateArray, indexed by band row, so
        /// its length must cover the series band count.
        /// </summary>
        public double[] CurrentFreqWeightingCorrection { get; private set; }
        public FrequencyWeighting FrequencyWeighting
        {
            get
            {
                return _frequencyWeighting;
            }
            set
            {
                // Only a real change updates the correction and raises the event; DrawBitmap then
                // sees the difference from prevFreqWeightingRender and recomputes approximations.
                if (_frequencyWeighting != value)
                {
                    _frequencyWeighting = value;
                    GetFWCorrection();
                    InvokeFrequencyWeightingChanged();
                }
            }
        }
        public double SamplesPerPixel
        {
            get
            {
                // With a rate of 1 this is seconds of view per graph pixel; for a 600 s view on a
                // 600-pixel graph it is 1.0, and TimeToPosition and PositionToTime both use it.
                return GetSamplesPerPixel(1.0);
            }
        }

        public bool AutoScale
        {
            get
            {
                return autoScale;
            }
            set
            {
                // Switching modes swaps ScaleMin and ScaleMax between the automatic and fixed
                // limits before listeners are told.
                if (autoScale != value)
                {
                    autoScale = value;
                    SetScale();

                    InvokeScaleChanged();
                }
            }
        }
        /// <summary>
        /// The limits actually used to map values onto the color table; only SetScale writes them.
        /// </summary>
        public float ScaleMin { get; private set; }
        public float ScaleMax { get; private set; }
        public float FixedScaleMin
        {
            get { return fixedScaleMin; }
            set
            {
                // Listeners hear of the new limit only when the value differs, and SetScale
                // refreshes ScaleMin and ScaleMax only if AutoScale is off.
                if (fixedScaleMin != value)
                {
                    fixedScaleMin = value;
                    SetScale();

                    InvokeScaleChanged();
                }
                else
                {
                    fixedScaleMin = value;
                }
            }
        }
        public float FixedScaleMax
        {
            get { return fixedScaleMax; }
            set
            {
                if (fixedScaleMax != value)
                {
                    fixedScaleMax = value;
                    SetScale();

                    InvokeScaleChanged();
                }
                else
                {
                    fixedScaleMax = value;
                }
            }
        }
        /// <summary>
        /// Written by DrawXAxis, so it holds the tick spacing in seconds of the most recently drawn
        /// bitmap.
        /// </summary>
        public double XAxisInterval { get; private set; }

        public bool GrayScale
        {
            get
            {
                return grayScale;
            }
            set
            {
                // No brush tables are rebuilt; GetColorBrush reads the flag at draw time, so the
                // next DrawBitmap uses the other table.
                if (grayScale != value)
                {
                    grayScale = value;

                    InvokeGrayScaleChanged();
                }
            }
        }
        /// <summary>
        /// Read by GenerateApproximateData; when false every block draws its raw values.
        /// </summary>
        public bool ApproximationEnabled { get; set; }

        /// <summary>
        /// Size of the whole bitmap in pixels; DrawBitmap returns a 1x1 blank bitmap while either
        /// is zero.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }

        public int DrawAreaLeft
        {
            get { return LEFT_OFFSET; }
        }
        public int DrawAreaTop
        {
            get { return TOP_OFFSET; }
        }
        public int DrawAreaWidth
        {
            // For example a Width of 800 gives a drawing area 790 pixels wide from x 5 to x 795.
            get { return Width - LEFT_OFFSET - RIGHT_OFFSET; }
        }
        public int DrawAreaHeight
        {
            get { return Height - TOP_OFFSET - BOTTOM_OFFSET; }
        }
        public int DrawAreaRight
        {
            get { return DrawAreaLeft + DrawAreaWidth; }
        }
        public int DrawAreaBottom
        {
            get { return DrawAreaTop + DrawAreaHeight; }
        }

        // Y Axis
        public int YAxisWidth
        {
            // The Y axis takes 35 pixels only when ticks are shown; otherwise the graph area
            // starts at the drawing area's left edge.
            get
            {
                if (ShowYAxisTicks)
                {
                    return DEFAULT_YAXIS_WIDTH;
                }
                else
                {
                    return 0;
                }
            }
        }

        public int XAxisHeight
        {
            // The X axis takes 30 pixels at the bottom only when ticks are shown.
            get
            {
                if (ShowXAxisTicks)
                {
                    return DEFAULT_XAXIS_HEIGHT;
                }
                else
                {
                    return 0;
                }
            }
        }

        //내부 그래프 영역을 제외한 여백을 뺀 실제 데이터 영역
        public int GraphAreaLeft
        {
            // For an 800 by 400 bitmap with both axes shown, the graph area is x 40 to 795 (755
            // wide) and y 5 to 365 (360 high).
            get { return DrawAreaLeft + YAxisWidth; }
        }
        public int GraphAreaTop
        {
            get { return DrawAreaTop; }
        }
        public int GraphAreaWidth
        {
            get { return DrawAreaWidth - YAxisWidth; }
        }
        public int GraphAreaHeight
        {
            get { return DrawAreaHeight - XAxisHeight; }
        }
        public int GraphAreaRight
        {
            get { return GraphAreaLeft + GraphAreaWidth; }
        }
        public int GraphAreaBottom
        {
            get { return GraphAreaTop + GraphAreaHeight; }
        }
        #endregion

        /// <summary>
        /// The three events carry no arguments, so handlers read the current properties themselves.
        /// </summary>
        public delegate void ScaleChangedEventHandler();
        public event ScaleChangedEventHandler ScaleChanged;
        private void InvokeScaleChanged()
        {
            // Each Invoke method calls its handlers on the current thread and does nothing when
            // none are attached.
            if (ScaleChanged != null)
            {
                ScaleChanged();
            }
        }

        public delegate void GrayScaleChangedEventHandler();
        public event GrayScaleChangedEventHandler GrayScaleChanged;
        private void InvokeGrayScaleChanged()
        {
            if (GrayScaleChanged != null)
            {
                GrayScaleChanged();
            }
        }

        public delegate void FrequencyWeightingChangedEventHandler();
        public event FrequencyWeightingChangedEventHandler FrequencyWeightingChanged;
        private void InvokeFrequencyWeightingChanged()
        {
            if (FrequencyWeightingChanged != null)
            {
                FrequencyWeightingChanged();
            }
        }

        #region Constructors & Destructors
        public Spectrogram()
        {
            this.sourceData = null;

            // Both fields already default to false, so these setters see no change and raise no
            // event.
            this.AutoScale = false;
            this.ShowBorder = true;
            this.ShowXAxisTicks = true;
            this.ShowYAxisTicks = true;

            this.GrayScale = false;
            this.graphConfig = CONFIG_THIRD_OCTAVE;
            this.ApproximationEnabled = true;
            this.LinkCloseBlocks = false;

            // Both fonts belong to this instance and are released in Dispose.
            this.LabelFont = new Font("Segoe UI", (float)13, FontStyle.Regular, GraphicsUnit.Pixel);
            this.AxisFont = new Font("Segoe UI", (float)11, FontStyle.Regular, GraphicsUnit.Pixel);

            AXIS_PEN = Pens.Black;
            LABEL_BRUSH = Brushes.Black;

            // Assigned through the field, because the property setter would call GetFWCorrection,
            // which reads the still-null SourceData.
            _frequencyWeighting = FrequencyWeighting.Z;

            prevFreqWeightingRender = _frequencyWeighting;

            // Matches the default Z weighting and third-octave layout until SourceData is
            // assigned.
            CurrentFreqWeightingCorrection = OctaveHelper.Z_WEIGHTING_THIRD;

            colorBrushes = new List<SolidBrush>(256);
            grayScaleBrushes = new List<SolidBrush>(1024);

            // The tables depend only on the fixed color ramps, so they are built once here.
            InitScaleBrushes();
        }

        /// <summary>
        /// Must be called explicitly; it releases every table brush and whichever fonts are
        /// currently assigned, including fonts set from outside.
        /// </summary>
        public void Dispose()
        {
            foreach (var brush in colorBrushes)
                brush.Dispose();

            foreach (var brush in grayScaleBrushes)
                brush.Dispose();

            LabelFont.Dispose();
            AxisFont.Dispose();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Replaces only the data bounds that navigation clamps against; the blocks and the view
        /// window are untouched.
        /// </summary>
        public void OverwriteDataTimes(DateTime newStartTime, DateTime newEndTime)
        {
            DataStartTime = newStartTime;
            DataEndTime = newEndTime;
        }

        private void Spectrogram_AutoScaleChanged()
        {
            SetScale();
        }

        private void Spectrogram_FixedScaleChanged()
        {
            SetScale();
        }

        /// <summary>
        /// Copies either the automatic or the fixed limits into ScaleMin and ScaleMax; callers run
        /// it after any change to the mode or to a limit.
        /// </summary>
        private void SetScale()
        {
            if (AutoScale)
            {
                ScaleMin = autoScaleMin;
                ScaleMax = autoScaleMax;
            }
            else
            {
                ScaleMin = fixedScaleMin;
                ScaleMax = fixedScaleMax;
            }
        }

        /// <summary>
        /// Maps 0..1 onto a blue, cyan, green, yellow, red ramp with one channel changing in each
        /// quarter. For example 0.6 falls in the third quarter: r = 4 * 0.1 = 0.4, giving (102,
        /// 255, 0).
        /// </summary>
        private Color GetColorFromPercent(double k)
        {
            if (k < 0)
            {
                k = 0;
            }

            if (k > 1)
            {
                k = 1;
            }

            double r = 0, g = 0, b = 0;
            if (k < 0.25)
            {
                r = 0;
                g = 4 * k;
                b = 1;
            }
            else if (k < 0.5)
            {
                r = 0;
                g = 1;
                b = 1 - 4 * (k - 0.25);
            }
            else if (k < 0.75)
            {
                r = 4 * (k - 0.5);
                g = 1;
                b = 0;
            }
            else
            {
                r = 1;
                g = 1 - 4 * (k - 0.75);
                b = 0;
            }
            // Each channel is truncated to a byte, so 1.0 gives 255 and 0.999 gives 254.
            byte R = (byte)(r * 255);
            byte G = (byte)(g * 255);
            byte B = (byte)(b * 255);

            return Color.FromArgb(R, G, B);
        }

        /// <summary>
        /// Clamps k and maps it to a gray level running from white at 0 to black at 1; 0.5 gives
        /// 127.
        /// </summary>
        private Color GetGrayFromPercent(double k)
        {
            if (k < 0)
            {
                k = 0;
            }

            if (k > 1)
            {
                k = 1;
            }

            byte R = (byte)((1 - k) * 255);
            return Color.FromArgb(R, R, R);
        }

        /// <summary>
        /// Samples both ramps at i/256 and i/1024, so the last entries sit just short of the ramp
        /// ends.
        /// </summary>
        private void InitScaleBrushes()
        {
            grayScaleBrushes.Clear();
            colorBrushes.Clear();

            for (int i = 0; i < 256; i++)
            {
                grayScaleBrushes.Add(new SolidBrush(this.GetGrayFromPercent(i / (double)256)));
            }

            for (int i = 0; i < 1024; i++)
            {
                colorBrushes.Add(new SolidBrush(this.GetColorFromPercent(i / (double)1024)));
            }
        }

        /// <summary>
        /// Clamps k to 0..1 and truncates k times the last index; in color mode 0.5 selects entry
        /// 511 of 1023, and values outside the scale saturate at the first or last entry.
        /// </summary>
        private SolidBrush GetColorBrush(double k)
        {
            if (k < 0)
            {
                k = 0;
            }

            if (k > 1)
            {
                k = 1;
            }

            if (this.GrayScale)
            {
                return grayScaleBrushes[(int)(k * (grayScaleBrushes.Count - 1))];
            }
            else
            {
                return colorBrushes[(int)(k * (colorBrushes.Count - 1))];
            }
        }

        public Bitmap DrawBitmap()
        {
            // With no data or a zero size, returns a blank bitmap, at least one pixel each way,
            // without drawing.
            if (SourceData == null || SourceData.Blocks.Count == 0 || Width == 0 || Height == 0)
            {
                // Both sides are at least one pixel, because a Bitmap cannot be zero sized.
                return new Bitmap(Math.Max(Width, 1), Math.Max(Height, 1));
            }

            // Approximations are stored on the blocks, so they are rebuilt only when the view
            // bounds or the weighting differ from the last render.
            if (renderStartTime != ViewStartTime ||
                renderEndTime != ViewEndTime ||
                prevFreqWeightingRender != FrequencyWeighting)
            {
                GenerateApproximateData();
                renderStartTime = ViewStartTime;
                renderEndTime = ViewEndTime;
                prevFreqWeightingRender = FrequencyWeighting;
            }

            Bitmap bmp = new Bitmap(Width, Height);
            Graphics gfx = Graphics.FromImage(bmp);
            gfx.Clear(Color.White);
            gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Light gray shows through wherever no block covers the view.
            gfx.FillRectangle(Brushes.LightGray, GraphAreaLeft, GraphAreaTop, GraphAreaWidth, GraphAreaHeight);

            // Values map to 0..1 as (value - ScaleMin) / vRange; with limits 40 and 90, a value of
            // 65 maps to 0.5.
            float vRange = ScaleMax - ScaleMin;

            Stopwatch watch = new Stopwatch();
            watch.Start();

            // Pixel height of one band row; 360 pixels over 36 bands gives 10.
            float yScale = (float)GraphAreaHeight / (float)graphConfig.BandCount;

            float prevRight = 0;
            // Blocks without data are skipped, leaving the gray background in their span.
            foreach (OctaveTimeHistoryBlock block in SourceData.FindBlocks(ViewStartTime, ViewEndTime))
            {
                if (block.HasData)
                {
                    // Returns the block's pixel offset from the view start, pixels per sample, the
                    // table to draw (raw or approximated), and the first visible column and column
                    // count.
                    GetDrawingParameters(block, out int drawStartPosition, out int drawStartIndex, out int samplesCount, out double tempXScale, out IList<IList<float>> data);
                    float xScale = (float)tempXScale;
                    float interpolateStepX;
                    // Splits a cell into as many sub-columns as it has whole pixels, capped at 10
                    // and never fewer than 1; an xScale of 4.7 gives 4 sub-columns 1.175 pixels
                    // wide. The Y split below follows the same rule, so 10-pixel rows get 10
                    // sub-rows.
                    if (xScale > 1)
                    {
                        if (xScale < INTERPOLATE_MAX_STEP_X)
                        {
                            interpolateStepX = (int)xScale;
                        }
                        else
                        {
                            interpolateStepX = INTERPOLATE_MAX_STEP_X;
                        }
                    }
                    else
                    {
                        interpolateStepX = 1;
                    }

                    float interpolateStepY;
                    if (yScale > 1)
                    {
                        if (yScale < INTERPOLATE_MAX_STEP_Y)
                        {
                            interpolateStepY = (int)yScale;
                        }
                        else
                        {
                            interpolateStepY = INTERPOLATE_MAX_STEP_Y;
                        }
                    }
                    else
                    {
                        interpolateStepY = 1;
                    }

                    for (int i = 0; i < data.Count; ++i)
                    {
                        for (int j = 0; j < samplesCount; ++j)
                        {
                            var windowPos = j + drawStartIndex;
                            // Collects the 4x4 neighbourhood around this band and sample, with
                            // weighting corrections added, so each sub-rectangle can be
                            // interpolated from it.
                            var correctedData = FillInterpolateArray(data, i, windowPos, CurrentFreqWeightingCorrection);

                            RectangleF rect = new();
                            for (float y = 0; y < yScale; y += yScale / interpolateStepY)
                            {
                                for (float x = 0; x < xScale; x += xScale / interpolateStepX)
                                {
                                    // x / xScale and y / yScale give the position inside the cell
                                    // in 0..1; at 0,0 the result is the band above this sample,
                                    // and moving right and down it reaches the next sample and
                                    // this band.
                                    double val = (bicubicInterpolate(correctedData, x / xScale, y / yScale) - ScaleMin) / vRange;

                                    rect.X = drawStartPosition + j * xScale + GraphAreaLeft + x;
                                    // Band i is drawn at row BandCount - 1 - i, so band 0 sits at
                                    // the bottom and higher bands rise toward the top.
                                    rect.Y = (graphConfig.BandCount - 1 - i) * yScale + GraphAreaTop + y;
                                    rect.Width = xScale / interpolateStepX;
                                    rect.Height = yScale / interpolateStepY;

                                    // On the first sub-column of a block, a gap of under 2 pixels
                                    // to the previous block's right edge is closed by widening
                                    // this rectangle to the left.
                                    if (j == 0 && x == 0 && prevRight > 0)
                                    {
                                        float diff = rect.X - prevRight;
                                        if (diff < 2 && diff > 0)
                                        {
                                            rect.X -= diff;
                                            rect.Width += diff;
                                        }
                                    }

                                    // Every sub-rectangle of the last sample in the last band
                                    // updates this, so the final value is the right edge of the
                                    // block's last drawn cell.
                                    if (i == data.Count - 1 && j == samplesCount - 1)
                                    {
                                        prevRight = rect.X + rect.Width;
                                    }

                                    // Blocks that start before the view or end after it produce
                                    // rectangles outside the graph area, which are trimmed here.
                                    this.CropRectangle(ref rect);

                                    gfx.FillRectangle(GetColorBrush(val), rect);
                                }
                            }
                        }
                    }
                }
            }
            watch.Stop();
            Console.WriteLine("Rendering: " + watch.Elapsed.ToString());

            DrawBorder(gfx);

            // X Axis
            double wScale = (float)GetPixelsPerSample(1);
            // wScale is pixels per second, which CalculateAxisScale compares with its minimum tick
            // spacing.
            DrawXAxis(wScale, gfx);

            DrawYAxis(gfx);

            gfx.Dispose();

            return bmp;
        }

        /// <summary>
        /// Moves an edge that lies outside the graph area back onto it and shortens the size by the
        /// same amount; the left and top checks take precedence over the right and bottom ones.
        /// </summary>
        private void CropRectangle(ref RectangleF rect)
        {
            // Left
            if (rect.X < GraphAreaLeft)
            {
                rect.Width -= GraphAreaLeft - rect.X;
                rect.X = GraphAreaLeft;
            }
            // Right
            else if (rect.X + rect.Width > GraphAreaRight)
            {
                rect.Width = GraphAreaRight - rect.X;
            }

            // Top
            if (rect.Y < GraphAreaTop)
            {
                rect.Height -= GraphAreaTop - rect.Y;
                rect.Y = GraphAreaTop;
            }

            // Bottom
            else if (rect.Y + rect.Height > GraphAreaBottom)
            {
                rect.Height = GraphAreaBottom - rect.Y;
            }
        }

        private void GetDrawingParameters(OctaveTimeHistoryBlock block, out int drawStartPosition, out int drawStartIndex, out int samplesCount, out double tempXScale, out IList<IList<float>> data)
        {
            // A block that starts before the view has its first visible column found from the view
            // start, and its pixel offset is adjusted by the skipped part so that drawing starts
            // at that column.
            bool cropStart = block.StartTime < ViewStartTime;
            int ViewStartTime_toBlock_StartPosition = this.TimeToPosition(ViewStartTime, block.StartTime);

            if (cropStart)
            {
                int shiftedPosition = (int)(Graph.TimeToIndex(ViewStartTime, block.StartTime, block.SampleRate) * block.SampleRateRatio * this.GetPixelsPerSample(1));
                drawStartPosition = ViewStartTime_toBlock_StartPosition - shiftedPosition;
            }
            else
            {
                drawStartPosition = ViewStartTime_toBlock_StartPosition;
            }

            // Pixels per sample at the block's own rate, so blocks with different rates share one
            // time axis.
            tempXScale = this.GetPixelsPerSample(block.SampleRate);

            data = block.ValuesTable;

            if (cropStart)
            {
                drawStartIndex = Graph.TimeToIndex(block.StartTime, ViewStartTime, block.SampleRate);
            }
            else
            {
                drawStartIndex = 0;
            }

            int block_endTime = Graph.TimeToIndex(block.StartTime, ViewEndTime, block.SampleRate);
            // An approximated table has fewer columns, so pixels per column grow and indexes
            // shrink by the same ratio; with a ratio of 4, index 400 becomes 100 and 0.25 pixels
            // per sample become 1.
            if (block.IsApproximating)
            {
                tempXScale *= block.ApproximationRatio;

                data = block.ApproxValuesTable;
                if (cropStart)
                {
                    drawStartIndex = (int)(drawStartIndex / block.ApproximationRatio);
                }

                block_endTime = (int)(block_endTime / block.ApproximationRatio);
            }

            if (drawStartIndex < 0)
            {
                Debugger.Break();
            }

            // Both indexes are clamped to the table's columns, and the count is inclusive: first
            // 100 and last 399 give 300 samples. A last index below the first gives a count of
            // zero or less, so nothing is drawn.
            drawStartIndex = Math.Min(Math.Max(drawStartIndex, 0), data[0].Count - 1);
            block_endTime = Math.Min(block_endTime, data[0].Count - 1);

            samplesCount = block_endTime - drawStartIndex + 1;
        }

        /// <summary>
        /// The same index calculation over raw values between any two times, without pixel data or
        /// approximation; export and level recalculation use it.
        /// </summary>
        private static void GetDrawingParameters(OctaveTimeHistoryBlock block, DateTime startTime, DateTime endTime, out int drawStartIndex, out int samplesCount)
        {

            if (block.StartTime < startTime)
            {
                drawStartIndex = Graph.TimeToIndex(block.StartTime, startTime, block.SampleRate);
            }
            else
            {
                drawStartIndex = 0;
            }

            int blockDataSampleLength = Graph.TimeToIndex(block.StartTime, endTime, block.SampleRate);

            drawStartIndex = Math.Min(Math.Max(drawStartIndex, 0), block.ValuesTable[0].Count - 1);
            blockDataSampleLength = Math.Min(blockDataSampleLength, block.ValuesTable[0].Count - 1);

            samplesCount = blockDataSampleLength - drawStartIndex + 1;
        }

        /// <summary>
        /// Outlines the graph area, not the axis margins; skipped when ShowBorder is false.
        /// </summary>
        private void DrawBorder(Graphics gfx)
        {
            if (!ShowBorder)
            {
                return;
            }
            gfx.DrawLine(AXIS_PEN, new PointF(GraphAreaLeft, GraphAreaTop), new PointF(GraphAreaRight, GraphAreaTop)); // top
            gfx.DrawLine(AXIS_PEN, new PointF(GraphAreaRight, GraphAreaTop), new PointF(GraphAreaRight, GraphAreaBottom)); // right
            gfx.DrawLine(AXIS_PEN, new PointF(GraphAreaRight, GraphAreaBottom), new PointF(GraphAreaLeft, GraphAreaBottom)); // bottom
            gfx.DrawLine(AXIS_PEN, new PointF(GraphAreaLeft, GraphAreaBottom), new PointF(GraphAreaLeft, GraphAreaTop)); // left
        }

        /// <summary>
        /// Places ticks from axisOffset every axisInterval seconds across the view at left + wScale
        /// * seconds, labelling each with seconds measured from DataStartTime.
        /// </summary>
        private void DrawXAxis(double wScale, Graphics gfx)
        {
            if (!ShowXAxisTicks)
            {
                return;
            }

            double axisInterval;
            double axisOffset;
            string label;
            AxisValue axisValueCreator;
            double dataStartPosition = (ViewStartTime - DataStartTime).TotalSeconds;
            CalculateAxisScale(wScale, out axisInterval, out axisOffset, out label, out axisValueCreator);
            SizeF labelSize = gfx.MeasureString(label, LabelFont);

            XAxisInterval = axisInterval;
            try
            {
                // An arithmetic exception stops the remaining ticks, and the captions below are
                // still drawn.
                for (double val = axisOffset; val <= ViewWidth; val += axisInterval)
                {
                    string valString = axisValueCreator(dataStartPosition + val);
                    int pos = this.GraphAreaLeft + (int)(wScale * val);

                    gfx.DrawLine(AXIS_PEN, pos, GraphAreaBottom, pos, BOTTOM_OFFSET + GraphAreaBottom);
                    gfx.DrawString(valString, AxisFont, LABEL_BRUSH, pos - gfx.MeasureString(valString, AxisFont).Width + 5, GraphAreaBottom + 5);
                }
            }
            catch (ArithmeticException) { }

            // A DataStartTime at the default value means no data bounds are set; in that case only
            // the axis caption is drawn, centred on the graph width.
            if (DataStartTime != DateTime.MinValue)
            {
                string dataStartString = ViewStartTime.ToString();
                string dataEndString = ViewEndTime.ToString();

                SizeF dataStartSize = gfx.MeasureString(dataStartString, LabelFont);
                SizeF dataEndSize = gfx.MeasureString(dataEndString, LabelFont);

                // The view start and end times go in the bottom corners, and the caption is placed
                // in the space between them.
                gfx.DrawString(dataStartString, LabelFont, LABEL_BRUSH, GraphAreaLeft, Height - labelSize.Height);
                gfx.DrawString(dataEndString, LabelFont, LABEL_BRUSH, DrawAreaWidth - dataEndSize.Width, Height - labelSize.Height);

                float space = DrawAreaWidth - dataEndSize.Width - (GraphAreaLeft + dataStartSize.Width);
                gfx.DrawString(label, LabelFont, LABEL_BRUSH, GraphAreaLeft + dataEndSize.Width + (space / 2) - labelSize.Width / 2, Height - labelSize.Height);
            }
            else
            {
                gfx.DrawString(label, LabelFont, LABEL_BRUSH, (GraphAreaWidth / 2) - labelSize.Width / 2, Height - labelSize.Height);
            }
        }

        /// <summary>
        /// Draws one tick and name for each layout label, at the label's row from the top of the
        /// graph area.
        /// </summary>
        private void DrawYAxis(Graphics gfx)
        {
            if (!ShowYAxisTicks)
            {
                return;
            }
            try
            {
                foreach (FreqLabel label in graphConfig.Labels)
                {
                    string labelText = label.Name;
                    // The row height uses integer division; 360 pixels over 36 bands gives 10, so
                    // the 2 kHz label at Index 10 lands 100 pixels below the top.
                    int pos = GraphAreaTop + label.Index * (GraphAreaHeight / graphConfig.BandCount);

                    gfx.DrawLine(AXIS_PEN, GraphAreaLeft - 5, pos, GraphAreaLeft, pos);
                    gfx.DrawString(labelText, AxisFont, LABEL_BRUSH, YAxisWidth - gfx.MeasureString(labelText, AxisFont).Width, pos - 5);
                }
            }
            catch (ArithmeticException) { }
        }

        /// <summary>
        /// Walks a ladder of 0.1 s, 1, 5, 10 and 30 s, 1, 5, 10 and 30 min, 1, 2, 4, 6 and 12 h and
        /// one day, stopping at the first step at least 60 pixels wide. At 2 pixels per second: 0.1
        /// s is 0.2 px, 1 s is 2, 5 s is 10, 10 s is 20, and 30 s is 60, so 30 s is chosen.
        /// </summary>
        private void CalculateAxisScale(double wScale, out double axisInterval, out double axisOffset, out string label, out AxisValue axisValueCreator)
        {
            int minAxisSize = 60;

            // sec * 0.1
            axisOffset = 0;
            label = Language.Time;
            axisInterval = 0.1;
            // Tick functions receive seconds since DataStartTime and return time-of-day text; this
            // finest step keeps a fractional part.
            axisValueCreator = (val) =>
            {
                DateTime dt = DataStartTime;
                dt = dt.AddSeconds(val);

                return Converter.TimeSpanToString(dt.TimeOfDay, 1, true);
            };

            if (wScale * axisInterval < minAxisSize)
            {
                // sec * 1
                axisInterval = 1;
                if (axisInterval < 1)
                {
                    axisInterval = 1;
                }
                // axisOffset moves the first tick onto a round clock value: at the 1 s step with
                // the view starting at .250 s, the first tick falls 0.75 s in.
                axisOffset = axisInterval - ViewStartTime.Millisecond / 1000.0f;
                axisValueCreator = (val) =>
                {
                    DateTime dt = DataStartTime;
                    dt = dt.AddSeconds(val);

                    TimeSpan span = dt.TimeOfDay;
                    // From the 1 s step up, milliseconds are dropped so labels show whole seconds.
                    span = span.Subtract(TimeSpan.FromMilliseconds(span.Milliseconds));
                    return span.ToString();
                };

                if (wScale * axisInterval < minAxisSize)
                {
                    // sec * 5
                    axisInterval = 5;
                    DateTime dt = ViewStartTime;
                    // At the 5 s step with the view starting at 12:00:07.250, the offset is 5 -
                    // (0.25 + 2) = 2.75 s, so the first tick falls on 12:00:10.
                    axisOffset = axisInterval - ((dt.Millisecond / 1000.0f) + (dt.Second % 5));

                    if (wScale * axisInterval < minAxisSize)
                    {
                        //sec * 10
                        axisInterval = 10;
                        axisOffset = axisInterval - ((dt.Millisecond / 1000.0f) + (dt.Second % 10));

                        if (wScale * axisInterval < minAxisSize)
                        {
                            //sec * 30
                            axisInterval = 30;
                            axisOffset = axisInterval - ((dt.Millisecond / 1000.0f) + (dt.Second % DEFAULT_XAXIS_HEIGHT));

                            if (wScale * axisInterval < minAxisSize)
                            {
                                //min * 1
                                axisInterval = 60;
                                axisOffset = axisInterval - ViewStartTime.Second;

                                if (wScale * axisInterval < minAxisSize)
                                {
                                    //min * 5
                                    axisInterval = 300;
                                    axisOffset = axisInterval - ViewStartTime.Second - ((dt.Minute % 5) * 60);

                                    if (wScale * axisInterval < minAxisSize)
                                    {
                                        //min * 10
                                        axisInterval = 600;
                                        axisOffset = axisInterval - ViewStartTime.Second - ((dt.Minute % 10) * 60);

                                        if (wScale * axisInterval < minAxisSize)
                                        {
                                            //min * 30
                                            axisInterval = 1800;
                                            axisOffset = axisInterval - ViewStartTime.Second - ((dt.Minute % DEFAULT_XAXIS_HEIGHT) * 60);

                                            if (wScale * axisInterval < minAxisSize)
                                            {
                                                //hour * 1
                                                axisInterval = 3600;
                                                axisOffset = axisInterval - ((ViewStartTime.Minute * 60) + ViewStartTime.Second);

                                                // The 2, 4, 6 and 12 hour steps keep the whole-hour
                                                // offset set by the 1 hour step.
                                                if (wScale * axisInterval < minAxisSize)
                                                {
                                                    //hour * 2
                                                    axisInterval = 7200;

                                                    if (wScale * axisInterval < minAxisSize)
                                                    {
                                                        //hour * 4
                                                        axisInterval = 14400;

                                                        if (wScale * axisInterval < minAxisSize)
                                                        {
                                                            //hour * 6
                                                            axisInterval = 21600;

                                                            if (wScale * axisInterval < minAxisSize)
                                                            {
                                                                //hour * 12
                                                                axisInterval = 43200;

                                                                if (wScale * axisInterval < minAxisSize)
                                                                {
                                                                    //day
                                                                    axisInterval = 86400;
                                                                    axisOffset = axisInterval - ((ViewStartTime.Hour * 3600) + (ViewStartTime.Minute * 60) + ViewStartTime.Second);
                                                                    axisValueCreator = (val) =>
                                                                    {
                                                                        DateTime dt = DataStartTime;
                                                                        dt = dt.AddSeconds(val);

                                                                        // At the day step labels show only the day of the
                                                                        // month.
                                                                        return dt.Day.ToString();
                                                                    };
                                                                    // Past the day step the interval doubles until ticks
                                                                    // are at least 20 pixels apart.
                                                                    while (wScale * axisInterval < 20)
                                                                    {
                                                                        axisInterval *= 2;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ignores windows that lie wholly outside the data or are empty or inverted; a window that
        /// only partly overlaps the data is accepted as given. The window being replaced is saved
        /// for ShiftPrevious.
        /// </summary>
        public void Shift(DateTime start, DateTime end)
        {
            if (start > DataEndTime || end < DataStartTime || end <= start)
            {
                return;
            }

            this.previousStartTime = this.ViewStartTime;
            this.previousEndTime = this.ViewEndTime;

            ViewStartTime = start;
            ViewEndTime = end;
        }

        /// <summary>
        /// Shift saves the current window first, so calling this twice toggles between the same two
        /// windows.
        /// </summary>
        public void ShiftPrevious()
        {
            Shift(previousStartTime, previousEndTime);
        }

        /// <summary>
        /// Keeps the current width and centres it on the time; the result is not clamped to the
        /// data, so Shift accepts it if it still overlaps the data.
        /// </summary>
        public void Centre(DateTime time)
        {
            if (time < DataStartTime || time > DataEndTime)
            {
                return;
            }

            DateTime s = time.AddSeconds(-(ViewWidth / 2));
            DateTime e = time.AddSeconds((ViewWidth / 2) + (ViewWidth % 2));
            Shift(s, e);
        }

        /// <summary>
        /// Centres first; the Zoom setter then shrinks or grows around the middle of the current
        /// view, so the time stays near the centre unless the new window hits a data edge.
        /// </summary>
        public void ZoomAndCentre(double zoom, DateTime time)
        {
            Centre(time);
            Zoom = zoom;
        }

        /// <summary>
        /// Keeps the given time at the same fraction of the view. With 1000 s of data at zoom 4 the
        /// width becomes 250 s; a view of 0..1000 around time 200 loses 750 s split 0.2 to 0.8,
        /// giving 150..400, where 200 is still a fifth of the way in.
        /// </summary>
        public void ZoomPoint(double zoom, DateTime time)
        {
            if (zoom < 1)
            {
                zoom = 1;
            }

            double factor = DataEndTime.Subtract(DataStartTime).TotalSeconds / zoom;
            double delta = ViewWidth - factor;

            double offsetLeft = time.Subtract(ViewStartTime).TotalSeconds;
            double offsetRight = ViewEndTime.Subtract(time).TotalSeconds;
            // A time on or outside the view edges gets equal weights, so the window shrinks evenly
            // on both sides.
            if (offsetLeft <= 0 || offsetRight <= 0)
            {
                offsetLeft = 1;
                offsetRight = 1;
            }

            double startTimeSeconds = ViewStartTime.Subtract(DataStartTime).TotalSeconds;
            double endTimeSeconds = ViewEndTime.Subtract(DataStartTime).TotalSeconds;

            DateTime s = DataStartTime.AddSeconds(startTimeSeconds + delta * (offsetLeft / (offsetLeft + offsetRight)));
            DateTime e = DataStartTime.AddSeconds(endTimeSeconds - delta * (offsetRight / (offsetLeft + offsetRight)));


            // The window is kept inside the data: if it is wider than the data it covers all of
            // it, otherwise it is moved back inside whichever edge it crossed.
            if (DataStartTime.AddSeconds(factor) > DataEndTime)
            {
                s = DataStartTime;
                e = DataEndTime;

            }
            else if (e > DataEndTime)
            {
                s = DataEndTime.AddSeconds(-factor);
                e = DataEndTime;
            }
            else if (s < DataStartTime)
            {
                s = DataStartTime;
                e = DataStartTime.AddSeconds(factor);
            }

            Shift(s, e);

        }

        public double Pan
        {
            get
            {
                // Seconds from the data start to the view start.
                return ViewStartTime.Subtract(DataStartTime).TotalSeconds;
            }
            set
            {
                // Negative values are ignored; a view that would pass the data end is moved back
                // to end there, keeping its width.
                if (value < 0)
                {
                    return;
                }

                DateTime start = DataStartTime.AddSeconds(value);
                DateTime end = start.AddSeconds(ViewWidth);
                if (end > DataEndTime)
                {
                    start = DataEndTime.AddSeconds(-ViewWidth);
                    end = DataEndTime;
                }
                Shift(start, end);
            }
        }

        public double Zoom
        {
            get
            {
                try
                {
                    // With 1000 s of data and a 250 s view the zoom is 4.
                    return DataLength / ViewWidth;
                }
                catch (OverflowException) { return 1; }
                catch (ArithmeticException) { return 1; }
            }
            set
            {
                // Zoom 1 is the whole data length; smaller values are raised to 1.
                if (value < 1)
                {
                    value = 1;
                }

                this.previousStartTime = this.ViewStartTime;
                this.previousEndTime = this.ViewEndTime;

                try
                {
                    // factor is the new width in seconds and delta how much the view shrinks; when
                    // they are equal the width grows by one second.
                    double factor = DataLength / value;
                    double delta = ViewWidth - factor;
                    if (delta == 0)
                    {
                        factor++;
                    }

                    DateTime s, e;
                    // Checked in order: a width beyond the data shows it all, a window passing the
                    // data end is anchored to it, and a window whose shrunk start falls before the
                    // data start is anchored there. Otherwise the view shrinks by half of delta on
                    // each side. For data 0..1000, view 300..700 and zoom 4, the width is 250,
                    // delta 150, and the result is 375..625.
                    if (DataStartTime.AddSeconds(factor) > DataEndTime)
                    {
                        s = DataStartTime;
                        e = DataEndTime;
                    }
                    else if (ViewStartTime.AddSeconds(factor) > DataEndTime)
                    {
                        s = DataEndTime.AddSeconds(-factor);
                        e = DataEndTime;
                    }
                    else if (ViewStartTime.AddSeconds(delta / 2) < DataStartTime)
                    {
                        s = DataStartTime;
                        e = DataStartTime.AddSeconds(factor);
                    }
                    else if (ViewStartTime.AddSeconds((delta / 2) + factor) > DataEndTime)
                    {
                        s = DataEndTime.AddSeconds(-factor);
                        e = DataEndTime;
                    }
                    else
                    {
                        s = ViewStartTime.AddSeconds(delta / 2);
                        e = s.AddSeconds(factor);
                    }

                    // Keeps the window at least one second wide.
                    if (e <= s)
                    {
                        e = s.AddSeconds(1);
                    }

                    Shift(s, e);
                }
                catch (OverflowException) { }
            }
        }
        public double MaxZoom
        {
            get
            {
                // The zoom at which the view is one second wide.
                return DataLength / 1;
            }
        }

        #region Interpolation
        /// <summary>
        /// Catmull-Rom cubic through p[1] at x = 0 and p[2] at x = 1, with p[0] and p[3] shaping
        /// the slopes; x is expected in 0..1.
        /// </summary>
        private double cubicInterpolate(double[] p, double x)
        {
            return p[1] + (0.5 * x) * (p[2] - p[0] + x * (2 * p[0] - 5 * p[1] + 4 * p[2] - p[3] + x * (3 * (p[1] - p[2]) + p[3] - p[0])));
        }

        /// <summary>
        /// Each p[i] holds four band values of one time column; the bands are interpolated first at
        /// fraction y, and the four results then across time at fraction x.
        /// </summary>
        private double bicubicInterpolate(double[][] p, double x, double y)
        {
            double[] arr = new double[4];
            arr[0] = cubicInterpolate(p[0], y);
            arr[1] = cubicInterpolate(p[1], y);
            arr[2] = cubicInterpolate(p[2], y);
            arr[3] = cubicInterpolate(p[3], y);
            return cubicInterpolate(arr, x);
        }

        /// <summary>
        /// Builds the 4x4 grid for bicubicInterpolate: p[i] is time column x - 1 + i, and p[i][j]
        /// is band y + 2 - j, listed top to bottom to match screen rows. Indexes past the table
        /// edges are clamped to the nearest valid row or column, so at x = 0 the columns read are
        /// 0, 0, 1 and 2.
        /// </summary>
        private double[][] FillInterpolateArray(IList<IList<float>> renderData, int y, int x, IList<double> correction)
        {
            double[][] arr = new double[4][];
            int lenX = renderData[0].Count;
            int lenY = renderData.Count;
            for (int i = 0; i < 4; i++)
            {
                arr[i] = new double[4];
                for (int j = 0; j < 4; j++)
                {
                    int indX = x - 1 + i;
                    int indY = (y - 1) + (3 - j);
                    if (y == 0)
                    {
                        indY = Math.Min(Math.Max(0, y - 1 + (3 - j)), lenY - 1);
                    }
                    else if (y > lenY - 3)
                    {
                        indY = Math.Max(Math.Min(lenY - 1, y - 1 + (3 - j)), 0);
                    }

                    if (x == 0)
                    {
                        indX = Math.Min(Math.Max(0, x - 1 + i), lenX - 1);
                    }
                    else if (x > lenX - 3)
                    {
                        indX = Math.Max(Math.Min(lenX - 1, x - 1 + i), 0);
                    }
                    // The weighting correction is added per band row, so the color scale applies
                    // to the weighted levels.
                    arr[i][j] = renderData[indY][indX] + correction[indY];
                }
            }
            return arr;
        }
        #endregion

        /// <summary>
        /// Stores an approximation on each visible block according to how many samples fall on one
        /// pixel. For a 3600 s view at rate 1 on 755 pixels that is about 4.8, which selects Leq;
        /// above 200 selects Max, and 1 or less draws raw values.
        /// </summary>
        private void GenerateApproximateData()
        {
            foreach (OctaveTimeHistoryBlock block in SourceData.FindBlocks(ViewStartTime, ViewEndTime))
            {
                if (block.HasData)
                {
                    if (ApproximationEnabled)
                    {
                        double spp = GetSamplesPerPixel(block.SampleRate);
                        if (spp > 200)
                        {
                            block.CalculateApproximateValues(GraphApproximationType.Max, spp);
                        }
                        else if (spp > 1)
                        {
                            block.CalculateApproximateValues(GraphApproximationType.Leq, spp);
                        }
                        else
                        {
                            block.CurrentApproximation = GraphApproximationType.None;
                        }
                    }
                    else
                    {
                        block.CurrentApproximation = GraphApproximationType.None;
                    }
                }
            }
        }

        private void CalculateDataStartEndTimes()
        {
            // Both bounds stay at the default DateTime when no block has data; DrawXAxis treats
            // that as no data bounds.
            DataStartTime = new DateTime();
            DataEndTime = new DateTime();

            DateTime dataStart = DateTime.MaxValue;
            DateTime dataEnd = DateTime.MinValue;

            foreach (OctaveTimeHistoryBlock block in sourceData.Blocks)
            {
                if (block.HasData)
                {
                    if (block.StartTime < dataStart)
                    {
                        dataStart = block.StartTime;
                    }

                    if (block.EndTime > dataEnd)
                    {
                        dataEnd = block.EndTime;
                    }
                }
            }
            // The sentinels only change when at least one block with data was found.
            if (dataStart != DateTime.MaxValue && dataEnd != DateTime.MinValue)
            {
                DataStartTime = dataStart;
                DataEndTime = dataEnd;
            }
        }

        /// <summary>
        /// Starts with limits that any value inside 0..140 replaces, and scans every value of every
        /// block, including blocks flagged as without data.
        /// </summary>
        private void CalculateAutoAxisMinMax()
        {
            autoScaleMin = AUTOSCALE_LIMIT_MAX + 10;
            autoScaleMax = AUTOSCALE_LIMIT_MIN - 50;

            foreach (OctaveTimeHistoryBlock block in sourceData.Blocks)
            {
                foreach (IList<float> valArr in block.ValuesTable)
                {
                    foreach (float val in valArr)
                    {
                        if (val > autoScaleMax)
                        {
                            autoScaleMax = val;
                        }

                        if (val < autoScaleMin)
                        {
                            autoScaleMin = val;
                        }
                    }
                }
            }

            // The maximum is rounded down and the minimum up to tens: values from 37.2 to 88.9
            // give 40 and 80, so levels outside that range saturate at the ends of the color
            // table.
            autoScaleMax = (float)(10 * Math.Floor(autoScaleMax / 10));
            autoScaleMin = (float)(10 * Math.Ceiling(autoScaleMin / 10));

            // The limits are clamped to 0..140, and the other limit is moved 20 away when the
            // clamp would invert the range.
            if (autoScaleMax > AUTOSCALE_LIMIT_MAX)
            {
                autoScaleMax = AUTOSCALE_LIMIT_MAX;
                if (autoScaleMax < autoScaleMin)
                {
                    autoScaleMin = autoScaleMax - 20;
                }
            }
            else if (autoScaleMin < AUTOSCALE_LIMIT_MIN)
            {
                autoScaleMin = AUTOSCALE_LIMIT_MIN;
                if (autoScaleMin > autoScaleMax)
                {
                    autoScaleMax = autoScaleMin + 20;
                }
            }
        }

        private void GetFWCorrection()
        {
            // Any weighting other than A or C uses the Z tables; the third-octave or octave table
            // is chosen by the series type.
            if (FrequencyWeighting == FrequencyWeighting.A)
            {
                if (this.SourceData.Type == "ThirdOctave")
                {
                    CurrentFreqWeightingCorrection = OctaveHelper.A_WEIGHTING_THIRD;
                }
                else
                {
                    CurrentFreqWeightingCorrection = OctaveHelper.A_WEIGHTING;
                }
            }
            else if (FrequencyWeighting == FrequencyWeighting.C)
            {
                if (this.SourceData.Type == "ThirdOctave")
                {
                    CurrentFreqWeightingCorrection = OctaveHelper.C_WEIGHTING_THIRD;
                }
                else
                {
                    CurrentFreqWeightingCorrection = OctaveHelper.C_WEIGHTING;
                }
            }
            else
            {
                if (this.SourceData.Type == "ThirdOctave")
                {
                    CurrentFreqWeightingCorrection = OctaveHelper.Z_WEIGHTING_THIRD;
                }
                else
                {
                    CurrentFreqWeightingCorrection = OctaveHelper.Z_WEIGHTING;
                }
            }
        }

        /// <summary>
        /// Resets the data and view bounds to the default DateTime and keeps the series; afterwards
        /// Shift rejects every window until new bounds are set.
        /// </summary>
        public void Clear()
        {
            DataStartTime = new DateTime();
            DataEndTime = new DateTime();
            ViewStartTime = new DateTime();
            ViewEndTime = new DateTime();

            this.previousStartTime = this.ViewStartTime;
            this.previousEndTime = this.ViewEndTime;
        }

        public BitmapSource DrawBitmapSource()
        {
            // The GDI bitmap is disposed when this block ends, and the handle from GetHbitmap is
            // released with DeleteObject after conversion.
            using (Bitmap bmpGDI = DrawBitmap())
            {
                IntPtr bmpPointer = bmpGDI.GetHbitmap();
                BitmapSource bmpNext = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bmpPointer, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the result read-only, so it can be used from threads other than
                // the one that created it.
                bmpNext.Freeze();

                DeleteObject(bmpPointer);
                return bmpNext;
            }
        }

        /// <summary>
        /// Builds a table of rows: a header with Date, Time, one column per band and Status, then
        /// one row per timestamp in the view. Each block fills the band cells of the rows its
        /// samples map to, and blanks fill rows that no block covers. Markers must not be null.
        /// </summary>
        public List<List<string>> GetExportData(List<Marker> Markers)
        {
            if (SourceData.Blocks.Count == 0)
            {
                return new List<List<string>>();
            }

            // 확장자 이전까지 데이터가 있는 초로 잘라냄(29.916667s) => 29s
            DateTime dataStartSeconds = new DateTime(ViewStartTime.Ticks / 10000000 * 10000000);

            // 확장자 이전까지 데이터가 있는 초로 잘라냄(29.916667s) => 29s + (ms 가 있을경우 +1s)
            DateTime dataEndSeconds = new DateTime(ViewEndTime.Ticks / 10000000 * 10000000);

            
            // The view bounds are cut to whole seconds, and the end moves up one second if it had
            // milliseconds: a view from 12:00:29.9 to 12:05:10.3 exports 12:00:29 to 12:05:11.
            if (ViewEndTime.Millisecond > 0)
            {
                dataEndSeconds = dataEndSeconds.AddSeconds(1);
            }
            

            List<DateTime> dateTimes = new List<DateTime>();
            double max_sr = 0;
            DateTime prevTime = DateTime.MinValue;

            IList<OctaveTimeHistoryBlock> blocks = this.SourceData.FindBlocks(dataStartSeconds, dataEndSeconds);
            foreach (OctaveTimeHistoryBlock block in blocks)
            {
                if (!block.HasData)
                    continue;

                GetDrawingParameters(block, dataStartSeconds, dataEndSeconds, out int drawStartIndex, out int samplesCount);
                if (prevTime == DateTime.MinValue)
                {
                    prevTime = dataStartSeconds;
                }
                // A gap before a block is filled with one-second timestamps from the running time
                // up to the block start.
                if (prevTime < block.StartTime)
                {
                    DateTime t = block.StartTime;

                    int prevToBlockStartCount = (int)((t - prevTime).TotalSeconds);

                    for (int i = 0; i < prevToBlockStartCount; ++i)
                    {
                        DateTime temp_dt = prevTime;
                        dateTimes.Add(temp_dt);
                        prevTime = temp_dt.AddSeconds(1);
                    }
                }

                // Each sample adds the running time and advances it by one sample period rounded
                // to four decimals, so timestamps continue from the previous block rather than
                // restarting at each block's start.
                for (int i = drawStartIndex; i < drawStartIndex + samplesCount; ++i)
                {
                    DateTime temp_dt = prevTime;
                    dateTimes.Add(temp_dt);

                    var samples_sec = Math.Round(1 / block.SampleRate, 4);
                    prevTime = Converter.AddSecondsAccurately(temp_dt, samples_sec);
                }
                max_sr = Math.Max(max_sr, block.SampleRate);
            }
            // Sorting and removing duplicates puts overlapping or repeated timestamps on a single
            // row.
            dateTimes.Sort();
            dateTimes = dateTimes.Distinct().ToList();

            List<List<string>> resultList = new List<List<string>>();

            // Cell counts follow the first block's band count, assuming every block has the same
            // bands.
            List<string> headerList = new List<string>(SourceData.Blocks[0].ValuesTable.Count + 2);
            // Header
            headerList.Add(Language.Date);
            headerList.Add(Language.Time);
            if (this.SourceData.Type == "ThirdOctave")
            {
                foreach (OctaveHelper.ThirdOctaveBand band in OctaveHelper.GetThirdOctaveBands())
                {
                    headerList.Add(band.FullName);
                }
            }
            else
            {
                foreach (OctaveHelper.OctaveBand band in OctaveHelper.GetOctaveBands())
                {
                    headerList.Add(band.FullName);
                }
            }
            headerList.Add(Language.Status);
            resultList.Add(headerList);

            foreach (DateTime time in dateTimes)
            {
                List<string> dataList = new List<string>(SourceData.Blocks[0].ValuesTable.Count + 2);

                dataList.Add(time.ToShortDateString());
                // Times are formatted using the highest sample rate seen among the blocks.
                dataList.Add(Converter.TimeSpanToString(time.TimeOfDay, max_sr, true));

                resultList.Add(dataList);
            }
            int prevIndex = 1;
            foreach (OctaveTimeHistoryBlock block in blocks)
            {
                if (!block.HasData)
                    continue;

                GetDrawingParameters(block, dataStartSeconds, dataEndSeconds, out int drawStartIndex, out int samplesCount);
                // Row index is one past the timeline position because row 0 is the header; a block
                // start missing from the timeline gives 0 and pads nothing.
                var currentIndex = 1 + dateTimes.IndexOf(block.StartTime);
                for (int i = prevIndex; i < currentIndex; ++i)
                {
                    foreach (IList<float> valArr in block.ValuesTable)
                    {
                        resultList[i].Add("");
                    }
                }
                prevIndex = currentIndex;
                for (int i = drawStartIndex; i < drawStartIndex + samplesCount; ++i)
                {

                    var samples_sec = Math.Round(1 / block.SampleRate, 4);
                    var time = Converter.AddSecondsAccurately(block.StartTime, samples_sec * i);
                    // A sample whose computed time is not in the timeline is skipped, leaving its
                    // row without those cells.
                    var index = 1 + dateTimes.IndexOf(time);
                    if (index == 0) { continue; }
                    foreach (IList<float> valArr in block.ValuesTable)
                    {
                        resultList[index].Add(valArr[i].ToString());
                    }
                }
                prevIndex += samplesCount;
            }
            for (int i = prevIndex; i < resultList.Count - 1; ++i)
            {
                foreach (IList<float> valArr in SourceData.Blocks[0].ValuesTable)
                {
                    resultList[i].Add("");
                }
            }
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < dateTimes.Count; i++)
            {
                DateTime time = dateTimes[i];
                // Every Data marker covering the timestamp adds its Pause, BackErase or Overload
                // text, and the texts are joined with '|' in the Status cell.
                foreach (Marker m in Markers.Where(m => m.MarkerType == Marker.Type.Data && m.Start <= time && m.End >= time))
                {
                    if (m.MarkerSubType == Marker.SubType.Pause)
                    {
                        builder.Append(SolvoZo.Goldfish.Languages.Language.Pause);
                        builder.Append('|');
                    }
                    else if (m.MarkerSubType == Marker.SubType.BackErase)
                    {
                        builder.Append(SolvoZo.Goldfish.Languages.Language.BackErase);
                        builder.Append('|');
                    }
                    else if (m.MarkerSubType == Marker.SubType.Overload)
                    {
                        builder.Append(SolvoZo.Squid.Languages.Language.Overload);
                        builder.Append('|');
                    }
                }

                // i + 1 skips the header row; the builder is cleared so each row starts empty.
                resultList[i + 1].Add(builder.ToString().TrimEnd('|'));

                builder.Clear();
            }

            return resultList;
        }

        private double GetSamplesPerPixel(double sampleRate)
        {
            // Samples of the given rate that fall on one graph pixel: a 600 s view at 10 samples
            // per second on 600 pixels gives 10.
            return (ViewEndTime.Subtract(ViewStartTime).TotalSeconds * sampleRate) / GraphAreaWidth;
        }

        private double GetPixelsPerSample(double sampleRate)
        {
            double viewLength = ViewEndTime.Subtract(ViewStartTime).TotalSeconds;
            // The reciprocal of GetSamplesPerPixel; with a rate of 1 it is pixels per second.
            return GraphAreaWidth / (viewLength * sampleRate);
        }

        public DateTime PositionToTime(DateTime refTime, int position)
        {
            // Adds position times seconds per pixel to refTime: at 0.5 s per pixel, position 100
            // is 50 s after refTime.
            return Converter.AddSecondsAccurately(refTime, position * SamplesPerPixel);
        }

        public int TimeToPosition(DateTime refTime, DateTime time)
        {
            // The inverse of PositionToTime, truncated toward zero; times before refTime give
            // negative positions.
            return (int)(time.Subtract(refTime).TotalSeconds / SamplesPerPixel);
        }

        /// <summary>
        /// Returns one Leq per band over start..end, combining each block's Leq weighted by its
        /// sample count. When a block contributes exactly one sample, that block's raw values are
        /// combined with the others using a weight of one. The result is null for an inverted range
        /// or an empty series.
        /// </summary>
        public static IList<float> GetRecalculatedValue(SpectrogramSeries series, DateTime startTime, DateTime endTime, float emptyValue)
        {
            // A reversed range or a series with no blocks gives null instead of a list.
            if (endTime < startTime || series.Blocks.Count == 0)
            {
                return null;
            }

            IList<float> retVal = new List<float>();
            IList<float> step = new List<float>();
            List<List<float>> temp = new List<List<float>>();
            // One list per band, sized from the first block; each contributing block adds one
            // level to every list.
            foreach (IList<float> arr in series.Blocks[0].ValuesTable)
            {
                temp.Add(new List<float>());
            }

            foreach (OctaveTimeHistoryBlock block in series.FindBlocks(startTime, endTime))
            {
                if (!block.HasData)
                    continue;

                GetDrawingParameters(block, startTime, endTime, out int drawStartIndex, out int samplesCount);

                // A single-sample block contributes its raw value in each band instead of a
                // recalculated level.
                if (samplesCount == 1)
                {
                    for (int i = 0; i < block.ValuesTable.Count; ++i)
                    {
                        temp[i].Add(block.ValuesTable[i][drawStartIndex]);
                    }
                    step.Add(samplesCount);
                    continue;
                }

                for (int i = 0; i < block.ValuesTable.Count; ++i)
                {
                    var result = Converter.RecalculateLeq(block.ValuesTable[i], samplesCount, drawStartIndex, samplesCount, false,
                      null, false, emptyValue, float.NaN);
                    // result[0] is taken as the block's level for this band over its visible
                    // samples.
                    temp[i].Add(result[0]);
                }

                // step receives one sample count per contributing block, in the same order as the
                // per-band levels, so the two lists pair up by index.
                step.Add(samplesCount);
            }


            foreach (List<float> arr in temp)
            {
                List<Tuple<float, float>> temp2 = new List<Tuple<float, float>>();
                for (int i = 0; i < arr.Count; ++i)
                {
                    temp2.Add(Tuple.Create(arr[i], step[i]));
                }

                // Combines the levels of each band, each weighted by its block's sample count,
                // into one value per band.
                retVal.Add(Converter.CombineLeq(temp2, null, float.NaN, float.NaN, 0));
            }


            return retVal;
        }

        #endregion //Methods

        /// <summary>
        /// A Y axis label: Index is the row counted from the top of the graph.
        /// </summary>
        internal class FreqLabel
        {
            public string Name;
            public int Index;
        }

        /// <summary>
        /// Band row count and axis labels for one spectrum type; graphConfig points at one of the
        /// two instances.
        /// </summary>
        internal class Config
        {
            public int BandCount;
            public FreqLabel[] Labels;
        }

        /// <summary>
        /// Turns seconds since DataStartTime into the text of one X axis tick.
        /// </summary>
        private delegate string AxisValue(double val);
    }

}
