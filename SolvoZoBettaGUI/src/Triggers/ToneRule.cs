/*
 * Holds a tone rule's weighting and minimum duration. Unlike the other rules, its parameterless
 * constructor also sets the base to RuleData.ANY, not inverted. Only the weighting appears in
 * Description, so only its setter announces a change.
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
    /// Fires while a prominent tone (ToneDetection, with Weighting) stands in the rule's band for
    /// at least MinDuration seconds.
    /// </summary>
    [XmlRoot("ToneRule")]
    public class ToneRule : Rule
    {
        /// <summary>
        /// Defaults: A-weighting, held for 1 s.
        /// </summary>
        private ToneWeighting weighting = ToneWeighting.A_WEIGHTING;
        private int minDuration = 1;

        public ToneRule()
            : base(RuleData.ANY, false)
        {
        }

        public ToneRule(RuleData type, bool invert, ToneWeighting weighting, int minDuration)
            : base(type, invert)
        {
            this.weighting = weighting;
            this.minDuration = minDuration;
        }

        public ToneRule(ToneRule rule)
            : this(rule.Type, rule.Invert, rule.weighting, rule.minDuration)
        {
        }

        public ToneWeighting Weighting { get { return weighting; } set { weighting = value; InvokePropertyChanged("Description"); } }

        /// <summary>
        /// In seconds.
        /// </summary>
        public int MinDuration { get { return minDuration; } set { minDuration = value; } }

        [XmlIgnore]
        public override ImageSource RuleImage
        {
            // Builds a new bitmap on each read, from a path that ImageManager must return as
            // absolute.
            get { return new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("rule_tone"))); }
        }

        [XmlIgnore]
        public override string Description
        {
            // With the defaults this ends "(A_WEIGHTING)", the enum name.
            get { return string.Format("{0}: {1} ({2})", GFLang.Language.ToneRule, DisplayTypeSub ?? DisplayType, weighting); }
        }

        public override bool Equals(object obj)
        {
            // minDuration is compared even though Description leaves it out, so two rules that
            // show the same text can still differ.
            return obj is ToneRule other && base.Equals(obj) && weighting == other.weighting && minDuration == other.minDuration;
        }
    }
}
