using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.Windows.Controls.ScheduleView;

namespace SolvoZo.Betta.GUI.Data
{
    /// <summary>
    /// One slot of a calendar day: it lasts Duration and measures for MeasurementDuration at a
    /// time (zero: not measuring; equal to Duration: one measurement over the slot). The indexer
    /// ticks audio trigger N for the slot.
    /// </summary>
    public struct CalendarSlot
    {
        public TimeSpan Duration { get; set; }

        public TimeSpan MeasurementDuration { get; set; }

        public uint Triggers { get; set; }

        public bool this[int trigger]
        {
            get { return (Triggers & (1u << trigger)) != 0; }
            set { Triggers = value ? Triggers | (1u << trigger) : Triggers & ~(1u << trigger); }
        }
    }

    /// <summary>
    /// An entry of the instrument's calendar: from Start to End (dates), repeated every week
    /// unless HighPriority (a special date, which wins over the weekly entries). Its day is the
    /// SlotCount slots from FirstSlot of the shared slot list.
    /// </summary>
    public class CalendarTemplate
    {
        public bool IsEnabled { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public bool HighPriority { get; set; }

        public int FirstSlot { get; set; }

        public int SlotCount { get; set; }
    }

    /// <summary>
    /// The slots of one day, 24 hours in all; equal when the slots are.
    /// </summary>
    public class CalendarDay
    {
        public List<CalendarSlot> items;

        public override bool Equals(object obj)
        {
            return obj is CalendarDay other && items.SequenceEqual(other.items);
        }

        public override int GetHashCode()
        {
            return items.Count;
        }
    }

    /// <summary>
    /// A calendar entry as the editors use it, converted from and to the instrument's form.
    /// </summary>
    public class CalendarItem
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        /// <summary>
        /// Weekly for the weekly entries; the instrument's form keeps that as not HighPriority.
        /// </summary>
        public RecurrenceRule RecurrenceRule { get; set; }

        public bool HighPriority { get; set; }

        public CalendarDay DayTemplate { get; set; }

        public void FromSettings(CalendarTemplate template, CalendarSlot[] slots, out CalendarDay day)
        {
            Start = template.Start;
            End = template.End;
            HighPriority = template.HighPriority;
            day = new CalendarDay { items = slots.Skip(template.FirstSlot).Take(template.SlotCount).ToList() };
            DayTemplate = day;
        }

        /// <summary>
        /// Returns the entry that points at the day's slots in slots: at the same run of slots when
        /// an earlier entry put it there, else at the slots appended.
        /// </summary>
        public CalendarTemplate ToSettings(List<CalendarSlot> slots)
        {
            int count = DayTemplate.items.Count;
            int first = Enumerable.Range(0, slots.Count).FirstOrDefault(i => slots.Skip(i).Take(count).SequenceEqual(DayTemplate.items), -1);
            if (first < 0)
            {
                first = slots.Count;
                slots.AddRange(DayTemplate.items);
            }
            return new CalendarTemplate { IsEnabled = true, Start = Start, End = End, HighPriority = HighPriority, FirstSlot = first, SlotCount = count };
        }
    }
}
