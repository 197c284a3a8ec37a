/*
 * Turns a MeasurementSchedule.DaysOfWeek flags value into single days and maps one day onto
 * System.DayOfWeek. GetList splits a combined value into one entry per set day, and each entry can
 * then be passed to ToNativeType. The two methods share no state and need no order of calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace SolvoZo.Ics.Data
{
    public static class DaysOfWeekExtension
    {
        public static IList<MeasurementSchedule.DaysOfWeek> GetList(this MeasurementSchedule.DaysOfWeek days)
        {
            // HasFlag is true when every bit of the given day is set in days. The checks run from
            // Monday to Sunday, so the list keeps that order however the bits were combined:
            // Monday|Friday gives [Monday, Friday].
            var tempList = new List<MeasurementSchedule.DaysOfWeek>();
            if (days.HasFlag(MeasurementSchedule.DaysOfWeek.Monday)) tempList.Add(MeasurementSchedule.DaysOfWeek.Monday);
            if (days.HasFlag(MeasurementSchedule.DaysOfWeek.Tuesday)) tempList.Add(MeasurementSchedule.DaysOfWeek.Tuesday);
            if (days.HasFlag(MeasurementSchedule.DaysOfWeek.Wednesday)) tempList.Add(MeasurementSchedule.DaysOfWeek.Wednesday);
            if (days.HasFlag(MeasurementSchedule.DaysOfWeek.Thursday)) tempList.Add(MeasurementSchedule.DaysOfWeek.Thursday);
            if (days.HasFlag(MeasurementSchedule.DaysOfWeek.Friday)) tempList.Add(MeasurementSchedule.DaysOfWeek.Friday);
            if (days.HasFlag(MeasurementSchedule.DaysOfWeek.Saturday)) tempList.Add(MeasurementSchedule.DaysOfWeek.Saturday);
            if (days.HasFlag(MeasurementSchedule.DaysOfWeek.Sunday)) tempList.Add(MeasurementSchedule.DaysOfWeek.Sunday);

            return tempList;
        }

        public static DayOfWeek ToNativeType(this MeasurementSchedule.DaysOfWeek day)
        {
            // Cases match exact values only, so a combined value such as Monday|Friday equals no
            // case.
            switch (day)
            {
                case MeasurementSchedule.DaysOfWeek.Monday:
                    return DayOfWeek.Monday;
                case MeasurementSchedule.DaysOfWeek.Tuesday:
                    return DayOfWeek.Tuesday;
                case MeasurementSchedule.DaysOfWeek.Wednesday:
                    return DayOfWeek.Wednesday;
                case MeasurementSchedule.DaysOfWeek.Thursday:
                    return DayOfWeek.Thursday;
                case MeasurementSchedule.DaysOfWeek.Friday:
                    return DayOfWeek.Friday;
                case MeasurementSchedule.DaysOfWeek.Saturday:
                    return DayOfWeek.Saturday;
                case MeasurementSchedule.DaysOfWeek.Sunday:
                    return DayOfWeek.Sunday;
                // Any value that is not exactly one of the seven days, including a combination,
                // yields Monday.
                default:
                    return DayOfWeek.Monday;
            }
        }
    }
}
