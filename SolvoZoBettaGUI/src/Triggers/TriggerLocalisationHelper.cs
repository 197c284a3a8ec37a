using SolvoZo.Betta.GFData;
using SolvoZo.Goldfish.Languages;
using Language = SolvoZo.Goldfish.Languages.Language;

namespace SolvoZo.Betta.GUI.Triggers
{
    /// <summary>
    /// Provides localised labels needed by the trigger editors so they
    /// can be bound dynamically.
    /// </summary>
    public class TriggerLocalisationHelper
    {
        /// <summary>
        /// Each getter reads the language resource on every access, so a rebound label shows the
        /// current language.
        /// </summary>
        public string Invert { get { return Language.Invert; } }

        public string TimeConstant { get { return Language.TimeConstant; } }

        public string DataType { get { return Language.DataType; } }

        /// <summary>
        /// Squid.Languages resolves through the enclosing SolvoZo namespace. The unqualified
        /// Language is the Goldfish one.
        /// </summary>
        public string Threshold { get { return Squid.Languages.Language.Threshold; } }

        public string Threshold1 { get { return Squid.Languages.Language.Threshold1; } }

        public string Threshold2 { get { return Squid.Languages.Language.Threshold2; } }

        public string Threshold3 { get { return Squid.Languages.Language.Threshold3; } }

        public string Period { get { return Squid.Languages.Language.Period; } }

        public string EventRule { get { return Language.EventRule; } }

        public string LevelRule { get { return Language.LevelRule; } }

        public string ToneRule { get { return Language.ToneRule; } }

        public string MinimumDuration { get { return Squid.Languages.Language.MinimumDuration; } }

        public string Frequency { get { return Language.Frequency; } }
    }
}
