// Stand-in for Telerik UI for WPF (see README.md): input controls.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telerik.Windows.Controls
{
    public partial class RadComboBox : ComboBox
    {
    }

    /// <summary>A date picker whose calendar offers only the days from SelectableDateStart to SelectableDateEnd.</summary>
    public partial class RadDatePicker : DatePicker
    {
        public DateTime? SelectableDateStart
        {
            get => DisplayDateStart;
            set => DisplayDateStart = value;
        }

        public DateTime? SelectableDateEnd
        {
            get => DisplayDateEnd;
            set => DisplayDateEnd = value;
        }

        /// <summary>Raised after SelectedDate has changed.</summary>
        public event SelectionChangedEventHandler SelectionChanged;

        protected override void OnSelectedDateChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectedDateChanged(e);
            SelectionChanged?.Invoke(this, e);
        }
    }

    /// <summary>
    /// A drop-down of the times from StartTime to EndTime, TimeInterval apart. SelectedTime may
    /// also be set by code to a time between the steps; SelectionChanged follows each change.
    /// </summary>
    public partial class RadTimePicker : ComboBox
    {
        public static readonly DependencyProperty SelectedTimeProperty = DependencyProperty.Register(
            nameof(SelectedTime), typeof(TimeSpan?), typeof(RadTimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((RadTimePicker)d).OnSelectedTimeChanged()));
        public static readonly DependencyProperty StartTimeProperty = DependencyProperty.Register(
            nameof(StartTime), typeof(TimeSpan), typeof(RadTimePicker),
            new PropertyMetadata(TimeSpan.Zero, (d, e) => ((RadTimePicker)d).RebuildItems()));
        public static readonly DependencyProperty EndTimeProperty = DependencyProperty.Register(
            nameof(EndTime), typeof(TimeSpan), typeof(RadTimePicker),
            new PropertyMetadata(new TimeSpan(23, 59, 59), (d, e) => ((RadTimePicker)d).RebuildItems()));
        public static readonly DependencyProperty TimeIntervalProperty = DependencyProperty.Register(
            nameof(TimeInterval), typeof(TimeSpan), typeof(RadTimePicker),
            new PropertyMetadata(TimeSpan.FromHours(1), (d, e) => ((RadTimePicker)d).RebuildItems()));

        /// <summary>True while the item list or selection is brought in line with SelectedTime.</summary>
        private bool syncing;

        public RadTimePicker()
        {
            ItemStringFormat = @"hh\:mm\:ss";
            RebuildItems();
        }

        public TimeSpan? SelectedTime
        {
            get => (TimeSpan?)GetValue(SelectedTimeProperty);
            set => SetValue(SelectedTimeProperty, value);
        }

        public TimeSpan StartTime
        {
            get => (TimeSpan)GetValue(StartTimeProperty);
            set => SetValue(StartTimeProperty, value);
        }

        public TimeSpan EndTime
        {
            get => (TimeSpan)GetValue(EndTimeProperty);
            set => SetValue(EndTimeProperty, value);
        }

        public TimeSpan TimeInterval
        {
            get => (TimeSpan)GetValue(TimeIntervalProperty);
            set => SetValue(TimeIntervalProperty, value);
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            // A time the user picks becomes SelectedTime before SelectionChanged is raised.
            if (!syncing)
            {
                syncing = true;
                SelectedTime = SelectedItem as TimeSpan?;
                syncing = false;
            }
            base.OnSelectionChanged(e);
        }

        private void OnSelectedTimeChanged()
        {
            if (syncing)
                return;
            syncing = true;
            SelectCurrentTime();
            syncing = false;
        }

        private void RebuildItems()
        {
            bool wasSyncing = syncing;
            syncing = true;
            Items.Clear();
            TimeSpan step = TimeInterval > TimeSpan.Zero ? TimeInterval : TimeSpan.FromHours(1);
            for (TimeSpan t = StartTime; t <= EndTime; t += step)
                Items.Add(t);
            SelectCurrentTime();
            syncing = wasSyncing;
        }

        /// <summary>Selects SelectedTime, adding it in time order where it lies between the steps.</summary>
        private void SelectCurrentTime()
        {
            // A SelectionChanged handler may set SelectedTime again; the selection follows it.
            for (int pass = 0; pass < 4 && !Equals(SelectedItem, SelectedTime); pass++)
            {
                TimeSpan? time = SelectedTime;
                if (time.HasValue && !Items.Contains(time.Value))
                {
                    int index = 0;
                    while (index < Items.Count && (TimeSpan)Items[index] < time.Value)
                        index++;
                    Items.Insert(index, time.Value);
                }
                SelectedItem = time;
            }
        }
    }

    /// <summary>
    /// A text box holding a number: Value follows the text as it is typed (null when empty), and
    /// the Up and Down keys step it by one.
    /// </summary>
    public partial class RadNumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(RadNumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((RadNumericUpDown)d).OnValueChanged()));

        private bool typing;

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        private void OnValueChanged()
        {
            if (!typing)
                Text = Value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            typing = true;
            if (string.IsNullOrWhiteSpace(Text))
                Value = null;
            else if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value))
                Value = value;
            typing = false;
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            // Text that is not a number gives way to the last valid value.
            OnValueChanged();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Value = (Value ?? 0) + (e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
