/*
 * Builds RIFF settings files in memory from small helpers and checks how SimpleSettings reads the
 * instrument identity from them. It covers the serial, board revision and firmware version of an
 * id a chunk, the last id chunk winning while other chunks are skipped, and rejection of files
 * that are not RIFF "SET " or whose id chunk has the wrong size. It also checks that a file
 * shorter than its header claims still yields the identity already read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SolvoZo.SMS.Error;
using Xunit;

namespace SolvoZo.Tests;

// 002 SimpleSettings is compiled into this project as a linked source file (see the csproj):
// the 002 assembly is a WPF program, which does not run here.
public class SimpleSettingsTests
{
    /// <summary>
    /// Pads with NULs to a fixed field width; a longer string is not cut, so the tests keep texts
    /// under the width.
    /// </summary>
    private static byte[] Text(string s, int size) => Encoding.ASCII.GetBytes(s.PadRight(size, '\0'));

    /// <summary>
    /// Each ushort becomes two bytes in BitConverter's host byte order; for example, (2, 5, 301)
    /// gives six bytes.
    /// </summary>
    private static byte[] Versions(params ushort[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    private static byte[] Chunk(string name, params byte[][] parts)
    {
        byte[] data = parts.SelectMany(p => p).ToArray();
        // Each chunk is a 4-character name, a uint length of its data and then the data; "unit"
        // with 5 bytes gives 13 bytes in all.
        return Encoding.ASCII.GetBytes(name).Concat(BitConverter.GetBytes((uint)data.Length)).Concat(data).ToArray();
    }

    /// <summary>
    /// The data is 16 + 8 + 6 = 30 bytes: serial, revision and three version numbers.
    /// </summary>
    private static byte[] IdA(string serial) => Chunk("id a", Text(serial, 16), Text("REV B", 8), Versions(2, 5, 301));

    /// <summary>A RIFF "SET " file holding the chunks; its size field counts "SET " and the chunks.</summary>
    private static byte[] SettingsFile(params byte[][] chunks)
    {
        byte[] body = Encoding.ASCII.GetBytes("SET ").Concat(chunks.SelectMany(c => c)).ToArray();
        return Encoding.ASCII.GetBytes("RIFF").Concat(BitConverter.GetBytes((uint)body.Length)).Concat(body).ToArray();
    }

    /// <summary>
    /// Reads from a memory stream, so no file is needed except in the first test.
    /// </summary>
    private static SimpleSettings Read(byte[] file) => new SimpleSettings(new MemoryStream(file));

    [Fact]
    public void ReadsTheMeterIdentityFromItsSettingsFile()
    {
        string path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, SettingsFile(IdA("CR171A 123456")));

            SimpleSettings.IdAChunk id = SimpleSettings.OpenRead(path).Instrument;

            Assert.Equal("CR171A 123456", id.serial);
            Assert.Equal("REV B", id.boardRevision);
            Assert.Equal(new Version(2, 5, 301), id.FirmwareVersion);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void SkipsUnknownChunksAndKeepsTheLastIdChunk()
    {
        // The bytes 0, 17, ... 255 give the hex text 00112233...EEFF expected below.
        byte[] cpuId = Enumerable.Range(0, 16).Select(i => (byte)(i * 17)).ToArray();
        byte[] idC = Chunk("id c", Text("CR172C 000042", 16), Text("REV C", 8), Versions(3, 1, 7), cpuId, Versions(9, 11, 4));

        var id = Assert.IsType<SimpleSettings.IdCChunk>(Read(SettingsFile(IdA("OLD"), Chunk("unit", new byte[5]), idC)).Instrument);

        Assert.Equal("CR172C 000042", id.serial);
        Assert.Equal("00112233445566778899AABBCCDDEEFF", id.CpuId);
        // The assertions expect the major and minor (3, 1) from the first version block and the
        // builds from the second block, 9 and 11, with 4 as the minimum version.
        Assert.Equal(new Version(3, 1, 9), id.SharcFirmwareVersion);
        Assert.Equal(new Version(3, 1, 11), id.BackupFirmwareVersion);
        Assert.Equal(4, id.minimumNoiseToolsVersion);
    }

    [Fact]
    public void RejectsOtherFilesAndIdChunksOfTheWrongSize()
    {
        byte[] wave = SettingsFile(IdA("X"));
        // Offset 8 holds "SET ", just after "RIFF" and the 4-byte size.
        Encoding.ASCII.GetBytes("WAVE").CopyTo(wave, 8);
        byte[] notRiff = SettingsFile(IdA("X"));
        Encoding.ASCII.GetBytes("LIST").CopyTo(notRiff, 0);

        Assert.Throws<IOException>(() => Read(notRiff));
        Assert.Throws<IOException>(() => Read(wave));
        // A 29-byte id a chunk is one short of the 30 bytes it needs, so it is refused.
        Assert.Throws<IOException>(() => Read(SettingsFile(Chunk("id a", new byte[29]))));
    }

    [Fact]
    public void AFileShorterThanItsHeaderSaysKeepsWhatWasRead()
    {
        byte[] file = SettingsFile(IdA("CR171A 777"), Chunk("unit", new byte[8]));

        // The file is 8 + 4 + 38 + 16 = 66 bytes; dropping 14 bytes cuts into the unit chunk but
        // leaves the id chunk whole.
        Assert.Equal("CR171A 777", Read(file.Take(file.Length - 14).ToArray()).Instrument.serial);
    }
}
