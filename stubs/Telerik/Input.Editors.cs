// Stand-in for Telerik UI for WPF (see README.md): the date-and-time picker, the colour editor,
// the numeric box's range, rounding and change event, and the tree view's selection events.
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    /// <summary>A date picker and a time picker side by side; SelectedValue joins the two.</summary>
    public partial class RadDateTimePicker : ContentControl
    {
        private readonly DatePicker date = new DatePicker();
        private readonly RadTimePicker time = new RadTimePicker { TimeInterval = TimeSpan.FromMinutes(30), Margin = new Thickness(4, 0, 0, 0) };
        private DateTime? selectableDateStart;
        private DateTime? selectableDateEnd;
        private bool syncing;

        public RadDateTimePicker()
        {
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(time, Dock.Right);
            panel.Children.Add(time);
            panel.Children.Add(date);
            Content = panel;
            date.SelectedDateChanged += (s, e) => PartChanged(e);
            time.SelectionChanged += (s, e) => PartChanged(e);
        }

        /// <summary>Raised after the date or the time has changed.</summary>
        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>The earliest value offered; the calendar offers the days from its date on.</summary>
        public DateTime? SelectableDateStart
        {
            get => selectableDateStart;
            set
            {
                selectableDateStart = value;
                date.DisplayDateStart = value?.Date;
            }
        }

        public DateTime? SelectableDateEnd
        {
            get => selectableDateEnd;
            set
            {
                selectableDateEnd = value;
                date.DisplayDateEnd = value?.Date;
            }
        }

        /// <summary>The picked date plus the picked time of day (midnight while no time is picked); null without a date.</summary>
        public DateTime? SelectedValue
        {
            get => date.SelectedDate is DateTime day ? day.Date + (time.SelectedTime ?? TimeSpan.Zero) : null;
            set
            {
                syncing = true;
                date.SelectedDate = value?.Date;
                time.SelectedTime = value?.TimeOfDay;
                syncing = false;
                PartChanged(null);
            }
        }

        private void PartChanged(RoutedEventArgs e)
        {
            // The parts' own routed events go no further than this control.
            if (e != null)
                e.Handled = true;
            if (!syncing)
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent, Array.Empty<object>(), new object[] { SelectedValue }));
        }
    }

    public partial class RadTimePicker
    {
        /// <summary>The selected time as text; text that is no time clears the selection.</summary>
        public string DateTimeText
        {
            get => SelectedTime?.ToString(@"hh\:mm\:ss");
            set => SelectedTime = TimeSpan.TryParse(value, out TimeSpan parsed) ? parsed : null;
        }
    }

    /// <summary>Alpha, red, green and blue sliders over a swatch of InitialColor beside SelectedColor.</summary>
    public partial class RadColorEditor : ContentControl
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(Color), typeof(RadColorEditor),
            new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadColorEditor)d).ShowColors()));
        public static readonly DependencyProperty InitialColorProperty = DependencyProperty.Register(
            nameof(InitialColor), typeof(Color), typeof(RadColorEditor),
            new PropertyMetadata(Colors.Black, (d, e) => ((RadColorEditor)d).ShowColors()));

        private readonly Slider[] sliders = new Slider[4];
        private readonly Border initial = new Border { Height = 24 };
        private readonly Border selected = new Border { Height = 24 };
        private bool showing;

        public RadColorEditor()
        {
            UniformGrid swatches = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 4) };
            swatches.Children.Add(initial);
            swatches.Children.Add(selected);
            StackPanel panel = new StackPanel { Width = 200, Margin = new Thickness(6) };
            panel.Children.Add(swatches);
            string[] names = { "A", "R", "G", "B" };
            for (int i = 0; i < sliders.Length; i++)
            {
                DockPanel row = new DockPanel();
                row.Children.Add(new TextBlock { Text = names[i], Width = 16, VerticalAlignment = VerticalAlignment.Center });
                sliders[i] = new Slider { Minimum = 0, Maximum = 255, IsSnapToTickEnabled = true, TickFrequency = 1 };
                sliders[i].ValueChanged += (s, e) =>
                {
                    if (!showing)
                        SelectedColor = Color.FromArgb((byte)sliders[0].Value, (byte)sliders[1].Value, (byte)sliders[2].Value, (byte)sliders[3].Value);
                };
                row.Children.Add(sliders[i]);
                panel.Children.Add(row);
            }
            Content = panel;
            ShowColors();
        }

        public Color InitialColor
        {
            get => (Color)GetValue(InitialColorProperty);
            set => SetValue(InitialColorProperty, value);
        }

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        private void ShowColors()
        {
            showing = true;
            Color colour = SelectedColor;
            sliders[0].Value = colour.A;
            sliders[1].Value = colour.R;
            sliders[2].Value = colour.G;
            sliders[3].Value = colour.B;
            initial.Background = new SolidColorBrush(InitialColor);
            selected.Background = new SolidColorBrush(colour);
            showing = false;
        }
    }

    public class RadRangeBaseValueChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Value is kept within Minimum..Maximum (and whole when IsInteger, else rounded to
    /// NumberDecimalDigits when set); ValueChanged follows each change.
    /// </summary>
    public partial class RadNumericUpDown
    {
        public double Minimum { get; set; } = double.MinValue;

        public double Maximum { get; set; } = double.MaxValue;

        public bool IsInteger { get; set; }

        public int? NumberDecimalDigits { get; set; }

        public event EventHandler<RadRangeBaseValueChangedEventArgs> ValueChanged;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property != ValueProperty)
                return;
            double? value = (double?)e.NewValue;
            int? digits = IsInteger ? 0 : NumberDecimalDigits;
            double? allowed = value.HasValue ? Math.Clamp(digits.HasValue ? Math.Round(value.Value, digits.Value) : value.Value, Minimum, Maximum) : null;
            if (allowed != value)
                Value = allowed;
            else
                ValueChanged?.Invoke(this, new RadRangeBaseValueChangedEventArgs());
        }
    }

    /// <summary>
    /// PreviewSelectionChanged comes first: a handler that sets Handled keeps the old selection.
    /// SelectionChanged follows every other change; SelectedItem may be set, null clearing it.
    /// </summary>
    public partial class RadTreeView
    {
        private bool reverting;

        public event SelectionChangedEventHandler PreviewSelectionChanged;

        public event SelectionChangedEventHandler SelectionChanged;

        public new object SelectedItem
        {
            get => base.SelectedItem;
            set
            {
                if (value == null)
                    Select(base.SelectedItem, false);
                else
                    Select(value, true);
            }
        }

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            if (reverting)
                return;
            IList removed = e.OldValue == null ? Array.Empty<object>() : new[] { e.OldValue };
            IList added = e.NewValue == null ? Array.Empty<object>() : new[] { e.NewValue };
            SelectionChangedEventArgs preview = new SelectionChangedEventArgs(Selector.SelectionChangedEvent, removed, added);
            PreviewSelectionChanged?.Invoke(this, preview);
            if (preview.Handled)
            {
                reverting = true;
                Select(e.NewValue, false);
                Select(e.OldValue, true);
                reverting = false;
                return;
            }
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent, removed, added));
        }

        protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadTreeViewItem;

        private void Select(object item, bool selected)
        {
            if (item != null && FindContainer(this, item) is TreeViewItem container)
                container.IsSelected = selected;
        }

        /// <summary>The container of the item at any depth, among the containers generated so far.</summary>
        private static TreeViewItem FindContainer(ItemsControl parent, object item)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container)
                return container;
            foreach (object child in parent.Items)
                if (parent.ItemContainerGenerator.ContainerFromItem(child) is TreeViewItem childContainer && FindContainer(childContainer, item) is TreeViewItem found)
                    return found;
            return null;
        }
    }

    /// <summary>The items under an item are shown in items of this type too.</summary>
    public partial class RadTreeViewItem
    {
        protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadTreeViewItem;
    }
}
