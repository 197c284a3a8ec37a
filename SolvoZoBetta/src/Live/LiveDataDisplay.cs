/*
 * Base control for live acoustic displays: it holds the latest AcousticValue, two optional
 * threshold levels with the colours used to draw them, and a Create factory that subclasses
 * override. SetTimeHistory routes the core's newest sample through Data, so a derived Data setter
 * runs on it.
 */
using System;
using System.Windows.Controls;
using SolvoZo.Betta.Data;

namespace SolvoZo.Betta.Live
{
    /// <summary>
    /// This class defines what members a LiveDataDisplay should have in order to be able to be displayed properly and easily interchangeable.
    /// It stores two thresholds, if they are passed, for the display to show.
    /// </summary>
    public class LiveDataDisplay : UserControl
    {
        /// <summary>
        /// Never null: the constructor sets a NaN placeholder and the setter ignores null, so
        /// Overload can read ParameterData directly.
        /// </summary>
        private AcousticValue data;
        /// <summary>
        /// -1 marks an unset threshold.
        /// </summary>
        protected float threshold1 = -1;
        protected float threshold2 = -1;
        public static readonly byte[] THRESHOLD_COLOUR_LOW = { 255, 238, 56 };
        public static readonly byte[] THRESHOLD_COLOUR_HIGH = { 255, 56, 56 };

        public LiveDataDisplay()
        {
            this.data = new AcousticValue("LAeq", float.NaN, "dB");
        }

        public virtual bool Overload => this.data.ParameterData != null && this.data.ParameterData.Contains("Overload");

        public virtual AcousticValue Data
        {
            get
            {
                return this.data;
            }

            set
            {
                if (value == null)
                {
                    return;
                }
                this.data = value;
            }
        }

        /// <summary>
        /// Name and units come from the current Data. A zero sample counts as no reading and is
        /// ignored, and an empty result throws IndexOutOfRangeException, which is swallowed.
        /// </summary>
        public virtual void SetTimeHistory(int instrument, string type, Core core)
        {
            try
            {
                float retVal = core.GetRecentTimeHistory(instrument, type, 1)[0];
                if (retVal != 0)
                {
                    this.Data = new AcousticValue(this.Data.Name, retVal, this.Data.Units);
                }
            }
            catch (IndexOutOfRangeException)
            {}
        }

        /// <summary>
        /// A zero in either position leaves both thresholds unchanged.
        /// </summary>
        public void ShowThresholds(Tuple<float, float> thres)
        {
            if (thres.Item1 == 0 || thres.Item2 == 0)
            {
                return;
            }

            this.threshold1 = thres.Item1;
            this.threshold2 = thres.Item2;
        }

        public virtual LiveDataDisplay Create()
        {
            throw new NotSupportedException();
        }
    }
}
