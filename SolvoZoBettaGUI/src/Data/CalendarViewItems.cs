using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Telerik.Windows.Controls.ScheduleView;

namespace SolvoZo.Betta.GUI.Data
{
    /// <summary>
    /// A named day template in CalendarTimerSettings' lists, with the commands of its buttons.
    /// </summary>
    public abstract class CalendarListItem
    {
        public string Name { get; set; }

        public CalendarDay DayTemplate { get; set; }

        public ICommand EditCommand { get; set; }

        public ICommand DeleteCommand { get; set; }
    }

    /// <summary>
    /// A weekly template and the days of the week it is used on.
    /// </summary>
    public class CalendarWeekItem : CalendarListItem
    {
        private readonly HashSet<DayOfWeek> days = new HashSet<DayOfWeek>();

        public void AddDay(DayOfWeek day)
        {
            days.Add(day);
        }

        public void AddDays(IEnumerable<DayOfWeek> days)
        {
            this.days.UnionWith(days);
        }

        public IEnumerable<DayOfWeek> GetDays()
        {
            return days.ToArray();
        }

        public bool GetDay(DayOfWeek day)
        {
            return days.Contains(day);
        }

        /// <summary>
        /// Whether the template is used on day; the ticks of the week list bind to it.
        /// </summary>
        public bool this[DayOfWeek day]
        {
            get { return days.Contains(day); }
            set
            {
                if (value)
                    days.Add(day);
                else
                    days.Remove(day);
            }
        }
    }

    /// <summary>
    /// A template for special dates, which win over the weekly templates on those dates.
    /// </summary>
    public class CalendarSpecialItem : CalendarListItem
    {
        public ICommand AddCommand { get; set; }

        public ObservableCollection<DateTime> Dates { get; } = new ObservableCollection<DateTime>();

        public void AddDate(DateTime date)
        {
            if (!Dates.Contains(date.Date))
                Dates.Add(date.Date);
        }

        public void AddDates(IEnumerable<DateTime> dates)
        {
            foreach (DateTime date in dates)
                AddDate(date);
        }
    }

    /// <summary>
    /// One slot of the day editor's schedule view: its times, the slot and the audio trigger
    /// names that its ticks refer to.
    /// </summary>
    public class CalendarDayItem : Appointment
    {
        public IList<string> TriggerNames { get; set; }

        public CalendarSlot Item { get; set; }

        /// <summary>
        /// What the slot does, e.g. "Repeat timer 01:00:00, Trigger 1".
        /// </summary>
        public override string Subject
        {
            get
            {
                string measuring = Item.MeasurementDuration == TimeSpan.Zero ? Squid.Languages.Language.NotMeasuring
                    : Item.MeasurementDuration == TimeSpan.MaxValue ? Squid.Languages.Language.SingleMeasurement
                    : Squid.Languages.Language.RepeatTimer + " " + Item.MeasurementDuration;
                return string.Join(", ", new[] { measuring }.Concat((TriggerNames ?? new string[0]).Where((name, i) => Item[i])));
            }
        }

        public override string ToString()
        {
            return Start.ToShortTimeString() + " - " + End.ToShortTimeString();
        }
    }
}
