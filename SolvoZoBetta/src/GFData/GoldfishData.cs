/*
 * Defines the enumerations and one packed structure used to interpret instrument data: settings,
 * capability masks, file reading flags, states and errors, alarms and family codes. Most enums fix
 * an underlying type of ushort or uint, so each value has a set 16- or 32-bit width. Flag enums
 * combine with bitwise OR and are tested with masks.
 */
using System;
using System.Runtime.InteropServices;


namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// Each value equals the number it names, so a cast gives 3, 4 or 5. This differs from the
    /// Data.Calculation ExchangeRate, where Q3 is 0.
    /// </summary>
    public enum ExchangeRate : ushort
    {
        Q3 = 3,
        Q4 = 4,
        Q5 = 5
    }

    /// <summary>
    /// The flags combine: octave | ln gives 0x0005. No member names zero.
    /// </summary>
    [Flags]
    public enum GalactusEnabledPages : ushort
    {
        octave = 0x0001,
        third = 0x0002,
        ln = 0x0004
    }

    public enum GalactusSelectedWindshield : ushort
    {
        Type1Large = 0,
        Type2Small
    }

    /// <summary>
    /// A is 1, C is 2 and Z is 4 here, but the Data.Calculation FrequencyWeighting starts A at 0,
    /// so the two do not convert by a plain cast.
    /// </summary>
    public enum FrequencyWeighting : ushort
    {
        A = 0x0001,
        C = 0x0002,
        Z = 0x0004
    }

    public enum AnalogOutModule : ushort
    {
        Disabled = 0,
        DC_Out = 1
    }

    /// <summary>
    /// On | Plus20 is 0x0005. No member names the all-clear value 0.
    /// </summary>
    [Flags]
    public enum ACOutType : ushort
    {
        On = 0x0001,
        Right = 0x0002,
        Plus20 = 0x0004
    }

    /// <summary>
    /// Values run from 0 to 8 in declaration order, so inserting a member shifts every later value.
    /// </summary>
    public enum DCOutData : ushort
    {
        LAF,
        LCF,
        LZF,
        LAS,
        LCS,
        LZS,
        LAI,
        LCI,
        LZI
    }

    /// <summary>
    /// Values run from 0 to 4 in order. The trailing comma adds no member.
    /// </summary>
    public enum DateFormat : ushort
    {
        DDMMYY_Stroke = 0,
        MMDDYY_Stroke,
        DDMMYY_Dot,
        DDMMYY_Hyphen,
        YYMMDD_Hyphen,
    }

    public enum Language : ushort
    {
        English = 0,
        Français,
        Deutsch,
        Español,
        Italiano
    }

    /// <summary>
    /// Register_Enabled is 0, and HasFlag with a zero argument returns true for any value.
    /// </summary>
    public enum ModemInstruction : ushort
    {
        Register_Enabled = 0x0000,
        Register_Disabled = 0x0001,
        Register_Suspended = 0x0002,
        Register_Outbound = 0x0004
    }

    /// <summary>
    /// The low byte holds overload bits and audio events start at 0x100. Status bits sit in the top
    /// nibble, and VALID_DATA is the top bit 0x80000000. For example, VALID_DATA | OVERLOAD_SHORT
    /// reads 0x80000001.
    /// </summary>
    [Flags]
    public enum FileReadingFlag : uint
    {
        NONE = 0x00000000,
        OVERLOAD_SHORT = 0x00000001,
        OVERLOAD_LONG = 0x00000002,
        OVERLOAD_DISPLAY = 0x00000004,
        AUDIO_EVENT_1 = 0x00000100,
        AUDIO_EVENT_2 = 0x00000200,
        AUDIO_EVENT_3 = 0x00000400,
        AUDIO_EVENT_4 = 0x00000800,
        AUDIO_EVENT_5 = 0x00001000,
        AUDIO_USER_RECORDING = 0x00008000,
        AUDIO_TRIGGER_RECORDING = 0x00010000,
        USER_MARKER = 0x00020000,
        RESTART = 0x00040000,
        BACKERASE = 0x10000000,
        PAUSED = 0x20000000,
        MAINS_POWERED = 0x40000000,
        VALID_DATA = 0x80000000
    }

    /// <summary>
    /// States occupy the top byte. FILE_STATE_UNUSED is 0, meaning no state bit is set, and
    /// FILE_STATE_TEST_MODE spans the four highest bits.
    /// </summary>
    [Flags]
    public enum FileState : uint
    {
        FILE_STATE_TEST_MODE = 0xF0000000,
        FILE_STATE_UNUSED = 0x00000000,
        FILE_STATE_FRESH = 0x01000000,
        FILE_STATE_DOWNLOADED = 0x02000000,
        FILE_STATE_FAKE = 0x04000000
    }

    /// <summary>
    /// The error bits 0x00010000 to 0x00080000 lie below the FileState bits, so both can share one
    /// uint without overlap.
    /// </summary>
    [Flags]
    public enum FileError : uint
    {
        FILE_STATE_ERROR_NONE = 0x00000000,
        FILE_STATE_ERROR_BUFFER_OVERRUN = 0x00010000,
        FILE_STATE_ERROR_FILE_OVERRUN = 0x00020000,
        FILE_STATE_ERROR_SAMPLER_OVERRUN = 0x00040000,
        FILE_STATE_ERROR_FILE_ABORTED = 0x00080000

    }

    /// <summary>
    /// Continues takes the top bit 0x8000, clear of the low tag bits.
    /// </summary>
    [Flags]
    public enum FileTag : ushort
    {
        NoVoiceTag = 0x0000,
        VoiceTag = 0x0001,
        MeasurementAudio = 0x0002,
        MeasurementFinished = 0x0004,
        Continues = 0x8000  // If this flag is set the next page has a continuous data
    }

    /// <summary>
    /// Values follow declaration order: Studio is 1 and High is 4.
    /// </summary>
    public enum AudioQuality : ushort
    {
        Standard,
        Studio,
        Good,
        Compressed,
        High
    }

    public enum IntegratorTimeWeighting : ushort
    {
        None = 0,
        Fast,
        Slow
    }

    public enum DisplayType : ushort
    {
        Display_CMEL,
        Display_Samsung,
        Display_TFT
    }

    public enum ExternalIOModule : ushort
    {
        Default = 0,
        NoiseNuisance = 1,
        Modem = 2,
        NoiseNuisance2 = 3 // Rev.D Noise Nuisance Recorder
    }

    /// <summary>
    /// Each capability is one bit of a 32-bit mask, so Spl | Storage gives 0x00000005.
    /// </summary>
    [Flags]
    public enum CapBasicModes : uint
    {
        Spl = 0x00000001,
        Integrating = 0x00000002,
        Storage = 0x00000004,
        VoiceTag = 0x00000008,
        Audio = 0x00000010,
        AuditStore = 0x00000020,
        Pause = 0x00000040,
        SingleTimer = 0x00000080,
        LdEq = 0x00000100
    }

    /// <summary>
    /// Each capability mask is separate, so equal bits mean different things: 0x00000001 is
    /// RepeatTimer here but Octave in CapOctaveModes.
    /// </summary>
    [Flags]
    public enum CapAdvancedModes : uint
    {
        RepeatTimer = 0x00000001,
        Lns = 0x00000002,
        Dose = 0x00000004,
        Print = 0x00000008,
        Lns2 = 0x00000010,
        GPS = 0x00000020,
        Modem = 0x00000040,
        Triggers = 0x00000080,
        MovingAverage = 0x00000100,
        WeatherStation = 0x00000200,
        NoiseEvents = 0x00000400,
        WindFarm = 0x00000800,
        BLE = 0x00001000,
        TriggerCombining = 0x00002000
    }

    [Flags]
    public enum CapOctaveModes : uint
    {
        Octave = 0x00000001,
        ThirdOctave = 0x00000002,
        MicrophoneClass1 = 0x00000004,
        NR_NC = 0x00000008,
        ToneDetection = 0x00000010,
        ThirdOctaveLn = 0x00000020
    }

    [Flags]
    public enum CapSpecialInstruments : uint
    {
        VehicleNoise = 0x00000001,
        Taiwan = 0x00000002,
        Trojan = 0x00000004,
        Invictus = 0x00000008,
        B_Weighting = 0x00000010,
        TrojanLite = 0x00000020,
        CostaRicaCosevi = 0x00000040,
        NoiseNuisanceRecorder = 0x00000080,
        Quantum = 0x00000100
    }

    [Flags]
    public enum CapSpecialFeatures1 : uint
    {
        ServiceMode = 0x00000001,
        LowCalOffsetTolerance = 0x00000002,
        CF_Test = 0x00000004,
        ApprovedApplus = 0x00000008,
        OEM = 0x00000010,
    }

    /// <summary>
    /// Several alarms can be set at once. None is 0 when no bit is raised.
    /// </summary>
    [Flags]
    public enum AlarmType : uint
    {
        None = 0x00000000,
        PreampDisconnected = 0x00000001,
        PreampTilted = 0x00000002,
        WindshieldRemoved = 0x00000004,
        LowBatteries = 0x00000008,
        ExternalPowerDisconnected = 0x00000010,
        CaseOpen = 0x00000020,
        CFCardFailure = 0x00000040,
        InstrumentON = 0x00000080,
        InstrumentOFF = 0x00000100,
        CalibrationFailed = 0x00000200,
        BadMicrophone = 0x00000400
    }

    /// <summary>
    /// Unknown is pinned to 0xFFFF, the largest ushort. Optimus starts at 1, so Trojan is 2,
    /// Invictus is 3 and 0 has no name.
    /// </summary>
    public enum InstrumentFamily : ushort
    {
        Unknown = 0xFFFF,
        Optimus = 1,
        Trojan,
        Invictus
    }

    /// <summary>
    /// The indices run from 0 to 7, with EU as 7.
    /// </summary>
    public enum IntegratorIndex : ushort
    {
        USER_A = 0,
        USER_B,
        OSHA_HC,
        OSHA_PEL,
        MSHA_HC,
        MSHA_PEL,
        ACGIH,
        EU
    }

    /// <summary>
    /// Numbering starts at 1, so zero matches no member.
    /// </summary>
    public enum LNDataType : ushort
    {
        SPL = 1,
        Leq = 2
    }

    /// <summary>
    /// With Pack = 1 and four uint fields, the struct is 16 bytes with fields at offsets 0, 4, 8
    /// and 12, so field order fixes the byte layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FatSeqInfo
    {
        public uint OldestSequenceNb;
        public uint NewestSequenceNb;
        public uint OldestOrderNb;
        public uint NewestOrderNb;
    }

    public enum CalibrationType : uint
    {
        Acoustic = 0,
        Actuator
    }
}
