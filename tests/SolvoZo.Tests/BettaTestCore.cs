using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;
using SolvoZo.Betta;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;

/// <summary>
/// The host application's part of Core, for tests: time histories are not stored anywhere.
/// </summary>
public class BettaTestCore : Core
{
    /// <summary>The host opens its measurement and audit store databases and hands them to Core.</summary>
    public BettaTestCore(DBConnection data = null, DBConnection auditStore = null)
    {
        dataDBConn = data;
        auditStoreDBConn = auditStore;
    }

    public override Task<(IList<(string displayName, double samplesPerSec)> availableTimeHistory, string neededTimeHistory, string alternativeTimeHistory)> GetAvailableTimeHistory(MeasurementBase measurement) => throw new NotSupportedException();
    public override Task<(IList<Tuple<DateTime, byte[]>> data, double sampleRate, string unit)> GetOctaveTimeHistory(MeasurementBase meas, string paramFilter) => throw new NotSupportedException();
    public override Task<Dictionary<long, (IList<Tuple<DateTime, byte[]>> Data, double SampleRate, string TimeHistoryDescription)>> GetOctaveTimeHistory(IList<MeasurementBase> measurements, string paramFilter) => throw new NotSupportedException();
    public override Task<(IList<Tuple<DateTime, IList<float>>> data, double sampleRate, string unit)> GetTimeHistory(MeasurementBase meas, string type, IList<Marker> markers) => throw new NotSupportedException();
    public override Task<(IList<Tuple<string, DateTime, IList<float>>> data, double sampleRate, string unit)> GetTimeHistory(MeasurementBase meas, IList<string> types, IList<Marker> markers) => throw new NotSupportedException();
    public override Task<Dictionary<long, (IList<Tuple<DateTime, IList<float>>> data, double sampleRate, string unit)>> GetTimeHistory(IList<MeasurementBase> measurements, string type, IList<Marker> markers) => throw new NotSupportedException();
}

public class BettaCoreTests
{
    class SerialConnection : Connection
    {
        public SerialConnection() { type = "Serial"; }
        public override Connection Create(ConnectionInfo connInfo) => new SerialConnection();
        public override void Abort() { }
        public override IList<ConnectionInfo> ListDevices() => new[] { new ConnectionInfo("COM3", 9600, System.IO.Ports.Handshake.None) };
        public override int Send(byte[] data) => data.Length;
        public override ConnectionMethod Method => default;
        public override bool SupportsAutoDetect => false;
        public override int Priority => 0;
    }

    [Fact]
    public async Task CoreListsThePluginsItIsGiven()
    {
        var core = new BettaTestCore();
        await core.Initialise(new PluginLoader { ConnectionPlugins = { new SerialConnection() } });
        Assert.Equal(new[] { "Serial" }, core.SupportedConnections);
        Assert.Empty(core.SupportedInstruments);
        Assert.Single(core.ConnectionListDevices("Serial"));
        Assert.Empty(core.ConnectionListDevices("USB"));
    }
}
