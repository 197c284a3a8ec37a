/*
 * Runs a dialog that creates a user marker from a seed marker, an optional list of existing
 * markers and an allowed time window. The second constructor fills in the name, description,
 * colour and the start and end date and time pickers, then limits them to the window. The
 * selection handlers keep the start no later than the end and each time inside its picker's range,
 * with SetTimeLimits recomputing those ranges whenever a date changes. The OK handler closes with
 * true only when all four pickers hold values and the start is not after the end, and the Marker
 * property then builds a new marker from the controls.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Squid.Languages;
using SolvoZo.GUILibrary;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolvoZo.Betta.GUI
{
    /// <summary>
    /// Interaction logic for MarkerDialog.xaml
    /// </summary>
    public partial class MarkerDialog : BasicWindow
    {
        /// <summary>
        /// Seed marker times, kept in their original Kind; the Marker getter checks start.Kind to
        /// decide whether to convert its result back to UTC.
        /// </summary>
        private DateTime start;
        private DateTime end;
        /// <summary>
        /// Window bounds stored in local time, since the pickers show local times; they set the
        /// selectable dates and the time ranges in SetTimeLimits.
        /// </summary>
        private DateTime minStart, maxEnd;

        /// <summary>
        /// Sets the localized captions; the existing-marker combo stays disabled unless the other
        /// constructor receives a non-empty list.
        /// </summary>
        public MarkerDialog()
        {
            this.InitializeComponent();
            Title = SolvoZo.Squid.Languages.Language.AddMarker;
            grbChangeTime.Header = SolvoZo.Squid.Languages.Language.AdjustMarkerTime;
            grbEnterMarkerDesc.Header = SolvoZo.Squid.Languages.Language.EnterMarkerDescription;
            lblName.Content = Squid.Languages.Language.Name;
            txtCustomColour.Text = Squid.Languages.Language.CustomColour;
            expNewType.Header = Squid.Languages.Language.OrCreateNewMarkerType;
            txtExistingMarker.Text = Squid.Languages.Language.SelectExistingMarker;
            grbMarkerType.Header = Squid.Languages.Language.MarkerType;
            lblStart.Content = Squid.Languages.Language.StartTime;
            lblEnd.Content = Squid.Languages.Language.EndTime;
            btnOK.Content = Squid.Languages.Language.OK;
            btnCancel.Content = Squid.Languages.Language.Cancel;
            cmbExistingMarker.IsEnabled = false;
        }

        /// <summary>
        /// The marker is dereferenced without a check, so it must be non-null; a null or empty list
        /// opens the new-type expander instead and focuses the name box.
        /// </summary>
        public MarkerDialog(System.Collections.Generic.IList<Marker> markers, Marker marker, DateTime minStart, DateTime maxEnd) : this()
        {
            if (markers != null && markers.Count > 0)
            {
                cmbExistingMarker.IsEnabled = true;
                cmbExistingMarker.ItemsSource = markers;
            }
            else
            {
                expNewType.IsExpanded = true;
                txtName.Focus();
            }

            start = marker.Start;
            end = marker.End;
            this.minStart = minStart.ToLocalTime();
            this.maxEnd = maxEnd.ToLocalTime();
            txtName.Text = marker.Name;
            txtDescription.Text = marker.Description;
            // The seed colour is applied only when name and description are both non-null and the
            // colour is not transparent; otherwise the picker keeps its default.
            if (marker.Name != null && marker.Description != null && marker.Colour != System.Drawing.Color.Transparent)
            {
                var c = marker.Colour;
                this.colourPicker.InitialColor = c;
                this.colourPicker.SelectedColor = c;
            }
            // Each local time is split into a date and a time of day, one picker each.
            radDatePicker.SelectedDate = start.ToLocalTime().Date;
            radTimePicker.SelectedTime = start.ToLocalTime().TimeOfDay;
            radDatePicker1.SelectedDate = end.ToLocalTime().Date;
            radTimePicker1.SelectedTime = end.ToLocalTime().TimeOfDay;

            radDatePicker.SelectableDateStart = this.minStart.Date;
            radDatePicker1.SelectableDateStart = this.minStart.Date;

            radDatePicker.SelectableDateEnd = this.maxEnd.Date;
            radDatePicker1.SelectableDateEnd = this.maxEnd.Date;

            // Step size comes from the raw parameters: a 45-minute window gives 5-minute steps, 3
            // hours gives 15 and 2 days gives 30.
            TimeSpan ts = maxEnd.Subtract(minStart);
            if (ts.TotalMinutes <= 10)
            {
                radTimePicker.TimeInterval = new TimeSpan(0, 1, 0);
                radTimePicker1.TimeInterval = new TimeSpan(0, 1, 0);
            }
            else if (ts.TotalHours <= 1)
            {
                radTimePicker.TimeInterval = new TimeSpan(0, 5, 0);
                radTimePicker1.TimeInterval = new TimeSpan(0, 5, 0);
            }
            else if (ts.TotalHours <= 6)
            {
                radTimePicker.TimeInterval = new TimeSpan(0, 15, 0);
                radTimePicker1.TimeInterval = new TimeSpan(0, 15, 0);
            }
            else
            {
                radTimePicker.TimeInterval = new TimeSpan(0, 30, 0);
                radTimePicker1.TimeInterval = new TimeSpan(0, 30, 0);
            }

            // When the window lies within one local day, the dates cannot change and only the
            // times are editable.
            if (this.minStart.Date == this.maxEnd.Date)
            {
                radDatePicker.IsEnabled = false;
                radDatePicker1.IsEnabled = false;
            }
            // Handlers are subscribed here, after the initial values and limits are set, so those
            // assignments do not reach them through these subscriptions.
            SetTimeLimits();
            radDatePicker.SelectionChanged += radDatePicker_SelectionChanged;
            radDatePicker1.SelectionChanged += radDatePicker1_SelectionChanged;
            radTimePicker.SelectionChanged += radTimePicker_SelectionChanged;
            radTimePicker1.SelectionChanged += radTimePicker1_SelectionChanged;
        }

        /// <summary>
        /// Reads .Value on all four pickers, so a null in any of them throws; button1_Click checks
        /// that first.
        /// </summary>
        public Marker Marker
        {
            get
            {
                Marker marker = new Marker() { MarkerType = Marker.Type.User };
                marker.Start = radDatePicker.SelectedDate.Value.Add(radTimePicker.SelectedTime.Value);
                marker.End = radDatePicker1.SelectedDate.Value.Add(radTimePicker1.SelectedTime.Value);
                marker.Name = txtName.Text.Trim(' ', '\t', '\r', '\n');
                // Whitespace is trimmed from both ends, and a null description becomes an empty
                // string.
                marker.Description = txtDescription.Text?.Trim(' ', '\t', '\r', '\n') ?? "";
                marker.Colour = new Colour(colourPicker.SelectedColor.A, colourPicker.SelectedColor.R, colourPicker.SelectedColor.G, colourPicker.SelectedColor.B);

                // Picker values are local, so a UTC seed means the result is converted back to UTC
                // to match.
                if (start.Kind == DateTimeKind.Utc)
                {
                    marker.Start = marker.Start.ToUniversalTime();
                    marker.End = marker.End.ToUniversalTime();
                }
                return marker;
            }
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// When a value is missing or the start is after the end, the dialog simply stays open; an
        /// equal start and end is accepted.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            if (radDatePicker.SelectedDate == null || radDatePicker1.SelectedDate == null || radTimePicker.SelectedTime == null || radTimePicker1.SelectedTime == null)
                return;
            
            if (radDatePicker.SelectedDate.Value.Add(radTimePicker.SelectedTime.Value) > radDatePicker1.SelectedDate.Value.Add(radTimePicker1.SelectedTime.Value))
                return;

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Copies only the name and colour from the chosen marker; the description is left as
        /// typed.
        /// </summary>
        private void cmbExistingMarker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbExistingMarker.SelectedItem != null)
            {
                if (cmbExistingMarker.SelectedItem is Marker m)
                {
                    txtName.Text = m.Name;
                    colourPicker.SelectedColor = m.Colour;
                }
            }
        }

        /// <summary>
        /// Preset swatch click: the clicked Border's background must be a SolidColorBrush or the
        /// cast throws; it becomes the only highlighted border.
        /// </summary>
        private void uniformGrid1_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ClearColourBorders();

            if (e.Source is Border b)
            {
                colourPicker.SelectedColor = ((SolidColorBrush)b.Background).Color;
                b.BorderBrush = Brushes.Blue;
            }
        }

        /// <summary>
        /// Pulls the start date back to the end date if it passed it, then recomputes the time
        /// ranges for the new dates.
        /// </summary>
        private void radDatePicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (radDatePicker.SelectedDate > radDatePicker1.SelectedDate)
                    radDatePicker.SelectedDate = radDatePicker1.SelectedDate;
            }
            catch(NullReferenceException)
            { }

            SetTimeLimits();
        }

        /// <summary>
        /// Does nothing until both dates are set. Example: minStart Monday 09:30, maxEnd Tuesday
        /// 17:00; a Monday start date gives a start range of 09:30 to 23:59:59, and a Tuesday end
        /// date gives an end range of 00:00 to 17:00.
        /// </summary>
        private void SetTimeLimits()
        { 
            if (radDatePicker.SelectedDate == null || radDatePicker1.SelectedDate == null)
                return;

            if (radDatePicker.SelectedDate.Value.Date == minStart.Date)
                radTimePicker.StartTime = minStart.TimeOfDay;
            else
                radTimePicker.StartTime = new TimeSpan(0, 0, 0);

            if (radDatePicker.SelectedDate.Value.Date == maxEnd.Date)
                radTimePicker.EndTime = maxEnd.TimeOfDay;
            else
                radTimePicker.EndTime = new TimeSpan(23, 59, 59);

            if (radDatePicker1.SelectedDate.Value.Date == minStart.Date)
                radTimePicker1.StartTime = minStart.TimeOfDay;
            else
                radTimePicker1.StartTime = new TimeSpan(0, 0, 0);

            if (radDatePicker1.SelectedDate.Value.Date == maxEnd.Date)
                radTimePicker1.EndTime = maxEnd.TimeOfDay;
            else
                radTimePicker1.EndTime = new TimeSpan(23, 59, 59);
        }

        private void radDatePicker1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (radDatePicker1.SelectedDate < radDatePicker.SelectedDate)
                    radDatePicker1.SelectedDate = radDatePicker.SelectedDate;

            }
            catch(NullReferenceException)
            { }
            SetTimeLimits();
        }

        /// <summary>
        /// On the same date, a start time later than the end time is lowered to it; a missing date
        /// makes .Value throw InvalidOperationException, which is caught and skips the check.
        /// </summary>
        private void radTimePicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (radDatePicker.SelectedDate.Value.Date == radDatePicker1.SelectedDate.Value.Date)
                    if (radTimePicker.SelectedTime > radTimePicker1.SelectedTime)
                        radTimePicker.SelectedTime = radTimePicker1.SelectedTime;
            }
            catch(NullReferenceException)
            { }
            catch(System.InvalidOperationException)
            { }

            // The sender is then clamped into its own StartTime and EndTime range, which
            // SetTimeLimits keeps current.
            Telerik.Windows.Controls.RadTimePicker o = sender as Telerik.Windows.Controls.RadTimePicker;

            if (o.SelectedTime < o.StartTime)
                o.SelectedTime = o.StartTime;
            else if (o.SelectedTime > o.EndTime)
                o.SelectedTime = o.EndTime;
        }

        /// <summary>
        /// Mirror of the start handler: on the same date, the end time is raised to the start time,
        /// then the sender is clamped to its range.
        /// </summary>
        private void radTimePicker1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (radDatePicker.SelectedDate.Value.Date == radDatePicker1.SelectedDate.Value.Date)
                    if (radTimePicker1.SelectedTime < radTimePicker.SelectedTime)
                        radTimePicker1.SelectedTime = radTimePicker.SelectedTime;
            }
            catch (NullReferenceException)
            { }
            catch (System.InvalidOperationException)
            { }

            Telerik.Windows.Controls.RadTimePicker o = sender as Telerik.Windows.Controls.RadTimePicker;
            if (o.SelectedTime < o.StartTime)
                o.SelectedTime = o.StartTime;
            else if (o.SelectedTime > o.EndTime)
                o.SelectedTime = o.EndTime;
        }

        /// <summary>
        /// Resets the custom swatch and every grid child to dim gray; the foreach cast needs every
        /// child of uniformGrid1 to be a Border.
        /// </summary>
        private void ClearColourBorders()
        {
            bdrCustom.BorderBrush = Brushes.DimGray;
            foreach (Border b in uniformGrid1.Children)
                b.BorderBrush = Brushes.DimGray;
        }

        /// <summary>
        /// Seeds the picker with the custom swatch's current colour and opens the popup;
        /// popColour_Closed stores the result.
        /// </summary>
        private void Border_MouseUp_1(object sender, MouseButtonEventArgs e)
        {
            colourPicker.SelectedColor = ((SolidColorBrush)bdrCustom.Background).Color;
            popColour.IsOpen = true;
        }

        /// <summary>
        /// Whatever is selected when the popup closes becomes the custom swatch colour, and that
        /// swatch becomes the only highlighted one.
        /// </summary>
        private void popColour_Closed(object sender, EventArgs e)
        {
            ClearColourBorders();
            bdrCustom.Background = new SolidColorBrush(colourPicker.SelectedColor);
            bdrCustom.BorderBrush = Brushes.Blue;
        }

        /// <summary>
        /// Cancel closes with false, so a caller reading DialogResult can ignore the Marker
        /// property.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
