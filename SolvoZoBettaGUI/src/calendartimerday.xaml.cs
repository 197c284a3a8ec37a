/*
 * Lets the user edit one calendar day as a set of back-to-back time slots and writes them back to
 * the CalendarDay only when the dialog is confirmed. On load, each slot's Duration is laid end to
 * end from midnight of today into CalendarDayItem objects with Start and End. The combo box, the
 * time pickers and the schedule view all edit those items, and FixCalendar re-chains them after
 * each change so they stay contiguous from refTime to refTime plus 24 hours. MeasurementDuration
 * uses Zero for "not measuring", TimeSpan.MaxValue for "single measurement" and any other value as
 * a repeat interval. The switching flag stops handlers from writing back while controls are being
 * filled in code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ScheduleView;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.GUI.Data;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.GUILibrary;
using SolvoZo.Squid.Languages;
using System.Windows.Media.Imaging;
using System;
using System.Timers;
using System.Windows.Threading;

namespace SolvoZo.Betta.GUI
{
    public partial class CalendarTimerDay : Window
    {

        /// <summary>
        /// Edited in place only when the dialog closes with OK; until then all edits go to
        /// appointments.
        /// </summary>
        CalendarDay day;
        /// <summary>
        /// Working copy of the day's slots. It feeds cmbSlots, and RefreshScheduleView hands the
        /// schedule view a snapshot of it. Items are kept in insertion order, not time order.
        /// </summary>
        ObservableCollection<CalendarDayItem> appointments;
        IList<String> triggerNames;
        /// <summary>
        /// Midnight of the current date. Every Start and End is an absolute time measured from it,
        /// and the day ends at refTime plus 24 hours.
        /// </summary>
        DateTime refTime;
        /// <summary>
        /// Set while code changes the selection or the controls, so their change handlers return
        /// early instead of writing half-loaded values back into a slot.
        /// </summary>
        bool switching;
        /// <summary>
        /// Hides the error banner; it is replaced on each ShowError call.
        /// </summary>
        Timer tmrHideError;

        public CalendarTimerDay(CalendarDay day, IList<String> triggerNames)
        {
            InitializeComponent();
            this.day = day;
            this.triggerNames = triggerNames;

            // Window title and icon
            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            this.Title = Squid.Languages.Language.CalendarsEditDay;

            // Panel 1
            Image i1 = new Image();
            i1.Width = 16;
            i1.Source = new BitmapImage(new Uri(ImageManager.GetPath("add")));
            btnAdd.Content = i1;
            i1 = new Image();
            i1.Width = 16;
            i1.Source = new BitmapImage(new Uri(ImageManager.GetPath("remove")));
            btnRemove.Content = i1;
            btnOK.Content = Squid.Languages.Language.OK;
            btnCancel.Content = Squid.Languages.Language.Cancel;
            lblSlots.Content = Squid.Languages.Language.Slots;
            lblStart.Content = Squid.Languages.Language.StartTime;
            lblEnd.Content = Squid.Languages.Language.EndTime;
            lbltriggers.Content = Goldfish.Languages.Language.AudioTriggers;
            radNoMeasure.Content = Squid.Languages.Language.NotMeasuring;
            radSingle.Content = Squid.Languages.Language.SingleMeasurement;
            radRepeat.Content = Squid.Languages.Language.RepeatTimer;

            appointments = new ObservableCollection<CalendarDayItem>();
            cmbSlots.ItemsSource = appointments;

            // The pickers are limited to this one day. EndTime of 24 hours lets the last slot end
            // exactly at the next midnight.
            refTime = DateTime.Now.Date;
            dtpStart.SelectableDateStart = refTime;
            dtpStart.SelectableDateEnd = refTime.AddDays(1);
            dtpStart.EndTime = TimeSpan.FromHours(24);
            dtpEnd.SelectableDateStart = refTime;
            dtpEnd.SelectableDateEnd = refTime.AddDays(1);
            dtpEnd.EndTime = TimeSpan.FromHours(24);

            // Index 0 means hours and index 1 means minutes; ChangeTimer and
            // cmbSlots_SelectionChanged both rely on this order.
            cmbTimer.Items.Add(Squid.Languages.Language.Hours);
            cmbTimer.Items.Add(Squid.Languages.Language.Minutes);
            cmbTimer.SelectedIndex = 0;

            bdrError.Visibility = Visibility.Collapsed;

        }

        /// <summary>
        /// Reports every command routed to this handler as unavailable.
        /// </summary>
        private void OnCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
        }

        /// <summary>
        /// Builds the items back to back from midnight. For example, durations of 8 h and 16 h give
        /// 0:00–8:00 and 8:00–24:00. It then selects the first one, which assumes day.items is not
        /// empty.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DateTime start = refTime;
            foreach (CalendarSlot cs in day.items)
            {
                CalendarSlot csx = cs;
                // A measurement as long as the slot is shown as "single measurement" by switching
                // to the MaxValue sentinel. Window_Closing reverses this.
                if (csx.MeasurementDuration == csx.Duration)
                {
                    csx.MeasurementDuration = TimeSpan.MaxValue;
                }
                appointments.Add(new CalendarDayItem()
                {
                    Start = start,
                    End = start.Add(csx.Duration),
                    Item = csx,
                    TriggerNames = this.triggerNames
                });
                start = start.Add(csx.Duration);
            }
            cmbSlots.SelectedItem = appointments[0];
            RefreshScheduleView();
        }

        /// <summary>
        /// Only a confirmed close replaces day.items. A cancel or a plain close leaves the day
        /// untouched.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (DialogResult.HasValue)
            {
                if (DialogResult.Value)
                {
                    day.items.Clear();
                    foreach (CalendarDayItem cdi in appointments)
                    {
                        CalendarSlot csx = cdi.Item;
                        // The new duration comes from the edited bounds, e.g. 8:00 to 24:00 gives
                        // 16 h. Slots are written in the order they sit in appointments.
                        csx.Duration = cdi.End.Subtract(cdi.Start);
                        // Turns the single-measurement sentinel back into a measurement as long as
                        // the slot.
                        if (csx.MeasurementDuration == TimeSpan.MaxValue)
                        {
                            csx.MeasurementDuration = csx.Duration;
                        }
                        day.items.Add(csx);
                    }
                }
            }
        }

        /// <summary>
        /// OK button. It accepts only slots that stay inside the day and add up to exactly 24
        /// hours. For example, 0–8 and 8–20 sum to 20 h, so this shows the full-day error and keeps
        /// the dialog open.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            DateTime maxEnd = appointments.Max(item => item.End);
            DateTime minStart = appointments.Min(item => item.Start);
            double totalH = appointments.Sum(item => item.Duration().TotalHours);
            if (totalH > 24 || minStart.Subtract(refTime) < TimeSpan.Zero || maxEnd.Subtract(refTime) > TimeSpan.FromHours(24))
            {
                ShowError(Squid.Languages.Language.CalendarsErrorRange);
                return;
            }
            if (totalH < 24)
            {
                ShowError(Squid.Languages.Language.CalendarsErrorFullDay);
                return;
            }
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Mirrors a click in the schedule view into cmbSlots, whose handler then loads that slot
        /// into the editors. It is skipped while RefreshScheduleView sets the selection itself.
        /// </summary>
        private void scheduleview_AppointmentSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (switching)
            {
                return;
            }
            if (e.AddedItems.Count == 1)
            {
                CalendarDayItem cdi = e.AddedItems[0] as CalendarDayItem;
                cmbSlots.SelectedItem = cdi;
            }
        }

        /// <summary>
        /// Applies a new start time to the selected slot and then re-chains its neighbours.
        /// Items.Refresh updates the combo box text, because the items are changed in place.
        /// </summary>
        private void dtpStart_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (switching)
            {
                return;
            }
            CalendarDayItem cdi = cmbSlots.SelectedItem as CalendarDayItem;
            if (cdi != null)
            {
                if (dtpStart.SelectedTime != null)
                {
                    cdi.Start = dtpStart.SelectedValue.Value;
                    FixCalendar(cdi);
                    cmbSlots.Items.Refresh();
                    RefreshScheduleView();
                }
            }
        }

        /// <summary>
        /// Same as dtpStart_SelectionChanged, but for the end time.
        /// </summary>
        private void dtpEnd_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (switching)
            {
                return;
            }
            CalendarDayItem cdi = cmbSlots.SelectedItem as CalendarDayItem;
            if (cdi != null)
            {
                if (dtpEnd.SelectedTime != null)
                {
                    cdi.End = dtpEnd.SelectedValue.Value;
                    FixCalendar(cdi);
                    cmbSlots.Items.Refresh();
                    RefreshScheduleView();
                }
            }
        }

        /// <summary>
        /// Runs two passes. The first pass may delete collapsed items or move the first and last
        /// bounds. The second pass re-chains the remaining neighbours against those results, so
        /// gaps or overlaps left by the first pass are closed.
        /// </summary>
        private void FixCalendar(CalendarDayItem cdi)
        {
            FixCalendar2(cdi); // extremo
            FixCalendar2(cdi); // change extremo
        }

        /// <summary>
        /// Pins the earliest item to midnight and the latest to 24:00. It then walks outward from
        /// cdi, making each earlier item end where the later one starts and each later item start
        /// where the earlier one ends. For example, with A 0–8, B 8–16 and C 16–24, moving B's
        /// start to 6 gives A 0–6. Moving it to 0 gives A 0–0, which is then deleted.
        /// </summary>
        private void FixCalendar2(CalendarDayItem cdi)
        {
            // first element
            CalendarDayItem cdif = FindFirst();
            if (cdif.Start != refTime)
            {
                cdif.Start = refTime;
            }
            // last element
            CalendarDayItem cdil = FindLast();
            if (cdil.End != refTime.AddHours(24))
            {
                cdil.End = refTime.AddHours(24);
            }
            // previous
            CalendarDayItem cdi2 = cdi;
            foreach (CalendarDayItem cdix in FindPrev(cdi2))
            {
                cdix.End = cdi2.Start;
                cdi2 = cdix;
            }
            // next
            cdi2 = cdi;
            foreach (CalendarDayItem cdix in FindNext(cdi2))
            {
                cdix.Start = cdi2.End;
                cdi2 = cdix;
            }

            // delete empty items
            foreach (CalendarDayItem cdix in appointments.ToArray())
            {
                if (cdix.Start >= cdix.End)
                {
                    appointments.Remove(cdix);
                }
            }

            // fix measurements
            if (cdi.Item.MeasurementDuration > cdi.End.Subtract(cdi.Start))
            {
                CalendarSlot cs = cdi.Item;
                cs.MeasurementDuration = TimeSpan.MaxValue;
                cdi.Item = cs;
            }

        }

        /// <summary>
        /// Lists the other items that end no later than cdi, latest end first, so FixCalendar2 can
        /// chain them backwards from cdi's start.
        /// </summary>
        private List<CalendarDayItem> FindPrev(CalendarDayItem cdi)
        {
            List<CalendarDayItem> l = new List<CalendarDayItem>();
            List<CalendarDayItem> list = appointments.ToList();
            list.Sort(new Comparison<CalendarDayItem>((CalendarDayItem c1, CalendarDayItem c2) =>
            {
                return c2.End.CompareTo(c1.End);
            }));
            foreach (CalendarDayItem cdix in list)
            {
                if (cdix != cdi && cdix.End <= cdi.End)
                {
                    l.Add(cdix);
                }
            }
            return l;
        }

        /// <summary>
        /// Lists the other items that start no earlier than cdi, earliest first, so FixCalendar2
        /// can chain them forwards from cdi's end.
        /// </summary>
        private List<CalendarDayItem> FindNext(CalendarDayItem cdi)
        {
            List<CalendarDayItem> l = new List<CalendarDayItem>();
            List<CalendarDayItem> list = appointments.ToList();
            list.Sort(new Comparison<CalendarDayItem>((CalendarDayItem c1, CalendarDayItem c2) =>
            {
                return c1.Start.CompareTo(c2.Start);
            }));
            foreach (CalendarDayItem cdix in list)
            {
                if (cdix != cdi && cdix.Start >= cdi.Start)
                {
                    l.Add(cdix);
                }
            }
            return l;
        }

        /// <summary>
        /// Sorts a copy by Start. First() throws if appointments is empty.
        /// </summary>
        private CalendarDayItem FindFirst()
        {
            List<CalendarDayItem> list = appointments.ToList();
            list.Sort(new Comparison<CalendarDayItem>((CalendarDayItem c1, CalendarDayItem c2) =>
            {
                return c1.Start.CompareTo(c2.Start);
            }));
            return list.First();
        }

        /// <summary>
        /// Sorts a copy by End. Last() throws if appointments is empty.
        /// </summary>
        private CalendarDayItem FindLast()
        {
            List<CalendarDayItem> list = appointments.ToList();
            list.Sort(new Comparison<CalendarDayItem>((CalendarDayItem c1, CalendarDayItem c2) =>
            {
                return c1.End.CompareTo(c2.End);
            }));
            return list.Last();
        }

        private void cmbTimer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ChangeTimer();
        }

        /// <summary>
        /// Turns the radio buttons and timer controls into the selected slot's MeasurementDuration.
        /// It does nothing while switching or while any radio state or the number is null. Only the
        /// repeat option enables the interval controls.
        /// </summary>
        private void ChangeTimer()
        {
            if (switching)
            {
                return;
            }
            CalendarDayItem cdi = cmbSlots.SelectedItem as CalendarDayItem;
            if (cdi != null)
            {
                if (radNoMeasure.IsChecked != null)
                {
                    if (radSingle.IsChecked != null)
                    {
                        if (radRepeat.IsChecked != null)
                        {
                            if (numTimer.Value != null)
                            {
                                CalendarSlot cs = cdi.Item;
                                if (radNoMeasure.IsChecked.Value)
                                {
                                    cs.MeasurementDuration = TimeSpan.Zero;
                                    numTimer.IsEnabled = false;
                                    cmbTimer.IsEnabled = false;
                                }
                                else if (radSingle.IsChecked.Value)
                                {
                                    cs.MeasurementDuration = TimeSpan.MaxValue;
                                    numTimer.IsEnabled = false;
                                    cmbTimer.IsEnabled = false;
                                }
                                else if (radRepeat.IsChecked.Value)
                                {
                                    if (cmbTimer.SelectedIndex == 0)
                                    {
                                        cs.MeasurementDuration = TimeSpan.FromHours((int)numTimer.Value.Value);
                                    }
                                    else
                                    {
                                        cs.MeasurementDuration = TimeSpan.FromMinutes((int)numTimer.Value.Value);
                                    }
                                    numTimer.IsEnabled = true;
                                    cmbTimer.IsEnabled = true;
                                }
                                // An interval longer than the slot becomes a single measurement.
                                // For example, repeating every 3 hours in a 2-hour slot stores
                                // MaxValue.
                                if (cs.MeasurementDuration > cdi.End.Subtract(cdi.Start))
                                {
                                    cs.MeasurementDuration = TimeSpan.MaxValue;
                                }
                                cdi.Item = cs;
                                RefreshScheduleView();
                            }
                        }
                    }
                }
            }
        }

        private void numTimer_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
        {
            ChangeTimer();
        }

        private void radNoMeasure_Checked(object sender, RoutedEventArgs e)
        {
            ChangeTimer();
        }

        private void radSingle_Checked(object sender, RoutedEventArgs e)
        {
            ChangeTimer();
        }

        private void radRepeat_Checked(object sender, RoutedEventArgs e)
        {
            ChangeTimer();
        }

        /// <summary>
        /// Handles a drag or resize of the selected appointment in the schedule view. If both ends
        /// moved, the edit is undone from the pickers. If only one end moved, the pickers take the
        /// new values, and their change handlers then run FixCalendar, since switching is not set
        /// here.
        /// </summary>
        private void scheduleview_AppointmentEdited(object sender, AppointmentEditedEventArgs e)
        {
            if (cmbSlots.SelectedItem == e.Appointment)
            {
                CalendarDayItem cdi = e.Appointment as CalendarDayItem;
                if (cdi.Start != dtpStart.SelectedValue.Value && cdi.End != dtpEnd.SelectedValue.Value)
                {
                    e.Handled = true;
                    cdi.Start = dtpStart.SelectedValue.Value;
                    cdi.End = dtpEnd.SelectedValue.Value;
                    RefreshScheduleView();
                }
                else
                {
                    dtpStart.SelectedValue = cdi.Start;
                    dtpEnd.SelectedValue = cdi.End;
                }
            }
        }

        /// <summary>
        /// Shows the message for three seconds. Any earlier timer is stopped first, so it cannot
        /// hide this newer message early.
        /// </summary>
        private void ShowError(string error)
        {
            txtError.Text = error;
            bdrError.Visibility = Visibility.Visible;
            if (tmrHideError != null)
            {
                tmrHideError.Stop();
                tmrHideError = null;
            }
            tmrHideError = new Timer();
            tmrHideError.Interval = 3000;
            tmrHideError.Elapsed += new ElapsedEventHandler(tmrHideError_Elapsed);
            tmrHideError.Start();
        }

        /// <summary>
        /// The timer raises Elapsed off the UI thread, so the banner is hidden through the
        /// Dispatcher. Stopping the timer keeps it from firing again.
        /// </summary>
        private void tmrHideError_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (tmrHideError != null)
            {
                tmrHideError.Stop();
                tmrHideError = null;
            }
            this.Dispatcher.Invoke(new Action(() => { bdrError.Visibility = Visibility.Collapsed; }));
        }

        /// <summary>
        /// Saves the trigger checkboxes into the slot that lost selection, then loads the newly
        /// selected slot into every editor. switching is held true throughout, so the radio, picker
        /// and timer handlers fired by these assignments do not write back.
        /// </summary>
        private void cmbSlots_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switching = true;
            if (e.RemovedItems.Count == 1)
            {
                CalendarDayItem cdi = e.RemovedItems[0] as CalendarDayItem;
                CalendarSlot cs = cdi.Item;
                // The trigger list is built in the added-item branch. On the first selection in
                // Window_Loaded nothing is removed, so this cast only runs once a list exists.
                List<CheckedListBoxItem> list = (List<CheckedListBoxItem>)lstTriggers.ItemsSource;
                for (int i = 0; i < list.Count; i++)
                {
                    cs[i] = list[i].IsChecked;
                }
                cdi.Item = cs;
                RefreshScheduleView();
            }
            if (e.AddedItems.Count == 1)
            {
                CalendarDayItem cdi1 = e.AddedItems[0] as CalendarDayItem;
                dtpStart.SelectedValue = cdi1.Start;
                dtpEnd.SelectedValue = cdi1.End;
                if (cdi1.Item.MeasurementDuration == TimeSpan.Zero)
                {
                    radNoMeasure.IsChecked = true;
                    radSingle.IsChecked = false;
                    radRepeat.IsChecked = false;
                    numTimer.IsEnabled = false;
                    cmbTimer.IsEnabled = false;
                }
                else if (cdi1.Item.MeasurementDuration == TimeSpan.MaxValue)
                {
                    radNoMeasure.IsChecked = false;
                    radSingle.IsChecked = true;
                    radRepeat.IsChecked = false;
                    numTimer.IsEnabled = false;
                    cmbTimer.IsEnabled = false;
                }
                else
                {
                    radNoMeasure.IsChecked = false;
                    radSingle.IsChecked = false;
                    radRepeat.IsChecked = true;
                    numTimer.IsEnabled = true;
                    cmbTimer.IsEnabled = true;
                    // Whole hours are shown in hours, anything else in minutes. For example, 120
                    // min shows as 2 hours, and 90 min shows as 90 minutes.
                    if (cdi1.Item.MeasurementDuration.TotalMinutes % 60 == 0)
                    {
                        cmbTimer.SelectedIndex = 0;
                        numTimer.Value = (int)cdi1.Item.MeasurementDuration.TotalHours;
                    }
                    else
                    {
                        cmbTimer.SelectedIndex = 1;
                        numTimer.Value = (int)cdi1.Item.MeasurementDuration.TotalMinutes;
                    }
                }
                List<CheckedListBoxItem> triggers = new List<CheckedListBoxItem>();
                for (int i = 0; i < triggerNames.Count; i++)
                {
                    triggers.Add(new CheckedListBoxItem(cdi1.Item[i], triggerNames[i]));
                }
                lstTriggers.ItemsSource = triggers;
                scheduleview.SelectedAppointment = cdi1;
            }
            else
            {
                // Nothing is selected, for example after a removal or a deselect. The first slot
                // is selected instead, which runs this handler again.
                cmbSlots.SelectedItem = appointments[0];
            }

            switching = false;
        }

        /// <summary>
        /// Splits the last hour off the selected slot into a new one-hour slot. For example,
        /// 8:00–16:00 becomes 8:00–15:00 plus 15:00–16:00. A slot of exactly one hour is left
        /// alone. The new item is appended at the end of the collection.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            CalendarDayItem cdi = cmbSlots.SelectedItem as CalendarDayItem;
            if (cdi != null)
            {
                if (cdi.End.Subtract(cdi.Start) == TimeSpan.FromHours(1))
                {
                    return;
                }
                cdi.End = cdi.End.AddHours(-1);
                CalendarSlot cs = new CalendarSlot() { Duration = TimeSpan.FromHours(1), MeasurementDuration = TimeSpan.FromHours(1) };
                CalendarDayItem cdi2 = new CalendarDayItem()
                {
                    Start = cdi.End,
                    End = cdi.End.AddHours(1),
                    Item = cs,
                    TriggerNames = triggerNames
                };
                appointments.Add(cdi2);
                FixCalendar(cdi2);
                cmbSlots.Items.Refresh();
            }
            RefreshScheduleView();
        }

        /// <summary>
        /// Removes the selected slot and re-chains from the first item in the collection, so a
        /// later slot's start moves back to close the gap. For example, removing B from A 0–8, B
        /// 8–16, C 16–24 gives C 8–24. RefreshButtons disables this button when only one slot
        /// remains.
        /// </summary>
        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            CalendarDayItem cdi = cmbSlots.SelectedItem as CalendarDayItem;
            if (cdi != null)
            {
                appointments.Remove(cdi);
                FixCalendar(appointments[0]);
                cmbSlots.Items.Refresh();
            }
            RefreshScheduleView();
        }

        /// <summary>
        /// Allows between one and six slots by enabling and disabling the buttons.
        /// </summary>
        private void RefreshButtons()
        {
            if (appointments.Count == 1)
            {
                btnAdd.IsEnabled = true;
                btnRemove.IsEnabled = false;
            }
            else if (appointments.Count == 6)
            {
                btnAdd.IsEnabled = false;
                btnRemove.IsEnabled = true;
            }
            else
            {
                btnAdd.IsEnabled = true;
                btnRemove.IsEnabled = true;
            }
        }

        /// <summary>
        /// Clearing AppointmentsSource and then assigning a fresh array forces the view to rebuild
        /// from the changed items. The previous switching value is restored, so a caller that
        /// already holds it true keeps it.
        /// </summary>
        private void RefreshScheduleView()
        {
            bool wasSwitching = switching;
            switching = true;
            scheduleview.AppointmentsSource = null;
            scheduleview.AppointmentsSource = appointments.ToArray();
            scheduleview.SelectedAppointment = (CalendarDayItem)cmbSlots.SelectedItem;
            switching = wasSwitching;
            RefreshButtons();
        }

        /// <summary>
        /// Suppresses the schedule view's own edit dialogs, so slots are edited only through this
        /// window's controls.
        /// </summary>
        private void scheduleview_ShowDialog(object sender, ShowDialogEventArgs e)
        {
            e.Cancel = true;
        }

        /// <summary>
        /// Queued at background priority so it runs after the click has toggled the checkbox.
        /// Deselecting and reselecting the slot runs cmbSlots_SelectionChanged, which saves the
        /// checkbox states into the slot and reloads the editors.
        /// </summary>
        private void lstTriggers_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => {
                int ind = cmbSlots.SelectedIndex;
                cmbSlots.SelectedIndex = -1;
                cmbSlots.SelectedIndex = ind;
            }));
        }
    }
}
