/*
 * Tests the CR203 logger driver end to end against a native stub whose device is a binary file.
 * Each test writes that file with Plug, opens the logger through OpenLogger, then compares what
 * the driver reads back or has written. The static constructor sets the file's path once, before
 * any test runs. xUnit builds a new instance for each test and disposes it afterwards, so the file
 * is deleted between tests and each one starts with no device plugged in.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SolvoZo.SoundSign;
using Xunit;

namespace SolvoZo.Tests;

// 008's logger driver (SiUSBXp and CR203, compiled in as linked files: the 008 assembly is a
// WinForms program) against stubs/SiUSBXp, whose logger is the file SIUSBXP_LOGGER_FILE names.
public class SoundSignLoggerTests : IDisposable
{
    // .NET keeps its own copy of the environment, so the setting is handed to the native stand-in through libc.
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private static readonly string LoggerFile = Path.Combine(Path.GetTempPath(), $"solvozo-logger-{Environment.ProcessId}.bin");
    /// <summary>
    /// Whole seconds, local kind, so the value survives the record's Unix-seconds field and
    /// compares equal when read back.
    /// </summary>
    private static readonly DateTime Start = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Local);

    static SoundSignLoggerTests() => setenv("SIUSBXP_LOGGER_FILE", LoggerFile, 1);

    /// <summary>
    /// File.Delete does not throw on a missing file, so this also works after the device-error test
    /// has already removed it.
    /// </summary>
    public void Dispose() => File.Delete(LoggerFile);

    private static byte[] Text(string s, int size) => Encoding.UTF8.GetBytes(s.PadRight(size, '\0'));

    /// <summary>Plugs in a logger holding the record of CR203's protocol and the levels.</summary>
    private static void Plug(CR203.LoggerState state, bool unread, params float[] levels)
    {
        using BinaryWriter w = new BinaryWriter(File.Create(LoggerFile));
        // Field order and widths must match what the driver parses: state byte, unread flag,
        // sample rate, start offset, Unix start time, trigger level, then zero-padded text fields
        // of 16, 32, 64 and 256 bytes.
        w.Write((byte)state);
        w.Write(unread);
        w.Write((ushort)2);
        w.Write(1);
        w.Write(new DateTimeOffset(Start).ToUnixTimeSeconds());
        w.Write(85f);
        w.Write(Text("203-0042", 16));
        w.Write(Text("Site A", 32));
        w.Write(Text("Gate", 64));
        w.Write(Text("Night shift\r\nwindy", 256));
        // Levels follow the fixed header as raw floats; the method group binds to Write(float).
        levels.ToList().ForEach(w.Write);
    }

    private static CR203 OpenLogger()
    {
        CR203 logger = new CR203();
        // ReadConfiguration needs the device open first.
        logger.Open(0);
        logger.ReadConfiguration();
        return logger;
    }

    [Fact]
    public void ListsNoDeviceThenTheOneLogger()
    {
        // Empty only because no earlier test has left a logger file behind.
        Assert.Empty(SiUSBXp.ListDevices());
        Plug(CR203.LoggerState.Stopped, false);
        Assert.Equal(new[] { "CR203 logger" }, SiUSBXp.ListDevices());
    }

    [Fact]
    public void ReadsTheConfiguration()
    {
        Plug(CR203.LoggerState.Stopped, true, 70f);
        CR203 logger = OpenLogger();
        logger.Close();
        Assert.Equal((CR203.LoggerState.Stopped, true, 2, 1, Start, 85f), (logger.State, logger.UnreadData, logger.SampleRate, logger.StartTimeOffset, logger.StartTime, logger.TriggerLevel));
        Assert.Equal(("203-0042", "Site A", "Gate", "Night shift\r\nwindy"), (logger.SerialNumber, logger.Name, logger.Location, logger.Notes));
    }

    [Fact]
    public void StartsTheLogger()
    {
        Plug(CR203.LoggerState.Stopped, false);
        CR203 logger = OpenLogger();
        // as the StartLogger dialog sets it: a start in ten minutes
        DateTime start = DateTime.Today.AddSeconds((int)DateTime.Now.TimeOfDay.TotalSeconds + 600);
        (logger.SampleRate, logger.TriggerLevel, logger.Location, logger.StartTimeOffset, logger.StartTime) = (1, 80.5f, "Yard", 600, start);
        logger.State = CR203.LoggerState.DelayStart;
        logger.WriteConfiguration();
        logger.Close();

        CR203 read = OpenLogger();
        // Equality holds because start was cut to whole seconds above.
        Assert.Equal((CR203.LoggerState.DelayStart, start, 600, 1, 80.5f, "Yard"), (read.State, read.StartTime, read.StartTimeOffset, read.SampleRate, read.TriggerLevel, read.Location));
        read.Close();
    }

    [Fact]
    public void DownloadStopsTheLoggerAndReadsItsLevels()
    {
        // more levels than one read of the driver carries (4096 bytes)
        float[] levels = Enumerable.Range(0, 2000).Select(i => 40f + i % 97 * 0.5f).ToArray();
        // Levels run from 40 in steps of 0.5, wrapping every 97 samples, so the largest is 88.
        Plug(CR203.LoggerState.Normal, true, levels);
        CR203 logger = OpenLogger();
        // as SoundSign's download does
        logger.State = CR203.LoggerState.Stopped;
        logger.WriteConfiguration();
        // The levels are read after the state change is written, so the recheck below also sees
        // the unread flag cleared.
        Assert.Equal(levels, logger.ReadData());
        logger.Close();

        CR203 read = OpenLogger();
        read.Close();
        Assert.Equal((CR203.LoggerState.Stopped, false), (read.State, read.UnreadData));
    }

    [Fact]
    public void ADeviceErrorReachesTheCallerAsIOException()
    {
        Plug(CR203.LoggerState.Normal, false);
        CR203 logger = new CR203();
        logger.Open(0);
        // Removing the file after Open makes the next transfer fail inside the stub.
        File.Delete(LoggerFile);
        IOException error = Assert.Throws<IOException>(logger.ReadConfiguration);
        Assert.Equal("Failed To Write: SI_WRITE_ERROR", error.Message);
        logger.Close();
        Assert.Equal("Failed To Open: SI_DEVICE_NOT_FOUND", Assert.Throws<IOException>(() => new CR203().Open(0)).Message);
    }
}
