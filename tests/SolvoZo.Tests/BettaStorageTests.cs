/*
 * Runs storage jobs against real database files made from the shipped schema scripts. They cover
 * raw commands and transactions, measurement storage with duplicate and calibration handling, MTP
 * transfer files between two databases, instrument file imports, the audio store, status reports
 * and report templates. NewDatabase gives each test a fresh file, and Query opens the connection
 * for one reader and closes it in a finally block, so tests that open the connection themselves
 * close it before calling Rows. Bytes and Wave lay binary files out field by field, so expected
 * values can be traced from the literals. The report-data registry is static, so tests take fresh
 * ids from CreateId.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolvoZo.Betta;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.ImportExport;
using SolvoZo.Betta.Data.ImportExport.Zip;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Instrument;
using SolvoZo.Betta.Report;
using Telerik.Reporting;
using Xunit;

/// <summary>
/// 004's storage jobs, each on a database file made from the schema 004 ships (Schema/*.sql).
/// </summary>
public class BettaStorageTests
{
    /// <summary>
    /// Every time value in this class is built from this fixed start.
    /// </summary>
    static readonly DateTime T0 = new DateTime(2024, 3, 1, 10, 0, 0);

    /// <summary>A new database file made from a shipped schema ("data" or "audit"), as the README says.</summary>
    internal static async Task<DBConnection> NewDatabase(string schema, string folder = null)
    {
        // The file goes into a new temporary folder unless one is given. Tests that keep audio
        // beside the database pass their own folder.
        string file = Path.Combine(folder ?? Directory.CreateTempSubdirectory().FullName, schema + ".squid");
        // The schema runs on its own connection, which is disposed before a second connection to
        // the same file is returned.
        using (var maker = new DBConnection(file))
            await maker.ExecuteScript(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema", schema + ".sql")));
        return new DBConnection(file);
    }

    static DBCommand Sql(string text, params (string name, object value)[] values)
    {
        // Each name-value pair becomes a parameter of the command.
        var command = new DBCommand(text);
        foreach (var (name, value) in values)
            command.AddParameter(name, value);
        return command;
    }

    /// <summary>Runs a query on the database, which is opened for it and closed after.</summary>
    static async Task<T> Query<T>(DBConnection db, string sql, Func<DBReader, T> read, params (string name, object value)[] values)
    {
        // The connection is opened for this one reader and closed in the finally block, so it ends
        // up closed even when the read throws.
        await db.Open();
        try
        {
            using DBReader reader = await db.ExecuteReader(Sql(sql, values));
            return read(reader);
        }
        finally
        {
            db.Close();
        }
    }

    /// <summary>The rows of a query, each as its column values joined with '|'.</summary>
    internal static Task<string[]> Rows(DBConnection db, string sql, params (string name, object value)[] values) => Query(db, sql, reader =>
    {
        var rows = new List<string>();
        // Every column is read as text, so the row ID 1, Name "Noise" becomes "1|Noise".
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.ColumnCount).Select(reader.GetString)));
        return rows.ToArray();
    }, values);

    static BasicMeasurement Measurement(int number, double laeq)
    {
        // Measurement number n starts n hours after T0, lasts half an hour and has SequenceNum n,
        // stored as a long.
        var m = new BasicMeasurement { TypeName = "Measurement" };
        m.Add(new BasicValue("Instrument", "SN100"));
        m.Add(new BasicValue("StartTime", T0.AddHours(number)));
        m.Add(new BasicValue("EndTime", T0.AddHours(number).AddMinutes(30)));
        m.Add(new BasicValue("SequenceNum", (long)number));
        m.Add(new AcousticValue("LAeq", laeq, "dB"));
        return m;
    }

    /// <summary>The fields one after another, as a file's packed structures lay them out.</summary>
    static byte[] Bytes(params object[] fields) => fields.SelectMany(field => field switch
    {
        byte b => new[] { b },
        short i => BitConverter.GetBytes(i),
        ushort u => BitConverter.GetBytes(u),
        int i => BitConverter.GetBytes(i),
        uint u => BitConverter.GetBytes(u),
        double d => BitConverter.GetBytes(d),
        string text => Encoding.ASCII.GetBytes(text),
        byte[] bytes => bytes,
        _ => throw new ArgumentException(),
    }).ToArray();

    /// <summary>A wave file of 16-bit mono samples at 8 kHz.</summary>
    static string Wave(string file, params short[] samples)
    {
        byte[] data = samples.SelectMany(BitConverter.GetBytes).ToArray();
        // A 44-byte RIFF header: chunk size 36 + data length, then a 16-byte fmt chunk with PCM
        // format 1, one channel, 8000 samples per second, 16000 bytes per second (8000 × 2), block
        // align 2 and 16 bits, and then the data chunk.
        File.WriteAllBytes(file, Bytes("RIFF", 36 + data.Length, "WAVEfmt ", 16, (short)1, (short)1, 8000, 16000, (short)2, (short)16, "data", data.Length, data));
        return file;
    }

    static BasicMeasurement Calibration(DateTime time)
    {
        // A 94 dB calibration at the given time on instrument SN100, the same instrument as the
        // measurements.
        var c = new BasicMeasurement { TypeName = "Calibration" };
        c.Add(new BasicValue("Instrument", "SN100"));
        c.Add(new BasicValue("Time", time));
        c.Add(new AcousticValue("Level", 94.0, "dB"));
        return c;
    }

    [Fact]
    public async Task DatabaseConnectionRunsCommandsInTransactionsPacksAndExports()
    {
        using DBConnection db = await NewDatabase("data");
        DBCommand Category(string name) => Sql("INSERT INTO ReportCategory (Name) VALUES (@Name)", ("@Name", name));
        DBCommand Info(string name, string value) => Sql("INSERT INTO Info (Name, Value) VALUES (@Name, @Value)", ("@Name", name), ("@Value", value));

        await db.Open();
        // The picture stored here is exported as hex at the end of this test.
        await db.ExecuteAll(new[] { Info("Version", "3.1"), Info("ID", "A7"), Sql("INSERT INTO Place (Name, Picture) VALUES ('Gate', @Picture)", ("@Picture", new byte[] { 1, 0xAB })) });
        // one failing command rolls the transaction back, and the others with it
        await Assert.ThrowsAsync<DBException>(() => db.ExecuteAll(new[] { Category("Noise"), Sql("INSERT INTO Nowhere (Name) VALUES (1)") }, true));
        // The failed transaction left no row, so the categories get IDs 1 and 2, and each command
        // reports one row affected.
        Assert.Equal(new[] { 1, 1 }, await db.ExecuteAll(new[] { Category("Noise"), Category("Vibration") }, true));
        Assert.Equal(2, await db.GetLastIdentifier());
        db.Close();
        // The info helpers run with the connection closed. A name with no row gives an empty
        // string.
        Assert.Equal(("3.1", "A7", ""), (await db.GetVersion(), await db.GetId(), await db.GetInfo("Owner")));

        // a read-only copy reads and refuses writes
        using (DBConnection readOnly = db.Copy(true))
        {
            Assert.Equal(new[] { "1|Noise", "2|Vibration" }, await Rows(readOnly, "SELECT ID, Name FROM ReportCategory"));
            await readOnly.Open();
            await Assert.ThrowsAsync<DBException>(() => readOnly.Execute(Category("Light")));
            readOnly.Close();
        }

        var progress = new List<int>();
        bool complete = false;
        // Pack reports progress through events, and Join waits on the thread Pack returns, so the
        // list is complete when checked: 0 and 100 only.
        db.PackStatus += (_, e) => progress.Add(e.Progress);
        db.PackComplete += (_, _) => complete = true;
        db.Pack().Join();
        Assert.Equal(new[] { 0, 100 }, progress);
        Assert.True(complete);

        // the exported INSERTs fill another database made from the schema
        string export = Path.Combine(Path.GetDirectoryName(db.DatabaseFile), "categories.sql");
        await DBConnection.ExportSQL("ReportCategory", db, export);
        // The exported INSERTs leave the ID column out, so running them in another database
        // numbers the rows afresh, again 1 and 2.
        Assert.Equal(new[] { "INSERT INTO ReportCategory ([Name]) VALUES ('Noise');", "INSERT INTO ReportCategory ([Name]) VALUES ('Vibration');" }, File.ReadAllLines(export));
        using DBConnection other = await NewDatabase("data");
        await other.ExecuteScript(File.ReadAllText(export));
        Assert.Equal(new[] { "1|Noise", "2|Vibration" }, await Rows(other, "SELECT ID, Name FROM ReportCategory"));
        // a binary value is written as hex
        await DBConnection.ExportSQL("Place", db, export);
        // Notes, left out of the original insert, exports as an empty string.
        Assert.Equal(new[] { "INSERT INTO Place ([Name],[Notes],[Picture]) VALUES ('Gate','',0x01AB);" }, File.ReadAllLines(export));
    }

    [Fact]
    public async Task MeasurementsAreStoredOnceRestoredWhenDeletedAndLinkedToCalibrations()
    {
        using DBConnection db = await NewDatabase("data");
        var core = new BettaTestCore(db);
        var statuses = new List<string>();
        core.StorageStatusChanged += (status, _) => statuses.Add(status);

        // The calibrations get IDs 1 (T0) and 2 (T0 + 2 h 45 min).
        await MeasurementManager.Store(db, new List<Measurement> { Calibration(T0), Calibration(T0.AddHours(2.75)) }, core);
        var measurements = new[] { Measurement(1, 62.5), Measurement(2, 64), Measurement(3, 58.25) };
        // grouped values share one row, their names and values joined with ';'
        measurements[0].AddRange(AcousticValue.CreateMultiple(new[] { "L10", "L90" }, new[] { 55.5, 40.25 }, "dB", 1));
        // Measurements 1 and 2 (11:00–11:30 and 12:00–12:30) lie between the calibrations at 10:00
        // and 12:45, so they link to 1 before and 2 after. Measurement 3 starts at 13:00, after
        // both, so it gets 2 before and 0 for none after.
        await MeasurementManager.LinkCalibrations(db, "SN100", measurements, false);
        var stored = await MeasurementManager.Store(db, measurements, core);
        Assert.Equal((3, 0), (stored.StoredCount, stored.DuplicateCount));
        // These are the distinct status messages in order, ending with the empty status.
        Assert.Equal(new[] { "Checking for duplicates", "Storing measurements", "" }, statuses.Distinct());
        Assert.Equal(new[] { "1|1|2|False", "2|1|2|False", "3|2|0|False" }, await Rows(db, "SELECT SequenceNum, CalibrationBefore, CalibrationAfter, Deleted FROM Measurement"));
        Assert.Equal(new[] { "LAeq|62.5|dB", "L10;L90|55.5;40.25|dB" }, await Rows(db, "SELECT Name, Value, Units FROM MeasurementValue WHERE Measurement = 1"));

        // the same measurements again add nothing, and a deleted one comes back
        await db.Open();
        // Measurement 2 is marked deleted so the next Store meets it as a duplicate and clears the
        // flag.
        await db.Execute(Sql("UPDATE Measurement SET Deleted = @Deleted WHERE SequenceNum = 2", ("@Deleted", true)));
        db.Close();
        var again = await MeasurementManager.Store(db, new List<Measurement> { Measurement(1, 62.5), Measurement(2, 64), Measurement(3, 58.25) }, core);
        Assert.Equal((0, 3), (again.StoredCount, again.DuplicateCount));
        Assert.Equal(new[] { "1|False", "2|False", "3|False" }, await Rows(db, "SELECT SequenceNum, Deleted FROM Measurement"));

        var quick = Measurement(4, 70.5);
        await db.Open();
        // QuickStore gives the measurement its new row ID, which the query below uses.
        Assert.True(await MeasurementManager.QuickStore(quick, db, false));
        db.Close();
        Assert.Equal(new[] { "LAeq|70.5" }, await Rows(db, "SELECT Name, Value FROM MeasurementValue WHERE Measurement = @ID", ("@ID", quick.MeasurementID)));
        // Only the numbers present in the database appear, each mapped to itself here. 9 has no
        // row and is left out.
        Assert.Equal(new Dictionary<long, long> { [2] = 2, [4] = 4 }, await MeasurementManager.FindMeasurementNumbers(db, new List<Measurement> { measurements[1], quick }, new List<long> { 2, 4, 9 }, "SequenceNum", false));
        // a calibration with no acoustic values still maps to its new row id
        var bare = Calibration(T0.AddDays(1));
        // Removing Level leaves no acoustic values, and Ids still gives the row number 3, after
        // the two calibrations stored above.
        bare.Remove("Level");
        Assert.Equal(3L, (await MeasurementManager.Store(db, new List<Measurement> { bare }, core)).Ids[0]);
    }

    [Fact]
    public async Task TransferFileCarriesMeasurementsWithTimeHistoryMarkersAndAudioBetweenDatabases()
    {
        string folderA = Directory.CreateTempSubdirectory().FullName, folderB = Directory.CreateTempSubdirectory().FullName;
        string audioA = Path.Combine(folderA, "Audio") + Path.DirectorySeparatorChar, audioB = Path.Combine(folderB, "Audio") + Path.DirectorySeparatorChar;
        // TempPath is set on the type, not on an instance, so it applies to the MtpXFile objects
        // below.
        MtpXFile.TempPath = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;
        var zip = new CoreZipFactory();
        DateTime start = T0.AddHours(1);

        var measurement = Measurement(1, 62.5);
        // The IDs in the file are the source's: Place 5 and calibrations 1 and 2 point at the
        // organisation object and the calibrations listed below.
        measurement.MeasurementID = 1;
        measurement.Add(new BasicValue("Place", 5));
        measurement.Add(new BasicValue("CalibrationBefore", 1L));
        measurement.Add(new BasicValue("CalibrationAfter", 2L));
        var calibrations = new[] { Calibration(T0), Calibration(T0.AddHours(2.75)) };
        calibrations[0].MeasurementID = 1;
        calibrations[1].MeasurementID = 2;
        var marker = new BasicMeasurement { TypeName = "THAudioMarker", MeasurementID = 1 };
        marker.Add(new BasicValue("Name", "Digger"));
        marker.Add(new BasicValue("StartTime", start.AddSeconds(1)));
        marker.Add(new BasicValue("EndTime", start.AddSeconds(2)));
        // The file holds one measurement with its time history, audio marker and clip (all tied by
        // MeasurementID 1), the two calibrations, one instrument, a group listing measurement 1,
        // and Place object 5.
        var file = new MtpXFile("SolvoZo tests", zip)
        {
            Instruments = [new MtpInfo.Instrument { Serial = "SN100", Type = "SV 971" }],
            Groups = [new MtpInfo.Group { Id = 3, Name = "Site A", UniqueId = Guid.NewGuid(), Measurements = [1] }],
            OrganisationObjects = [new MtpInfo.OrganisationObject { Type = "Place", Id = 5, Notes = "north gate", Fields = [Tuple.Create("Name", "Gate")] }],
            Measurements =
            [
                measurement,
                new TimeHistoryMeasurement("LAeq", "dB", start, start.AddSeconds(3), new List<float> { 50, 51.5f, 52 }, 1) { MeasurementID = 1, ParameterData = "ushort*100" },
                marker,
                new AudioMeasurement(start, start.AddSeconds(1), Wave(Path.Combine(folderA, "clip.wav"), 100, -200, 300)) { MeasurementID = 1 },
                .. calibrations,
            ],
        };
        using var plain = new MemoryStream();
        file.Export(plain);
        plain.Position = 0;

        using DBConnection first = await NewDatabase("data", folderA);
        var imported = new MtpXFile("SolvoZo tests", zip);
        imported.Import(plain);
        // Storing maps the file's IDs to new rows, so Place 5 becomes row 1, and the clip is
        // copied into the audio folder.
        await MtpDatabaseHelper.SendToDatabase(imported, first, new BettaTestCore(first), audioA, "first.mtp");
        Assert.Equal(new[] { "1|SN100|1|1|LAeq|62.5" }, await Rows(first, "SELECT Measurement.ID, Instrument, SequenceNum, Place, MeasurementValue.Name, Value FROM Measurement JOIN MeasurementValue ON MeasurementValue.Measurement = Measurement.ID"));
        Assert.Equal(new[] { "1|Gate|north gate" }, await Rows(first, "SELECT ID, Name, Notes FROM Place"));
        Assert.Equal(new[] { "Site A|1" }, await Rows(first, "SELECT GroupTab.Name, Measurement FROM GroupTab JOIN GroupLink ON GroupLink.GroupID = GroupTab.ID"));
        Assert.True(File.Exists(audioA + "clip.wav"));

        // read back from the database and sent on with a password, which only the right one opens
        var sent = new MtpXFile("SolvoZo tests", zip) { EncryptionType = MtpInfo.EncryptionType.Password, Password = "secret" };
        await MtpDatabaseHelper.GetFromDatabase(new long[] { 1 }, sent, first, true, true, true, audioA);
        using var locked = new MemoryStream();
        sent.Export(locked);
        locked.Position = 0;
        // The preview reads without the password and gives the instrument and the measurement's
        // times.
        var preview = Assert.Single(new MtpXFile("SolvoZo tests", zip).ReadPreview(locked));
        Assert.Equal(("SN100", start, start.AddMinutes(30)), (preview.Instrument, preview.Start, preview.End));
        // A wrong password ends in a CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => new MtpXFile("SolvoZo tests", zip) { Password = "guess" }.Import(locked));
        var received = new MtpXFile("SolvoZo tests", zip);
        // With no password set, Import raises RequestPassword and uses the password the handler
        // sets.
        received.RequestPassword += (_, _) => received.Password = "secret";
        received.Import(locked);

        using DBConnection second = await NewDatabase("data", folderB);
        // B holds a calibration already, so the file's calibrations 1 and 2 become B's 2 and 3, also for a measurement calibrated only after
        await MeasurementManager.Store(second, new List<Measurement> { Calibration(T0.AddDays(-1)) }, new BettaTestCore(second));
        // This measurement carries only CalibrationAfter 2, which must map to B's 3 just as the
        // main measurement's does.
        var afterOnly = Measurement(2, 70);
        afterOnly.MeasurementID = 2;
        afterOnly.Add(new BasicValue("CalibrationAfter", 2L));
        received.Measurements.Add(afterOnly);
        await MtpDatabaseHelper.SendToDatabase(received, second, new BettaTestCore(second), audioB, "second.mtp");
        // Only measurement 1 has both calibrations, so the join returns one row, with B's IDs 2
        // and 3 and the original times.
        Assert.Equal(new[] { $"2|3|{T0}|{T0.AddHours(2.75)}" }, await Rows(second, "SELECT CalibrationBefore, CalibrationAfter, b.[Time], a.[Time] FROM Measurement JOIN Calibration b ON b.ID = CalibrationBefore JOIN Calibration a ON a.ID = CalibrationAfter"));
        Assert.Equal(new[] { "3" }, await Rows(second, "SELECT CalibrationAfter FROM Measurement WHERE SequenceNum = 2"));
        var back = new MtpXFile("SolvoZo tests", zip);
        // Reading measurement 1 back from B must restore the instrument, group, place, values,
        // time history, marker name and audio bytes.
        await MtpDatabaseHelper.GetFromDatabase(new long[] { 1 }, back, second, true, true, true, audioB);
        Assert.Equal("SV 971", Assert.Single(back.Instruments).Type);
        Assert.Equal(("Site A", "Gate"), (Assert.Single(back.Groups).Name, Assert.Single(back.OrganisationObjects).Fields.Single().Item2));
        var stored = (BasicMeasurement)back.Measurements[0];
        Assert.Equal((1L, start, 62.5f), (stored.GetValue<long>("SequenceNum"), stored.GetValue<DateTime>("StartTime"), (float)stored.GetAcousticValue("LAeq").Value));
        Assert.Equal(new[] { 50, 51.5f, 52 }, back.Measurements.OfType<TimeHistoryMeasurement>().Single().Values);
        Assert.Equal("Digger", back.Measurements.OfType<BasicMeasurement>().Single(m => m.TypeName == "THAudioMarker").GetValue<string>("Name"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(folderA, "clip.wav")), File.ReadAllBytes(back.Measurements.OfType<AudioMeasurement>().Single().WaveFileName));

        // a file's own export comes back with '_' in a binary value's name and a pictured object's type, and a long beyond int
        stored.Add(new BasicValue("Raw_Data", new byte[] { 1, 2 }));
        // 2^40 does not fit an int, so this checks that a long value keeps its size.
        stored.Add(new BasicValue("Count", 1L << 40));
        back.OrganisationObjects.Add(new MtpInfo.OrganisationObject { Type = "Site_Area", Id = 2, Notes = "", Picture = new byte[] { 3 } });
        using var again = new MemoryStream();
        back.Export(again);
        again.Position = 0;
        var reread = new MtpXFile("SolvoZo tests", zip);
        reread.Import(again);
        var odd = reread.Measurements.OfType<BasicMeasurement>().Single(m => m.TypeName == "Measurement");
        Assert.Equal(1L << 40, odd.GetValue<long>("Count"));
        Assert.Equal(new byte[] { 1, 2 }, odd.GetValue<byte[]>("Raw_Data"));
        Assert.Equal(new byte[] { 3 }, reread.OrganisationObjects.Single(o => o.Type == "Site_Area").Picture);
    }

    static MemoryStream GZip(byte[] content)
    {
        // leaveOpen keeps the memory stream usable after the compressor is disposed, which flushes
        // the compressed bytes, and the stream is then rewound for reading.
        var stream = new MemoryStream();
        using (var gzip = new GZipStream(stream, CompressionMode.Compress, true))
            gzip.Write(content);
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void TransferFilesAreDetectedByTheirContent()
    {
        var zip = new CoreZipFactory();
        byte[] Xml(string root) => Encoding.UTF8.GetBytes($"<?xml version=\"1.0\"?><{root}/>");
        // An MTP1 file is gzipped XML with the root NoiseHubMTP.
        Assert.Equal(MtpInfo.Format.NoiseHub_MTP1, MtpXFile.Detect(GZip(Xml("NoiseHubMTP")), zip));
        // the later MTP files have 8 bytes before their XML
        Assert.Equal(MtpInfo.Format.NoiseHub_MTP2, MtpXFile.Detect(GZip(new byte[8].Concat(Xml("NoiseHubMTP")).ToArray()), zip));
        Assert.Equal(MtpInfo.Format.NoiseTools_MTP2, MtpXFile.Detect(GZip(new byte[8].Concat(Xml("NoiseToolsMTP")).ToArray()), zip));
        // Plain text, not gzip or zip, is Unknown.
        Assert.Equal(MtpInfo.Format.Unknown, MtpXFile.Detect(new MemoryStream(Encoding.UTF8.GetBytes("LAeq;63.2")), zip));
        // a zip whose info.xml names another format is not an MTPX file, and Import refuses it
        var other = new MemoryStream();
        using (var archive = new ZipArchive(other, ZipArchiveMode.Create, true))
        using (var entry = archive.CreateEntry("info.xml").Open())
            entry.Write(Encoding.UTF8.GetBytes("<Info Format=\"MTPX\" Version=\"2\"/>"));
        Assert.Equal(MtpInfo.Format.Unknown, MtpXFile.Detect(other, zip));
        Assert.Throws<FormatException>(() => new MtpXFile("SolvoZo tests", zip).Import(other));
    }

    [Fact]
    public async Task LeqFileIsStoredAsATimeHistoryWithItsPeriodMarkers()
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "site.leq");
        // the global header: id, channels, sizes, seconds per reading, count, start (seconds since 1899-12-30), period codes and their names
        byte[] header = Bytes((ushort)1, (ushort)1, 576, 96, 1.0, 6, (T0 - new DateTime(1899, 12, 30)).TotalSeconds, (ushort)2, new byte[64],
            new string('\0', 20), "Digger".PadRight(20, '\0'), new byte[14 * 20 + 2 + 96 + 60]);
        // the channel header: id, instrument, weighting, level offset, minimum, maximum, unused
        byte[] channel = Bytes((ushort)1, "SN100".PadRight(20, '\0'), "A\0\0\0", (short)100, (short)0, (short)0, new byte[64]);
        // levels in 11 bits with the period code above them; 1946 repeats the level before it
        byte[] levels = Bytes(new[] { (500, 0), (510, 1), (1846, 1), (530, 0), (540, 2), (550, 2) }.Select(r => (object)(ushort)(r.Item1 | r.Item2 << 11)).ToArray());
        // The file is the global header, one channel header, then six 16-bit level words.
        File.WriteAllBytes(file, header.Concat(channel).Concat(levels).ToArray());
        using DBConnection db = await NewDatabase("data");
        // Without an "Instrument" entry, SetupImport throws ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => new LeqFile().SetupImport(new Hashtable { ["FileName"] = file, ["Database"] = db }));

        var leq = new LeqFile();
        leq.SetupImport(new Hashtable { ["Instrument"] = "3", ["FileName"] = file, ["Database"] = db });
        // Period code 1 on readings 1 and 2 gives a Digger marker from 1 s to 3 s, ending where
        // the code changes. Code 2 on readings 4 and 5 gives an Overload marker.
        await leq.DoImport();

        Assert.True(leq.Complete);
        // Times in the file are local and are stored as UTC.
        DateTime start = DateTime.SpecifyKind(T0, DateTimeKind.Local).ToUniversalTime();
        Assert.Equal(new[] { $"3|LAeq|dB|1000|ushort*10|{start}|{start.AddSeconds(6)}" }, await Rows(db, "SELECT Instrument, Name, Units, StorageRate, ParameterData, StartTime, EndTime FROM TimeHistory"));
        // Each level gets the channel's offset of 100, so 500 becomes 600, stored as a ushort in
        // tenths of a dB (60.0 dB). 1846 repeats 510, giving 610 twice.
        Assert.Equal(new ushort[] { 600, 610, 610, 630, 640, 650 }.SelectMany(BitConverter.GetBytes), await Query(db, "SELECT Data FROM TimeHistory", reader => reader.Read() ? reader.GetAllBytes(0) : null));
        // a period still open at the end closes with the file
        Assert.Equal(new[] { $"3|Digger|LeqFile|{start.AddSeconds(1)}|{start.AddSeconds(3)}", $"3|Overload|LeqFile|{start.AddSeconds(4)}|{start.AddSeconds(6)}" },
            await Rows(db, "SELECT Instrument, Name, Type, StartTime, EndTime FROM TimeHistoryMarker"));

        // a database that cannot hold the markers fails the import
        using DBConnection broken = await NewDatabase("data");
        await broken.Open();
        // With the marker table dropped, the time history can still be inserted but the markers
        // cannot.
        await broken.Execute(new DBCommand("DROP TABLE TimeHistoryMarker"));
        broken.Close();
        var failed = new LeqFile();
        failed.SetupImport(new Hashtable { ["Instrument"] = "3", ["FileName"] = file, ["Database"] = broken });
        // DoImport passes the DBException on, and Complete stays false.
        await Assert.ThrowsAsync<DBException>(failed.DoImport);
        Assert.False(failed.Complete);
    }

    [Fact]
    public async Task AudioStoreKeepsClipsAndJoinsThemWithSilenceBetween()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        using DBConnection db = await NewDatabase("data", folder);
        var store = new AudioManager();
        // The store keeps clips in an Audio folder beside the database, and is opened before clips
        // are added.
        await store.Initialise(Path.Combine(folder, "Audio"), db);
        store.Open(true);
        await store.Add(Wave(Path.Combine(folder, "first.wav"), 1, 2, 3, 4));
        await store.Add(Wave(Path.Combine(folder, "second.wav"), 5, 6));

        // first spans its 4 samples at 8 kHz (0.5 ms), and second starts 0.25 s after first ends.
        var first = new AudioSnippet { FileName = "first.wav", StartTime = T0, EndTime = T0.AddSeconds(0.0005) };
        var second = new AudioSnippet { FileName = "second.wav", StartTime = T0.AddSeconds(0.2505), EndTime = T0.AddSeconds(0.251) };
        Assert.True(store.Exists(second));
        Assert.False(store.Exists(new AudioSnippet { FileName = "third.wav" }));
        using (GFWaveStream wave = store.GetStream<GFWaveStream>(second, false))
            Assert.Equal((8000, 4L), (wave.SampleRate, wave.Length));
        var files = new Dictionary<AudioSnippet, string> { [first] = Path.Combine(folder, "a.wav"), [second] = Path.Combine(folder, "b.wav") };
        store.Export(first, files[first]);
        store.Export(second, files[second]);
        store.Close();

        // a quarter of a second between the clips becomes 2000 silent samples
        string joined = AudioSnippet.JoinAudioSnippets(new[] { second, first }, files, out DateTime earliest, out DateTime latest);
        Assert.Equal((T0, second.EndTime), (earliest, latest));
        using (GFWaveStream wave = GFWaveStream.OpenRead(joined))
        {
            var samples = new byte[wave.Length];
            wave.ReadExactly(samples);
            short[] expected = new short[] { 1, 2, 3, 4 }.Concat(new short[2000]).Concat(new short[] { 5, 6 }).ToArray();
            Assert.Equal(expected.SelectMany(BitConverter.GetBytes), samples);
        }
    }

    /// <summary>
    /// Seconds since the Unix epoch as a 32-bit unsigned count, the time format the audit file's
    /// records use.
    /// </summary>
    static uint Seconds(DateTime time) => (uint)(time - DateTime.UnixEpoch).TotalSeconds;

    [Fact]
    public async Task AuditStoreFileIsReadStoredOnceAndLoadedByInstrument()
    {
        DateTime measured = new DateTime(2024, 3, 1, 9, 0, 0), calibrated = measured.AddMinutes(-5);
        // 128 KiB of 0xFF, with the system area at offset 0 and the first data block at 0x10000.
        byte[] file = Enumerable.Repeat((byte)0xFF, 0x20000).ToArray();
        // the system area: the header (creation date, CPU id, type, serial, board, capabilities, firmware)
        Bytes((byte)0xF0, Seconds(new DateTime(2023, 1, 1)), Enumerable.Range(1, 16).Select(i => (byte)i).ToArray(),
            "SV 971".PadRight(16, '\0'), "SN-A".PadRight(16, '\0'), "B".PadRight(8, '\0'), new byte[36], (ushort)1, (ushort)2, (ushort)3).CopyTo(file, 0);
        // block 0: two measurements (time, duration with the overload flag in its top byte, levels as (dB + 10) * 100) and a calibration
        Bytes((ushort)0,
            (byte)0xF1, Seconds(measured), 3600u, (ushort)9400, (ushort)13050, (ushort)10525, (ushort)9600, (ushort)9000,
            (byte)0xF1, Seconds(measured.AddHours(1)), 0x80000708u, (ushort)9500, (ushort)13100, (ushort)10600, (ushort)9700, (ushort)0,
            (byte)0xF2, Seconds(calibrated), (ushort)10400, (ushort)20500, (byte)98).CopyTo(file, 0x10000);
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "AUDIT");
        File.WriteAllBytes(path, file);

        using DBConnection db = await NewDatabase("audit");
        var core = new BettaTestCore(auditStore: db);
        var audit = new AuditStore(path, core);
        await audit.Read();
        // The second Store adds nothing already held, so two measurements remain.
        await audit.Store(null, null, CancellationToken.None);
        await audit.Store(null, null, CancellationToken.None);

        Assert.Equal(new[] { "2|1" }, await Rows(db, "SELECT COUNT(*), COUNT(DISTINCT Instrument) FROM Measurement"));
        Assert.Equal(new[] { "SN-A" }, await AuditStore.LoadInstruments(core));
        // The CPU id is written as hex of the 16 bytes 1 to 16, and the three firmware words 1, 2
        // and 3 as "1.2.3".
        Assert.Equal(new[] { "1|SV 971|0102030405060708090A0B0C0D0E0F10|1.2.3" }, await Rows(db, "SELECT ID, Type, CPU, Version FROM Instrument"));
        // Levels decode as value / 100 - 10, so 9400 is 84 dB, 13050 is 120.5 dB and 9000 is 80
        // dB. The second duration, 0x80000708, carries the overload flag in its top byte and 1800
        // s below it.
        var measurements = await AuditStore.LoadMeasurements(core, "SN-A", measured, measured.AddDays(1));
        // a level of 0 is no level (NaN)
        Assert.Equal(new[] { (measured, 3600.0, 84f, 120.5f, 80f, false), (measured.AddHours(1), 1800.0, 85f, 121f, float.NaN, true) },
            measurements.Select(m => (m.Time, m.Duration.TotalSeconds, m.LAeq, m.LCPeak, m.L90, m.Overload)));
        // Another instrument has no measurements.
        Assert.Empty(await AuditStore.LoadMeasurements(core, "SN-B", measured, measured.AddDays(1)));
        var calibration = Assert.Single(await AuditStore.LoadCalibrations(core, "SN-A", measured.AddDays(-1), measured));
        // The calibration level 10400 gives 94 dB by the same rule.
        Assert.Equal((calibrated, 94f, 0.5f), (calibration.Time, calibration.Level, calibration.Offset));
    }

    /// <summary>
    /// SiteData and LevelData are two distinct ReportData types, so one report id can hold one of
    /// each.
    /// </summary>
    public class SiteData : ReportData
    {
    }

    public class LevelData : ReportData
    {
    }

    [Fact]
    public void StatusReportIsStoredListedAndLoadedAndReportDataIsKeptByReport()
    {
        var report = new StatusReport();
        report.AddScheduleResult(new StatusReport.Schedule(T0, new[] { new StatusReport.ScheduleTask(7, "Done", ""), new StatusReport.ScheduleTask("Backup", "Failed", "Disk full") }, "Daily"));
        report.AddDownloadResult(new StatusReport.Download(T0, 7, new[] { "3 measurements" }));
        report.AddStorageResult(new StatusReport.StoreItem(T0, 8, new[] { "3 stored" }));
        report.AddAlarm(7, T0, new[] { "Overload" });
        report.AddCalibration(7, "94.0 dB");
        report.AddSystemError("Database locked");
        // the program's status folder, under Core.SETTINGS_PATH
        string file = Path.Combine(Core.SETTINGS_PATH, "Status Reports", DateTime.Now.ToString("yyyyMMdd") + ".xml");
        try
        {
            // Store writes today's file, which the finally block deletes.
            report.Store();
            Assert.Contains(DateTime.Today, StatusReport.List());
            var loaded = new StatusReport();
            loaded.Load();
            // Instrument 7 is shown by its name "North gate". The storage item 8 has no matching
            // instrument and keeps its number.
            string[] text = loaded.GenerateReport(new[] { new Instrument(7, "North gate", 0, 0, "SV 971", "SN100", "A", true, "Site", "") }).Split(Environment.NewLine);
            Assert.Equal(("Noise hub status report", $"{report.StartTime} - {report.EndTime}"), (text[0], text[1]));
            Assert.Equal(new[] { "", "Schedules", "Daily", T0.ToString(), "North gate - Done", "Backup - Failed", "-Disk full", "", "Downloads", $"North gate - {T0}", "-3 measurements",
                "", "Storage", $"8 - {T0}", "-3 stored", "", "Alarms", "North gate", $"-{T0.ToShortTimeString()} Overload", "", "Calibrations", "North gate", "-94.0 dB",
                "", "System errors", "Database locked", "", "" }, text.Skip(2));
        }
        finally
        {
            File.Delete(file);
        }

        // The registry is static and keeps one item per type for each id.
        int id = ReportDataManager.CreateId();
        var site = new SiteData { Notes = "north gate" };
        ReportDataManager.Add(id, site);
        ReportDataManager.Add(id, new LevelData());
        Assert.Same(site, ReportDataManager.Get<SiteData>(id));
        Assert.Equal(2, ReportDataManager.GetAll(id).Count);
        // A second SiteData for the same id throws ArgumentException.
        Assert.Throws<ArgumentException>(() => ReportDataManager.Add(id, new SiteData()));
        int other = ReportDataManager.CreateId();
        Assert.False(ReportDataManager.Contains(other));
        // Get on an id with nothing added throws KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => ReportDataManager.Get<SiteData>(other));
    }

    [Fact]
    public async Task ReportTemplateIsLoadedAndBoundToItsReportData()
    {
        string template = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Site.trdx");
        // A minimal template with one object data source, a subreport bound through
        // Helper.FindSubReport, and a graph.
        File.WriteAllText(template, $"""
            <Report Name="Site">
              <DataSources><ObjectDataSource Name="site" DataSource="{typeof(SiteData).AssemblyQualifiedName}" /></DataSources>
              <Items>
                <ReportSection Name="detail">
                  <Items>
                    <SubReport Name="markers">
                      <Bindings><Binding Path="ReportSource" Expression="= SolvoZo.Betta.Report.Helper.FindSubReport(&quot;MarkersSubReport&quot;)" /></Bindings>
                    </SubReport>
                    <Graph Name="levels"><CoordinateSystems><CartesianCoordinateSystem /></CoordinateSystems></Graph>
                  </Items>
                </ReportSection>
              </Items>
            </Report>
            """);
        var generator = new ReportGenerator(template, new BettaTestCore());
        // Sources lists the data source type's short name.
        Assert.Equal(new[] { "SiteData" }, generator.Sources);
        Telerik.Reporting.Report report = await generator.Generate();

        int id = ReportDataManager.CreateId();
        ReportGenerator.SetDataSourceReportId(report, id);
        // Setting the same id twice must leave one reportId parameter and one id in the binding.
        ReportGenerator.SetDataSourceReportId(report, id);
        // DataSources is a non-public property of Report, so it is read through reflection.
        var source = (ObjectDataSource)((IList)typeof(Telerik.Reporting.Report).GetProperty("DataSources", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(report))[0];
        Assert.Equal(id, Assert.Single(source.Parameters, p => p.Name == "reportId").Value);
        var subReport = (SubReport)report.Items.Find(typeof(SubReport), true).Single();
        Assert.Equal($"= SolvoZo.Betta.Report.Helper.FindSubReport(\"MarkersSubReport\", {id})", subReport.Bindings.Single().Expression);
        // a rebind to another id rewrites the id again
        ReportGenerator.SetDataSourceReportId(report, id + 1);
        Assert.Equal($"= SolvoZo.Betta.Report.Helper.FindSubReport(\"MarkersSubReport\", {id + 1})", subReport.Bindings.Single().Expression);

        // OverrideFonts sets Tahoma on the report's items and on the graph's axes alike.
        Helper.OverrideFonts(report);
        var graph = (Telerik.Reporting.Graph)report.Items.Find(typeof(Telerik.Reporting.Graph), true).Single();
        Assert.Equal(("Tahoma", "Tahoma"), (report.Items[0].Style.Font.Name, ((CartesianCoordinateSystem)graph.CoordinateSystems[0]).XAxis.Style.Font.Name));
        Assert.Equal("Extra 2", Helper.Localise("ExtraX", 2));
    }
}
