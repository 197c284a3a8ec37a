/*
 * Holds a level rule's settings: the threshold in dB, the condition, the averaging time and the
 * minimum duration. The copy constructor, the XML form and Equals cover all four. Only the setters
 * of values that Description prints announce a change to it.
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
    /// Fires while the level (averaged over TimeConstant seconds) meets Condition against Threshold
    /// for at least MinDuration seconds.
    /// </summary>
    [XmlRoot("LevelRule")]
    public class LevelRule : Rule
    {
        /// <summary>
        /// Defaults: above 80 dB, averaged over 0.125 s, held for 1 s.
        /// </summary>
        private float threshold = 80;
        private ThresholdCondition condition = ThresholdCondition.ABOVE;
        private float timeConstant = 0.125f;
        private int minDuration = 1;

        public LevelRule()
        {
        }

        public LevelRule(RuleData type, bool invert, float timeConstant, float threshold, ThresholdCondition condition, int minDuration)
            : base(type, invert)
        {
            this.timeConstant = timeConstant;
            this.threshold = threshold;
            this.condition = condition;
            this.minDuration = minDuration;
        }

        public LevelRule(LevelRule rule)
            : this(rule.Type, rule.Invert, rule.timeConstant, rule.threshold, rule.condition, rule.minDuration)
        {
        }

        public float Threshold { get { return threshold; } set { threshold = value; InvokePropertyChanged("Description"); } }

        public ThresholdCondition Condition { get { return condition; } set { condition = value; InvokePropertyChanged("Description"); } }

        /// <summary>
        /// In seconds.
        /// </summary>
        public float TimeConstant { get { return timeConstant; } set { timeConstant = value; } }

        /// <summary>
        /// In seconds.
        /// </summary>
        public int MinDuration { get { return minDuration; } set { minDuration = value; } }

        [XmlIgnore]
        public override ImageSource RuleImage
        {
            // Each read builds a new bitmap from the path ImageManager gives, which must be
            // absolute, since Uri(string) rejects a relative path.
            get { return new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("rule_level"))); }
        }

        [XmlIgnore]
        public override string Description
        {
            // With the defaults the text ends "ABOVE 80 dB", with the condition shown by its enum
            // name.
            get { return string.Format("{0}: {1} {2} {3} dB", GFLang.Language.LevelRule, DisplayTypeSub ?? DisplayType, condition, threshold); }
        }

        public override bool Equals(object obj)
        {
            // The type test comes first, so a LevelRule never equals a rule of another kind, even
            // when the base values match.
            return obj is LevelRule other && base.Equals(obj) && threshold == other.threshold && condition == other.condition
                && timeConstant == other.timeConstant && minDuration == other.minDuration;
        }
    }
}
