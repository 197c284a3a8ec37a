/*
 * Event argument types for live acoustic values and for the progress and end of a measurement
 * download. Each stores its constructor values in fields and exposes them read-only, with nullable
 * fields marking optional data.
 */
namespace SolvoZo.Betta.Instrument
{
    using System;
    using System.Collections.Generic;

    using SolvoZo.Betta.Data;

    public class LiveDataEventArgs : EventArgs
    {
        private DateTime time;
        private IList<AcousticValue> values;

        public LiveDataEventArgs(DateTime time, IList<AcousticValue> values)
        {
            this.time = time;
            // The list is kept as passed, not copied, so later changes by the caller show through
            // Values.
            this.values = values;
        }

        public DateTime Time { get { return this.time; } }

        public IList<AcousticValue> Values { get { return this.values; } }
    }

    public class DownloadProgressEventArgs : EventArgs
    {
        private String type;
        private DownloadStatus status;
        /// <summary>
        /// Progress and remaining time are nullable; null means the raiser did not supply them.
        /// </summary>
        private float? progress;
        private TimeSpan? remaining;

        public DownloadProgressEventArgs(String measurementType, DownloadStatus status)
        {
            this.type = measurementType;
            this.status = status;
            // Left null so IsProgressIndeterminate reports true; remaining also stays null.
            this.progress = null;
        }

        /// <summary>
        /// Remaining is left null here, so HasRemainingTime is false.
        /// </summary>
        public DownloadProgressEventArgs(String measurementType, DownloadStatus status, float progress)
        {
            this.type = measurementType;
            this.status = status;
            this.progress = progress;
        }

        public DownloadProgressEventArgs(String measurementType, DownloadStatus status, float progress, TimeSpan remaining)
        {
            this.type = measurementType;
            this.status = status;
            this.progress = progress;
            this.remaining = remaining;
        }

        public String MeasurementType { get { return this.type; } }

        public DownloadStatus Status { get { return this.status; } }

        public bool IsProgressIndeterminate { get { return !this.progress.HasValue; } }

        /// <summary>
        /// Returns 0 when no progress was given; check IsProgressIndeterminate to tell this apart
        /// from a real zero.
        /// </summary>
        public float Progress { get { return this.progress.HasValue ? this.progress.Value : 0.0F; } }

        public bool HasRemainingTime { get { return this.remaining.HasValue; } }

        /// <summary>
        /// Returns TimeSpan.Zero when no estimate was given, so check HasRemainingTime first.
        /// </summary>
        public TimeSpan RemainingTime { get { return this.remaining.HasValue ? this.remaining.Value : TimeSpan.Zero; } }
    }

    public class DownloadCompletedEventArgs : EventArgs
    {
        private String type;
        private bool successful;
        private IList<Measurement> measurements;

        /// <summary>
        /// Successful and the measurement list are stored independently, so the list is kept as
        /// given whatever the flag.
        /// </summary>
        public DownloadCompletedEventArgs(String measurementType, bool successful, IList<Measurement> measurements)
        {
            this.type = measurementType;
            this.successful = successful;
            this.measurements = measurements;
        }

        public String MeasurementType { get { return this.type; } }

        public bool Successful { get { return this.successful; } }

        public IList<Measurement> Measurements { get { return this.measurements; } }
    }
}
