/*
 * Equality comparers for measurements. MeasurementComparer dispatches on the runtime types of both
 * arguments to a comparer for basic, time-history or audio measurements. FULL also compares the
 * recorded data, while BASIC compares only metadata. Every comparer hashes on MeasurementID alone,
 * which is consistent with equality because equal measurements always share that id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.Betta.Data
{
    public class MeasurementComparer : IEqualityComparer<Measurement>
    {
        public static readonly MeasurementComparer FULL = new MeasurementComparer(true);
        public static readonly MeasurementComparer BASIC = new MeasurementComparer(false);

        private bool compareData;

        private BasicMeasurementComparer bmc;
        private TimeHistoryMeasurementComparer thmc;
        private AudioMeasurementComparer amc;

        /// <summary>
        /// Defaults to metadata only; the inner comparers default to data comparison but get this
        /// value explicitly.
        /// </summary>
        public MeasurementComparer(bool compareData = false)
        {
            this.compareData = compareData;

            this.bmc = new BasicMeasurementComparer(compareData);
            this.thmc = new TimeHistoryMeasurementComparer(compareData);
            this.amc = new AudioMeasurementComparer(compareData);
        }
        
        /// <summary>
        /// Both arguments must be the same one of the three subclasses; mixed types, or null on
        /// either side, fall through to false.
        /// </summary>
        public bool Equals(Measurement x, Measurement y)
        {
            if (x is BasicMeasurement && y is BasicMeasurement)
                return bmc.Equals((BasicMeasurement)x, (BasicMeasurement)y);
            if (x is TimeHistoryMeasurement && y is TimeHistoryMeasurement)
                return thmc.Equals((TimeHistoryMeasurement)x, (TimeHistoryMeasurement)y);
            if (x is AudioMeasurement && y is AudioMeasurement)
                return amc.Equals((AudioMeasurement)x, (AudioMeasurement)y);

            return false;
        }
        
        public int GetHashCode(Measurement obj)
        {
            return obj == null ? 0 : obj.MeasurementID.GetHashCode();
        }
    }

    class BasicMeasurementComparer : IEqualityComparer<BasicMeasurement>
    {
        private bool compareData;

        public BasicMeasurementComparer(bool compareData = true)
        {
            this.compareData = compareData;
        }

        /// <summary>
        /// Metadata, including BasicValues, is compared first; AcousticValues are checked element
        /// by element only when the metadata already matches and compareData is set.
        /// </summary>
        public bool Equals(BasicMeasurement x, BasicMeasurement y)
        {
            bool equal =    x.TypeName == y.TypeName &&
                            x.InstrumentID == y.InstrumentID &&
                            x.MeasurementID == y.MeasurementID &&
                            x.ParameterData == y.ParameterData &&
                            x.BasicValues.SequenceEqual(y.BasicValues);

            if (equal && compareData)
                return x.AcousticValues.SequenceEqual(y.AcousticValues);

            return equal;
        }

        public int GetHashCode(BasicMeasurement obj)
        {
            return obj == null ? 0 : obj.MeasurementID.GetHashCode();
        }
    }

    class TimeHistoryMeasurementComparer : IEqualityComparer<TimeHistoryMeasurement>
    {
        private bool compareData;

        public TimeHistoryMeasurementComparer(bool compareData = true)
        {
            this.compareData = compareData;
        }

        /// <summary>
        /// Compares times, ids, parameter string, name, sample rate and units; the Values sequence
        /// is compared only when those all match and compareData is set.
        /// </summary>
        public bool Equals(TimeHistoryMeasurement x, TimeHistoryMeasurement y)
        {
            bool equal = x.TypeName == y.TypeName &&
                           x.StartTime == y.StartTime &&
                           x.EndTime == y.EndTime &&
                           x.InstrumentID == y.InstrumentID &&
                           x.MeasurementID == y.MeasurementID &&
                           x.ParameterData == y.ParameterData &&
                           x.Name == y.Name &&
                           x.SampleRate == y.SampleRate &&
                           x.Units == y.Units;

            if (equal && compareData)
                return x.Values.SequenceEqual(y.Values);

            return equal;
        }

        public int GetHashCode(TimeHistoryMeasurement obj)
        {
            return obj == null ? 0 : obj.MeasurementID.GetHashCode();
        }
    }

    class AudioMeasurementComparer : IEqualityComparer<AudioMeasurement>
    {
        private bool compareData;

        public AudioMeasurementComparer(bool compareData = true)
        {
            this.compareData = compareData;
        }

        /// <summary>
        /// Matches on metadata and the wave file name, and only when those match and compareData is
        /// set does it load and compare the result of GetWaveFileData element by element on both
        /// sides.
        /// </summary>
        public bool Equals(AudioMeasurement x, AudioMeasurement y)
        {
            bool equal = x.TypeName == y.TypeName &&
                        x.StartTime == y.StartTime &&
                        x.EndTime == y.EndTime &&
                        x.InstrumentID == y.InstrumentID &&
                        x.MeasurementID == y.MeasurementID &&
                        x.ParameterData == y.ParameterData &&
                        x.WaveFileName == y.WaveFileName;

            if (equal && compareData)
                return x.GetWaveFileData().SequenceEqual(y.GetWaveFileData());

            return equal;
        }

        public int GetHashCode(AudioMeasurement obj)
        {
            return obj == null ? 0 : obj.MeasurementID.GetHashCode();
        }
    }
}
