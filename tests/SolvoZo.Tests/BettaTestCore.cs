/*
 * A Core subclass for tests that takes optional measurement and audit-store connections and
 * refuses every time-history request, plus a test that initialises Core with one instrument plugin
 * and one connection plugin and checks what it then reports. The test shows that the supported
 * names come from the loader's plugins and that the instrument maps to the connection type it
 * supports. It also shows that names Core was never given produce empty lists rather than
 * exceptions.
 */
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
        // Both connections default to null, so the test below runs Core with no databases at all.
        dataDBConn = data;
        auditStoreDBConn = auditStore;
    }

    /// <summary>
    /// Every time-history query throws NotSupportedException, so a test that reaches stored time
    /// histories fails at once instead of getting empty data.
    /// </summary>
    public override Task<(IList<(string displayName, double samplesPerSec)> availableTimeHistory, string neededTimeHistory, string alternativeTimeHistory)> GetAvailableTimeHistory(MeasurementBase measurement) => throw new NotSupportedException();
    public override Task<(IList<Tuple<DateTime, byte[]>> data, double sampleRate, string unit)> GetOctaveTimeHistory(MeasurementBase meas, string paramFilter) => throw new NotSupportedException();
    public override Task<Dictionary<long, (IList<Tuple<DateTime, byte[]>> Data, double SampleRate, string TimeHistoryDescription)>> GetOctaveTimeHistory(IList<MeasurementBase> measurements, string paramFilter) => throw new NotSupportedException();
    public override Task<(IList<Tuple<DateTime, IList<float>>> data, double sampleRate, string unit)> GetTimeHistory(MeasurementBase meas, string type, IList<Marker> markers) => throw new NotSupportedException();
    public override Task<(IList<Tuple<string, DateTime, IList<float>>> data, double sampleRate, string unit)> GetTimeHistory(MeasurementBase meas, IList<string> types, IList<Marker> markers) => throw new NotSupportedException();
    public override Task<Dictionary<long, (IList<Tuple<DateTime, IList<float>>> data, double sampleRate, string unit)>> GetTimeHistory(IList<MeasurementBase> measurements, string type, IList<Marker> markers) => throw new NotSupportedException();
}

public class BettaCoreTests
{
    [Fact]
    public async Task CoreListsThePluginsItIsGiven()
    {
        var core = new BettaTestCore();
        // The lists are read only after Initialise has completed; the meter plugin gets a null
        // first argument and this core.
        await core.Initialise(new PluginLoader { InstrumentPlugins = { new TestMeter(null, core) }, ConnectionPlugins = { new LineConnection() } });
        Assert.Equal(new[] { "Line" }, core.SupportedConnections);
        Assert.Equal(new[] { "TestMeter" }, core.SupportedInstruments);
        Assert.Equal(new[] { "Line" }, core.SupportedConnectionTypes("TestMeter"));
        Assert.Empty(core.SupportedConnectionTypes("Other"));
        // The Line connection lists exactly one device, while an unknown connection name lists
        // none.
        Assert.Single(core.ConnectionListDevices("Line"));
        Assert.Empty(core.ConnectionListDevices("USB"));
    }
}
