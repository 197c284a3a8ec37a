/*
 * Holds a run of evenly sampled float values from a start time and caches a reduced copy of them
 * for drawing. CalculateApproximateValues merges samples into buckets of roughly one pixel each,
 * using the maximum or an Leq reduction depending on what the parent Series supports. If neither
 * is supported, it falls back to the raw values. Series must be set before an approximation is
 * requested, and the cache is rebuilt only when the type or bucket size changes.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.SMS.Error;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.Betta.Drawing
{
    public class TimeHistoryBlock
    {
        public TimeHistorySeries? Series { get; internal set; }

        public DateTime StartTime { get; private set; }
        public double SampleRate { get; private set; }

        public IList<float> Values { get; private set; }

        public GraphApproximationType CurrentApproximation { get; set; }
        public IList<float> ApproxValues { get; set; }
        public int ApproxCombineCount { get; set; }


        /// <summary>
        /// The span is the sample count divided by the rate, so 100 values at 10 Hz end 10 seconds
        /// after StartTime.
        /// </summary>
        public DateTime EndTime => StartTime.AddSeconds(Values.Count / SampleRate);
        public bool HasData => Values != null && Values.Count > 0;
        /// <summary>
        /// Raw samples per cached value; for example, 1000 values reduced to 100 gives 10.
        /// </summary>
        public double ApproximationRatio => (float)Values.Count / (float)ApproxValues.Count;
        public double SampleRateRatio => 1 / SampleRate;
        public bool IsApproximating => CurrentApproximation != GraphApproximationType.None;

        public TimeHistoryBlock(DateTime time, double sampleRate, IList<float> values)
        {
            StartTime = time;
            SampleRate = sampleRate;
            Values = values;

            CurrentApproximation = GraphApproximationType.None;

            ApproxValues = new List<float>();
            ApproxCombineCount = 1;
        }

        internal void CalculateApproximateValues(GraphApproximationType requestedApproximation, double samplesPerPixel)
        {
            if (Series == null)
            {
                throw new ArgumentException("Series not set! Use AddBlock when adding blocks the parent Series");
            }
            // Truncating and adding one makes 2.7 samples per pixel combine 3, and anything below
            // 1 still combines 1.
            int newCombineCount = (int)(samplesPerPixel) + 1;
            // Reuses the cached result when both the type and the bucket size match.
            if (CurrentApproximation == requestedApproximation && ApproxCombineCount == newCombineCount)
            {
                return;
            }

            IList<float>? newApprox = null;

            if (requestedApproximation == GraphApproximationType.Max)
            {
                if (Series.SupportedApproximations.HasFlag(GraphApproximationType.Max))
                {
                    CalculateMaxApproximation(Values, out newApprox, newCombineCount);
                    CurrentApproximation = GraphApproximationType.Max;
                }
                else
                {
                    Logger.Warning("Graph.Warning", $"Series doesnt support max approximation! This will cause performance issues.");
                    // The raw list itself becomes the approximation, with a bucket size of 1, so
                    // drawing uses every sample.
                    ApproxValues = Values;
                    ApproxCombineCount = 1;
                    CurrentApproximation = GraphApproximationType.None;
                    return;
                }
            }
            else if (requestedApproximation == GraphApproximationType.Leq)
            {
                if (Series.SupportedApproximations.HasFlag(GraphApproximationType.Leq))
                {
                    CalculateLeqApproximation(Values, out newApprox, Series.Integrator, 0.0f, newCombineCount);
                    CurrentApproximation = GraphApproximationType.Leq;
                }
                else if (Series.SupportedApproximations.HasFlag(GraphApproximationType.Max)) //fallback to max if no leq available!
                {
                    CalculateMaxApproximation(Values, out newApprox, newCombineCount);
                    CurrentApproximation = GraphApproximationType.Max;
                }
                else
                {
                    Logger.Warning("Graph.Warning", $"Series doesnt support approximation! This will cause performance issues.");
                    ApproxValues = Values;
                    ApproxCombineCount = 1;
                    CurrentApproximation = GraphApproximationType.None;
                    return;
                }
            }


            // Cached state changes only after a reduction has produced its list, so the type,
            // values and bucket size stay consistent.
            ApproxValues = newApprox;
            ApproxCombineCount = newCombineCount;
        }

        private static void CalculateMaxApproximation(IList<float> data, out IList<float> dataApprox, int combineCount)
        {
            dataApprox = new List<float>(data.Count / combineCount + 1);

            // float.MinValue marks an empty bucket, since any real sample replaces it through
            // Math.Max.
            float tempMax = float.MinValue;
            for (int i = 0; i < data.Count; i++)
            {
                tempMax = Math.Max(tempMax, data[i]);
                // With combineCount 3 and 7 samples, buckets close after indices 2 and 5, and
                // index 6 is left for the tail check below.
                if ((i + 1) % combineCount == 0)
                {
                    dataApprox.Add(tempMax);
                    tempMax = float.MinValue;
                }
            }
            // A trailing partial bucket is added only if it holds a value above float.MinValue.
            if (tempMax > float.MinValue)
            {
                dataApprox.Add(tempMax);
            }
        }

        private static void CalculateLeqApproximation(IList<float> data, out IList<float> dataApprox, Integrator integrator, float emptyValue, int combineCount)
        {
            //create average data
            dataApprox = Converter.RecalculateLeq(data, combineCount, 0, data.Count, true, integrator, false, emptyValue, emptyValue);
        }

        /// <summary>
        /// Keeps at most the first newLength samples in a new list, which also moves EndTime
        /// earlier.
        /// </summary>
        internal void TrimValues(int newLength)
        {
            Values = Values.Take(newLength).ToList();
        }

        public bool Overlaps(TimeHistoryBlock other, int tolerance = 0)
        {
            // Both blocks are shrunk by the tolerance in seconds at each end before a strict
            // comparison. With A spanning 0–10 s, B spanning 9–20 s and tolerance 1, the test 10 <
            // 9 fails, so they do not overlap. With tolerance 0, blocks that only touch also do
            // not overlap.
            return StartTime.AddSeconds(tolerance) < other.EndTime.AddSeconds(-tolerance) && other.StartTime.AddSeconds(tolerance) < EndTime.AddSeconds(-tolerance);
        }
    }
}
