// Stand-in for Telerik UI for WPF (see README.md): the date-and-time picker as a time picker,
// the combo box item and the tool bar.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public enum InputMode
    {
        DatePicker,
        TimePicker,
        DateTimePicker
    }

    /// <summary>InputMode shows the date part, the time part or both.</summary>
    public partial class RadDateTimePicker
    {
        private InputMode inputMode = InputMode.DateTimePicker;

        public InputMode InputMode
        {
            get => inputMode;
            set
            {
                inputMode = value;
                date.Visibility = value == InputMode.TimePicker ? Visibility.Collapsed : Visibility.Visible;
                time.Visibility = value == InputMode.DatePicker ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>The picked time of day, with or without a date.</summary>
        public TimeSpan? SelectedTime
        {
            get => time.SelectedTime;
            set => time.SelectedTime = value;
        }

        /// <summary>The last time offered.</summary>
        public TimeSpan EndTime
        {
            get => time.EndTime;
            set => time.EndTime = value;
        }
    }

    public partial class RadComboBoxItem : ComboBoxItem
    {
    }

    public partial class RadToolBar : ToolBar
    {
    }
}
