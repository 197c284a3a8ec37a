/*
 * Holds a series of sampled time-history blocks and the approximation, recalculation and
 * integrator settings used with them. Blocks added through either AddBlock overload get a
 * back-reference to this series. Every lookup method skips blocks without data. RemoveOverlaps and
 * FillGaps edit blocks in place and compare neighbours in stored list order, so they only pair
 * blocks that sit next to each other in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Betta.Drawing
{
    //For displaying Time History data on a Time History Graph
    public class TimeHistorySeries : SeriesBase, IEquatable<TimeHistorySeries>
    {
        public List<TimeHistoryBlock> Blocks { get; private set; }
        public GraphApproximationType SupportedApproximations { get; private set; }
        public GraphRecalculationType SupportedRecalculation { get; private set; }
        public Integrator Integrator { get; private set; }

        public TimeHistorySeries(string label, GraphLineStyle lineStyle, float lineThickness, Colour colour,
                                 GraphApproximationType approximations, GraphRecalculationType recalculation, Integrator integrator)
            : base(label, lineStyle, lineThickness, colour)
        {
            Blocks = new List<TimeHistoryBlock>();
            SupportedApproximations = approximations;
            SupportedRecalculation = recalculation;
            Integrator = integrator;
        }

        public void AddBlock(TimeHistoryBlock block)
        {
            // The back-reference is set before the block joins the list, so any block in Blocks
            // added this way points at its owning series.
            block.Series = this;
            Blocks.Add(block);
        }

        public void AddBlock(DateTime time, double sampleRate, IList<float> values)
        {
            TimeHistoryBlock block = new TimeHistoryBlock(time, sampleRate, values);
            block.Series = this;
            Blocks.Add(block);
        }

        public IList<TimeHistoryBlock> FindBlocks(DateTime start, DateTime end)
        {
            List<TimeHistoryBlock> blocks = new List<TimeHistoryBlock>();
            foreach (var block in Blocks)
            {
                // Strict comparisons on both sides: a block that ends exactly at start, or begins
                // exactly at end, only touches the range and is left out.
                if (block.EndTime > start && block.StartTime < end && block.HasData)
                {
                    blocks.Add(block);
                }
            }

            return blocks;
        }

        public IList<TimeHistoryBlock> FindBlocks(DateTime time)
        {
            List<TimeHistoryBlock> blocks = new List<TimeHistoryBlock>();
            foreach (var block in Blocks)
            {
                // Both ends are inclusive, so a time equal to a block boundary matches, and two
                // adjacent blocks can both be returned.
                if (block.StartTime <= time && block.EndTime >= time && block.HasData)
                {
                    blocks.Add(block);
                }
            }

            return blocks;
        }

        public TimeHistoryBlock FindBlock(DateTime time)
        {
            foreach (var block in Blocks)
            {
                // Returns the first match in list order, or null if no block with data covers the
                // time.
                if (block.StartTime <= time && block.EndTime >= time && block.HasData)
                {
                    return block;
                }
            }

            return null;
        }

        public TimeHistoryBlock FindBlockByStartTime(DateTime time)
        {
            foreach (var block in Blocks)
            {
                // Inclusive one-second tolerance: for 10:00:00, any start from 09:59:59 to
                // 10:00:01 matches.
                if (block.StartTime >= time.AddSeconds(-1) && block.StartTime <= time.AddSeconds(1) && block.HasData)
                {
                    return block;
                }
            }

            return null;
        }

        public void RemoveOverlaps()
        {
            if (Blocks.Count > 1)
            {
                for (int i = 0; i < Blocks.Count; i++)
                {
                    // A block counts as nested only if it starts strictly later and ends strictly
                    // earlier; one sharing a start or end time is kept. After each removal, i = -1
                    // restarts the scan at 0 because indices have shifted.
                    var blocksWithin = Blocks.Where(x => x.StartTime > Blocks[i].StartTime && x.EndTime < Blocks[i].EndTime);
                    if (blocksWithin.Any())
                    {
                        Blocks.Remove(blocksWithin.First());
                        i = -1;
                    }
                }

                // Trims the earlier block of each adjacent overlapping pair. Example: block1 ends
                // at 10:00:05, block2 starts at 10:00:03 at 100 Hz, giving 2 s × 100 = 200 values
                // trimmed.
                for (int i = 0; i < Blocks.Count - 1; i++)
                {
                    var block1 = Blocks[i];
                    var block2 = Blocks[i + 1];

                    if (block1.EndTime > block2.StartTime)
                    {
                        var timeDiff = block1.EndTime.Subtract(block2.StartTime).TotalSeconds;
                        if (timeDiff > 0)
                        {
                            // The cast truncates, so a fractional sample of overlap is left in
                            // place.
                            var overlapValues = (int)(timeDiff * block1.SampleRate);
                            block1.TrimValues(block1.Values.Count - overlapValues);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// gapLength is in seconds. The earlier block must hold at least one value, since its last
        /// value is repeated to pad the gap.
        /// </summary>
        public void FillGaps(int gapLength)
        {
            if (Blocks.Count > 1)
            {
                for (int i = 0; i < Blocks.Count - 1; i++)
                {
                    var duration = (Blocks[i + 1].StartTime.Subtract(Blocks[i].EndTime)).TotalSeconds;
                    // Only positive gaps no longer than gapLength are filled. Example: a 2.5 s gap
                    // at 10 Hz appends 25 copies, and the fractional part is truncated.
                    if (duration <= gapLength && duration > 0)
                    {
                        float value = Blocks[i].Values[Blocks[i].Values.Count - 1];
                        var gap = (int)(duration * Blocks[i].SampleRate);
                        for (int j = 0; j < gap; j++)
                        {
                            Blocks[i].Values.Add(value);
                        }
                    }
                }
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TimeHistorySeries);
        }

        public bool Equals(TimeHistorySeries other)
        {
            return other != null &&
                   base.Equals(other) &&
                   EqualityComparer<List<TimeHistoryBlock>>.Default.Equals(Blocks, other.Blocks) &&
                   SupportedApproximations == other.SupportedApproximations &&
                   SupportedRecalculation == other.SupportedRecalculation &&
                   EqualityComparer<Integrator>.Default.Equals(Integrator, other.Integrator);
        }

        public override int GetHashCode()
        {
            HashCode hash = new HashCode();
            hash.Add(base.GetHashCode());
            // Adds the list reference, not its contents, matching the reference comparison in
            // Equals.
            hash.Add(Blocks);
            hash.Add(SupportedApproximations);
            hash.Add(SupportedRecalculation);
            hash.Add(Integrator);
            return hash.ToHashCode();
        }
    }
}
