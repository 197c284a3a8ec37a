/*
 * Holds a time span with one float value; the end can be moved later through ChangeEndTime, while
 * start and value stay as constructed.
 */
using System;

namespace SolvoZo.Betta.Drawing
{
    public class OverallBlock
    {
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }
        public float Value { get; private set; }

        public OverallBlock(DateTime start, DateTime end, float value)
        {
            StartTime = start;
            EndTime = end;
            Value = value;
        }

        public void ChangeEndTime(DateTime end)
        {
            EndTime = end;
        }
    }
}
