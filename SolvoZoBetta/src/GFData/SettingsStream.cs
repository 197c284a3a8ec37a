/*
 * Reads and writes an instrument settings file as a chunked container whose format tag is "SET "
 * and which has no data chunk. On read, ReadChunk turns each known four-character chunk into a
 * typed struct held in the shared chunks map under a shorter key. ReadHeader copies the whole file
 * into memory, parses it there, and checks the sum of its 32-bit words against the "chk" chunk. On
 * write, WriteHeader renders once into memory to compute that sum, stores it as "chk", then writes
 * to the real stream, with WriteChunk picking each chunk's on-disk name from its value's type.
 * Static helpers copy files to and from the instrument and run a command handshake by rewriting
 * the "cmd" chunk and polling until the device reports IDLE.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using SolvoZo.SMS.Error;

namespace SolvoZo.Betta.GFData;

/// <summary>
/// Callers reach parsed chunks through HasChunk, GetChunk and SetChunk or through Chunks, keyed by
/// the short names that ReadChunk assigns.
/// </summary>
public class SettingsStream : GFWaveStream
{
    // FILE_FLAG_NO_BUFFERING
    private const FileOptions NoBuffering = (FileOptions)0x20000000;

    /// <summary>
    /// Builds an instance with no file behind it, relying on the base class's parameterless
    /// constructor; backup-header checks are off, as in the other constructors.
    /// </summary>
    public SettingsStream()
    {
        AllowCheckBackupHeaders = false;
    }

    /// <summary>
    /// Opens an existing file, since FileMode.Open fails if it is absent, with a 1024-byte buffer.
    /// FileShare.ReadWrite lets other handles keep the file open. Read-only opens bypass the
    /// operating system's file cache through GetFileOptions.
    /// </summary>
    public SettingsStream(string fileName, FileAccess access) : base(new FileStream(fileName, FileMode.Open, access, FileShare.ReadWrite,
        1024, GetFileOptions(access)))
    {
        // Null (no backupHeaders yet) or false - for existing files - because if reading backupHeaders might overwrite chunks behind the scenes.
        AllowCheckBackupHeaders = false;
    }

    /// <summary>
    /// Read yields the no-buffering flag, so reads skip the operating system's file cache; Write
    /// and ReadWrite, which reach the default branch, use no options.
    /// </summary>
    private static FileOptions GetFileOptions(FileAccess access)
    {
        switch (access) {
            case FileAccess.Read:
                return NoBuffering;
            case FileAccess.Write:
                return FileOptions.None;
            default:
                return FileOptions.None;
        }
    }

    /// <summary>
    /// Wraps an in-memory image of a settings file with the same backup-header setting as the file
    /// constructor.
    /// </summary>
    public SettingsStream(MemoryStream stream) : base(stream)
    {
        // Null (no backupHeaders yet) or false - for existing files - because if reading backupHeaders might overwrite chunks behind the scenes.
        AllowCheckBackupHeaders = false;
    }

    /// <summary>
    /// Format tag this class expects; the trailing space pads it to four characters.
    /// </summary>
    protected override string ExpectedFileFormat => "SET ";
    /// <summary>
    /// Settings files carry no data chunk, which matches WriteDataChunkHeader below writing
    /// nothing.
    /// </summary>
    protected override bool UsesDataChunk => false;

    /// <summary>
    /// Maps each known chunk name to a struct type and stores the result under a key that usually
    /// drops the last, version letter. For example, "guia" through "guif" all land in "gui", so the
    /// stored type tells which version the file held. Upper-case names such as "Usrd" or "Tmrc" go
    /// to separate keys ("Usr", "Tmr"), so they can exist alongside "usr" and "tmr".
    /// </summary>
    protected override bool ReadChunk(BinaryReader reader, WaveStream.ChunkHeader chunkHeader)
    {
        var chunkProcessed = false;
        if (chunkHeader.chunkName == "guia") {
            var gui = ReadStruct<GuiAChunk>(reader, chunkHeader);
            chunks.Add("gui", gui);
        } else if (chunkHeader.chunkName == "guib") {
            var gui = ReadStruct<GuiBChunk>(reader, chunkHeader);
            chunks.Add("gui", gui);
        } else if (chunkHeader.chunkName == "guic") {
            var gui = ReadStruct<GuiCChunk>(reader, chunkHeader);
            chunks.Add("gui", gui);  // Yes, "gui", not just "guic".
        } else if (chunkHeader.chunkName == "guid") {
            var gui = ReadStruct<GuiDChunk>(reader, chunkHeader);
            chunks.Add("gui", gui);
        } else if (chunkHeader.chunkName == "guie") {
            var gui = ReadStruct<GuiEChunk>(reader, chunkHeader);
            chunks.Add("gui", gui);
        } else if (chunkHeader.chunkName == "guif") {
            var gui = ReadStruct<GuiFChunk>(reader, chunkHeader);
            chunks.Add("gui", gui);
        } else if (chunkHeader.chunkName == "capa") {
            var cap = ReadStruct<CapAChunk>(reader, chunkHeader);
            chunks.Add("cap", cap);
        } else if (chunkHeader.chunkName == "tona") {
            var ton = ReadStruct<TonAChunk>(reader, chunkHeader);
            chunks.Add("ton", ton);
        } else if (chunkHeader.chunkName == "appa") {
            var app = ReadStruct<AppAChunk>(reader, chunkHeader);
            chunks.Add("app", app);
        } else if (chunkHeader.chunkName == "dgxa") {
            var dgx = ReadStruct<DgxAChunk>(reader, chunkHeader);
            chunks.Add("dgx", dgx);
        } else if (chunkHeader.chunkName == "usba") {
            var usb = ReadStruct<UsbAChunk>(reader, chunkHeader);
            chunks.Add("usb", usb);
        } else if (chunkHeader.chunkName == "ocea") {
            var oce = ReadStruct<OceAChunk>(reader, chunkHeader);
            chunks.Add("oce", oce);
        } else if (chunkHeader.chunkName == "mova") {
            var mov = ReadStruct<MovAChunk>(reader, chunkHeader);
            chunks.Add("mov", mov);
        } else if (chunkHeader.chunkName == "movb") {
            var mov = ReadStruct<MovBChunk>(reader, chunkHeader);
            chunks.Add("mov", mov);
        } else if (chunkHeader.chunkName == "pria") {
            var pri = ReadStruct<PriAChunk>(reader, chunkHeader);
            chunks.Add("pri", pri);
        } else if (chunkHeader.chunkName == "itia") {
            var iti = ReadStruct<ItIAChunk>(reader, chunkHeader);
            chunks.Add("iti", iti);
        } else if (chunkHeader.chunkName == "iuaa") {
            // Both "iuaa" and "iuba" use the IntUserA layout; only the key, "iua" or "iub", keeps
            // them apart, and WriteChunk reads that key back to choose the name.
            var iua = ReadStruct<IntUserA>(reader, chunkHeader);
            chunks.Add("iua", iua);
        } else if (chunkHeader.chunkName == "iuba") {
            var iub = ReadStruct<IntUserA>(reader, chunkHeader);
            chunks.Add("iub", iub);
        } else if (chunkHeader.chunkName == "usra") {
            var usr = ReadStruct<UsrAChunk>(reader, chunkHeader);
            chunks.Add("usr", usr);
        } else if (chunkHeader.chunkName == "usrb") {
            var usr = ReadStruct<UsrBChunk>(reader, chunkHeader);
            chunks.Add("usr", usr);
        } else if (chunkHeader.chunkName == "usrc") {
            var usr = ReadStruct<UsrCChunk>(reader, chunkHeader);
            chunks.Add("usr", usr);
        } else if (chunkHeader.chunkName == "usrd") {
            var usr = ReadStruct<UsrDChunk>(reader, chunkHeader);
            chunks.Add("usr", usr);
        } else if (chunkHeader.chunkName == "usre") {
            var usr = ReadStruct<UsrEChunk>(reader, chunkHeader);
            chunks.Add("usr", usr);
        } else if (chunkHeader.chunkName == "Usrd") {
            var Usr = ReadStruct<UsrDChunk>(reader, chunkHeader);
            chunks.Add("Usr", Usr);
        } else if (chunkHeader.chunkName == "Usre") {
            var Usr = ReadStruct<UsrEChunk>(reader, chunkHeader);
            chunks.Add("Usr", Usr);
        } else if (chunkHeader.chunkName == "clka") {
            var clk = ReadStruct<ClkAChunk>(reader, chunkHeader);
            chunks.Add("clk", clk);
        } else if (chunkHeader.chunkName == "cmda") {
            var cmd = ReadStruct<CmdAChunk>(reader, chunkHeader);
            chunks.Add("cmd", cmd);
        } else if (chunkHeader.chunkName == "chka") {
            var chk = ReadStruct<ChkAChunk>(reader, chunkHeader);
            chunks.Add("chk", chk);
        } else if (chunkHeader.chunkName == "sysa") {
            var sys = ReadStruct<SysAChunk>(reader, chunkHeader);
            chunks.Add("sys", sys);
        } else if (chunkHeader.chunkName == "sysb") {
            var sys = ReadStruct<SysBChunk>(reader, chunkHeader);
            chunks.Add("sys", sys);
        } else if (chunkHeader.chunkName == "sysc") {
            var sys = ReadStruct<SysCChunk>(reader, chunkHeader);
            chunks.Add("sys", sys);
        } else if (chunkHeader.chunkName == "sysd") {
            var sys = ReadStruct<SysDChunk>(reader, chunkHeader);
            chunks.Add("sys", sys);
        } else if (chunkHeader.chunkName == "ln a") {
            // The key keeps its trailing space ("ln "), matching the check WriteChunk makes.
            // "ln2a" and "ln3a" share the LnAChunk layout and differ only by key.
            var ln = ReadStruct<LnAChunk>(reader, chunkHeader);
            chunks.Add("ln ", ln);
        } else if (chunkHeader.chunkName == "ln2a") {
            var ln = ReadStruct<LnAChunk>(reader, chunkHeader);
            chunks.Add("ln2", ln);
        } else if (chunkHeader.chunkName == "ln3a") {
            var ln = ReadStruct<LnAChunk>(reader, chunkHeader);
            chunks.Add("ln3", ln);
        } else if (chunkHeader.chunkName == "tmra") {
            var tmr = ReadStruct<TmrAChunk>(reader, chunkHeader);
            chunks.Add("tmr", tmr);
        } else if (chunkHeader.chunkName == "tmrb") {
            var tmr = ReadStruct<TmrBChunk>(reader, chunkHeader);
            chunks.Add("tmr", tmr);
        } else if (chunkHeader.chunkName == "tmrc") {
            var tmr = ReadStruct<TmrCChunk>(reader, chunkHeader);
            chunks.Add("tmr", tmr);
        } else if (chunkHeader.chunkName == "Tmrc") {
            var tmr = ReadStruct<TmrCChunk>(reader, chunkHeader);
            chunks.Add("Tmr", tmr);  // "tmr" now introduced as "Tmr", notice upper case "T"
        } else if (chunkHeader.chunkName == "tmrd") {
            var tmr = ReadStruct<TmrDChunk>(reader, chunkHeader);
            chunks.Add("tmr", tmr);
        } else if (chunkHeader.chunkName == "Tmrd") {
            var tmr = ReadStruct<TmrDChunk>(reader, chunkHeader);
            chunks.Add("Tmr", tmr);  // "tmr" now introduced as "Tmr", notice upper case "T"
        } else if (chunkHeader.chunkName == "io a") {
            var io = ReadStruct<IOAChunk>(reader, chunkHeader);
            chunks.Add("io", io);
        } else if (chunkHeader.chunkName == "io b") {
            var io = ReadStruct<IOBChunk>(reader, chunkHeader);
            chunks.Add("io", io);
        } else if (chunkHeader.chunkName == "io c") {
            var io = ReadStruct<IOCChunk>(reader, chunkHeader);
            chunks.Add("io", io);
        } else if (chunkHeader.chunkName == "io d") {
            var io = ReadStruct<IODChunk>(reader, chunkHeader);
            chunks.Add("io", io);
        } else if (chunkHeader.chunkName == "io e") {
            var io = ReadStruct<IOEChunk>(reader, chunkHeader);
            chunks.Add("io", io);
        } else if (chunkHeader.chunkName == "dc a") {
            var dc = ReadStruct<DCAChunk>(reader, chunkHeader);
            chunks.Add("dc", dc);
        } else if (chunkHeader.chunkName == "rema") {
            var rem = ReadStruct<RemAChunk>(reader, chunkHeader);
            chunks.Add("rem", rem);
        } else if (chunkHeader.chunkName == "remb") {
            var rem = ReadStruct<RemBChunk>(reader, chunkHeader);
            chunks.Add("rem", rem);
        } else if (chunkHeader.chunkName == "moda") {
            var mod = ReadStruct<ModAChunk>(reader, chunkHeader);
            chunks.Add("mod", mod);
        } else if (chunkHeader.chunkName == "modb") {
            var mod = ReadStruct<ModBChunk>(reader, chunkHeader);
            chunks.Add("mod", mod);
        } else if (chunkHeader.chunkName == "fmca") {
            var fmc = ReadStruct<FmcAChunk>(reader, chunkHeader);
            chunks.Add("fmc", fmc);
        } else if (chunkHeader.chunkName == "fata") {
            var fat = ReadStruct<FatAChunk>(reader, chunkHeader);
            chunks.Add("fat", fat);
        } else if (chunkHeader.chunkName == "fatb") {
            var fat = ReadStruct<FatBChunk>(reader, chunkHeader);
            chunks.Add("fat", fat);
        } else if (chunkHeader.chunkName == "cdta") {
            var cdt = ReadStruct<CdtAChunk>(reader, chunkHeader);
            chunks.Add("cdt", cdt);
        } else if (chunkHeader.chunkName == "ctta") {
            var ctt = ReadStruct<CttAChunk>(reader, chunkHeader);
            chunks.Add("ctt", ctt);
        } else if (chunkHeader.chunkName == "evta") {
            var evt = ReadStruct<EvtAChunk>(reader, chunkHeader);
            chunks.Add("evt", evt);
        } else if (chunkHeader.chunkName == "alsa") {
            var als = ReadStruct<AlsAChunk>(reader, chunkHeader);
            chunks.Add("als", als);
        } else if (chunkHeader.chunkName == "gssa") {
            var gss = ReadStruct<GssAChunk>(reader, chunkHeader);
            chunks.Add("gss", gss);
        } else if (chunkHeader.chunkName == "gssb") {
            var gss = ReadStruct<GssBChunk>(reader, chunkHeader);
            chunks.Add("gss", gss);
        } else if (chunkHeader.chunkName == "ipia") {
            var ipi = ReadStruct<IpiAChunk>(reader, chunkHeader);
            chunks.Add("ipi", ipi);
        } else if (chunkHeader.chunkName == "apca") {
            var apc = ReadStruct<ApcAChunk>(reader, chunkHeader);
            chunks.Add("apc", apc);
        } else if (chunkHeader.chunkName == "disa") {
            var dis = ReadStruct<DisAChunk>(reader, chunkHeader);
            chunks.Add("dis", dis);
        } else if (chunkHeader.chunkName == "bata") {
            var bat = ReadStruct<BatAChunk>(reader, chunkHeader);
            chunks.Add("bat", bat);
        } else if (chunkHeader.chunkName == "wina") {
            var win = ReadStruct<WinAChunk>(reader, chunkHeader);
            chunks.Add("win", win);
        } else {
            // Names not listed here are left to the base class, and its return value is passed on.
            return base.ReadChunk(reader, chunkHeader);
        }

        return chunkProcessed;
    }

    #region writing
    /// <summary>
    /// For most entries the on-disk chunk name comes from the runtime type of chunkValue rather
    /// than from chunkName, so a value is written under its own version name whatever key holds it.
    /// chunkName matters only where one type has several names: IntUserA ("iua"/"iub"), LnAChunk
    /// ("ln ", "ln2", "ln3"), and UsrD/UsrE and TmrC/TmrD under the upper-case "Usr"/"Tmr" keys.
    /// Being sealed, the mapping cannot be changed by subclasses.
    /// </summary>
    protected sealed override void WriteChunk(BinaryWriter writer, string chunkName, object chunkValue)
    {
        // Read large chunks first, so that the correct chunk is written if several variants are available
        if (chunkValue is GuiFNovaChunk) {
            // GuiFNovaChunk is written as "guif" like GuiFChunk, and ReadChunk reads "guif" back
            // as GuiFChunk.
            base.WriteChunk(writer, "guif", chunkValue);
        } else if (chunkValue is GuiFChunk) {
            base.WriteChunk(writer, "guif", chunkValue);
        } else if (chunkValue is GuiEChunk) {
            base.WriteChunk(writer, "guie", chunkValue);
        } else if (chunkValue is GuiDChunk) {
            base.WriteChunk(writer, "guid", chunkValue);
        } else if (chunkValue is GuiCChunk) {
            base.WriteChunk(writer, "guic", chunkValue);
        } else if (chunkValue is GuiBChunk) {
            base.WriteChunk(writer, "guib", chunkValue);
        } else if (chunkValue is GuiAChunk) {
            base.WriteChunk(writer, "guia", chunkValue);
        } else if (chunkValue is CapAChunk) {
            base.WriteChunk(writer, "capa", chunkValue);
        } else if (chunkValue is TonAChunk) {
            base.WriteChunk(writer, "tona", chunkValue);
        } else if (chunkValue is AppAChunk) {
            base.WriteChunk(writer, "appa", chunkValue);
        } else if (chunkValue is DgxAChunk) {
            base.WriteChunk(writer, "dgxa", chunkValue);
        } else if (chunkValue is UsbAChunk) {
            base.WriteChunk(writer, "usba", chunkValue);
        } else if (chunkValue is OceAChunk) {
            base.WriteChunk(writer, "ocea", chunkValue);
        } else if (chunkValue is MovBChunk) {
            base.WriteChunk(writer, "movb", chunkValue);
        } else if (chunkValue is MovAChunk) {
            base.WriteChunk(writer, "mova", chunkValue);
        } else if (chunkValue is ItIAChunk) {
            base.WriteChunk(writer, "itia", chunkValue);
        } else if (chunkValue is IntUserA && chunkName == "iua") {
            base.WriteChunk(writer, "iuaa", chunkValue);
        } else if (chunkValue is IntUserA && chunkName == "iub") {
            base.WriteChunk(writer, "iuba", chunkValue);
        } else if (chunkValue is PriAChunk) {
            base.WriteChunk(writer, "pria", chunkValue);
        } else if (chunkValue is UsrEChunk && chunkName == "Usr") {
            base.WriteChunk(writer, "Usre", chunkValue);
        } else if (chunkValue is UsrDChunk && chunkName == "Usr") {
            base.WriteChunk(writer, "Usrd", chunkValue);
        } else if (chunkValue is UsrEChunk) {
            base.WriteChunk(writer, "usre", chunkValue);
        } else if (chunkValue is UsrDChunk) {
            base.WriteChunk(writer, "usrd", chunkValue);
        } else if (chunkValue is UsrCChunk) {
            base.WriteChunk(writer, "usrc", chunkValue);
        } else if (chunkValue is UsrBChunk) {
            base.WriteChunk(writer, "usrb", chunkValue);
        } else if (chunkValue is UsrAChunk) {
            base.WriteChunk(writer, "usra", chunkValue);
        } else if (chunkValue is ClkAChunk) {
            base.WriteChunk(writer, "clka", chunkValue);
        } else if (chunkValue is CmdAChunk) {
            base.WriteChunk(writer, "cmda", chunkValue);
        } else if (chunkValue is ChkAChunk) {
            base.WriteChunk(writer, "chka", chunkValue);
        } else if (chunkValue is SysDChunk) {
            base.WriteChunk(writer, "sysd", chunkValue);
        } else if (chunkValue is SysCChunk) {
            base.WriteChunk(writer, "sysc", chunkValue);
        } else if (chunkValue is SysBChunk) {
            base.WriteChunk(writer, "sysb", chunkValue);
        } else if (chunkValue is SysAChunk) {
            base.WriteChunk(writer, "sysa", chunkValue);
        } else if (chunkValue is LnAChunk && chunkName == "ln ") {
            base.WriteChunk(writer, "ln a", chunkValue);
        } else if (chunkValue is LnAChunk && chunkName == "ln2") {
            base.WriteChunk(writer, "ln2a", chunkValue);
        } else if (chunkValue is LnAChunk && chunkName == "ln3") {
            base.WriteChunk(writer, "ln3a", chunkValue);
        } else if (chunkValue is TmrDChunk && chunkName == "Tmr") {
            base.WriteChunk(writer, "Tmrd", chunkValue);
        } else if (chunkValue is TmrDChunk) {
            base.WriteChunk(writer, "tmrd", chunkValue);
        } else if (chunkValue is TmrCChunk && chunkName == "Tmr") {
            base.WriteChunk(writer, "Tmrc", chunkValue);
        } else if (chunkValue is TmrCChunk) {
            base.WriteChunk(writer, "tmrc", chunkValue);
        } else if (chunkValue is TmrBChunk) {
            base.WriteChunk(writer, "tmrb", chunkValue);
        } else if (chunkValue is TmrAChunk) {
            base.WriteChunk(writer, "tmra", chunkValue);
        } else if (chunkValue is IOEChunk) {
            base.WriteChunk(writer, "io e", chunkValue);
        } else if (chunkValue is IODChunk) {
            base.WriteChunk(writer, "io d", chunkValue);
        } else if (chunkValue is IOCChunk) {
            base.WriteChunk(writer, "io c", chunkValue);
        } else if (chunkValue is IOBChunk) {
            base.WriteChunk(writer, "io b", chunkValue);
        } else if (chunkValue is IOAChunk) {
            base.WriteChunk(writer, "io a", chunkValue);
        } else if (chunkValue is DCAChunk) {
            base.WriteChunk(writer, "dc a", chunkValue);
        } else if (chunkValue is RemBChunk) {
            base.WriteChunk(writer, "remb", chunkValue);
        } else if (chunkValue is RemAChunk) {
            base.WriteChunk(writer, "rema", chunkValue);
        } else if (chunkValue is ModBChunk) {
            base.WriteChunk(writer, "modb", chunkValue);
        } else if (chunkValue is ModAChunk) {
            base.WriteChunk(writer, "moda", chunkValue);
        } else if (chunkValue is FmcAChunk) {
            base.WriteChunk(writer, "fmca", chunkValue);
        } else if (chunkValue is FatBChunk) {
            base.WriteChunk(writer, "fatb", chunkValue);
        } else if (chunkValue is FatAChunk) {
            base.WriteChunk(writer, "fata", chunkValue);
        } else if (chunkValue is CdtAChunk) {
            base.WriteChunk(writer, "cdta", chunkValue);
        } else if (chunkValue is CttAChunk) {
            base.WriteChunk(writer, "ctta", chunkValue);
        } else if (chunkValue is EvtAChunk) {
            base.WriteChunk(writer, "evta", chunkValue);
        } else if (chunkValue is AlsAChunk) {
            base.WriteChunk(writer, "alsa", chunkValue);
        } else if (chunkValue is GssBChunk) {
            base.WriteChunk(writer, "gssb", chunkValue);
        } else if (chunkValue is GssAChunk) {
            base.WriteChunk(writer, "gssa", chunkValue);
        } else if (chunkValue is IpiAChunk) {
            base.WriteChunk(writer, "ipia", chunkValue);
        } else if (chunkValue is ApcAChunk) {
            base.WriteChunk(writer, "apca", chunkValue);
        } else if (chunkValue is DisAChunk) {
            base.WriteChunk(writer, "disa", chunkValue);
        } else if (chunkValue is BatAChunk) {
            base.WriteChunk(writer, "bata", chunkValue);
        } else if (chunkValue is WinAChunk) {
            base.WriteChunk(writer, "wina", chunkValue);
        } else if (chunkValue is PwrANovaChunk) {
            // ReadChunk has no "pwra" branch, so on reading this name is left to base.ReadChunk.
            base.WriteChunk(writer, "pwra", chunkValue);
        } else {
            // Types not listed here are written with their map key as the chunk name.
            base.WriteChunk(writer, chunkName, chunkValue);
        }
    }

    protected override void WriteDataChunkHeader(BinaryWriter writer)
    {
        // No data chunk in settings file
    }
    #endregion
    
    /// <summary>
    /// Parses the header and chunks from an in-memory copy, then verifies the checksum before
    /// returning; a missing or mismatching "chk" chunk throws IOException.
    /// </summary>
    protected override void ReadHeader()
    {
        // Read the whole stream into a fresh MemoryStream before reading the header.
        // This prevents the device from writing to the actual file while we're reading it,
        // which caused sporadic checksum errors in the past when the file was read over the network.
        var fileContent = new byte[stream.Length];
        // ReadExactly fills the whole array from the current position, so the stream must be at
        // its start here or EndOfStreamException is thrown; reading Length also needs a seekable
        // stream.
        stream.ReadExactly(fileContent);

        using (var ms = new MemoryStream(fileContent)) {
            var oldStream = stream;
            // base.ReadHeader and ReadCheckSum both read through the stream field, so swapping it
            // makes them work on the copy.
            stream = ms;
            base.ReadHeader();
            // The sum is taken over the same bytes just parsed, so it covers exactly the length
            // the parsed header reports.
            var readChkSum = ReadCheckSum();
            // Example: if the file's words, excluding its last four bytes, add up to 0x1234, the
            // chk chunk read from the file must hold 0x1234.
            if (chunks.TryGetValueAs("chk", out ChkAChunk chk)) {
                if (readChkSum != chk.checkSum) {
                    throw new IOException("checksum invalid");
                }
            } else {
                throw new IOException("checksum invalid, not found");
            }

            // It is important to restore the stream at the end. Else, when the settings are told to write, the old stream will be used, and the filestream will be closed/disposed 
            // ... by the end of this function, meaning writing shall not be possible!
            stream = oldStream;
        }
    }


    /// <summary>
    /// Adds up the stream as little-endian 32-bit words from offset 0, covering chunkSize + 8 bytes
    /// less the last four. Example: a chunkSize of 1016 gives (1016 + 8) / 4 - 1 = 255 words, the
    /// first 1020 of 1024 bytes. In C#'s default unchecked context the uint sum wraps modulo 2^32.
    /// A stream shorter than that makes ReadUInt32 throw EndOfStreamException.
    /// </summary>
    private uint ReadCheckSum()
    {
        // The caller's position is saved and restored, so parsing or writing can carry on where it
        // was.
        var pos = stream.Position;
        stream.Position = 0;

        uint chkSum = 0;
        // leaveOpen is true, so disposing the reader does not close the stream this object keeps
        // using.
        using (var binaryReader = new BinaryReader(stream, System.Text.Encoding.UTF8, true)) {
            for (var i = 0; i < (fileHeader.chunkSize + 8) / 4 - 1; i++) {
                chkSum += binaryReader.ReadUInt32();
            }

            stream.Position = pos;
        }

        return chkSum;
    }


    /// <summary>
    /// Writes in two passes: first into memory to get the bytes the checksum covers, then, after
    /// storing the sum as the "chk" chunk, into the real stream.
    /// </summary>
    protected override void WriteHeader()
    {
        // Write the entire stream into a fresh MemoryStream before calculating and writing checksum.
        // When writing to settings filestream, there was some sort of overlap between the stream being written to and the stream being read from.
        // MemoryStream only handle one at a time, and disposes the old stream.
        using (var ms = new MemoryStream((int)stream.Length)) {
            // The swap makes base.WriteHeader and ReadCheckSum use ms; stream is set back before
            // ms is disposed at the end of the using block.
            var oldStream = stream;
            stream = ms;
            base.WriteHeader();  // When writing WAV, we should write header before writing data chunk. 
            // ReadCheckSum reads the memory copy because stream still points at ms; during this
            // first pass the chunks map still holds the previous "chk" value.
            var chkSum = new ChkAChunk{checkSum = ReadCheckSum()};
            // Storing the new sum under "chk" makes the second pass below write it, and ReadHeader
            // later compares against it.
            chunks["chk"] = chkSum;
            stream = oldStream;
        }

        // The second pass writes the same chunks, now with the fresh checksum, to the stream the
        // object was opened on.
        base.WriteHeader();
    }


    /// <summary>
    /// Whether chunks contains a chunk with this name
    /// </summary>
    public bool HasChunk(string name)
    {
        return chunks.ContainsKey(name);
    }
    
    /// <summary>
    /// Casts the stored value to T. Keys shared by several versions, such as "gui" or "sys", need T
    /// to match the version that was actually read, or the cast throws InvalidCastException.
    /// </summary>
    public T GetChunk<T>(string name)
    {
        return (T)chunks[name];
    }
    
    /// <summary>
    /// Stores the value under name. When it is written, WriteChunk takes the chunk name from the
    /// value's type, so the key matters only for the shared-type entries that method checks.
    /// </summary>
    public void SetChunk<T>(string name, T chunk)
    {
        chunks[name] = chunk;
    }

    /// <summary>
    /// Reads the whole instrument file into memory with the file cache bypassed. It then creates or
    /// truncates destination through File.Create and writes the bytes in one call.
    /// FileShare.ReadWrite lets the instrument file stay open elsewhere during the copy.
    /// </summary>
    public static void CopyFromInstrument(string instrFile, string destination)
    {
        const FileOptions fileOptions = NoBuffering;
        using (var instrFileStream = new FileStream(instrFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024, fileOptions)) {
            using (var settingsFileStream = File.Create(destination)) {
                var bytes = new byte[instrFileStream.Length];
                instrFileStream.ReadExactly(bytes);
                settingsFileStream.Write(bytes, 0, bytes.Length);
            }
        }
    }

    /// <summary>
    /// Overwrites instrFile in place from offset 0. FileMode.Open requires the file to exist and
    /// does not truncate it, so if source is shorter, the bytes beyond its length keep their old
    /// content.
    /// </summary>
    public static void CopyToInstrument(string source, string instrFile)
    {
        using (var settingsFileStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024)) {
            using (var instrFileStream = new FileStream(instrFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1024)) {
                var bytes = new byte[settingsFileStream.Length];
                settingsFileStream.ReadExactly(bytes);
                instrFileStream.Write(bytes, 0, bytes.Length);
            }
        }
    }
    
    /// <summary>
    /// Sends the instruction, then re-reads the settings file about once a second until the device
    /// sets the "cmd" instruction back to IDLE, and returns that chunk's state. After 30 polls
    /// without IDLE it resets the command to IDLE, waits 2 s and sends the command again; after 35
    /// polls it throws TimeoutException. Example: a reply on poll 32 returns normally and logs a
    /// final count of 32.
    /// </summary>
    public static uint CommandResponse(string settingsFileName, uint instruction)
    {
        Command(settingsFileName, instruction);
        // Returned unchanged when instruction is IDLE, since the loop then never runs.
        var state = ResourceState.READ_0_PRECENT;
        // Starts as the sent instruction, so the loop runs at least once for any non-IDLE command.
        var resInstruction = (CmdInstruction)instruction;
        var counter = 0;
        while (resInstruction != CmdInstruction.IDLE && counter < 35) {
            counter++;
            System.Threading.Thread.Sleep(1000);
            SettingsStream settings;
            // One retry after a further second covers an open that fails with IOException; a
            // second IOException propagates to the caller.
            try {
                settings = new SettingsStream(settingsFileName, FileAccess.Read);
            } catch (IOException) {
                System.Threading.Thread.Sleep(1000);
                settings = new SettingsStream(settingsFileName, FileAccess.Read);
            }
            using (settings) {
                // If the chunk is missing, the previous values stay and polling continues.
                if (settings.Chunks.TryGetValueAs("cmd", out CmdAChunk cmd)) {
                    resInstruction = cmd.instruction;
                    state = cmd.state;
                }
            }
            // For OVERRIDE_INPUT_DEVICE_SETTINGS, any reply other than IDLE or
            // DEVICE_REAL_SETTINGS_FORCED_ENABLED ends polling early; resInstruction is then not
            // IDLE, so the check after the loop throws TimeoutException.
            if (instruction == (uint)CmdInstruction.OVERRIDE_INPUT_DEVICE_SETTINGS
                && resInstruction != CmdInstruction.IDLE
                && resInstruction != CmdInstruction.DEVICE_REAL_SETTINGS_FORCED_ENABLED) {
                break;
            }
            // This fires only once, on poll 30, which leaves polls 31 to 35 for the resent
            // command.
            if (counter == 30 && resInstruction != CmdInstruction.IDLE) {
                var message = $"CommandResponse: No response to command {resInstruction}, attempting to reset command chunk and sending command again.";
                Logger.Information("Information.SettingsStream", message);
                Command(settingsFileName, CmdInstruction.IDLE);
                System.Threading.Thread.Sleep(2000);
                Command(settingsFileName, instruction);
            }
        }
        if (resInstruction != CmdInstruction.IDLE) {
            Logger.Information("Information.SettingsStream", $"CommandResponse: Timeout, response is {resInstruction} instead of {CmdInstruction.IDLE}.");
            throw new TimeoutException();
        }
        if (counter >= 30) {
            Logger.Information("Information.SettingsStream", $"CommandResponse: Got response after retry. Final count: {counter}");
        }
        return (uint)state;
    }
    
    /// <summary>
    /// Typed wrapper that casts the uint result, the state read from the "cmd" chunk, back to
    /// ResourceState.
    /// </summary>
    public static ResourceState CommandResponse(string settingsFileName, CmdInstruction instruction)
    {
        return (ResourceState)CommandResponse(settingsFileName, (uint)instruction);
    }

    /// <summary>
    /// Sets command chunk in instrument settings file
    /// </summary>
    public static void Command(string settingsFileName, uint instruction)
    {
        // Opened with ReadWrite because the chunks are changed inside the using block below. One
        // retry after a second covers an IOException on open; a second IOException propagates.
        SettingsStream settings;
        try {
            settings = new SettingsStream(settingsFileName, FileAccess.ReadWrite);
        } catch (IOException) {
            System.Threading.Thread.Sleep(1000);
            settings = new SettingsStream(settingsFileName, FileAccess.ReadWrite);
        }
        using (settings) {
            // If the chunk types are structs, cmd is a copy, so assigning it back under "cmd" is
            // what keeps the change. With no "cmd" chunk the instruction is not set and no error
            // is raised.
            if (settings.Chunks.TryGetValueAs("cmd", out CmdAChunk cmd)) {
                cmd.instruction = (CmdInstruction)instruction;
                settings.Chunks["cmd"] = cmd;
            }
            // The program could freeze when reloading the settings file from the device, because the device set cmd.instruction to IDLE
            // due to a heartbeat request at the very same moment. Resetting clk.CurrentTime helps in avoiding this.
            if (settings.Chunks.TryGetValueAs("clk", out ClkAChunk clk)) {
                // Runs whether or not a "cmd" chunk was found; as with cmd, the changed value is
                // stored back under "clk".
                clk.CurrentTime = new DateTime(1970, 01, 01);
                settings.Chunks["clk"] = clk;
            }
        }
    }

    /// <summary>
    /// Sets command chunk in instrument settings file
    /// </summary>
    public static void Command(string settingsFileName, CmdInstruction instruction)
    {
        // Casts the enum to its uint value and delegates to the overload above.
        Command(settingsFileName, (uint)instruction);
    }


    public static async Task ForceWrite()
    {
        await Task.CompletedTask;
    }
}
