using System;
using System.Collections.Generic;

using SolvoZo.Betta.Data;

namespace SolvoZo.Betta.Drawing
{
    //For displaying Overall Value data on a TimeHistoryGraph
    public class OverallSeries : SeriesBase, IEquatable<OverallSeries>
    {
        public List<OverallBlock> Blocks { get; private set; }

        public OverallSeries(string label, GraphLineStyle lineStyle, float lineThickness, Colour colour) : 
               base(label, lineStyle, lineThickness, colour)
        {
            Blocks = new List<OverallBlock>();
        }

        /// <summary>
        /// Appended as given, with no ordering or overlap check.
        /// </summary>
        public void AddValue(DateTime start, DateTime end, float value)
        {
            Blocks.Add(new OverallBlock(start, end, value));
        }

        public IList<OverallBlock> FindBlocks(DateTime start, DateTime end)
        {
            List<OverallBlock> blocks = new List<OverallBlock>();
            //Time Range Overall Block is entirely WITHIN our time range 
            //Or the start of block is within the range and the end of block is outside
            //Or the end of the block is within the range and the start of block is outside
            //Or the whole of our range is within the whole of the block (ignore Or start and end within block)
            foreach (var block in Blocks)
            {
                // Together these clauses return every block sharing at least one instant with the
                // range, endpoints included, so a block merely touching start or end counts. There
                // is no HasData filter here.
                if ((block.StartTime >= start && block.EndTime <= end) ||
                    (block.StartTime <= start && block.EndTime >= start && block.EndTime <= end) ||
                    (block.StartTime >= start && block.StartTime <= end && block.EndTime >= end) ||
                    (block.StartTime < start && block.EndTime > end))
                {
                    blocks.Add(block);
                }
            }

            return blocks;
        }

        /// <summary>
        /// Both ends are inclusive, so a time on a boundary shared by two blocks returns both.
        /// </summary>
        public IList<OverallBlock> FindBlocks(DateTime time)
        {
            List<OverallBlock> blocks = new List<OverallBlock>();
            foreach (var block in Blocks)
            {
                if (block.StartTime <= time && block.EndTime >= time)
                {
                    blocks.Add(block);
                }
            }

            return blocks;
        }

        /// <summary>
        /// Returns the first match in list order, or null when none covers the time.
        /// </summary>
        public OverallBlock FindBlock(DateTime time)
        {
            foreach (var block in Blocks)
            {
                if (block.StartTime <= time && block.EndTime >= time)
                {
                    return block;
                }
            }

            return null;
        }

        public OverallBlock FindBlockByStartTime(DateTime time)
        {
            foreach (var block in Blocks)
            {
                // Accepts a start within one second either side of time.
                if (block.StartTime >= time.AddSeconds(-1) && block.StartTime <= time.AddSeconds(1))
                {
                    return block;
                }
            }

            return null;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as OverallSeries);
        }

        /// <summary>
        /// Blocks compare by list reference, so separately built series with identical blocks are
        /// not equal.
        /// </summary>
        public bool Equals(OverallSeries other)
        {
            return other != null &&
                   base.Equals(other) &&
                   EqualityComparer<List<OverallBlock>>.Default.Equals(Blocks, other.Blocks);
        }

        public override int GetHashCode()
        {
            // Hashes the list reference, matching the reference comparison in Equals.
            return HashCode.Combine(base.GetHashCode(), Blocks);
        }
    }
}
