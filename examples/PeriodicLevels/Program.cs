// Example host of 004 SolvoZoBetta: reads a time-history CSV, runs the periodic calculation, prints
// its results under 006's localised names and draws the graph to a PNG in the temp folder.
//   dotnet run --project examples/PeriodicLevels -- levels.csv [period seconds]
using System.Globalization;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.PeriodicCalculation;
using Goldfish = SolvoZo.Goldfish.Languages.Language;
using Squid = SolvoZo.Squid.Languages.Language;

// The CSV: a header "Time,<level type>", then one "yyyy-MM-dd HH:mm:ss,<dB>" row per sample at a steady rate.
var lines = File.ReadAllLines(args[0]);
string label = lines[0].Split(',')[1];
var times = new List<DateTime>();
var levels = new List<float>();
foreach (var parts in lines.Skip(1).Select(line => line.Split(',')))
{
    times.Add(DateTime.Parse(parts[0], CultureInfo.InvariantCulture));
    levels.Add(float.Parse(parts[1], CultureInfo.InvariantCulture));
}
double samplesPerSec = 1 / (times[1] - times[0]).TotalSeconds;
var period = TimeSpan.FromSeconds(args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 60);

var series = new TimeHistorySeries(label, GraphLineStyle.Stepped, 1, System.Drawing.Color.DarkBlue, GraphApproximationType.Both, GraphRecalculationType.Leq, null);
series.AddBlock(times[0], samplesPerSec, levels);
var calculations = new[]
{
    new Calculation { CalcType = CalculationType.Leq, DataType = label },
    new Calculation { CalcType = CalculationType.Max, DataType = label },
    new Calculation { CalcType = CalculationType.Min, DataType = label },
    new Calculation { CalcType = CalculationType.Ln, DataType = label, Ln = 10 },
    new Calculation { CalcType = CalculationType.Ln, DataType = label, Ln = 90 },
};
var engine = new Engine(new ExampleCore());
engine.Calculate(times[0], times[0], times[^1].AddSeconds(1 / samplesPerSec), PeriodType.Repeat, period, null, MarkerUsage.Default, false,
    null, calculations, series, new List<Marker>());

// Calculation.ToString names each result in the current language (006), e.g. "Max (LAeq)"
Console.WriteLine($"{Goldfish.PeriodicCalculation}: {label}, {levels.Count} × {1 / samplesPerSec} s");
Console.WriteLine(string.Join("\t", new[] { Squid.StartTime, Squid.Duration }.Concat(calculations.Select(c => c.ToString()))));
foreach (var result in engine.Results)
{
    Console.WriteLine(string.Join("\t", new[] { result.StartTime.ToString("T"), result.Duration.ToString() }.Concat(calculations.Select(c => result.GetValue(c).ToString("0.0")))));
}

var graph = new Graph(640, 320);
graph.Initialise(false);
graph.Series.Add(series);
string png = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(args[0]) + ".png");
graph.DrawTo(png);
Console.WriteLine(png);

/// <summary>
/// The host's part of Core. Engine asks it only for its rounding of the results here; this host keeps
/// no database, so it has no stored measurement's time history to hand in.
/// </summary>
class ExampleCore : Core
{
    public override Task<(IList<(string displayName, double samplesPerSec)> availableTimeHistory, string neededTimeHistory, string alternativeTimeHistory)> GetAvailableTimeHistory(MeasurementBase measurement) => throw new NotSupportedException();
    public override Task<(IList<Tuple<DateTime, byte[]>> data, double sampleRate, string unit)> GetOctaveTimeHistory(MeasurementBase meas, string paramFilter) => throw new NotSupportedException();
    public override Task<Dictionary<long, (IList<Tuple<DateTime, byte[]>> Data, double SampleRate, string TimeHistoryDescription)>> GetOctaveTimeHistory(IList<MeasurementBase> measurements, string paramFilter) => throw new NotSupportedException();
    public override Task<(IList<Tuple<DateTime, IList<float>>> data, double sampleRate, string unit)> GetTimeHistory(MeasurementBase meas, string type, IList<Marker> markers) => throw new NotSupportedException();
    public override Task<(IList<Tuple<string, DateTime, IList<float>>> data, double sampleRate, string unit)> GetTimeHistory(MeasurementBase meas, IList<string> types, IList<Marker> markers) => throw new NotSupportedException();
    public override Task<Dictionary<long, (IList<Tuple<DateTime, IList<float>>> data, double sampleRate, string unit)>> GetTimeHistory(IList<MeasurementBase> measurements, string type, IList<Marker> markers) => throw new NotSupportedException();
}
