using System;
using System.Runtime.InteropServices;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// One rule of the shared "tgr" list. Data, Type and Invert are packed into one ushort as
    /// TriggerRuleDataInvertType describes. Threshold rules keep threshold N in ParamN, with the
    /// condition in the top three bits and the level in tenths of a dB (signed) below it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TriggerRule
    {
        public static readonly TriggerRule BLANK = new TriggerRule();

        ushort dataInvertType;
        public ushort Param1;
        public ushort Param2;
        public ushort Param3;
        public ushort Param4;
        public ushort Param5;

        public RuleData Data
        {
            get { return (RuleData)(dataInvertType & (ushort)TriggerRuleDataInvertType.DataType); }
            set { dataInvertType = (ushort)(dataInvertType & ~(ushort)TriggerRuleDataInvertType.DataType | (ushort)value & (ushort)TriggerRuleDataInvertType.DataType); }
        }

        public RuleType Type
        {
            get { return (RuleType)((dataInvertType & (ushort)TriggerRuleDataInvertType.RuleType) >> 12); }
            set { dataInvertType = (ushort)(dataInvertType & ~(ushort)TriggerRuleDataInvertType.RuleType | ((ushort)value << 12) & (ushort)TriggerRuleDataInvertType.RuleType); }
        }

        public bool Invert
        {
            get { return (dataInvertType & (ushort)TriggerRuleDataInvertType.Invert) != 0; }
            set { dataInvertType = (ushort)(value ? dataInvertType | (ushort)TriggerRuleDataInvertType.Invert : dataInvertType & ~(ushort)TriggerRuleDataInvertType.Invert); }
        }

        static ushort PackThreshold(float threshold, ThresholdCondition condition)
        {
            return (ushort)((ushort)condition << 13 | (int)Math.Round(threshold * 10) & 0x1FFF);
        }

        static void UnpackThreshold(ushort param, out float threshold, out ThresholdCondition condition)
        {
            int tenths = param & 0x1FFF;
            threshold = (tenths >= 0x1000 ? tenths - 0x2000 : tenths) / 10f;
            condition = (ThresholdCondition)(param >> 13);
        }

        public void GetThreshold1(out float threshold, out ThresholdCondition condition) { UnpackThreshold(Param1, out threshold, out condition); }
        public void GetThreshold2(out float threshold, out ThresholdCondition condition) { UnpackThreshold(Param2, out threshold, out condition); }
        public void GetThreshold3(out float threshold, out ThresholdCondition condition) { UnpackThreshold(Param3, out threshold, out condition); }
        public void SetThreshold1(float threshold, ThresholdCondition condition) { Param1 = PackThreshold(threshold, condition); }
        public void SetThreshold2(float threshold, ThresholdCondition condition) { Param2 = PackThreshold(threshold, condition); }
        public void SetThreshold3(float threshold, ThresholdCondition condition) { Param3 = PackThreshold(threshold, condition); }

        /// <summary>
        /// A dose rule keeps its first alert (% dose) in Param4 and the repeat step (%) in Param5.
        /// </summary>
        public void GetDoseAndSteps(out int dose, out int steps)
        {
            dose = Param4;
            steps = Param5;
        }

        public void SetDoseAndSteps(int dose, int steps)
        {
            Param4 = (ushort)dose;
            Param5 = (ushort)steps;
        }
    }

    /// <summary>
    /// The rules of every "etN" trigger, back to back in trigger order; unused entries are BLANK.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TgRAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        TriggerRule[] rules = new TriggerRule[20];

        public int Count { get { return rules.Length; } }

        public TriggerRule this[int index]
        {
            get { return rules[index]; }
            set { rules[index] = value; }
        }

        public TriggerRule[] GetAllRules()
        {
            return (TriggerRule[])rules.Clone();
        }

        /// <summary>
        /// Takes the first Count rules; the list keeps its length.
        /// </summary>
        public void SetAllRules(TriggerRule[] values)
        {
            Array.Copy(values, rules, Math.Min(values.Length, rules.Length));
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TgRBChunk : TgRAChunk
    {
    }

    /// <summary>
    /// An event trigger ("et1a" to "etca"): its settings and how many rules of "tgr" it owns. A
    /// blank chunk (no name, no rules) is an unused slot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ETAChunk
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        string name = "";
        ushort enabled;
        ushort maxEventPerTimer;
        ushort sustainDuration;
        ushort tolerance;
        ushort ruleCount;
        TriggerActionFlagType actions;

        public bool IsInUse { get { return ruleCount > 0 || !string.IsNullOrEmpty(name); } }

        public string Name { get { return name; } set { name = value ?? ""; } }
        public bool Enabled { get { return enabled != 0; } set { enabled = (ushort)(value ? 1 : 0); } }
        public ushort MaxEventPerTimer { get { return maxEventPerTimer; } set { maxEventPerTimer = value; } }
        public ushort SustainDuration { get { return sustainDuration; } set { sustainDuration = value; } }
        public ushort Tolerance { get { return tolerance; } set { tolerance = value; } }
        public ushort RuleCount { get { return ruleCount; } set { ruleCount = value; } }

        public bool RecordAudio { get { return Has(TriggerActionFlagType.RECORD_AUDIO); } set { Set(TriggerActionFlagType.RECORD_AUDIO, value); } }
        public bool SendSMS { get { return Has(TriggerActionFlagType.SMS); } set { Set(TriggerActionFlagType.SMS, value); } }
        public bool SendEmail { get { return Has(TriggerActionFlagType.EMAIL); } set { Set(TriggerActionFlagType.EMAIL, value); } }
        public bool RecordEvent { get { return Has(TriggerActionFlagType.EVENT); } set { Set(TriggerActionFlagType.EVENT, value); } }
        public bool ToggleIOLine { get { return Has(TriggerActionFlagType.IO_TOGGLE); } set { Set(TriggerActionFlagType.IO_TOGGLE, value); } }

        bool Has(TriggerActionFlagType flag) { return actions.HasFlag(flag); }
        void Set(TriggerActionFlagType flag, bool on) { actions = on ? actions | flag : actions & ~flag; }
    }

    /// <summary>
    /// Version B of an event trigger ("etNb"): adds the template type and the report of values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ETBChunk : ETAChunk
    {
        ushort sendReport;
        TemplateType type;

        public bool SendReport { get { return sendReport != 0; } set { sendReport = (ushort)(value ? 1 : 0); } }
        public TemplateType Type { get { return type; } set { type = value; } }
    }

    /// <summary>
    /// A trigger of the older layout ("at1a" to "at5a"), whose rules are in "rula".
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ATAChunk
    {
        public byte bTriggerRulesNb;
    }

    /// <summary>
    /// A rule of the older "rula" list, moved whole.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct OldTriggerRule
    {
        public ushort DataInvertType;
        public ushort Param1;
        public ushort Param2;
        public ushort Param3;
    }

    /// <summary>
    /// The rules of the "at" triggers, back to back; a shorter list set to rules is padded with
    /// blank rules, so the chunk keeps its length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class RulAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        OldTriggerRule[] ruleList = new OldTriggerRule[20];

        public OldTriggerRule[] rules
        {
            get { return ruleList; }
            set
            {
                ruleList = new OldTriggerRule[ruleList.Length];
                Array.Copy(value, ruleList, Math.Min(value.Length, ruleList.Length));
            }
        }
    }
}
