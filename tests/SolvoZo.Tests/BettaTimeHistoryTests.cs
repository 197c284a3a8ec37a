/*
 * Tests three areas of the time-history pipeline, all on the same 20 one-second samples from T0.
 * The first test decodes raw bytes and ushort data into levels plus Data markers. The second runs
 * the periodic Engine for repeated and single periods, with and without an excluded marker and
 * across a gap between blocks. The third draws a Graph to PNG and recalculates levels under a
 * marker and over a time range, then checks approximation runs and spectrogram overlap trimming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.PeriodicCalculation;
using Xunit;

public class BettaTimeHistoryTests
{
    /// <summary>
    /// Fixed start time; every sample, marker and period below is an offset from it, so the
    /// expected results do not depend on the clock.
    /// </summary>
    static readonly DateTime T0 = new DateTime(2024, 3, 1, 10, 0, 0);

    // seconds 5 and 6 of the first ten are a digger, marked by the user
    static readonly float[] LEVELS = { 60, 60, 60, 60, 60, 80, 80, 60, 60, 60, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59 };
    /// <summary>
    /// A user marker from 6 s to 7 s; the period test expects it to remove both 80 dB samples, so
    /// the first period's duration falls to 8 s.
    /// </summary>
    static readonly Marker DIGGER = new Marker(T0.AddSeconds(6), T0.AddSeconds(7), "Digger", System.Drawing.Color.Orange, Marker.Type.User);

    /// <summary>
    /// Builds a new single-block series at one sample per second, so each Engine or Graph call
    /// starts from the unmodified 20 levels.
    /// </summary>
    static TimeHistorySeries Series()
    {
        var series = new TimeHistorySeries("LAeq", GraphLineStyle.Stepped, 1, System.Drawing.Color.DarkBlue, GraphApproximationType.Both, GraphRecalculationType.Leq, null);
        series.AddBlock(T0, 1, LEVELS.ToList());
        return series;
    }

    [Fact]
    public void TimeHistoryBytesDecodeToLevelsAndDataMarkers()
    {
        // 54.4, overload 54.4, overload 60.0, 54.4, clock back twice, 54.4
        byte[] leq = { 0x0A, 0x04, 0x2A, 0x04, 0x2A, 0x3C, 0x0A, 0x04, 0x1F, 0x3F, 0x1F, 0x3F, 0x0A, 0x04 };
        var markers = new List<Marker>();
        var levels = Core.ConvertTimeHistoryData(leq, "Leq", markers, T0, 1);
        Assert.Equal(new[] { 54.4, 54.4, 60, 54.4, 0, 0, 54.4 }, levels.Select(x => Math.Round(x, 2)));
        Assert.Equal(new[] { ("Overload", 1, 2), ("Clock back", 4, 5) }, markers.Select(m => (m.Name, (int)(m.Start - T0).TotalSeconds, (int)(m.End - T0).TotalSeconds)));
        Assert.All(markers, m => Assert.Equal(Marker.Type.Data, m.MarkerType));

        // ushort*100 marks overload by 256 dB added
        markers.Clear();
        // 8550 / 100 = 85.5 is a plain level, while 34150 / 100 = 341.5 is 256 above 85.5, so it
        // decodes to 85.5 and adds the one Overload marker.
        byte[] ushorts = BitConverter.GetBytes((ushort)8550).Concat(BitConverter.GetBytes((ushort)34150)).ToArray();
        Assert.Equal(new[] { 85.5f, 85.5f }, Core.ConvertTimeHistoryData(ushorts, "ushort*100", markers, T0, 1));
        Assert.Equal("Overload", markers.Single().Name);
    }

    [Fact]
    public void PeriodicCalculationGivesLevelsPerPeriodWithoutExcludedMarkers()
    {
        var leq = new Calculation { CalcType = CalculationType.Leq, DataType = "LAeq" };
        var max = new Calculation { CalcType = CalculationType.Max, DataType = "LAeq" };
        var min = new Calculation { CalcType = CalculationType.Min, DataType = "LAeq" };
        var l90 = new Calculation { CalcType = CalculationType.Ln, DataType = "LAeq", Ln = 90 };
        var le = new Calculation { CalcType = CalculationType.LE, DataType = "LAeq" };
        var calculations = new[] { leq, max, min, l90, le };
        // Exclude = true with MarkerUsage.Custom is what removes the digger samples from the
        // results; the period at 1 s matches the sample rate.
        var group = new MarkerGroup(DIGGER, new List<Marker> { DIGGER }, TimeSpan.FromSeconds(1), new List<AcousticValue>(), null) { Exclude = true };

        var engine = new Engine(new BettaTestCore());
        // Repeat with a 10 s length over 0 to 20 s gives two periods, 0 to 10 s and 10 to 20 s.
        engine.Calculate(T0, T0, T0.AddSeconds(20), PeriodType.Repeat, TimeSpan.FromSeconds(10), null, MarkerUsage.Custom, false,
            new[] { group }, calculations, Series(), new[] { DIGGER });
        Assert.Equal(2, engine.Results.Length);
        // With both 80 dB samples gone, the period holds only 60 dB, so Leq, Max, Min and L90 are
        // all 60, and LE = 60 + 10·log10(8 s) ≈ 69.
        Assert.Equal(new[] { 60f, 60f, 60f, 60f, 69f }, calculations.Select(c => engine.Results[0].GetValue(c)));
        Assert.Equal(TimeSpan.FromSeconds(8), engine.Results[0].Duration);
        // Levels 50 to 59 give an energy mean of 55.4, a maximum of 59, a minimum of 50 and an L90
        // of 51; LE = 55.4 + 10·log10(10 s) = 65.4.
        Assert.Equal(new[] { 55.4f, 59f, 50f, 51f, 65.4f }, calculations.Select(c => engine.Results[1].GetValue(c)));

        // a single period over everything, markers unused
        engine.Calculate(T0, T0, T0.AddSeconds(20), PeriodType.Single, TimeSpan.Zero, null, MarkerUsage.Default, false,
            null, calculations, Series(), new[] { DIGGER });
        // Without markers the two 80 dB samples stay in and dominate the energy mean (70.2); LE =
        // 70.2 + 10·log10(20 s) ≈ 83.3.
        Assert.Equal(new[] { 70.2f, 80f, 50f, 52f, 83.3f }, calculations.Select(c => engine.Results.Single().GetValue(c)));

        // from the middle of a block to the end of the next, 5 s later: the gap takes the last level
        var blocks = new TimeHistorySeries("LAeq", GraphLineStyle.Stepped, 1, System.Drawing.Color.DarkBlue, GraphApproximationType.Both, GraphRecalculationType.Leq, null);
        blocks.AddBlock(T0, 1, Enumerable.Repeat(60f, 10).ToList());
        blocks.AddBlock(T0.AddSeconds(15), 1, Enumerable.Repeat(70f, 10).ToList());
        engine.Calculate(T0.AddSeconds(5), T0.AddSeconds(5), T0.AddSeconds(25), PeriodType.Single, TimeSpan.Zero, null, MarkerUsage.Default, false,
            null, new[] { leq }, blocks, new Marker[0]);
        // 5 to 10 s at 60 plus the 10 to 15 s gap held at 60 make 10 s at 60, then 10 s at 70:
        // 10·log10((10·10^6 + 10·10^7) / 20) ≈ 67.4 over the full 20 s.
        Assert.Equal((67.4f, TimeSpan.FromSeconds(20)), (engine.Results.Single().GetValue(leq), engine.Results.Single().Duration));
    }

    [Fact]
    public void GraphDrawsAPngAndRecalculatesUnderMarkers()
    {
        var graph = new Graph(400, 300) { ShowUserMarkers = true };
        graph.Initialise(false);
        graph.AddSeries("LAeq", T0, LEVELS.ToList(), 1);
        graph.Markers.Add(DIGGER);
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "graph.png");
        graph.DrawTo(file);

        // 400 × 3.125 = 1250 and 300 × 3.125 = 937.5, which becomes 937 pixels high.
        using (var bitmap = SKBitmap.Decode(file))
        {
            // drawn at 3.125 times the size for sharpness
            Assert.Equal((1250, 937), (bitmap.Width, bitmap.Height));
            Assert.Contains(bitmap.Pixels, p => p == SKColors.DarkBlue);
        }

        bool overlap = false;
        var series = (TimeHistorySeries)graph.Series.Single();
        // the samples at 4, 5, 6 and 7 s: 60, 80, 80, 60
        Assert.Equal(77.03f, Graph.GetRecalculatedValue(series, T0.AddSeconds(4), T0.AddSeconds(7), 0, ref overlap).Value, 2);
        var summary = Graph.GetMarkerSummaryValues(DIGGER, graph.Series, 0, ref overlap).Single();
        Assert.Equal(("LAeq", 77.03), (summary.Name, (double)summary.Value)); // 80 and 60 dB
        Assert.False(overlap);
        // an L90 series with no time history given to recalculate it from
        var l90 = new SeriesBase[] { new OverallSeries("LAF90", GraphLineStyle.Stepped, 1, System.Drawing.Color.Red) };
        // A summary value with no time history behind it comes back as null, not as a number, for
        // a single marker and for a marker group alike.
        Assert.Null(Graph.GetMarkerSummaryValues(DIGGER, l90, 0, ref overlap).Single());
        Assert.Null(Graph.GetMarkerGroupSummaryValues(new List<Marker> { DIGGER }, l90, false, 0, ref overlap).Single());

        // a TWA series over its last four samples
        graph.AddSeries("TWA", T0, LEVELS.ToList(), 1);
        Assert.Equal(56.02f, Graph.GetRecalculatedValue((TimeHistorySeries)graph.Series[1], T0.AddSeconds(16), T0.AddSeconds(19), 0, ref overlap).Value, 2);

        // a ramp drawn at many samples a pixel: each peak ends a run of ApproxCombineCount samples
        graph.AddSeries("LAF", T0, Enumerable.Range(0, 20000).Select(i => (float)i).ToList(), 1000);
        graph.DrawTo(file);
        var ramp = ((TimeHistorySeries)graph.Series[2]).Blocks.Single();
        // The ramp's values equal their indices, so the maximum of the first combined run of n
        // samples is n − 1.
        Assert.Equal(ramp.ApproxCombineCount - 1, ramp.ApproxValues[0]);

        // spectrogram blocks overlapping by a second: the earlier loses one sample
        var spectrogram = new SpectrogramSeries("Oct", GraphApproximationType.Max, GraphRecalculationType.Leq);
        var earlier = new OctaveTimeHistoryBlock(T0, 1, new IList<float>[] { LEVELS.ToList(), LEVELS.ToList() });
        spectrogram.AddBlock(earlier);
        spectrogram.AddBlock(T0.AddSeconds(19), 1, new IList<float>[] { LEVELS.ToList(), LEVELS.ToList() });
        spectrogram.RemoveOverlaps();
        // The earlier block would run to 20 s, so removing the 1 s overlap with the block starting
        // at 19 s moves its end back to 19 s.
        Assert.Equal(T0.AddSeconds(19), earlier.EndTime);
    }
}
