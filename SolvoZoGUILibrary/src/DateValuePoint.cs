/*
 * Holds one timestamp paired with a double value; both stay settable after construction.
 */
using System;

namespace SolvoZo.GUILibrary
{
    public class DateValuePoint
    {
        public double Value { get; set; }

        public DateTime Date { get; set; }

        public DateValuePoint(DateTime date, double value)
        {
            this.Date = date;
            this.Value = value;
        }
    }
}
