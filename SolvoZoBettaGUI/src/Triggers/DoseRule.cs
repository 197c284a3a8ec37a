/*
 * Holds a dose alert's settings for the trigger editor and its XML form: the window's start and
 * length in minutes of the day, the target level in dB and the two percentages. The constructors
 * and Equals cover every field. StartTime and EndTime are minute-based views that the serializer
 * skips.
 */
using System;
using System.Xml.Serialization;
using SolvoZo.Betta.GFData;
using GFLang = SolvoZo.Goldfish.Languages;

namespace SolvoZo.Betta.GUI.Triggers
{
    /// <summary>
    /// Dose alert: over the daily window from StartTime lasting PeriodInMinutes (which may cross
    /// midnight), the dose against TargetLevel first alerts at Dose % and again every StepPercent.
    /// </summary>
    [XmlRoot("DoseRule")]
    public class DoseRule : Rule
    {
        /// <summary>
        /// The defaults give a whole-day window from midnight, an 85 dB target and a first alert at
        /// 100 %.
        /// </summary>
        private ushort startTimeInMinutes = 0;
        private ushort periodInMinutes = 1440;
        private float targetLevel = 85;
        private int dose = 100;
        private int stepPercent = 10;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor, and here the field defaults
        /// apply.
        /// </summary>
        public DoseRule()
        {
        }

        public DoseRule(RuleData type, bool invert, ushort startTimeInMinutes, ushort periodInMinutes, float targetLevel, int dose, int stepPercent)
            : base(type, invert)
        {
            this.startTimeInMinutes = startTimeInMinutes;
            this.periodInMinutes = periodInMinutes;
            this.targetLevel = targetLevel;
            this.dose = dose;
            this.stepPercent = stepPercent;
        }

        /// <summary>
        /// Copies through the main constructor, reading the other rule's fields directly.
        /// </summary>
        public DoseRule(DoseRule rule)
            : this(rule.Type, rule.Invert, rule.startTimeInMinutes, rule.periodInMinutes, rule.targetLevel, rule.dose, rule.stepPercent)
        {
        }

        public ushort StartTimeInMinutes { get { return startTimeInMinutes; } set { startTimeInMinutes = value; } }

        public ushort PeriodInMinutes { get { return periodInMinutes; } set { periodInMinutes = value; } }

        public float TargetLevel { get { return targetLevel; } set { targetLevel = value; } }

        /// <summary>
        /// The dose (%) of the first alert.
        /// </summary>
        public int Dose { get { return dose; } set { dose = value; } }

        public int StepPercent { get { return stepPercent; } set { stepPercent = value; } }

        [XmlIgnore]
        public TimeSpan StartTime
        {
            get { return TimeSpan.FromMinutes(startTimeInMinutes); }
            // Fractions of a minute are dropped, so 10:00:30 becomes 600.
            set { startTimeInMinutes = (ushort)value.TotalMinutes; }
        }

        /// <summary>
        /// The time of day the window ends, e.g. 22:00 and 480 minutes give 06:00.
        /// </summary>
        [XmlIgnore]
        public TimeSpan EndTime
        {
            // The full-day default of 0 and 1440 gives 00:00, the same time as the start.
            get { return TimeSpan.FromMinutes((startTimeInMinutes + periodInMinutes) % 1440); }
        }

        [XmlIgnore]
        public override string Description
        {
            // With the defaults this reads "<Dose>: <type> 85 dB, 100 %", where the type is
            // DisplayTypeSub when it is not null and DisplayType otherwise.
            get { return string.Format("{0}: {1} {2} dB, {3} %", GFLang.Language.Dose, DisplayTypeSub ?? DisplayType, targetLevel, dose); }
        }

        public override bool Equals(object obj)
        {
            // Floats are compared exactly, so 85 and 85.0001 differ.
            return obj is DoseRule other && base.Equals(obj) && startTimeInMinutes == other.startTimeInMinutes
                && periodInMinutes == other.periodInMinutes && targetLevel == other.targetLevel && dose == other.dose
                && stepPercent == other.stepPercent;
        }
    }
}
