/*
 * Shows a modal dialog for picking a date and time that must fall between a start and an end
 * moment. Callers set StartTime and EndTime, which bound the date picker, and can preset
 * SelectedTime; the result is read back from SelectedTime. On load, the span between start and end
 * sets the time picker's step, and the date picker is disabled when both fall on one day. Changing
 * the date narrows the time picker's range on the boundary days and then clamps the current time
 * into it.
 */
using System;
using System.Windows;
using Telerik.Windows.Controls;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Interaction logic for DateTimeDialog.xaml
    /// </summary>
    public partial class DateTimeDialog : BasicWindow
    {
        /// <summary>
        /// Both hold DateTime's default value until the setters run; if neither is set, their dates
        /// match and Window_Loaded disables the date picker.
        /// </summary>
        private DateTime startTime = new(), endTime = new();

        public DateTimeDialog(
            string message,
            string title)
        {
            InitializeComponent();

            button1.Content = Languages.Language.OK;
            button2.Content = Languages.Language.Cancel;
            Title = title;
            label1.Content = message;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (startTime.Date == endTime.Date)
            {
                // the dates are the same
                radDatePicker.IsEnabled = false;
            }

            // Example: start 10:00 and end 10:45 give 45 minutes, which is over 10 minutes but
            // within an hour, so the step is 5 minutes.
            TimeSpan ts = endTime.Subtract(startTime);
            if (ts.TotalMinutes <= 10)
            {
                // 1 minute between
                radTimePicker.TimeInterval = new TimeSpan(0, 1, 0);
            }
            else if (ts.TotalHours <= 1)
            {
                // 5 minute between
                radTimePicker.TimeInterval = new TimeSpan(0, 5, 0);
            }
            else if (ts.TotalHours <= 6)
            {
                // 15 minute between
                radTimePicker.TimeInterval = new TimeSpan(0, 15, 0);
            }
            else
            {
                // 30 minute between
                radTimePicker.TimeInterval = new TimeSpan(0, 30, 0);
            }
        }

        /// <summary>
        /// Write-only. The full moment is kept for the time bounds, while the date picker only gets
        /// its date part.
        /// </summary>
        public DateTime StartTime
        {
            set
            {
                startTime = value;
                radDatePicker.SelectableDateStart = startTime.Date;
            }
        }
        public DateTime EndTime
        {
            set
            {
                endTime = value;
                radDatePicker.SelectableDateEnd = endTime.Date;
            }
        }
        public DateTime SelectedTime
        {
            get
            {
                // Reading Value throws InvalidOperationException if either picker has no
                // selection.
                return radDatePicker.SelectedDate.Value.Add(radTimePicker.SelectedTime.Value);
            }
            set
            {
                radDatePicker.SelectedDate = value.Date;
                radTimePicker.SelectedTime = value.TimeOfDay;
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;

            Close();
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;

            Close();
        }

        /// <summary>
        /// On startTime's day the range begins at its time of day, and on endTime's day it ends at
        /// its time of day; other days allow 00:00:00 to 23:59:59. The time handler is then called
        /// so that an earlier pick is pulled inside the new range.
        /// </summary>
        private void radDatePicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!radDatePicker.SelectedDate.HasValue)
            {
                return;
            }
            if (radDatePicker.SelectedDate.Value.Date == startTime.Date)
            {
                radTimePicker.StartTime = startTime.TimeOfDay;
            }
            else
            {
                radTimePicker.StartTime = new TimeSpan(0, 0, 0);
            }
            if (radDatePicker.SelectedDate.Value.Date == endTime.Date)
            {
                radTimePicker.EndTime = endTime.TimeOfDay;
            }
            else
            {
                radTimePicker.EndTime = new TimeSpan(23, 59, 59);
            }
            radTimePicker_SelectionChanged(sender, e);
        }

        private void radTimePicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!radTimePicker.SelectedTime.HasValue)
            {
                return;
            }
            // Out-of-range picks are moved to the nearest bound rather than rejected: with a range
            // of 09:30 to 17:00, a pick of 08:00 becomes 09:30.
            if (radTimePicker.SelectedTime.Value < radTimePicker.StartTime)
            {
                radTimePicker.SelectedTime = radTimePicker.StartTime;
            }
            else if (radTimePicker.SelectedTime.Value > radTimePicker.EndTime)
            {
                radTimePicker.SelectedTime = radTimePicker.EndTime;
            }
        }
    }
}
