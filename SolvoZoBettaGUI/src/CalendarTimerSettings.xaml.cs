/*
 * Shows a WPF dialog for editing calendar day templates in two bound lists: weekly templates
 * assigned to days of the week, and special templates assigned to specific dates. The constructor
 * turns enabled stored templates and slots into CalendarItem objects, sends high-priority ones to
 * the special list and the rest to the weekly list, and merges entries whose DayTemplate values
 * are equal. GetTemplates reverses this: it lays each weekly item's days onto a reference week,
 * turns each special date into a one-day item, and serializes everything through ToSettings into
 * one shared slot list. OK closes the dialog only when the weekly items together cover all seven
 * weekdays.
 */
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.GUI.Data;
using CalendarItem = SolvoZo.Betta.GUI.Data.CalendarItem;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.GUILibrary.Resources;
using Languages = SolvoZo.Squid.Languages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using static Telerik.Windows.Controls.ScheduleView.RecurrenceDaysExtensions;

namespace SolvoZo.Betta.GUI;

public partial class CalendarTimerSettings : Window
{
    /// <summary>
    /// Weekly items shown by lstDayTemplates; each holds a DayTemplate plus the weekdays it applies
    /// to.
    /// </summary>
    private ObservableCollection<CalendarWeekItem> appointments;
    /// <summary>
    /// Special items shown by lstSpecTemplates; each holds a DayTemplate plus explicit dates.
    /// </summary>
    private ObservableCollection<CalendarSpecialItem> appointmentsSpec;
    /// <summary>
    /// Passed unchanged to every CalendarTimerDay edit dialog.
    /// </summary>
    private IList<string> triggerNames;

    public CalendarTimerSettings(CalendarTemplate[] templates, CalendarSlot[] slots, string[] triggerNames)
    {
        InitializeComponent();

        appointments = new ObservableCollection<CalendarWeekItem>();
        appointmentsSpec = new ObservableCollection<CalendarSpecialItem>();
        this.triggerNames = triggerNames;


        this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
        this.Title = Languages.Language.CalendarSettings;
        // I did not find a XAML way to add images to buttons...
        btnAddDay.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("add"))) };
        btnAddSpec.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("add"))) };
        btnOK.Content = Languages.Language.OK;
        btnCancel.Content = Languages.Language.Cancel;
        lblWeekly.Content = Languages.Language.WeeklyTemplates;
        lblSpecial.Content = Languages.Language.SpecialTemplates;
        btnPreview.Content = Languages.Language.Preview;

        Resources.Add("AddButton", new BitmapImage(new Uri(ImageManager.GetPath("add"))));
        Resources.Add("RemoveButton", new BitmapImage(new Uri(ImageManager.GetPath("remove"))));

        // Convert back to horrible format...
        var calendarItems = new List<CalendarItem>();

        // Only enabled templates are loaded, so disabled ones are not part of what GetTemplates
        // returns later.
        foreach (CalendarTemplate template in templates)
        {
            if (template.IsEnabled)
            {
                var item = new CalendarItem();
                CalendarDay day = null;
                item.FromSettings(template, slots, out day);
                calendarItems.Add(item);
            }
        }

        foreach (var item in calendarItems)
        {
            // HighPriority is what separates special items from weekly ones; AddCI sets it again
            // for special items when saving.
            if (item.HighPriority)
            {
                var csi = new CalendarSpecialItem();
                csi.DayTemplate = item.DayTemplate;
                csi.EditCommand = new RelayCommand(EditItem);
                csi.DeleteCommand = new RelayCommand(DeleteItem);
                csi.AddCommand = new RelayCommand(AddDate);
                csi.AddDate(item.Start);
                CombineAddCSI(csi);
            }
            else
            {
                var cwi = new CalendarWeekItem();
                cwi.DayTemplate = item.DayTemplate;
                cwi.EditCommand = new RelayCommand(EditItem);
                cwi.DeleteCommand = new RelayCommand(DeleteItem);
                var date = item.Start;

                // Expands the item's date range into weekdays, comparing dates only; a
                // Monday-to-Wednesday item adds Mon, Tue and Wed, and an End before Start adds
                // none.
                while (date.Date <= item.End.Date)
                {
                    cwi.AddDay(date.DayOfWeek);
                    date = date.AddDays(1);
                }

                CombineAddCWI(cwi);
            }
        }

        lstDayTemplates.ItemsSource = appointments;
        lstSpecTemplates.ItemsSource = appointmentsSpec;

        // The error border stays hidden until ShowError reveals it.
        btnPreview.Visibility = System.Windows.Visibility.Collapsed;
        bdrError.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// First throws InvalidOperationException when no entry has an equal DayTemplate, and that
    /// catch is the "new template" path. When a match exists, its days absorb cwi's and cwi itself
    /// is discarded.
    /// </summary>
    private void CombineAddCWI(CalendarWeekItem cwi)
    {
        try
        {
            var item = appointments.First(x => x.DayTemplate.Equals(cwi.DayTemplate));
            item.AddDays(cwi.GetDays());
        }
        catch (System.InvalidOperationException)
        {
            SetName(cwi);
            appointments.Add(cwi);
        }
    }

    /// <summary>
    /// Names come from the current list size: the first item is Weekday, the second Weekend, and
    /// with 2 items already present the third gets ExtraX formatted with 1.
    /// </summary>
    private void SetName(CalendarWeekItem cwi)
    {
        if (appointments.Count == 0)
            cwi.Name = Languages.Language.Weekday;
        else if (appointments.Count == 1)
            cwi.Name = Languages.Language.Weekend;
        else cwi.Name = string.Format(Languages.Language.ExtraX, appointments.Count - 1);
    }

    /// <summary>
    /// Same find-or-append pattern as CombineAddCWI, merging date sets instead of weekdays.
    /// </summary>
    private void CombineAddCSI(CalendarSpecialItem csi)
    {
        try
        {
            var item = appointmentsSpec.First(x => x.DayTemplate.Equals(csi.DayTemplate));
            item.AddDates(csi.Dates);
        }
        catch (System.InvalidOperationException)
        {
            SetName(csi);
            appointmentsSpec.Add(csi);
        }
    }

    private void SetName(CalendarSpecialItem csi)
    {
        // Numbering starts at 1, so the first special item gets SpecialX formatted with 1.
        csi.Name = string.Format(Languages.Language.SpecialX, appointmentsSpec.Count + 1);
    }

    #region Functions

    private void EditItem(object obj)
    {
        // Only a true dialog result refreshes the list that holds the edited item.
        if (obj is CalendarWeekItem cwi)
        {
            var dlg = new CalendarTimerDay(cwi.DayTemplate, triggerNames);
            var ret = dlg.ShowDialog();
            if (ret == true)
                lstDayTemplates.Items.Refresh();
        }
        else if (obj is CalendarSpecialItem csi)
        {
            var dlg = new CalendarTimerDay(csi.DayTemplate, triggerNames);
            var ret = dlg.ShowDialog();
            if (ret == true)
                lstSpecTemplates.Items.Refresh();
        }
    }

    private void DeleteItem(object obj)
    {
        if (obj is CalendarWeekItem cwi)
            appointments.Remove(cwi);
        else if (obj is CalendarSpecialItem csi)
            appointmentsSpec.Remove(csi);
    }

    private void AddDate(object obj)
    {
        if (obj is CalendarSpecialItem csi)
        {
            // Opens a small calendar in a popup at the mouse pointer; picking a date adds it to
            // the item once and closes the popup.
            Telerik.Windows.Controls.RadCalendar calendar = new Telerik.Windows.Controls.RadCalendar();
            calendar.Width = 200;
            calendar.Height = 200;
            calendar.SelectionMode = System.Windows.Controls.SelectionMode.Single;
            calendar.SelectedDate = DateTime.Now.Date;
            Popup p = new Popup();
            p.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            p.Child = calendar;
            // The handler is attached after SelectedDate is preset to today, so that preset does
            // not add a date by itself.
            calendar.SelectionChanged += (e, i) =>
            {
                DateTime date = calendar.SelectedDate.Value;
                if (!csi.Dates.Contains(date))
                    csi.Dates.Add(date);
                p.IsOpen = false;
            };
            p.IsOpen = true;
        }
    }


    private void OnCommandCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
    {
        // Any command routed here is always reported as not executable.
        e.CanExecute = false;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
    }

    /// <summary>
    /// Rebuilds the stored templates and fills slotArray with every slot that ToSettings adds to
    /// the shared list.
    /// </summary>
    public CalendarTemplate[] GetTemplates(out CalendarSlot[] slotArray)
    {
        var list = new List<CalendarTemplate>();
        var newSlotList = new List<CalendarSlot>();
        var calendarItemList = new List<CalendarItem>();

        foreach (var cwi in appointments)
        {
            DateTime? start = null;
            DateTime? end = null;

            // Index i maps to Monday through Sunday via (i + 1) % 7, with i = 6 giving 0 (Sunday),
            // and REF_TIME.AddDays(i) matches that only if REF_TIME is a Monday. Consecutive
            // selected days form one run; an unselected day closes it. With Mon, Tue and Thu
            // selected this yields runs [REF_TIME, REF_TIME+1] and [REF_TIME+3, REF_TIME+3].
            for (int i = 0; i < 7; i++)
            {
                var day = (DayOfWeek)((i + 1) % 7);
                if (cwi.GetDay(day))
                {
                    if (!start.HasValue)
                    {
                        start = REF_TIME.AddDays(i);
                    }

                    end = REF_TIME.AddDays(i);
                }
                else if (start.HasValue)
                {
                    AddCI(calendarItemList, cwi, start, end);
                    start = null;
                    end = null;
                }
            }

            // Flushes a run still open after Sunday; when no run is open, AddCI ignores the null
            // bounds.
            AddCI(calendarItemList, cwi, start, end);
        }

        foreach (var csi in appointmentsSpec)
        {
            // Each date becomes its own one-day item with Start equal to End.
            foreach (var date in csi.Dates)
                AddCI(calendarItemList, csi, date, date);
        }

        foreach (var ci in calendarItemList)
        {
            var newTemplate = ci.ToSettings(newSlotList);

            list.Add(newTemplate);
        }

        slotArray = newSlotList.ToArray();
        return list.ToArray();
    }

    /// <summary>
    /// Builds a weekly recurrence with interval 1, keyed on the weekday of the run's first day, and
    /// skips the call when either bound is null.
    /// </summary>
    private static void AddCI(List<CalendarItem> list, CalendarWeekItem item, DateTime? start, DateTime? end)
    {
        if (start.HasValue && end.HasValue)
        {
            var ci = new CalendarItem();
            ci.DayTemplate = item.DayTemplate;
            ci.Start = start.Value;
            ci.End = end.Value;
            var day = ci.Start.DayOfWeek.GetRecurrenceDay();
            var freq = Telerik.Windows.Controls.ScheduleView.RecurrenceFrequency.Weekly;
            ci.RecurrenceRule = new Telerik.Windows.Controls.ScheduleView.RecurrenceRule(new Telerik.Windows.Controls.ScheduleView.RecurrencePattern(ci.Start.Day, day, freq, 1, null, null));
            list.Add(ci);
        }
    }

    private static void AddCI(List<CalendarItem> list, CalendarSpecialItem item, DateTime? start, DateTime? end)
    {
        if (start.HasValue && end.HasValue)
        {
            var ci = new CalendarItem();
            ci.DayTemplate = item.DayTemplate;
            ci.Start = start.Value;
            ci.End = end.Value;
            // Marks the item as special, so the constructor can tell it apart when the templates
            // are loaded again.
            ci.HighPriority = true;
            list.Add(ci);
        }
    }

    #endregion Functions

    // Fake reference time.
    private static readonly DateTime REF_TIME = new(2013, 08, 26);

    private void btnAddDay_Click(object sender, RoutedEventArgs e)
    {
        // Starts a new weekly item with a default day of four slots totalling 24 hours (7 + 12 + 4
        // + 1), each measured for 1 hour, and no weekdays selected.
        CalendarDay day = new CalendarDay();
        day.items = new List<CalendarSlot>();
        day.items.Add(new CalendarSlot() { Duration = TimeSpan.FromHours(7), MeasurementDuration = TimeSpan.FromHours(1) });
        day.items.Add(new CalendarSlot() { Duration = TimeSpan.FromHours(12), MeasurementDuration = TimeSpan.FromHours(1) });
        day.items.Add(new CalendarSlot() { Duration = TimeSpan.FromHours(4), MeasurementDuration = TimeSpan.FromHours(1) });
        day.items.Add(new CalendarSlot() { Duration = TimeSpan.FromHours(1), MeasurementDuration = TimeSpan.FromHours(1) });

        var cwi = new CalendarWeekItem();
        cwi.DayTemplate = day;
        cwi.EditCommand = new RelayCommand(EditItem);
        cwi.DeleteCommand = new RelayCommand(DeleteItem);

        // Appended directly, without the merge done by CombineAddCWI.
        SetName(cwi);
        appointments.Add(cwi);
    }

    public void btnAddSpec_Click(object sender, RoutedEventArgs e)
    {
        // Same default 24-hour day as btnAddDay_Click; the new item has no dates until AddDate
        // adds some.
        CalendarDay day = new CalendarDay();
        day.items = new List<CalendarSlot>();
        day.items.Add(new CalendarSlot() { Duration = TimeSpan.FromHours(7), MeasurementDuration = TimeSpan.FromHours(1) });
        day.items.Add(new CalendarSlot() { Duration = TimeSpan.FromHours(12), MeasurementDuration = TimeSpan.FromHours(1) });
        day.items.Add(new CalendarSlot() { Duration = TimeSpan.FromHours(4), MeasurementDuration = TimeSpan.FromHours(1) });
        day.items.Add(new CalendarSlot() { Duration = TimeSpan.FromHours(1), MeasurementDuration = TimeSpan.FromHours(1) });

        var csi = new CalendarSpecialItem();
        csi.DayTemplate = day;
        csi.EditCommand = new RelayCommand(EditItem);
        csi.DeleteCommand = new RelayCommand(DeleteItem);
        csi.AddCommand = new RelayCommand(AddDate);

        SetName(csi);
        appointmentsSpec.Add(csi);
    }

    /// <summary>
    /// Checks the OK press: it gathers every weekday set on any weekly item. Overlaps are allowed,
    /// but fewer than 7 distinct days keeps the dialog open; Mon–Fri on one item plus Saturday on
    /// another gives 6 and shows the error.
    /// </summary>
    private void button1_Click_1(object sender, RoutedEventArgs e)
    {
        var days = new List<DayOfWeek>();
        foreach (var cwi in appointments)
        {
            for (int i = 0; i < 7; i++)
            {
                var dy = (DayOfWeek)((i + 1) % 7);
                if (cwi.GetDay(dy))
                {
                    days.Add(dy);
                }
            }
        }
        if (days.Distinct().Count() < 7)
        {
            ShowError(Languages.Language.PleaseSelect7Days);
            return;
        }
        DialogResult = true;
        Close();
    }

    private void button2_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void scheduleview_ShowDialog(object sender, Telerik.Windows.Controls.ShowDialogEventArgs e)
    {
        //Disable dialog
        e.Cancel = true;
    }

    /// <summary>
    /// Holds the timer for the error now shown; replacing it makes each error stay visible for 3
    /// seconds after the latest call.
    /// </summary>
    System.Timers.Timer tmrHideError;
    private void ShowError(string error)
    {
        txtError.Text = error;
        bdrError.Visibility = System.Windows.Visibility.Visible;
        // Stops the previous timer so it cannot hide the new error early.
        if (tmrHideError != null)
        {
            tmrHideError.Stop();
            tmrHideError = null;
        }
        tmrHideError = new System.Timers.Timer();
        tmrHideError.Interval = 3000;
        tmrHideError.Elapsed += tmrHideError_Elapsed;
        tmrHideError.Start();
    }

    void tmrHideError_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // System.Timers.Timer repeats by default, so it is stopped after the first tick to hide
        // the error once.
        if (tmrHideError != null)
        {
            tmrHideError.Stop();
            tmrHideError = null;
        }
        // Elapsed runs off the UI thread, so the visibility change goes through the Dispatcher.
        this.Dispatcher.Invoke(() => { bdrError.Visibility = System.Windows.Visibility.Collapsed; });
    }
}
