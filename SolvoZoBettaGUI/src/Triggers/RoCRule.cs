/*
 * Holds a rate-of-change rule: an averaging time, a period in seconds and three
 * threshold/condition pairs, all carried through the copy constructor, the XML form and Equals.
 * Each setter of a value that Description prints announces a Description change. The time
 * constant, which Description leaves out, announces nothing.
 */
using System;
using System.Windows.Media;
using System.Xml.Serialization;
using SolvoZo.Betta.GFData;
using SolvoZo.GUILibrary.Resources;
using GFLang = SolvoZo.Goldfish.Languages;

namespace SolvoZo.Betta.GUI.Triggers
{
    /// <summary>
    /// Rate of change: the level (averaged over TimeConstant seconds) is compared with up to three
    /// thresholds within Period seconds; a DISABLED condition leaves its threshold out.
    /// </summary>
    [XmlRoot("RoCRule")]
    public class RoCRule : Rule
    {
        /// <summary>
        /// Defaults: below 60 dB, then above 80 dB, within 10 s, with the third pair switched off.
        /// </summary>
        private float timeConstant = 0.125f;
        private int period = 10;
        private float threshold1 = 60;
        private ThresholdCondition condition1 = ThresholdCondition.BELOW;
        private float threshold2 = 80;
        private ThresholdCondition condition2 = ThresholdCondition.ABOVE;
        private float threshold3 = 60;
        private ThresholdCondition condition3 = ThresholdCondition.DISABLED;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor, and here the field defaults
        /// apply.
        /// </summary>
        public RoCRule()
        {
        }

        /// <summary>
        /// Arguments come in the order the fields are declared: the time constant, the period, then
        /// each threshold before its condition.
        /// </summary>
        public RoCRule(RuleData type, bool invert, float timeConstant, int period, float threshold1, ThresholdCondition condition1,
            float threshold2, ThresholdCondition condition2, float threshold3, ThresholdCondition condition3)
            : base(type, invert)
        {
            this.timeConstant = timeConstant;
            this.period = period;
            this.threshold1 = threshold1;
            this.condition1 = condition1;
            this.threshold2 = threshold2;
            this.condition2 = condition2;
            this.threshold3 = threshold3;
            this.condition3 = condition3;
        }

        /// <summary>
        /// Copies every field by passing the other rule's fields to the main constructor.
        /// </summary>
        public RoCRule(RoCRule rule)
            : this(rule.Type, rule.Invert, rule.timeConstant, rule.period, rule.threshold1, rule.condition1,
                  rule.threshold2, rule.condition2, rule.threshold3, rule.condition3)
        {
        }

        /// <summary>
        /// In seconds.
        /// </summary>
        public float TimeConstant { get { return timeConstant; } set { timeConstant = value; } }

        /// <summary>
        /// In seconds.
        /// </summary>
        public int Period { get { return period; } set { period = value; InvokePropertyChanged("Description"); } }

        /// <summary>
        /// The pairs are independent: a condition of DISABLED keeps its threshold stored, and that
        /// threshold still counts in Equals.
        /// </summary>
        public float Threshold1 { get { return threshold1; } set { threshold1 = value; InvokePropertyChanged("Description"); } }
        public ThresholdCondition Condition1 { get { return condition1; } set { condition1 = value; InvokePropertyChanged("Description"); } }
        public float Threshold2 { get { return threshold2; } set { threshold2 = value; InvokePropertyChanged("Description"); } }
        public ThresholdCondition Condition2 { get { return condition2; } set { condition2 = value; InvokePropertyChanged("Description"); } }
        public float Threshold3 { get { return threshold3; } set { threshold3 = value; InvokePropertyChanged("Description"); } }
        public ThresholdCondition Condition3 { get { return condition3; } set { condition3 = value; InvokePropertyChanged("Description"); } }

        [XmlIgnore]
        public override ImageSource RuleImage
        {
            // A new bitmap is built on each read, and the path from ImageManager must be absolute
            // for Uri(string).
            get { return new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("rule_roc"))); }
        }

        [XmlIgnore]
        public override string Description
        {
            // All three pairs are printed, a disabled one included, so the defaults end "BELOW 60
            // / ABOVE 80 / DISABLED 60 (10 s)".
            get { return string.Format("{0}: {1} {2} {3} / {4} {5} / {6} {7} ({8} s)", GFLang.Language.EventRule, DisplayTypeSub ?? DisplayType,
                condition1, threshold1, condition2, threshold2, condition3, threshold3, period); }
        }

        public override bool Equals(object obj)
        {
            // Compares all eight of its own values exactly, floats included, after the base
            // comparison.
            return obj is RoCRule other && base.Equals(obj) && timeConstant == other.timeConstant && period == other.period
                && threshold1 == other.threshold1 && condition1 == other.condition1 && threshold2 == other.threshold2
                && condition2 == other.condition2 && threshold3 == other.threshold3 && condition3 == other.condition3;
        }
    }
}
