/*
 * Serializable snapshot of an instrument's memory state: measurement count, percent used and time
 * left, with optional audio figures. The constructor chosen sets the support flags: parameterless
 * means unsupported, three arguments give measurement data only, five add audio. Private setters
 * let DataContract deserialization write the members back while callers see them as read-only.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace SolvoZo.Betta.Instrument
{
    [DataContract(Namespace = "")]
    [Serializable]
    public class MemoryStatus
    {
        private bool isSupported;
        private int measurementCount;
        private float usage;
        private TimeSpan timeRemaining;

        private bool isAudioSupported;
        private float audioUsage;
        private TimeSpan audioTimeRemaining;

        /// <summary>
        /// All other fields keep their defaults: zero, false and TimeSpan.Zero.
        /// </summary>
        public MemoryStatus()
        {
            isSupported = false;
        }

        public MemoryStatus(int measCount, float usage, TimeSpan remaining)
        {
            isSupported = true;
            measurementCount = measCount;
            this.usage = usage;
            timeRemaining = remaining;
        }

        public MemoryStatus(int measCount, float usage, TimeSpan remaining, float audioUsage, TimeSpan audioRemaining) 
            : this(measCount, usage, remaining)
        {
            isAudioSupported = true;
            this.audioUsage = audioUsage;
            audioTimeRemaining = audioRemaining;
        }

        [DataMember]
        public bool IsSupported
        {
            get { return isSupported; }
            private set { isSupported = value; }
        }

        [DataMember]
        public bool IsAudioSupported
        {
            get { return isAudioSupported; }
            private set { isAudioSupported = value; }
        }

        [DataMember]
        public int MeasurementCount
        {
            get { return measurementCount; }
            private set { measurementCount = value; }
        }

        /// <summary>
        /// Backed by usage; ToString prints it followed by "%".
        /// </summary>
        [DataMember]
        public float MeasurementUsed
        {
            get { return usage; }
            private set { usage = value; }
        }

        [DataMember]
        public float AudioUsed
        {
            get { return audioUsage; }
            private set { audioUsage = value; }
        }

        [DataMember]
        public TimeSpan TimeRemaining
        {
            get { return timeRemaining; }
            private set { timeRemaining = value; }
        }

        [DataMember]
        public TimeSpan AudioTimeRemaining
        {
            get { return audioTimeRemaining; }
            private set { audioTimeRemaining = value; }
        }

        public override string ToString()
        {
            // Lines are separated by Environment.NewLine through AppendLine.
            if (IsSupported)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Measurement: " + MeasurementUsed.ToString() + "% used, " + TimeRemaining.ToString() + " remaining");
                // This line is written whenever IsSupported is true, even without audio support,
                // where it shows 0% and 00:00:00.
                sb.Append("Audio: " + AudioUsed.ToString() + "% used, " + AudioTimeRemaining.ToString() + " remaining");
                return sb.ToString();
            }
            return "Not Supported";
        }
    }
}
