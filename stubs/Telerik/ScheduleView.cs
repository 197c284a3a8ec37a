// Stand-in for Telerik UI for WPF (see README.md): the schedule view as a list of its
// appointments, the appointment, and the weekly recurrence rule.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Telerik.Windows.Controls.ScheduleView;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Lists the appointments of AppointmentsSource, each with its times and subject; the selected
    /// one is SelectedAppointment. A double click asks through ShowDialog for the edit dialog,
    /// which the stand-in does not have. It has no dragging either, so AppointmentEdited is
    /// never raised.
    /// </summary>
    public partial class RadScheduleView : ListBox
    {
        public RadScheduleView()
        {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            FrameworkElementFactory times = new FrameworkElementFactory(typeof(TextBlock));
            times.SetBinding(TextBlock.TextProperty, new Binding());
            times.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            FrameworkElementFactory subject = new FrameworkElementFactory(typeof(TextBlock));
            subject.SetBinding(TextBlock.TextProperty, new Binding(nameof(Appointment.Subject)));
            panel.AppendChild(times);
            panel.AppendChild(subject);
            ItemTemplate = new DataTemplate { VisualTree = panel };
        }

        /// <summary>The views offered (day, week...); the stand-in shows one list whatever they are.</summary>
        public ObservableCollection<object> ViewDefinitions { get; } = new ObservableCollection<object>();

        public IEnumerable AppointmentsSource
        {
            get => ItemsSource;
            set => ItemsSource = value;
        }

        public object SelectedAppointment
        {
            get => SelectedItem;
            set => SelectedItem = value;
        }

        public event SelectionChangedEventHandler AppointmentSelectionChanged;

        public event EventHandler<AppointmentEditedEventArgs> AppointmentEdited;

        public event EventHandler<ShowDialogEventArgs> ShowDialog;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            AppointmentSelectionChanged?.Invoke(this, e);
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            ShowDialog?.Invoke(this, new ShowDialogEventArgs());
        }
    }

    public partial class DayViewDefinition
    {
    }

    public class AppointmentEditedEventArgs : EventArgs
    {
        public AppointmentEditedEventArgs(object appointment)
        {
            Appointment = appointment;
        }

        public object Appointment { get; }

        public bool Handled { get; set; }
    }

    /// <summary>Set Cancel to keep the dialog from opening.</summary>
    public class ShowDialogEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }
}

namespace Telerik.Windows.Controls.ScheduleView
{
    public class Appointment
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public virtual string Subject { get; set; }

        public TimeSpan Duration()
        {
            return End - Start;
        }
    }

    [Flags]
    public enum RecurrenceDays
    {
        None = 0,
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64
    }

    public static class RecurrenceDaysExtensions
    {
        public static RecurrenceDays GetRecurrenceDay(this DayOfWeek day)
        {
            return (RecurrenceDays)(1 << (int)day);
        }
    }

    public enum RecurrenceFrequency
    {
        Weekly
    }

    /// <summary>
    /// Every Interval-th period of Frequency, on DaysOfWeekMask (weekly) or DayOfMonth. Its callers
    /// only hand it to a RecurrenceRule, and nothing reads a rule back, so neither keeps its values.
    /// </summary>
    public class RecurrencePattern
    {
        public RecurrencePattern(int? dayOfMonth, RecurrenceDays daysOfWeekMask, RecurrenceFrequency frequency, int interval, int? monthOfYear, int? dayOrdinal)
        {
        }
    }

    public class RecurrenceRule
    {
        public RecurrenceRule(RecurrencePattern pattern)
        {
        }
    }
}
