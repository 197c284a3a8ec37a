/*
 * Defines the enums and fixed-layout structs used for instrument data. They cover option and
 * notification bit flags; measurement, preamp, serial-module and USB identifiers; trigger rule
 * fields; timer and view settings; one numeric status code space in ResourceState; and weather
 * records. Most enums set an explicit underlying type (ushort or uint) and explicit values, so a
 * number that is stored or exchanged keeps its meaning only while those values stay unchanged. The
 * two weather structs use sequential layout with Pack = 1, so their size and field offsets are
 * fixed for marshalling.
 */
using System;
using System.Runtime.InteropServices;

namespace SolvoZo.Betta.GFData
{

    /// <summary>
    /// Each option owns one bit, so options combine with | and are tested with &amp;. The six bits
    /// give a largest combination of 0x3F.
    /// </summary>
    [Flags]
    public enum MovingAverageOptions : ushort
    {
        InvalidateWhenStopped = 0b_0000_0001,
        IgnorePause = 0b_0000_0010,
        StopWhenPaused = 0b_0000_0100,
        ResetOnTimers = 0b_0000_1000,
        OverrideCalcEnabled = 0b_0001_0000,
        DisplayAlways = 0b_0010_0000
    }

    /// <summary>
    /// Members come in threes, A, C then Z weighting, for Leq, fast max and slow max, so value =
    /// group × 3 + weighting index. For example, LCFMax is 1 × 3 + 1 = 4.
    /// </summary>
    public enum NoiseEventTimeHistory : uint
    {
        LAeq = 0,
        LCeq = 1,
        LZeq = 2,
        LAFMax = 3,
        LCFMax = 4,
        LZFMax = 5,
        LASMax = 6,
        LCSMax = 7,
        LZSMax = 8
    };

    [Flags]
    public enum NotificationType : ushort
    {
        None = 0x0000,
        SMS = 0x0001,
        Email = 0x0002,
        Twitter = 0x0004,
        /// <summary>
        /// Although written in decimal, 8 is the next single bit after Twitter's 0x0004, so it
        /// combines with the hex members like any other flag.
        /// </summary>
        Software = 8
    };

    public enum PreAmpState : uint
    {
        UNKNOWN_STATE = 0,
        UNKNOWN_TYPE = 1,
        NONE = 2,
        PROTOTYPE = 3,
        MV200E = 4,
        MV200F = 5,
        MV200BCD = 6,
        MV200E_HIGH_LEVEL = 7,
        MV220A = 8
    };

    public enum QuickSetting : ushort
    {
        UK = 0,
        EU = 1,
        OSHA_HC_PEL = 2,
        OSHA_HC_ACGIH = 3,
        MSHA_HC_PEL = 4,
        Custom = 5
    };

    /// <summary>
    /// One uint code space for progress and status. Read progress runs 0 to 10000 in steps of 500,
    /// which is the percentage times 100. Write progress is 20000 plus the same amount, so
    /// WRITE_45_PRECENT is 20000 + 45 × 100 = 24500. The 1000xx and 101xxx to 104xxx codes are
    /// named failures and conditions, 2000xx are connected states and 201xxx are calibration
    /// progress.
    /// </summary>
    public enum ResourceState : uint
    {
        READ_0_PRECENT = 0,
        READ_5_PRECENT = 500,
        READ_10_PRECENT = 1000,
        READ_15_PRECENT = 1500,
        READ_20_PRECENT = 2000,
        READ_25_PRECENT = 2500,
        READ_30_PRECENT = 3000,
        READ_35_PRECENT = 3500,
        READ_40_PRECENT = 4000,
        READ_45_PRECENT = 4500,
        READ_50_PRECENT = 5000,
        READ_55_PRECENT = 5500,
        READ_60_PRECENT = 6000,
        READ_65_PRECENT = 6500,
        READ_70_PRECENT = 7000,
        READ_75_PRECENT = 7500,
        READ_80_PRECENT = 8000,
        READ_85_PRECENT = 8500,
        READ_90_PRECENT = 9000,
        READ_95_PRECENT = 9500,
        READ_100_PRECENT = 10000,
        WRITE_0_PRECENT = 20000,
        WRITE_5_PRECENT = 20500,
        WRITE_10_PRECENT = 21000,
        WRITE_15_PRECENT = 21500,
        WRITE_20_PRECENT = 22000,
        WRITE_25_PRECENT = 22500,
        WRITE_30_PRECENT = 23000,
        WRITE_35_PRECENT = 23500,
        WRITE_40_PRECENT = 24000,
        WRITE_45_PRECENT = 24500,
        WRITE_50_PRECENT = 25000,
        WRITE_55_PRECENT = 25500,
        WRITE_60_PRECENT = 26000,
        WRITE_65_PRECENT = 26500,
        WRITE_70_PRECENT = 27000,
        WRITE_75_PRECENT = 27500,
        WRITE_80_PRECENT = 28000,
        WRITE_85_PRECENT = 28500,
        WRITE_90_PRECENT = 29000,
        WRITE_95_PRECENT = 29500,
        WRITE_100_PRECENT = 30000,

        UNKNOWN = 99998,
        CONNECTING = 99999,
        FAILED = 100000,
        SEND_FAILED = 100001,
        RECEIVE_FAILED = 100002,
        POOR_CONNECTION = 100003,
        DISCONNECTED = 100004,
        DISCONNECTING = 100005,
        CONNECTED_AND_IDLE = 200000,
        CONNECTED_AND_BLOCKED = 200001,
        CONNECTED_AND_TIMEDOUT = 200002,
        SENDING = 200003,
        SEND_BLOCKED = 200004,
        SENDING_AND_RECEIVE_BLOCKED = 200005,
        RECEIVING = 200006,
        RECEIVE_BLOCKED = 200007,
        RECEIVING_AND_SEND_BLOCKED = 200008,
        SEND_AND_RECEIVING = 200009,
        SEND_BLOCKED_AND_RECEIVE_BLOCKED = 200010,

        /// <summary>
        /// Declaration order is not numeric order. This block lies numerically between 100005 and
        /// 102000, so range tests have to use values, not member positions.
        /// </summary>
        CALIBRATION_WINDSHIELD_FITTED_FAILED = 101001,
        CALIBRATION_PREAMP_TILTED_FAILED = 101002,
        CALIBRATION_CHECK_BACKGROUND_FAILED = 101003,
        CALIBRATION_SETTLING_FAILED = 101004,
        CALIBRATION_OUTSIDE_LIMITS_FAILED = 101005,
        CALIBRATION_INVALID_PREAMP_DATA = 101006,

        PREAMP_WINDSHIELD_NOT_FITTED = 102000,
        PREAMP_TILT = 102001,
        PREAMP_WINDSHIELD_NOT_FITTED_AND_TILT = 102002,

        CALIBRATION_INIT = 201001,
        CALIBRATION_CHECKING_BACKGROUND = 201002,
        CALIBRATION_SETTLING = 201003,
        CALIBRATION_WHITE_NOISE_CAL = 201004,
        CALIBRATION_SUCCESS = 201005,

        MODEM_START_FAILURE = 103000,
        MODEM_SIM_FAILURE = 103001,
        MODEM_FIRMWARE_FAILURE = 103002,
        MODEM_GSM_FAILURE = 103003,
        MODEM_GPRS_FAILURE = 103004,
        MODEM_OPERATOR_FAILURE = 103005,
        MODEM_CONFIGURATION_FAILURE = 103006,
        MODEM_CONTEXT_DROP_FAILURE = 103007,
        MODEM_CONTEXT_FAILURE = 103008,
        MODEM_DATATYPE_FAILURE = 103009,
        MODEM_3GQOS_FAILURE = 103010,
        MODEM_SOCKET_DIAL_FAILURE = 103011,
        MODEM_REGISTRATION_FAILURE = 103012,
        MODEM_SOCKET_SUSPEND_FAILURE = 103013,
        MODEM_SOCKET_CLOSE_FAILURE = 103014,
        MODEM_SOCKET_STOPLISTEN_FAILURE = 103015,
        MODEM_FIREWALL_FAILURE = 103016,
        MODEM_SOCKET_FAILURE = 103017,
        MODEM_SOCKET_LISTEN_FAILURE = 103018,
        MODEM_SIGNAL_STRENGTH_FAILURE = 103019,
        MODEM_CHECK_SOCKET_FAILURE = 103020,
        MODEM_TEXT_MESSAGE_FAILURE = 103021,
        MODEM_APN_FAILURE = 103022,
        MODEM_SHUTDOWN_FAILURE = 103023,
        MODEM_CHECK_CONTEXT_FAILURE = 103024,
        MODEM_SOCKET_SETTINGS_FAILURE = 103025,
        MODEM_HARDWARE_CONFIG_FAILURE = 103026,

        DEVICE_SHUTDOWN_BATTERY_FLAT = 104003,   // Battery level is less than thresh hold
        DEVICE_SHUTDOWN_USER_REQUEST = 104004,   // Button on home screen was pressed
        DEVICE_SHUTDOWN_ANDROID_DISPLAY = 104005 // Shutdown caused when Android found Display was off
    };

    /// <summary>
    /// Values 2 to 11 carry OCT_ names, 12 to 47 carry OCT3_ names, and 48 to 60 run from LAEQ to
    /// LAE. The largest, 60, fits the eight-bit DataType field of TriggerRuleDataInvertType.
    /// </summary>
    public enum RuleData : ushort
    {
        UNKNOWN = 0,
        ANY = 1,
        OCT_32 = 2,
        OCT_63 = 3,
        OCT_125 = 4,
        OCT_250 = 5,
        OCT_500 = 6,
        OCT_1K = 7,
        OCT_2K = 8,
        OCT_4K = 9,
        OCT_8K = 10,
        OCT_16K = 11,
        OCT3_6 = 12,
        OCT3_8 = 13,
        OCT3_10 = 14,
        OCT3_12 = 15,
        OCT3_16 = 16,
        OCT3_20 = 17,
        OCT3_25 = 18,
        OCT3_32 = 19,
        OCT3_40 = 20,
        OCT3_50 = 21,
        OCT3_63 = 22,
        OCT3_80 = 23,
        OCT3_100 = 24,
        OCT3_125 = 25,
        OCT3_160 = 26,
        OCT3_200 = 27,
        OCT3_250 = 28,
        OCT3_315 = 29,
        OCT3_400 = 30,
        OCT3_500 = 31,
        OCT3_630 = 32,
        OCT3_800 = 33,
        OCT3_1K = 34,
        OCT3_1_2K = 35,
        OCT3_1_6K = 36,
        OCT3_2K = 37,
        OCT3_2_5K = 38,
        OCT3_3_2K = 39,
        OCT3_4K = 40,
        OCT3_5K = 41,
        OCT3_6_3K = 42,
        OCT3_8K = 43,
        OCT3_10K = 44,
        OCT3_12_5K = 45,
        OCT3_16K = 46,
        OCT3_20K = 47,
        LAEQ = 48,
        LCEQ = 49,
        LZEQ = 50,
        LAF = 51,
        LAS = 52,
        LAI = 53,
        LCF = 54,
        LCS = 55,
        LCI = 56,
        LZF = 57,
        LZS = 58,
        LZI = 59,
        LAE = 60
    };

    /// <summary>
    /// UNKOWN is zero, the default for a new field. The largest value, 4, fits the three-bit
    /// RuleType field of TriggerRuleDataInvertType.
    /// </summary>
    public enum RuleType : ushort
    {
        UNKOWN = 0,
        LEVEL = 1,
        RATE_OF_CHANGE = 2,
        TONE = 3,
        DOSE = 4
    };

    public enum SelectableCOMPort
    {
        OptimusCOM0 = 0,
        OptimusCOM1 = 1,
        InvictusCOMA = 2,
        InvictusCOMB = 3
    }

    public enum SerialModule : ushort
    {
        Terminal = 0,
        Printer_FTP628WSL = 1,
        Printer_DPU414 = 2,
        GPS = 3,
        SlowTerminal = 4,
        Modem_UC864 = 5,
        Ethernet = 6,
        Invictus_Preamp = 7,
        Android = 8,
        Weather = 9,
        WiFi = 10,
        Modem_H24_US = 11,
        Video = 12,
        WiFi_Dongle = 13,
        LoopBack = 14,
        Modem_Gofer = 15,
        Modem_HE910 = 16,
        Bluetooth = 17,
        Printer_RDV32_AP1300BT = 18,
        Printer_32ChASCII = 19,
        GPS_M8 = 20,
        Modem_LE910 = 21
    };

    public enum TemplateType : ushort
    {
        Standard = 0,
        Dose = 1
    };

    public enum ThresholdCondition : ushort
    {
        DISABLED = 0,
        ABOVE = 1,
        BELOW = 2,
        GOES_ABOVE = 3,
        GOES_BELOW = 4,
    }

    public enum TimeFormat : ushort
    {
        Colon_24 = 0,
        Colon_12 = 1
    };

    /// <summary>
    /// Starts at 1, so default(TimeWeighting) is 0, which names no member.
    /// PeriodicCalculation.TimeWeighting numbers Fast 0 and Slow 1, so casting between the two by
    /// number turns this Fast (1) into Slow there.
    /// </summary>
    public enum TimeWeighting : ushort
    {
        Fast = 1,
        Slow = 2,
        Impulse = 3
    };

    /// <summary>
    /// Values are not in duration order: T2Min is 7, after DEN at 6. Intervals therefore cannot be
    /// compared by their numeric value.
    /// </summary>
    public enum TimerInterval : ushort
    {
        T1Min = 0,
        T5Min = 1,
        T10Min = 2,
        T15Min = 3,
        T30Min = 4,
        T1Hour = 5,
        DEN = 6,
        T2Min = 7,
        Custom = 8
    };

    public enum TimerMode : ushort
    {
        Off = 0,
        Repeat = 1,
        Single = 2,
        Calendar = 3
    }

    public enum ToneDetectionMethod : ushort
    {
        Standard = 0,
        Improved = 1,
    }

    public enum ToneWeighting : ushort
    {
        UNKNOWN = 0,
        Z_WEIGHTING = 1,
        A_WEIGHTING = 2,
    }

    [Flags]
    public enum TriggerActionFlagType : ushort
    {
        RECORD_AUDIO = 0b_0000_0001,
        SMS = 0b_0000_0010,
        EMAIL = 0b_0000_0100,
        TWITTER = 0b_0000_1000,
        EVENT = 0b_0001_0000,
        SOFWARE_NOTIFICATION = 0b_0010_0000,
        IO_TOGGLE = 0b_0100_0000  // toggle digital pin
    };

    /// <summary>
    /// Masks for packing one ushort: bits 0 to 7 hold the data type, bits 12 to 14 the rule type,
    /// and bit 15 the invert flag; bits 8 to 11 are in no mask. For example, RuleType LEVEL (1)
    /// shifted left 12 gives 0x1000. Adding RuleData LAEQ (48 = 0x30) and setting Invert gives
    /// 0x9030. To read a field, mask it, then shift right by its start bit.
    /// </summary>
    [Flags]
    public enum TriggerRuleDataInvertType : ushort
    {
        RuleType = 0b_0111_0000_0000_0000,
        DataType = 0b_0000_0000_1111_1111,
        Invert = 0b_1000_0000_0000_0000
    };

    /// <summary>
    /// The high nibble groups the families: 0x1xxx values carry Optimus and Trojan names, and
    /// 0x2xxx values carry Invictus and Galactus names. Each Default member is the top of its range
    /// (0x1FFF, 0x2FFF). OEMTrojan 0x9101 is Trojan 0x1101 with bit 15 set.
    /// </summary>
    public enum UsbPid : ushort
    {
        OptimusYellow = 0x1001,
        OptimusRed = 0x1002,
        OptimusGreen = 0x1003,
        OptimusPurple = 0x1004,
        OptimusChinese = 0x1005,

        Trojan = 0x1101,
        OEMTrojan = 0x9101,

        OptimusDefault = 0x1FFF,

        Invictus247 = 0x2001,
        Invictus365 = 0x2002,
        InvictusNoisePole = 0x2003,
        Galactus = 0x2101,
        InvictusDefault = 0x2FFF
    };

    /// <summary>
    /// BasicPrintout is zero, so Enum.HasFlag(BasicPrintout) is true for every value.
    /// AddInstrumentDescriptionToPrintout takes the value 1 implicitly.
    /// </summary>
    [Flags]
    public enum VehicleNoisePrintOptions : ushort
    {
        BasicPrintout = 0,
        AddInstrumentDescriptionToPrintout,
    }

    /// <summary>
    /// Only state_none has an explicit value and the rest count up from it, so state_vehicleNoiseEU
    /// is 8. Inserting a member shifts every later value.
    /// </summary>
    public enum ViewModeState : ushort
    {
        state_none = 0,
        state_General,
        state_SPL,
        state_Leq,
        state_octave,
        state_third,
        state_ln,
        state_dose,
        state_vehicleNoiseEU
    };

    /// <summary>
    /// Pack = 1 with sequential layout puts the seven shorts back to back: 14 bytes, with
    /// wWindDirection at offset 0 and wRainfall at 12. Field order is the byte order, so reordering
    /// fields changes the layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WeatherDataBasic
    {
        public short wWindDirection;
        public short wWindSpeed;
        public short wPressure;
        public short wHumidity;
        public short wTemperature;
        public short wDewPoint;
        public short wRainfall;
    };

    /// <summary>
    /// Ten shorts make 20 bytes, with each quantity stored as a High then Low pair at consecutive
    /// offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WeatherDataMinMax
    {
        public short wWindSpeedHigh;
        public short wWindSpeedLow;
        public short wPressureHigh;
        public short wPressureLow;
        public short wHumidityHigh;
        public short wHumidityLow;
        public short wTemperatureHigh;
        public short wTemperatureLow;
        public short wDewPointHigh;
        public short wDewPointLow;
    };

    public enum WifiTimer : ushort
    {
        NO_Timer = 0,
        Every_24_HOURS = 1,
    };

    public enum WindShieldStatus : uint
    {
        WINDSHIELD_STATUS_ABSENT = 0,
        WINDSHIELD_STATUS_PRESENT = 1
    }
}
