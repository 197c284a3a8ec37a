/*
 * Tests two GUI helpers outside WPF. ExportHelper builds a table from several series and the Data
 * markers and writes it as CSV; the test reads the file back and checks the rows.
 * AddReport.ImportPackage extracts a zipped report into a folder and stores it in the Report
 * table. It refuses a package whose category differs from the one asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.GUI;
using SolvoZo.Betta.GUI.Report;
using SolvoZo.Localisation;
using Squid = SolvoZo.Squid.Languages.Language;
using Goldfish = SolvoZo.Goldfish.Languages.Language;
using Xunit;

public class GuiExportTests
{
    static readonly DateTime T0 = new DateTime(2024, 3, 1, 10, 0, 0);

    static TimeHistorySeries Series(string label, DateTime start, params float[] levels)
    {
        var series = new TimeHistorySeries(label, GraphLineStyle.Stepped, 1, System.Drawing.Color.DarkBlue, GraphApproximationType.Both, GraphRecalculationType.Leq, null);
        series.AddBlock(start, 1, levels.ToList());
        return series;
    }

    [Fact]
    public void TimeHistoryExportMergesTwoSeriesOnOneTimelineWithStatus()
    {
        // LAeq covers seconds 0-4, LAFMax seconds 2-7; a pause covers 3-4 and an overload 7
        var series = new List<SeriesBase> { Series("LAeq", T0, 60, 61, 62, 63, 64), Series("LAFMax", T0.AddSeconds(2), 70, 71, 72, 73, 74, 75) };
        // Pause spans two whole seconds while Overload has equal start and end; both must show up
        // in the Status column.
        var markers = new List<Marker>
        {
            new Marker(T0.AddSeconds(3), T0.AddSeconds(4), "Pause", Marker.Type.Data, Marker.SubType.Pause),
            new Marker(T0.AddSeconds(7), T0.AddSeconds(7), "Overload", Marker.Type.Data, Marker.SubType.Overload),
        };
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        // The export covers T0 to T0 + 8 s, giving one row per second from 0 to 7 s on the union
        // of both series' times.
        ExportHelper.WriteTimeHistoryFile(file, ExportHelper.GetTimeHistoryExportData(series, markers, T0, T0.AddSeconds(8)));

        // When the culture uses a comma as the decimal mark, the file's field separator is a
        // semicolon, so the test splits on whichever one applies.
        string separator = LocalisationHelper.GetCurrentCulture().NumberFormat.NumberDecimalSeparator == "," ? ";" : ",";
        var rows = File.ReadAllLines(file).Select(l => l.Split(separator)).ToList();
        File.Delete(file);
        // The last header field is empty because each line ends with a separator.
        Assert.Equal(new[] { Squid.Date, Squid.Time, "LAeq", "LAFMax", Squid.Status, "" }, rows[0]);
        Assert.Equal(T0.AddSeconds(7).ToShortDateString(), rows[8][0]);
        // Columns after date and time: LAeq is blank after 4 s and LAFMax blank before 2 s; rows
        // at 3 and 4 s read Pause and the row at 7 s reads Overload.
        Assert.Equal(new[]
        {
            "60,,", "61,,", "62,70,", "63,71," + Goldfish.Pause, "64,72," + Goldfish.Pause, ",73,", ",74,", ",75," + Squid.Overload,
        }, rows.Skip(1).Select(r => string.Join(",", r.Skip(2).SkipLast(1))));

        // a series that began before the view, between its whole seconds, keeps its samples at their own times
        var early = ExportHelper.GetTimeHistoryExportData(new List<SeriesBase> { Series("LAeq", T0.AddSeconds(-1.5), 60, 61, 62) }, new List<Marker>(), T0, T0.AddSeconds(2));
        // Column 2 is the first level column; only the last two levels of the early series fall
        // inside the two-second view.
        Assert.Equal(new[] { "61", "62" }, early.Skip(1).Select(r => r[2]));
    }
}

public class GuiReportTests
{
    /// <summary>
    /// Writes a temporary zip whose info.json gives the report's name, description, details,
    /// category and file name, followed by the given entries; a name ending in "/" makes a folder
    /// entry.
    /// </summary>
    static string Package(int category, params (string Name, string Text)[] files)
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
        using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
        using (var info = new StreamWriter(zip.CreateEntry("info.json").Open()))
            info.Write($"{{\"Name\":\"Noise\",\"Description\":\"Daily\",\"Details\":\"L90\",\"Category\":{category},\"FileName\":\"noise.trdx\"}}");
        foreach (var (name, text) in files)
            using (var entry = new StreamWriter(zip.CreateEntry(name).Open()))
                entry.Write(text);
        return file;
    }

    [Fact]
    public async Task ImportPackageStoresTheReportAndRefusesAnotherCategory()
    {
        using DBConnection db = await BettaStorageTests.NewDatabase("data");
        // Keeps the trailing separator because the paths below are joined to it by concatenation.
        string folder = Path.GetDirectoryName(db.DatabaseFile) + Path.DirectorySeparatorChar;

        // the package's entries in a subfolder land in that subfolder
        var result = await AddReport.ImportPackage(db, 2, Package(2, ("noise.trdx", "<Report />"), ("images/", ""), ("images/logo.svg", "<svg />")), folder + "reports" + Path.DirectorySeparatorChar);
        // The tuple holds success, the name, description and details from info.json, and the full
        // path of the extracted report file.
        Assert.Equal((true, "Noise", "Daily", "L90", folder + "reports" + Path.DirectorySeparatorChar + "noise.trdx"), result);
        Assert.Equal("<Report />", File.ReadAllText(result.Item5));
        Assert.Equal("<svg />", File.ReadAllText(Path.Combine(folder, "reports", "images", "logo.svg")));
        // info.json is read for the metadata but is not extracted with the other entries.
        Assert.False(File.Exists(folder + "reports" + Path.DirectorySeparatorChar + "info.json"));

        // Asking for category 3 with a category 2 package returns false and writes none of its
        // files.
        var refused = await AddReport.ImportPackage(db, 3, Package(2, ("other.trdx", "<Report />")), folder + "reports" + Path.DirectorySeparatorChar);
        Assert.False(refused.Item1);
        Assert.False(File.Exists(folder + "reports" + Path.DirectorySeparatorChar + "other.trdx"));
        // Only the first import added a row, and that row stores the extracted path together with
        // category 2.
        Assert.Equal(new[] { $"Noise|Daily|L90|{result.Item5}|2" }, await BettaStorageTests.Rows(db, "SELECT Name, Description, Details, Filename, Category FROM Report"));
    }
}
