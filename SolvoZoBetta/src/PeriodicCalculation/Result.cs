using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.PeriodicCalculation;
using MessagePack;

// ReSharper disable once CheckNamespace
namespace SolvoZo.Betta.PeriodicCalculation
{
    /// <summary>
    /// Representation of the contents of a periodic calculation. This class holds the results of the Periodic Sample.
    /// </summary>
    public class Result
    {
        /// <summary>
        /// Stored and returned exactly as set; the property comments expect UTC, and StartTimeLocal
        /// converts with ToLocalTime, so an unspecified Kind is treated as UTC.
        /// </summary>
        private DateTime startTime;
        private DateTime endTime;
        private readonly Dictionary<Calculation, float> values;
        private TimeSpan duration;

        public Result()
        {
            this.values = new Dictionary<Calculation, float>();
        }

        // Start of sample in UTC
        public DateTime StartTime
        {
            get { return this.startTime; }
            set { this.startTime = value; }
        }

        // Start of sample in local time
        public DateTime StartTimeLocal => this.startTime.ToLocalTime();

        // End of sample in UTC
        public DateTime EndTime
        {
            get { return this.endTime; }
            set { this.endTime = value; }
        }

        // End of sample in local time
        public DateTime EndTimeLocal => this.endTime.ToLocalTime();

        // How long the sample lasted
        public TimeSpan Duration
        {
            get => this.duration;
            set
            {
                // A negative duration, such as an end time before the start time, is clamped to
                // zero rather than rejected, so Duration is never negative.
                if (value.TotalSeconds < 0.0)
                {
                    this.duration = TimeSpan.FromSeconds(0);
                    return;
                }
                this.duration = value;
            }
        }

        /// <summary>
        /// Used to indicate if this particular results came from an 2236-B measurements with response times less than 1s (i.e. Integration < 1s was chosen).
        /// </summary>
        public bool LnAccuracyWarning { get; set; }

        public string WarningString
        {
            get
            {
                if (this.LnAccuracyWarning)
                {
                    return "(‡)";
                }

                return "";
            }
        }

        /// <summary>
        /// Set a value of the result for this particular calculation.
        /// </summary>
        /// <param name="calc"></param>
        /// <param name="value"></param>
        public void SetValue(Calculation calc, float value)
        {
            // TryAdd followed by the indexer makes this an upsert: a repeated calculation replaces
            // its earlier value and never throws.
            if (!this.values.TryAdd(calc, value))
            {
                this.values[calc] = value;
            }
        }

        /// <summary>
        /// Retrieve the value of this result for the corresponding calculation.
        /// </summary>
        /// <param name="calc"></param>
        /// <returns></returns>
        public float GetValue(Calculation calc)
        {
            // Unlike the indexer, a missing calculation throws ArgumentException instead of
            // returning a default such as zero.
            if (this.values.TryGetValue(calc, out var value))
            {
                return value;
            }

            throw new ArgumentException($"No result for calculation: {calc}");
        }

        /// <summary>
        /// Positional access follows the dictionary's enumeration order, and ElementAt walks from
        /// the start each call, so reading every index is quadratic; an index outside 0..Count-1
        /// throws.
        /// </summary>
        public float this[int index] => this.values.ElementAt(index).Value;

        public override string ToString()
        {
            var outp = new StringBuilder();
            outp.Append("Start: ");
            outp.Append(this.StartTime);
            outp.AppendLine();
            outp.Append("End: ");
            outp.Append(this.EndTime);
            outp.AppendLine();
            outp.Append("Duration: ");
            outp.Append(this.Duration);
            outp.AppendLine();
            outp.Append("Values ( ");
            // Each pair is followed by ", ", so the list ends as "a=1, b=2,  )" with a trailing
            // separator before the closing bracket.
            foreach (var pair in this.values)
            {
                outp.Append(pair.Key);
                outp.Append('=');
                outp.Append(pair.Value);
                outp.Append(", ");
            }
            outp.AppendLine(" )");
            return outp.ToString();
        }
    }
}
