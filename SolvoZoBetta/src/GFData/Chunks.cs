/*
 * Describes the chunks of the instrument's data. A tag no reader knows keeps its raw bytes, a
 * container keeps its sub-chunks by key, and the remaining classes use sequential layout with Pack
 * = 1, so the marshaller maps their fields byte for byte with no padding. Most lettered versions
 * derive from the letter before, and a derived class is laid out with its base class's fields
 * first, so each later layout starts with the earlier one. TryGetValueAs picks a typed chunk out
 * of a container's dictionary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// A chunk whose tag no reader knows, kept as its raw bytes.
    /// </summary>
    public class GenericChunk
    {
        public byte[] Data;
    }

    /// <summary>
    /// A chunk made of sub-chunks, kept by key.
    /// </summary>
    public class ContainerChunk
    {
        /// <summary>
        /// Values may be of any chunk type, including nested containers, so read them with
        /// TryGetValueAs rather than by casting.
        /// </summary>
        public Dictionary<string, object> Chunks;
    }

    /// <summary>
    /// Adds no members; the type alone tells one kind of container from another, as it does for the
    /// three classes below.
    /// </summary>
    public class EvrAChunk : ContainerChunk
    {
    }

    public class OvsAChunk : ContainerChunk
    {
    }

    public class OvrAChunk : ContainerChunk
    {
    }

    public class OvcAChunk : ContainerChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IntUserA
    {
    }

    public static class ChunkDictionaryExtensions
    {
        /// <summary>
        /// Gets the chunk stored under key if it is a T.
        /// </summary>
        public static bool TryGetValueAs<T>(this Dictionary<string, object> chunks, string key, out T value)
        {
            // Succeeds only when the key is present and the stored object is a T or derives from
            // it. An IdCChunk stored under a key is therefore returned for T = IdAChunk. A null
            // value fails the pattern test.
            if (chunks.TryGetValue(key, out object chunk) && chunk is T typed)
            {
                value = typed;
                return true;
            }
            // A missing key or a type mismatch leaves value as default(T), which is null for chunk
            // classes.
            value = default(T);
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CalAChunk
    {
    }

    /// <summary>
    /// Because the base class's fields come first in sequential layout, version B's bytes begin
    /// with version A's layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CalBChunk : CalAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SeqAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SeqBChunk : SeqAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SeqCChunk : SeqBChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IdAChunk
    {
        /// <summary>
        /// With the default ANSI character set, this is a fixed 16-byte field. On marshalling out,
        /// a longer string is cut to leave room for the terminating null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string serial;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string boardRevision;
        /// <summary>
        /// These are marshalled like the public fields despite being protected. They are read only
        /// through FirmwareVersion.
        /// </summary>
        protected ushort firmwareVersionMajor;
        protected ushort firmwareVersionMinor;
        protected ushort firmwareVersionBuild;

        /// <summary>
        /// The three ushorts always fit a non-negative int, so the Version constructor accepts
        /// them. For example, 2, 1 and 345 give 2.1.345.
        /// </summary>
        public Version FirmwareVersion { get { return new Version(firmwareVersionMajor, firmwareVersionMinor, firmwareVersionBuild); } }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IdBChunk : IdAChunk
    {
        /// <summary>
        /// The initialiser gives a new object the 16 bytes that SizeConst expects.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        byte[] cpuId = new byte[16];

        /// <summary>
        /// Two upper-case hex digits per byte, so always 32 characters for the 16-byte array.
        /// </summary>
        public string CpuId { get { return Convert.ToHexString(cpuId); } }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IdCChunk : IdBChunk
    {
        /// <summary>
        /// Private fields still take their place in the layout, so minimumSoftwareVersion sits
        /// after them.
        /// </summary>
        ushort sharcFirmwareVersionBuild;
        ushort backupFirmwareVersionBuild;
        public ushort minimumSoftwareVersion;
    }

    /// <summary>
    /// Nova variants derive from the newest lettered version, as GuiFNovaChunk does from GuiFChunk.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IdDNovaChunk : IdCChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TagAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TagBChunk : TagAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class PosAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class RecAChunk
    {
        /// <summary>
        /// An object that was never filled from data reports 1000 ms.
        /// </summary>
        uint storageInterval = 1000;

        /// <summary>
        /// Time between stored time-history values, in milliseconds.
        /// </summary>
        public float StorageInterval
        {
            get { return storageInterval; }
            // The cast drops any fraction, so 250.7 is stored as 250.
            set { storageInterval = (uint)value; }
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class RecBChunk : RecAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiBChunk : GuiAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiCChunk : GuiBChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiDChunk : GuiCChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiEChunk : GuiDChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiFChunk : GuiEChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiFNovaChunk : GuiFChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CapAChunk
    {
        public CapBasicModes basic;
        public CapAdvancedModes advanced;
        public CapOctaveModes octave;
        public CapSpecialInstruments specialInstruments;
        public CapSpecialFeatures1 special1;
        /// <summary>
        /// Both dates are held as whole seconds in a uint and reached only through the properties
        /// below.
        /// </summary>
        uint auditStoreStartDate;
        uint auditStoreEndDate;
        public ulong hash;

        /// <summary>
        /// Seconds since 1970; 1970 itself means not set.
        /// </summary>
        public DateTime AuditStoreStartDate
        {
            // For example, a stored 86400 gives 1970-01-02 00:00. The result has UTC kind, since
            // DateTime.UnixEpoch does.
            get { return DateTime.UnixEpoch.AddSeconds(auditStoreStartDate); }
            // Subtraction ignores DateTimeKind, and the cast keeps only whole seconds.
            set { auditStoreStartDate = (uint)(value - DateTime.UnixEpoch).TotalSeconds; }
        }

        public DateTime AuditStoreEndDate
        {
            get { return DateTime.UnixEpoch.AddSeconds(auditStoreEndDate); }
            set { auditStoreEndDate = (uint)(value - DateTime.UnixEpoch).TotalSeconds; }
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TonAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class AppAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class DgxAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsbAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class OceAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class MovAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class MovBChunk : MovAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class PriAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ItIAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsrAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsrBChunk : UsrAChunk
    {
        /// <summary>
        /// UsrAChunk declares no fields, so this is the first field in UsrBChunk's layout.
        /// </summary>
        public AudioQuality AudioQuality;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsrCChunk : UsrBChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsrDChunk : UsrCChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsrEChunk : UsrDChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ClkAChunk
    {
        uint currentTime;

        /// <summary>
        /// The instrument's clock, in seconds since 1970.
        /// </summary>
        public DateTime CurrentTime
        {
            // Same epoch as UnixEpoch, but the result has DateTimeKind.Unspecified. For example,
            // 3600 gives 1970-01-01 01:00.
            get { return new DateTime(1970, 1, 1).AddSeconds(currentTime); }
            // Any fraction of a second is dropped by the cast.
            set { currentTime = (uint)(value - new DateTime(1970, 1, 1)).TotalSeconds; }
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CmdAChunk
    {
        public CmdInstruction instruction;
        public ResourceState state;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ChkAChunk
    {
        /// <summary>
        /// Sum of the file's 32-bit words before this one.
        /// </summary>
        public uint checkSum;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SysAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SysBChunk : SysAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SysCChunk : SysBChunk
    {
        /// <summary>
        /// Per partition (Wave, SPL, LeqPeak, Octave, Octave3, Overview, Event, Log).
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public ushort[] fsHeaderSizeInBytes = new ushort[8];
        /// <summary>
        /// Each array has one entry per partition, in the order listed above. The initialisers give
        /// every array the 8 entries that SizeConst declares.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public ushort[] fsDataWriteSizeInSectors = new ushort[8];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public ushort[] fsTimeHistoryRecordSizeInBytes = new ushort[8];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public ushort[] fsPartitionSize = new ushort[8];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public ushort[] fsFileSize = new ushort[8];
        /// <summary>
        /// Follows the five arrays, which take 5 × 8 × 2 = 80 bytes of this class's own part of the
        /// layout.
        /// </summary>
        public uint fsTotalSize;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SysDChunk : SysCChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LnAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TmrAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TmrBChunk : TmrAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TmrCChunk : TmrBChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TmrDChunk : TmrCChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IOAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IOBChunk : IOAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IOCChunk : IOBChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IODChunk : IOCChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IOEChunk : IODChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class DCAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class RemAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class RemBChunk : RemAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ModAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ModBChunk : ModAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class FmcAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class FatAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class FatBChunk : FatAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CdtAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CttAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class EvtAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class AlsAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GssAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GssBChunk : GssAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IpiAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ApcAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class DisAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class BatAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class WinAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class PwrANovaChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LqOAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LqOBChunk : LqOAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LqOCChunk : LqOBChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LqODChunk : LqOCChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class PkOAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class PkOBChunk : PkOAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class MaOAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class WetAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SpOAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SpOBChunk : SpOAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LnOAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LnOBChunk : LnOAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SnsAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class Oc3AChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class Oc3BChunk : Oc3AChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class OcOAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class OcOBChunk : OcOAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class O3LAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class OrdAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class OrdBChunk : OrdAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UmnAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IcrAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IcrBChunk : IcrAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class EvoAChunk
    {
    }

    /// <summary>
    /// The level history of an event record, read value by value.
    /// </summary>
    public class EthAChunk
    {
        /// <summary>
        /// Without a sequential layout attribute, this class has no fixed size; Values holds as
        /// many levels as the array assigned to it.
        /// </summary>
        public short[] Values;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class AlmAChunk
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ExcAChunk
    {
    }

    /// <summary>
    /// Declares no fields of its own, like most single-letter chunks here, so its type is all that
    /// marks it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class DtrAChunk
    {
    }
}
