// Stand-in for Telerik UI for WPF (see README.md): the calendar, over the WPF one.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls;
using CalendarDateChangedEventArgs = Telerik.Windows.Controls.Calendar.CalendarDateChangedEventArgs;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A month calendar. The days in BlackoutDates cannot be picked; when it is an observable
    /// collection, days added later are blacked out too.
    /// </summary>
    public partial class RadCalendar : ContentControl
    {
        private readonly System.Windows.Controls.Calendar calendar = new System.Windows.Controls.Calendar();
        private IEnumerable<DateTime> blackoutDates;
        private DateTime? selectableDateStart;
        private DateTime? selectableDateEnd;

        public RadCalendar()
        {
            Content = calendar;
            calendar.SelectedDatesChanged += (s, e) => { e.Handled = true; SelectionChanged?.Invoke(this, e); };
            calendar.DisplayDateChanged += (s, e) => DisplayDateChanged?.Invoke(this, new CalendarDateChangedEventArgs());
        }

        public event SelectionChangedEventHandler SelectionChanged;

        public event EventHandler<CalendarDateChangedEventArgs> DisplayDateChanged;

        public SelectionMode SelectionMode
        {
            get => calendar.SelectionMode == CalendarSelectionMode.SingleDate ? SelectionMode.Single : SelectionMode.Extended;
            // Extended gives one contiguous range in this stub, unlike Telerik, whose Extended
            // also picks scattered days with Ctrl.
            set => calendar.SelectionMode = value == SelectionMode.Single ? CalendarSelectionMode.SingleDate : CalendarSelectionMode.SingleRange;
        }

        public DateTime? SelectedDate
        {
            get => calendar.SelectedDate;
            set => calendar.SelectedDate = value;
        }

        public DateTime DisplayDate
        {
            get => calendar.DisplayDate;
            set => calendar.DisplayDate = value;
        }

        public DateTime? DisplayDateStart
        {
            get => calendar.DisplayDateStart;
            set => calendar.DisplayDateStart = value;
        }

        public DateTime? DisplayDateEnd
        {
            get => calendar.DisplayDateEnd;
            set => calendar.DisplayDateEnd = value;
        }

        /// <summary>The first day that can be picked; the days before it are blacked out.</summary>
        public DateTime? SelectableDateStart
        {
            get => selectableDateStart;
            set { selectableDateStart = value; BlackoutDatesChanged(null, null); }
        }

        public DateTime? SelectableDateEnd
        {
            get => selectableDateEnd;
            set { selectableDateEnd = value; BlackoutDatesChanged(null, null); }
        }

        public IEnumerable<DateTime> BlackoutDates
        {
            get => blackoutDates;
            set
            {
                if (blackoutDates is INotifyCollectionChanged old)
                    old.CollectionChanged -= BlackoutDatesChanged;
                blackoutDates = value;
                if (blackoutDates is INotifyCollectionChanged changing)
                    changing.CollectionChanged += BlackoutDatesChanged;
                BlackoutDatesChanged(null, null);
            }
        }

        private void BlackoutDatesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            calendar.BlackoutDates.Clear();
            if (selectableDateStart.HasValue)
                calendar.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, selectableDateStart.Value.Date.AddDays(-1)));
            if (selectableDateEnd.HasValue)
                calendar.BlackoutDates.Add(new CalendarDateRange(selectableDateEnd.Value.Date.AddDays(1), DateTime.MaxValue));
            // A listed day that is the selected date stays pickable in this stub, because the WPF
            // calendar beneath throws when a blackout range holds the selected date.
            foreach (DateTime date in (blackoutDates ?? Enumerable.Empty<DateTime>()).Where(d => d.Date != calendar.SelectedDate))
                calendar.BlackoutDates.Add(new CalendarDateRange(date.Date));
        }
    }
}

namespace Telerik.Windows.Controls.Calendar
{
    public class CalendarDateChangedEventArgs : EventArgs
    {
    }
}
