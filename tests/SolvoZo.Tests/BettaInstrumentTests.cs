/*
 * Exercises the instrument layer through two plug-in fakes: LineConnection hands in text lines as
 * a device would and raises the data event, and TestMeter is an SLM whose overrides do nothing but
 * whose helpers raise download results, add levels, set the busy count and call ExtractValue. The
 * core tests build a core over a temporary main database with an Alarm table, connect the meter
 * and watch what is stored, summarised and kept as recent history. The rest check container slots
 * and ids, firmware log packing, peripheral status serialisation, NMEA parsing and the file system
 * quota split.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json.Linq;
using SolvoZo.Betta;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Instrument;
using SolvoZo.Tests;
using Xunit;

/// <summary>A connection a plug-in would hand in: it takes lines as a device would send them.</summary>
class LineConnection : Connection
{
    public LineConnection() { type = "Line"; }
    /// <summary>
    /// The line is queued under the base class's bufferLock before the event is raised, so a
    /// handler already finds it in the buffer.
    /// </summary>
    public void Receive(string line)
    {
        lock (bufferLock) buffer.Enqueue(line);
        InvokeDataReceived();
    }
    public override Connection Create(ConnectionInfo connInfo) => new LineConnection();
    public override void Abort() { }
    public override IList<ConnectionInfo> ListDevices() => new[] { new ConnectionInfo("/dev/ttyS0", 9600, System.IO.Ports.Handshake.None) };
    /// <summary>
    /// Sends go nowhere and report every byte as written.
    /// </summary>
    public override int Send(byte[] data) => data.Length;
    public override ConnectionMethod Method => default;
    public override bool SupportsAutoDetect => false;
    public override int Priority => 0;
}

/// <summary>The smallest sound level meter plug-in: what it downloads and measures, tests hand it in.</summary>
class TestMeter : SLM
{
    /// <summary>
    /// Serial and Model are fields so a test can give meters different identities; the equality
    /// checks below follow SerialNumber.
    /// </summary>
    public string Serial = "SN1", Model = "M1";
    /// <summary>
    /// When set, SerialNumber throws CommunicationException, and the equality checks then go by
    /// UniqueIdentifier instead.
    /// </summary>
    public bool Offline;
    /// <summary>
    /// Counts CleanUp calls so the clean-up after BusyWait can be observed.
    /// </summary>
    public int CleanUps;
    public TestMeter(Connection conn, Core core) : base(conn, core)
    {
        type = "TestMeter";
        supportedConnectionTypes = new[] { "Line" };
    }
    /// <summary>
    /// Raises a successful download of the given type; with no measurements the core records it as
    /// none found.
    /// </summary>
    public void Downloaded(string type, params Measurement[] measurements) => InvokeDownloadCompleted(type, true, measurements);
    public void Level(params float[] levels) { foreach (var level in levels) AddTimeHistory("DEFAULT", level); }
    /// <summary>
    /// Sets the base busy count in seconds, which the test then waits out with BusyWait.
    /// </summary>
    public void SetBusy(int seconds) => busy = seconds;
    public object Extract(int id, string data) => ExtractValue(new[]
    {
        new InformationElement(0, 7, 0, 0, InformationElement.Type.S),
        new InformationElement(8, 4, 0.1f, 0, InformationElement.Type.H),
        new InformationElement(13, 4, 0, 0, InformationElement.Type.P),
        new InformationElement(18, 4, 0.5f, 1, InformationElement.Type.I),
        new InformationElement(23, 4, 0, 0, InformationElement.Type.F),
        new InformationElement(28, 2, 0, 0, InformationElement.Type.L),
    }, id, data);
    protected override void CleanUp() => CleanUps++;
    public override string SerialNumber => Offline ? throw new CommunicationException("NotConnected") : Serial;
    public override string ModelNumber => Model;
    public override int UniqueIdentifier { get; set; }
    public override InstrumentBase Create(Connection conn, Core core) => new TestMeter(conn, core);
    public override bool IsRecordingData { get; set; }
    public override bool IsMeasurementPaused { get; set; }
    public override void StartMeasurement() { }
    public override void StopMeasurement() { }
    public override bool IsRecordingAudio { get; set; }
    public override bool IsCalibrationSupported => false;
    public override string CachePath { get; set; }
    public override PeripheralStatus GetPeripheralStatus() => new PeripheralStatus();
    public override Tuple<string, string> LastUserCalibration => null;
    public override Tuple<string, string> PreamplifierDetails => null;
    public override Tuple<string, string> MicrophoneDetails => null;
    public override string Name => "Test meter";
    public override void SetSettings(string name, string settings) { }
    public override string GetSettings(string name) => null;
    public override string[] GetCurrentAlarms() => Array.Empty<string>();
    public override DateTime GetClock() => DateTime.Now;
    public override void GetMeasurements(DateTime from, DateTime to, string type) { }
    public override void GetPreviousMeasurement(string[] measurementValues) { }
    public override void StartCalibration(SolvoZo.Betta.Instrument.CalibrationType type, CalibrationCorrectionType correctionType) { }
    public override DateTime SetClock(DateTime time) => time;
    public override void StartLiveData(IList<string> types) { }
    public override void StartFastLiveData(IList<string> types) { }
    public override void GetLiveDataNow(IList<string> types) { }
    public override void StopLiveData() { }
    public override void StopFastLiveData() { }
    public override void Reset() { }
    public override void Restart() { }
    public override bool ClearMemory() => false;
    public override bool Compatible(string response) => false;
    public override object CustomCommand(string name, params object[] arg) => null;
    public override ConnectionInfo CustomiseConnectionInfo(ConnectionInfo info) => info;
    public override IList<AcousticValue> LiveData => Array.Empty<AcousticValue>();
    public override IList<AcousticValue> FastLiveData => Array.Empty<AcousticValue>();
    public override string StatusMessage => "";
    public override void CancelCommand() { }
    public override void ForceReset() { }
    public override void EnableLiveAudio(bool enabled) { }
    public override byte[] GetLiveAudio() => null;
    public override IList<SLM> ListInstruments(Core core, IList<Connection> connectionPlugins) => Array.Empty<SLM>();
    public override void ListMeasurements() { }
    public override void ListMoreMeasurements() { }
    public override void GetMeasurements(long[] measurementNumbers, string type) { }
    public override void GetMeasurements(long measurementNumber, int[] subNumbers, string type) { }
    public override bool GetMeasurement(long measurementNumber, DateTime startTime, DateTime endTime, string type) => false;
    public override void GetCurrentMeasurement() { }
    public override Version FirmwareVersion => new Version(1, 0);
    public override bool FirstRun => false;
    public override bool SoftwareUpdateRequired => false;
    public override float RunDuration => 0;
}

public class BettaInstrumentTests
{
    /// <summary>The host's core with its main database, as the host hands it in.</summary>
    class StoringCore : BettaTestCore
    {
        public StoringCore(string database) : base(new DBConnection(database)) { }
        /// <summary>
        /// Puts a fresh list in the core's downloadSummary for one instrument id and returns it, so
        /// the test can read the lines the core adds for that instrument.
        /// </summary>
        public List<string> ExpectDownloads(int instrument) => downloadSummary[instrument] = new List<string>();
    }

    /// <summary>
    /// Creates the main data database under Core.DATA_DB_NAME in a fresh folder, with an Alarm
    /// table matching the three values Alarm builds; its connection is closed before the core is
    /// built over the same file.
    /// </summary>
    static async Task<StoringCore> CoreWithAlarmTable()
    {
        string database = Path.Combine(Directory.CreateTempSubdirectory("betta-core").FullName, Core.DATA_DB_NAME);
        using (var connection = new DBConnection(database))
        {
            await connection.Open();
            await connection.Execute(new DBCommand("CREATE TABLE Alarm ([Time] DATETIME, Status TEXT, Instrument TEXT)"));
        }
        return new StoringCore(database);
    }

    /// <summary>
    /// The minute gives each alarm its own time, which orders the stored rows.
    /// </summary>
    static BasicMeasurement Alarm(int minute, string status)
    {
        var alarm = new BasicMeasurement { TypeName = "Alarm" };
        alarm.Add(new BasicValue("Time", new DateTime(2024, 5, 3, 10, minute, 0)));
        alarm.Add(new BasicValue("Status", status));
        alarm.Add(new BasicValue("Instrument", "SN1"));
        return alarm;
    }

    /// <summary>
    /// Rows come back in time order, so they match the order in which the alarms were made.
    /// </summary>
    static Task<string[]> StoredAlarms(Core core) => BettaStorageTests.Rows(core.MainDatabase, "SELECT Status FROM Alarm ORDER BY [Time]");

    [Fact]
    public async Task CoreStoresWhatItsInstrumentsDownloadAndKeepsTheirRecentLevels()
    {
        var core = await CoreWithAlarmTable();
        var connection = new LineConnection();
        // Identifier 7 is the key for the download summary and the recent time history below.
        var meter = new TestMeter(connection, core) { UniqueIdentifier = 7 };
        await core.Initialise(new PluginLoader { InstrumentPlugins = { meter }, ConnectionPlugins = { connection } });
        var statuses = new List<string>();
        // Status changes may arrive from the storage work, so the list is locked both when filled
        // and when read.
        core.StorageStatusChanged += (status, progress) => { lock (statuses) statuses.Add(status); };
        var summary = core.ExpectDownloads(7);
        core.Connect(meter);
        // Connecting marks the core busy and opens the connection; Disconnect at the end clears
        // both.
        Assert.True(core.IsBusy && connection.IsConnected);

        // Two alarms give the summary line "MeasurementsDownloaded;2" and an empty download gives
        // "NoMeasurementsFound"; StoreMeasurements below stores the third alarm with no summary
        // line.
        meter.Downloaded("Alarm", Alarm(1, "High"), Alarm(2, "Low"));
        meter.Downloaded("Alarm");
        core.StoreMeasurements(new[] { Alarm(3, "Cleared") });
        // Storage runs in the background, so the test polls until all three rows are in the table.
        SmsTestEnv.WaitFor(() => StoredAlarms(core).Result.Length == 3);
        Assert.Equal(new[] { "High", "Low", "Cleared" }, await StoredAlarms(core));
        Assert.Equal(new[] { "Alarm - MeasurementsDownloaded;2", "Alarm - NoMeasurementsFound" }, summary);
        lock (statuses)
        {
            // A storage pass begins with the duplicate-check status and ends by clearing it to an
            // empty string.
            Assert.Equal(SolvoZo.Squid.Languages.Language.CheckingForDuplicates, statuses.First());
            Assert.Equal("", statuses.Last());
        }

        meter.Level(50, 60, 55);
        Assert.Equal(new[] { 50f, 60f, 55f }, core.GetRecentTimeHistory(7, "DEFAULT", 3));
        Assert.Equal((60f, 0f), (meter.RecentMax, meter.RecentMin));
        // An unknown instrument id or an unknown level name gives zeros of the requested length
        // rather than an error.
        Assert.Equal(new float[4], core.GetRecentTimeHistory(8, "DEFAULT", 4));
        Assert.Equal(new float[2], core.GetRecentTimeHistory(7, "LCpeak", 2));

        core.Disconnect();
        Assert.False(core.IsBusy || connection.IsConnected);
    }

    [Fact]
    public void CoreFindsLocalisedFilesAndRoundsForDisplay()
    {
        string folder = Directory.CreateTempSubdirectory("betta-help").FullName;
        string help = Path.Combine(folder, "help.pdf");
        File.WriteAllText(Path.Combine(folder, "help.de.pdf"), "");
        // With only help.de.pdf present, de-AT falls back to its neutral de file; once
        // help.de-AT.pdf exists, the specific culture wins.
        Assert.Equal(Path.Combine(folder, "help.de.pdf"), Core.GetLocalisedFile(new CultureInfo("de-AT"), help));
        File.WriteAllText(Path.Combine(folder, "help.de-AT.pdf"), "");
        Assert.Equal(Path.Combine(folder, "help.de-AT.pdf"), Core.GetLocalisedFile(new CultureInfo("de-AT"), help));
        // A culture with no file and the invariant culture both return the original path.
        Assert.Equal(help, Core.GetLocalisedFile(new CultureInfo("fr-FR"), help));
        Assert.Equal(help, Core.GetLocalisedFile(CultureInfo.InvariantCulture, help));

        var core = new BettaTestCore();
        // By default values are rounded to one place (54.36 to 54.4); Show2DecimalPlaces keeps two
        // (54.364 to 54.36).
        Assert.Equal(54.4f, core.ShowDecimalPlaces(54.36f));
        core.Show2DecimalPlaces = true;
        Assert.Equal(54.36f, core.ShowDecimalPlaces(54.364f));
    }

    [Fact]
    public async Task InstrumentCountsDownBusyCleansUpComparesAndReadsInfoFields()
    {
        var meter = new TestMeter(new LineConnection(), await CoreWithAlarmTable());
        meter.Connect();
        // One second of busy time: BusyWait returns within its 3000 ms limit, having called
        // CleanUp once.
        meter.SetBusy(1);
        Assert.True(meter.IsBusy);
        meter.BusyWait(3000);
        Assert.Equal(1, meter.CleanUps);
        Assert.Throws<TimeoutException>(() => meter.BusyWait(0));
        meter.Disconnect();
        Assert.False(meter.IsBusy);

        const string info = "SN12345 00FF FF12 0042 12.5 JD";
        Assert.Equal(new object[] { "SN12345", 25.5f, "FFFF12", 22, 12.5f, 54.4f }, Enumerable.Range(0, 6).Select(i => meter.Extract(i, info)));
        // Element 6 is past the six defined, and null data is refused rather than read.
        Assert.Throws<ArgumentException>(() => meter.Extract(6, info));
        Assert.Throws<ArgumentNullException>(() => meter.Extract(0, null));

        var same = new TestMeter(new LineConnection(), null) { UniqueIdentifier = 2 };
        var other = new TestMeter(new LineConnection(), null) { Serial = "SN2" };
        // Meters with the same serial are equal and hash alike though their identifiers differ (0
        // and 2); a different serial makes them unequal.
        Assert.True(meter.Equals((object)same) && meter.GetHashCode() == same.GetHashCode());
        Assert.False(meter.Equals(other));
        // Once the serial cannot be read, identifiers decide: 0 against 2 is unequal, and setting
        // them alike makes the meters equal.
        meter.Offline = true;
        Assert.False(meter.Equals(same));
        same.UniqueIdentifier = meter.UniqueIdentifier;
        Assert.True(meter.Equals(same));
        // Although other's serial SN2 differs, it counts as already connected while the meter is
        // offline and both identifiers are 0.
        Assert.True(InstrumentBase.AlreadyConnected(other, new[] { meter }));
    }

    [Fact]
    public void SlmFirmwareUpdateLogPacksIntoThirtyBytes()
    {
        // The log packs its fifteen values into 30 bytes, and fields narrower than their arguments
        // truncate them, as checked below.
        var log = new SLM.FirmwareUpdateLog(new DateTime(2024, 5, 3, 10, 0, 0), new Version(5, 10, 1234), new Version(5, 10, 99), 240503, 7,
            new Version(6, 1, 70000), new Version(6, 1, 100), 240601, 8, 1, 2, 3, 300, SLM.FirmwareUploader.NoiseTools, SLM.FirmwareUpdateStatus.Success);
        // The byte array is pinned so Marshal can write the structure into it and read it back
        // from the same address; the handle is freed after both copies.
        byte[] packed = new byte[Marshal.SizeOf<SLM.FirmwareUpdateLog>()];
        var handle = GCHandle.Alloc(packed, GCHandleType.Pinned);
        Marshal.StructureToPtr(log, handle.AddrOfPinnedObject(), false);
        var read = new SLM.FirmwareUpdateLog(default, new Version(), new Version(), 0, 0, new Version(), new Version(), 0, 0, 0, 0, 0, 0, default, default);
        // The overload that fills an existing object needs a reference type, so read is
        // constructed first with empty values and overwritten in place.
        Marshal.PtrToStructure(handle.AddrOfPinnedObject(), read);
        handle.Free();

        Assert.Equal(30, packed.Length);
        // The first four bytes are the time as unsigned seconds since the Unix epoch, taken with
        // no time-zone shift.
        Assert.Equal(1714730400u, BitConverter.ToUInt32(packed, 0));
        // Bytes 4 to 7 hold the target application version as a major byte, a minor byte and a
        // 16-bit build, so 70000 keeps only 70000 - 65536 = 4464, written as 0x70, 0x11 and read
        // back as 6.1.4464.
        Assert.Equal(new byte[] { 6, 1, 0x70, 0x11 }, packed[4..8]);
        // The last six bytes start with the three small counts, then 300 cut to one byte as 44,
        // then the uploader and status values.
        Assert.Equal(new byte[] { 1, 2, 3, 44, 2, 1 }, packed[24..30]);
        Assert.Equal((new DateTime(2024, 5, 3, 10, 0, 0), new Version(6, 1, 4464), new Version(5, 10, 1234), new Version(5, 10, 43895)),
            (read.Time, read.ToVersion_Application, read.FromVersion_Application, read.FromVersion_Backup));
    }

    /// <summary>
    /// Put writes straight into the base's instrumentSlots, bypassing AddInstrument, so the lookups
    /// can be tested on chosen slots.
    /// </summary>
    class TestRack : InstrumentContainer
    {
        public TestRack(Core core) : base(core, new string[0]) { }
        public int Id => ID;
        public override bool AddInstrument(InstrumentBase instrument) => throw new NotSupportedException();
        public void Put(int slot, InstrumentBase instrument) => instrumentSlots[slot] = instrument;
        public override void RemoveInstrument(InstrumentBase instrument) => throw new NotSupportedException();
        public override InstrumentContainer Create(Core core, string[] args) => new TestRack(core);
        public override IList<string[]> Find() => Array.Empty<string[]>();
        public override void TransferSettings(string sourceFileName) { }
        public override void TransferSettings(InstrumentBase sourceInstrument) { }
        public override void DoCommand(string command) { }
    }

    [Fact]
    public void InstrumentContainersNumberTheirSlotsAndTakeUniqueIds()
    {
        var (first, second, third) = (new TestRack(null), new TestRack(null), new TestRack(null));
        // Initialise hands out consecutive ids, and the id freed by Remove is not given to the
        // next container.
        first.Initialise();
        second.Initialise();
        Assert.Equal(first.Id + 1, second.Id);
        first.Remove();
        third.Initialise();
        Assert.Equal(second.Id + 1, third.Id);

        var (a, b) = (new TestMeter(null, null) { Serial = "A" }, new TestMeter(null, null) { Serial = "B" });
        second.Put(3, a);
        second.Put(1, b);
        // Slots come back in ascending order, whatever order they were filled in.
        Assert.Equal(new[] { 1, 3 }, second.Slots);
        // GetSlot finds the stored instance but reports 0 for a distinct meter with the same
        // serial, while HasInstrument matches by serial string.
        Assert.Equal((3, 0), (second.GetSlot(a), second.GetSlot(new TestMeter(null, null) { Serial = "A" })));
        Assert.True(second.HasInstrument("A") && !second.HasInstrument("C"));
        Assert.Null(second.GetInstrument(2));
        // No metadata was stored for slot 1, so the lookup throws KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => second.GetMetaData(1));
        second.Remove();
        third.Remove();
        Assert.Equal(0, second.UsedSlotCount);
    }

    [Fact]
    public void PeripheralStatusWritesXmlAndJson()
    {
        var status = new PeripheralStatus(new PowerStatus(false, true, false, 80, 12.5f), new MemoryStatus(12, 40.5f, TimeSpan.FromHours(30)),
            new GpsStatus(GpsStatus.FixTypeEnum.Acquiring3D, 7, GpsPosition.FromNmea("4807.038", "N", "01131.000", "E", 545.4, 0.9f)),
            new WirelessCommunicationStatus(true, "LTE", 23), new WirelessCommunicationStatus(), new CommunicationStatus(false), new MicrophoneStatus(true, false, true), true);

        var json = JObject.Parse(status.ToJson());
        Assert.Equal("Acquiring3D", json["Gps"]["FixType"].Value<string>());
        Assert.Equal(80, json["Power"]["BatteryLevel"].Value<int>());
        Assert.Equal("LTE", json["Modem"]["ConnectionType"].Value<string>());
        var stream = new MemoryStream();
        status.ToJson(stream);
        // The stream overload writes the same text as UTF-8.
        Assert.Equal(status.ToJson(), System.Text.Encoding.UTF8.GetString(stream.ToArray()));

        var xml = new XmlDocument();
        xml.LoadXml(status.ToXml());
        Assert.Equal("Acquiring3D", xml.SelectSingleNode("/PeripheralStatus/Gps/FixType").InnerText);
        stream = new MemoryStream();
        status.ToXml(stream);
        stream.Position = 0;
        // The XML form is a data contract document that DataContractSerializer reads back into a
        // PeripheralStatus with the same values.
        var read = (PeripheralStatus)new DataContractSerializer(typeof(PeripheralStatus)).ReadObject(stream);
        Assert.Equal((true, 23, 30.0, 7), (read.IsCaseOpen, read.Modem.SignalQuality, read.Memory.TimeRemaining.TotalHours, read.Gps.Satellites));
        // FromNmea turns 4807.038 N into 48 degrees plus 7.038 minutes: 48 + 7.038 / 60 = 48.1173.
        Assert.Equal(48.1173, read.Gps.Location.Latitude, 4);

        Assert.Contains("Battery Level: 80%", status.ToString());
        Assert.EndsWith("Case Open: True", status.ToString());
        Assert.Equal("Not Supported", new GpsStatus().ToString());
        Assert.Throws<ArgumentNullException>(() => status.ToXml(null));
    }

    [Fact]
    public void GpsReadsPositionSatellitesAndFixFromNmea()
    {
        var connection = new LineConnection();
        var gps = new GPS(connection);
        gps.Connect();
        // truncated sentences are logged and passed over
        connection.Receive("$GPGGA,123518,4807.038,N");
        connection.Receive("$GPGSA,A");
        // The first full fix is west, so its longitude of 11 + 31/60 degrees comes out negative,
        // as -11.516667.
        connection.Receive("$GPGGA,123519,4807.038,N,01131.000,W,1,08,0.9,545.4,M,46.9,M,,*47");
        connection.Receive("$GPGSA,A,2,04,05,,09,12,,,24,,,,,2.5,1.3,2.1*39");
        connection.Receive("$GPGGA,123520,4807.100,N,01131.100,W,1,09,0.9,,M,46.9,M,,*47");
        // The RMC sentence's eastern longitude does not replace the fix's position, as the check
        // below shows.
        connection.Receive("$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A");
        connection.Receive("$GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,1.3,2.1*39");
        // Sentences are parsed when the connection raises its event; the test waits until the last
        // GSA, with fix mode 3, sets the 3D status.
        SmsTestEnv.WaitFor(() => gps.Status == SolvoZo.Squid.Languages.Language.Acquiring3D);
        gps.Disconnect();

        // the second fix has no altitude: its satellites are taken, its position is not
        Assert.Equal(9, gps.Satelites);
        Assert.Equal((48.1173, -11.516667, 545.4, 0.9f), (Math.Round(gps.Position.Latitude, 4), Math.Round(gps.Position.Longitude, 6), gps.Position.Altitude, gps.Position.HorizontalDop));
    }

    [Fact]
    public void OptimiseFileSystemSharesAnEightGigabyteCardBetweenPartitions()
    {
        var capabilities = new CapAChunk { basic = CapBasicModes.Audio | CapBasicModes.Integrating, octave = CapOctaveModes.ThirdOctave };
        ushort[] Eight(ushort value) => Enumerable.Repeat(value, 8).ToArray();
        // With every file size zero, this first instance only computes the sizes, which the second
        // instance takes as its input.
        var sizes = new OptimiseFileSystem(Eight(512), Eight(8), new ushort[] { 0, 2, 4, 62, 72, 0, 0, 0 }, new ushort[8], Eight(0), 15_523_840, 1,
            AudioQuality.Standard, "E", capabilities, new Version(2, 5));
        sizes.OptimiseFileSize();

        var card = new OptimiseFileSystem(Eight(512), Eight(8), new ushort[] { 0, 2, 4, 62, 72, 0, 0, 0 }, new ushort[8], sizes.FileSize, 15_523_840, 1,
            AudioQuality.Standard, "E", capabilities, new Version(2, 5));
        // Only partitions 0, 1, 2, 4 and 5 are used with these capabilities.
        Assert.Equal(new[] { true, true, true, false, true, true, false, false }, card.Used);
        card.OptimiseWave();
        card.OptimiseTime();

        // the audio keeps 750 of the 1022 quota units; the time histories share the rest so that each
        // lasts about as long (within one unit), the unused octave partition mirrors the third octave
        Assert.Equal(new ushort[] { 750, 9, 16, 245, 245, 2, 1, 1 }, card.GetQuota);
        // The used quotas add up to 750 + 9 + 16 + 245 + 2 = 1022, which is TOTAL_QUOTAS.
        Assert.Equal(OptimiseFileSystem.TOTAL_QUOTAS, card.GetQuota.Where((q, i) => card.Used[i]).Sum(q => q));
        Assert.Equal(new ushort[] { 3758, 40, 56, 60, 184, 40, 29, 29 }, card.FileSize);
        // Each used partition's physical size is the next multiple of eight above its file size
        // (3758 to 3760, 40 to 48), and unused partitions take 0.
        Assert.Equal(new ushort[] { 3760, 48, 64, 0, 192, 48, 0, 0 }, card.PhysicalFileSize);
        Assert.Equal(new[] { "2.02:24:26.2968750", "331.14:45:20", "311.18:35:44", "00:00:00", "292.06:42:58", "00:00:00", "00:00:00", "00:00:00" },
            Enumerable.Range(0, 8).Select(i => card.CalculatePartitionDuration(i).ToString()));
    }
}
