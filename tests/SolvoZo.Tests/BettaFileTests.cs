/*
 * Builds RIFF files byte by byte and checks that the instrument file readers parse them. Chunk and
 * Riff lay out names, 32-bit lengths and bodies, U32 and F32 give values in the machine's byte
 * order, and Write puts each file in its own new temporary folder. The tests cover a settings file
 * guarded by a word-sum checksum and rewritten by a command, level logs read record by record, and
 * event and overview files whose unknown containers must be passed over.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SolvoZo.Betta.GFData;
using Xunit;

public class BettaFileTests
{
    /// <summary>
    /// Lays out the four ASCII name bytes, the body length as a 32-bit count, then the parts
    /// joined; no pad byte is added, so the two-byte "abcd" body below is followed directly by the
    /// next chunk.
    /// </summary>
    static byte[] Chunk(string name, params byte[][] parts)
    {
        byte[] body = parts.SelectMany(p => p).ToArray();
        return Encoding.ASCII.GetBytes(name).Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
    }

    /// <summary>
    /// The RIFF length counts the four form characters and every inner chunk, for example 4 + 16 +
    /// 12 + 16 + 12 = 60 for the settings file, which is 68 bytes in all.
    /// </summary>
    static byte[] Riff(string form, params byte[][] chunks)
    {
        byte[] body = Encoding.ASCII.GetBytes(form).Concat(chunks.SelectMany(c => c)).ToArray();
        return Chunk("RIFF", body);
    }

    static byte[] U32(uint value) => BitConverter.GetBytes(value);
    static byte[] F32(params float[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    static string Write(string name, byte[] bytes)
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllBytes(file, bytes);
        return file;
    }

    [Fact]
    public void SettingsFileIsReadCommandedAndWrittenBackWithItsChecksum()
    {
        var clock = new DateTime(2024, 3, 1, 10, 0, 0);
        byte[] bytes = Riff("SET ",
            Chunk("cmda", U32((uint)CmdInstruction.DEVICE_USB_RECONNECT), U32(0)),
            Chunk("zzza", new byte[] { 1, 2, 3, 4 }),
            Chunk("clka", U32((uint)(clock - new DateTime(1970, 1, 1)).TotalSeconds), new byte[] { 9, 9, 9, 9 }),
            Chunk("chka", U32(0)));
        // The checksum is the wrapping sum of every 32-bit word before the last four bytes, stored
        // into those bytes; every chunk here is a whole number of words, so the 68-byte file gives
        // 16 words to add.
        uint sum = 0;
        for (int i = 0; i < bytes.Length - 4; i += 4)
            sum += BitConverter.ToUInt32(bytes, i);
        U32(sum).CopyTo(bytes, bytes.Length - 4);
        string file = Write("settings.set", bytes);

        // Known chunks are looked up by their three-letter stem, as "cmd" and "clk", while the
        // chunk the reader does not know is kept under its full name "zzza".
        using (var settings = new SettingsStream(file, FileAccess.Read))
        {
            Assert.Equal(CmdInstruction.DEVICE_USB_RECONNECT, settings.GetChunk<CmdAChunk>("cmd").instruction);
            Assert.Equal(clock, settings.GetChunk<ClkAChunk>("clk").CurrentTime);
        }

        // Command rewrites the file in place; the reread shows the clock chunk then holding zero
        // seconds, the unknown chunk untouched and the checksum accepted again.
        SettingsStream.Command(file, CmdInstruction.IDLE);
        using (var settings = new SettingsStream(file, FileAccess.Read))
        {
            Assert.Equal(CmdInstruction.IDLE, settings.GetChunk<CmdAChunk>("cmd").instruction);
            Assert.Equal(new DateTime(1970, 1, 1), settings.GetChunk<ClkAChunk>("clk").CurrentTime);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, settings.GetChunk<GenericChunk>("zzza").Data);
        }
        // the chunks keep their order and size, the bytes past what the program knows included
        byte[] written = File.ReadAllBytes(file);
        Assert.Equal(bytes.Length, written.Length);
        // The last 12 bytes are the "chka" chunk, so the four before them, from offset 68 - 16 =
        // 52, are the trailing bytes of "clka" that the reader does not interpret.
        Assert.Equal(new byte[] { 9, 9, 9, 9 }, written.Skip(bytes.Length - 12 - 4).Take(4));

        // Offset 20 comes after the 12 bytes of RIFF header and form type and the 8-byte "cmda"
        // header, so it is the first byte of the instruction; changing it breaks the sum and the
        // constructor refuses the file.
        written[20]++;
        File.WriteAllBytes(file, written);
        Assert.Equal("checksum invalid", Assert.Throws<IOException>(() => new SettingsStream(file, FileAccess.Read)).Message);
    }

    [Fact]
    public void LogFilesGiveTheirLevels()
    {
        // LEQ: 16-byte records of integrator 1 A and C, integrators 2 and 3
        string leqFile = Write("log.leq", Riff("LEQ ",
            Chunk("abcd", new byte[] { 7, 7 }),
            Chunk("lqta", F32(61.234f, 64f, 70f, 71f, 62f, 65f, 72f, 73f))));
        using (var leq = new LeqStream(leqFile, FileAccess.Read))
        {
            // Two records follow the unknown "abcd" chunk; the integrator 1 A-weighted values come
            // back rounded to two places, so 61.234 reads as 61.23.
            Assert.Equal(new[] { 61.23f, 62f }, leq.ReadLevels(1, "A"));
            leq.Position = 0;
            // Integrator 3 takes no weighting, so null selects the fourth float of each record.
            Assert.Equal(new[] { 71f, 73f }, leq.ReadLevels(3, null));
        }

        // SPL Rev. C: 32-byte records of CF, AF, CS, AS, CI, AI, (unused), flags
        string splFile = Write("log.spl", Riff("SPL ",
            Chunk("sptc", F32(80, 78, 79, 77, 85, 83, 0), U32(5), F32(70, 68, 69, 67, 75, 73, 0), U32(3))));
        new SPLStream(splFile, FileAccess.ReadWrite).Dispose(); // saved again, still Rev. C
        using (var spl = new SPLStream(splFile, FileAccess.Read))
        {
            // AF is the second float and AI the sixth of each 32-byte record; FLAG is the 32-bit
            // integer at its end, returned as a float.
            Assert.Equal(new[] { 78f, 68f }, spl.ReadLevels("AF"));
            spl.Position = 0;
            Assert.Equal(new[] { 83f, 73f }, spl.ReadLevels("AI"));
            spl.Position = 0;
            Assert.Equal(new[] { 5f, 3f }, spl.ReadLevels("FLAG"));
        }

        // octave bands in the Rev. D layout, saved again under their own data chunk
        string octFile = Write("log.oct", Riff("OCT ", Chunk("octd", new byte[64])));
        new OctaveStream(octFile, FileAccess.ReadWrite).Dispose();
        using (var oct = new OctaveStream(octFile, FileAccess.Read))
            Assert.True(oct.RevDE);

        // an instrument's audio: 16-bit mono at 8 kHz, its storage interval kept as "Reca"
        byte[] format = { 1, 0, 1, 0, 0x40, 0x1F, 0, 0, 0x80, 0x3E, 0, 0, 2, 0, 16, 0 };
        short[] samples = { 100, -200, 300, -400, 500 };
        string wavFile = Write("audio.wav", Riff("WAVE", Chunk("fmt ", format), Chunk("Reca", U32(125)),
            Chunk("data", samples.SelectMany(BitConverter.GetBytes).ToArray())));
        using (var wave = GFWaveStream.OpenRead(wavFile))
        {
            Assert.Equal((8000, 16, 10L), (wave.SampleRate, wave.BitsPerSample, wave.Length));
            Assert.Equal(125f, wave.StorageInterval);
            // From the first five samples every second one is returned.
            Assert.Equal(new[] { 100, 300, 500 }, wave.ReadIntsQuick(5, 2));
        }
    }

    [Fact]
    public void EventAndOverviewFilesPassOverContainersTheyDoNotKnow()
    {
        // each unknown container holds what would read as a record of its own
        string eventFile = Write("log.evt", Riff("EVNT", Chunk("evda",
            Chunk("zzza", Chunk("evra")), Chunk("evra", Chunk("etha", U32(0x00050004))))));
        // The "evra" inside the unknown "zzza" container is not taken as a record; only the second
        // one is, holding the single chunk "eth".
        using (var events = new EventStream(eventFile, FileAccess.Read))
            Assert.Equal("eth", Assert.IsType<EvrAChunk>(Assert.Single(events.Content)).Chunks.Keys.Single());

        // Likewise the "ovsa" inside "zzza" is passed over, and the sole content is the "ovra"
        // record.
        string overviewFile = Write("log.ovw", Riff("OVER", Chunk("ovea", Chunk("zzza", Chunk("ovsa")), Chunk("ovra"))));
        using (var overview = new OverviewStream(overviewFile, FileAccess.Read))
            Assert.IsType<OvrAChunk>(Assert.Single(overview.Content));
    }
}
