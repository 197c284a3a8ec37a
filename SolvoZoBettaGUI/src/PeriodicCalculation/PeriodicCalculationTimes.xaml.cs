/*
 * A wizard page that lets the user choose how a periodic calculation divides time: fixed clock
 * times from a grid, repeating periods of N minutes or hours, or one single period, plus options
 * to synchronise times and override the start and end dates. Every handler writes its choice
 * straight into the shared PCWData object, and Refresh reads that object back into the controls.
 * Page_Loaded derives the selectable date range from the measurements, and Page_Unloaded clamps
 * the overridden dates to it. FTPList backs the fixed-times grid, and UpdateDataFixedTimes copies
 * it by index into data.tsfixed and data.tsfixedName after each grid or picker change.
 */
using SolvoZo.Betta.Data;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Squid.Languages;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using static SolvoZo.Betta.GUI.PeriodicCalculation.PeriodicCalculationWizard;

namespace SolvoZo.Betta.GUI.PeriodicCalculation
{
    /// <summary>
    /// Interaction logic for PeriodicCalculationTimes.xaml
    /// </summary>
	public partial class PeriodicCalculationTimes : Page
	{
        /// <summary>
        /// Shared wizard settings; the handlers write into it and Refresh reads from it.
        /// </summary>
        private PCWData data;
        private Core core;
        private PeriodicCalculationWizard wizard;
        /// <summary>
        /// Backing list for grdFixedTimes. Row i maps to data.tsfixed[i] and data.tsfixedName[i].
        /// </summary>
        private List<FixedTimesPeriods> FTPList;
        private bool addingNewRecord;
        private bool intial = true;

		public PeriodicCalculationTimes(PCWData data, Core core, PeriodicCalculationWizard wizard)
		{
			InitializeComponent();
			this.data = data;
			this.core = core;
			this.wizard = wizard;
			Title = Goldfish.Languages.Language.PeriodOptions;

            label1.Content = Goldfish.Languages.Language.PeriodDuration;
            chkSync.Content = Goldfish.Languages.Language.SynchroniseTimes;
            chkOverride.Content = Goldfish.Languages.Language.OverrideStartEndTimes;
            grpOptions.Header = Goldfish.Languages.Language.PeriodOptions;
            grpFixed.Header = Goldfish.Languages.Language.FixedTimes;
            grpPeriods.Header = Goldfish.Languages.Language.Periods;
            radFixed.Content = Goldfish.Languages.Language.UseFixedTimes;
            radPeriods.Content = Goldfish.Languages.Language.UsePeriods;
            radSingle.Content = Goldfish.Languages.Language.UseSinglePeriod;
            grdFixedTimes.GridViewNewRowContent = Goldfish.Languages.Language.AddFixedTime;

            Resources.Add("RemoveImage", new BitmapImage(new Uri(ImageManager.GetPath("remove"))));
            Resources.Add("delToolTip", Squid.Languages.Language.Delete);

            // Defaults are three fixed times: Day at 07:00, Evening at 19:00 and Night at 23:00.
            FTPList = new List<FixedTimesPeriods>();
            var newRecord = new FixedTimesPeriods();
            newRecord.Name = Squid.Languages.Language.Day;
            newRecord.Times = TimeSpan.FromHours(7);
            FTPList.Add(newRecord);
            newRecord = new FixedTimesPeriods();
            newRecord.Name = Squid.Languages.Language.Evening;
            newRecord.Times = TimeSpan.FromHours(19);
            FTPList.Add(newRecord);
            newRecord = new FixedTimesPeriods();
            newRecord.Name = Squid.Languages.Language.Night;
            newRecord.Times = TimeSpan.FromHours(23);
            FTPList.Add(newRecord);

            grdFixedTimes.ItemsSource = FTPList;
            cmbPeriodType.Items.Add(Squid.Languages.Language.Minutes);
            cmbPeriodType.Items.Add(Squid.Languages.Language.Hours);
            // With index 0 (minutes) selected, the default period is 15 minutes, and the periods
            // mode is preselected.
            numPeriod.Value = 15;
            cmbPeriodType.SelectedIndex = 0;
            chkSync.IsChecked = true;
            radPeriods.IsChecked = true;

            intial = false;
        }

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			// The scan starts from the opposite extremes so that any measurement narrows them.
			// With no measurements, both values stay at those extremes.
			DateTime oldest = DateTime.MaxValue;
			DateTime newest = DateTime.MinValue;

			foreach (MeasurementBase measurement in data.measurements)
			{
				if (measurement.StartTime < oldest)
					oldest = measurement.StartTime;
				if (measurement.EndTime > newest)
					newest = measurement.EndTime;
			}

			// The times are converted to local time only after the scan, so the comparisons run on
			// the stored values.
			oldest = oldest.ToLocalTime();
            newest = newest.ToLocalTime();

			// data.start and data.end are overwritten with the measurement span on every load.
			data.start = oldest;
			data.end = newest;

			dateStart.SelectableDateStart = oldest;
			dateStart.SelectableDateEnd = newest;
			dateEnd.SelectableDateStart = oldest;
			dateEnd.SelectableDateEnd = newest;

			// A previous override is restored only when both ends have been set. Otherwise the
			// pickers show the full measurement span.
			if (data.overridenStartTime != DateTime.MinValue && data.overridenEndTime != DateTime.MinValue)
			{
				dateStart.SelectedValue = data.overridenStartTime != DateTime.MinValue ? data.overridenStartTime : oldest;
				dateEnd.SelectedValue = data.overridenEndTime != DateTime.MinValue ? data.overridenEndTime : newest;
			}
			else
			{
				dateStart.SelectedValue = data.start;
				dateEnd.SelectedValue = data.end;
			}
		}

		private void Page_Unloaded(object sender, RoutedEventArgs e)
		{
			// The override is clamped to the selectable range. For example, if the span starts at
			// 08:00 and the stored start is 07:00, 08:00 is kept. Otherwise the picker's current
			// value is taken.
			if (data.overrideTimes)
			{
				if (dateStart.SelectableDateStart != null)
				{
					if (data.overridenStartTime < dateStart.SelectableDateStart.Value)
						data.overridenStartTime = dateStart.SelectableDateStart.Value;
					else
						data.overridenStartTime = dateStart.SelectedValue.Value;
				}
				if (dateEnd.SelectableDateEnd != null)
				{
					if (data.overridenEndTime > dateEnd.SelectableDateEnd.Value)
						data.overridenEndTime = dateEnd.SelectableDateEnd.Value;
					else
						data.overridenEndTime = dateEnd.SelectedValue.Value;
				}
			}
		}

		private void numPeriod_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
		{
            SetPeriod();
		}

        private void SetPeriod()
        {
            if (this.numPeriod.Value.HasValue)
            {
                // Index 0 means minutes and index 1 means hours, and the value is truncated to an
                // int. For example, 90 in minutes becomes 01:30:00, because TimeSpan normalises
                // the overflow.
                if (cmbPeriodType.SelectedIndex == 0)
                    data.period = new TimeSpan(0, (int)numPeriod.Value.Value, 0);
                else if (cmbPeriodType.SelectedIndex == 1)
                    data.period = new TimeSpan((int)numPeriod.Value.Value, 0, 0);
            }
        }

		private void cmbPeriodType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
            SetPeriod();
		}

		private void checkBox1_Checked(object sender, RoutedEventArgs e)
		{
			// A null (indeterminate) state counts as unchecked.
			data.sync = chkSync.IsChecked != null && chkSync.IsChecked.Value;
		}

		private void chkOverride_Checked(object sender, RoutedEventArgs e)
		{
			// The date pickers are editable only while the override is on. SetTimes then stores
			// their current values.
			data.overrideTimes = chkOverride.IsChecked != null && chkOverride.IsChecked.Value;
			dateStart.IsEnabled = data.overrideTimes;
			dateEnd.IsEnabled = data.overrideTimes;
            SetTimes();
        }

        private void dateStart_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetTimes();
        }

        private void dateEnd_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetTimes();
        }

        private void SetTimes()
        {
            // Both pickers need a value, so start and end are always stored as a pair.
            if (this.dateStart.SelectedValue != null)
            {
                if (this.dateEnd.SelectedValue != null)
                {
                    data.overridenStartTime = this.dateStart.SelectedValue.Value;
                    data.overridenEndTime = this.dateEnd.SelectedValue.Value;
                }
            }
        }

        internal void Refresh()
        {
            // This reverses SetPeriod. A period with no minutes component is shown in hours, so
            // 02:00 shows as 2 hours. Otherwise it is shown in total minutes, so 01:30 shows as 90
            // minutes. A zero period shows as 0 hours.
            if (data.period.Minutes == 0)
            {
                numPeriod.Value = (int)data.period.TotalHours;
                cmbPeriodType.SelectedIndex = 1;
            }
            else
            {
                numPeriod.Value = (int)data.period.TotalMinutes;
                cmbPeriodType.SelectedIndex = 0;
            }

            chkSync.IsChecked = data.sync;

            // The list is rebuilt from the data slots. A slot whose text form is empty is skipped,
            // so only filled slots become rows.
            FTPList.Clear();
            for (int i = 0; i < data.tsfixed.Length; i++)
            {
                var newRecord = new FixedTimesPeriods();
                if (data.tsfixedName != null)
                    newRecord.Name = data.tsfixedName[i];

                if (data.tsfixed[i].ToString() != "")
                {
                    newRecord.Times = TimeSpan.Parse(data.tsfixed[i].ToString());
                    FTPList.Add(newRecord);
                }
            }
            // Rows without a name get a default by position: Day, Evening and Night for the first
            // three, and DENextra for the rest.
            for(int i = 0; i < FTPList.Count; i++)
            {
                if (FTPList[i].Name == null)
                {
                    if (i == 0)
                        FTPList[i].Name = Squid.Languages.Language.Day;
                    else if (i == 1)
                        FTPList[i].Name = Squid.Languages.Language.Evening;
                    else if (i == 2)
                        FTPList[i].Name = Squid.Languages.Language.Night;
                    else
                        FTPList[i].Name = Goldfish.Languages.Language.DENextra;
                }
            }

            // The list is the same instance and a List does not raise change notifications.
            // Clearing ItemsSource first forces the grid to re-read it.
            grdFixedTimes.ItemsSource = null;
            grdFixedTimes.ItemsSource = FTPList;
            // The mode is restored with priority: fixed, then single, then periods.
            if (data.useFixed)
                radFixed.IsChecked = true;
            else if (data.useSingle)
                radSingle.IsChecked = true;
            else
                radPeriods.IsChecked = true;
            chkOverride.IsChecked = data.overrideTimes;
        }

        private void radPeriods_Checked(object sender, RoutedEventArgs e)
        {
            // The three radios are kept mutually exclusive by hand. grid1 is enabled only in fixed
            // mode and grid2 only in periods mode. Single mode disables both.
            radFixed.IsChecked = false;
            radSingle.IsChecked = false;
            grid1.IsEnabled = false;
            grid2.IsEnabled = true;
            data.useFixed = false;
            data.useSingle = false;
        }

        private void radSingle_Checked(object sender, RoutedEventArgs e)
        {
            radFixed.IsChecked = false;
            radPeriods.IsChecked = false;
            grid1.IsEnabled = false;
            grid2.IsEnabled = false;
            data.useFixed = false;
            data.useSingle = true;
        }

        private void radFixed_Checked(object sender, RoutedEventArgs e)
        {
            radPeriods.IsChecked = false;
            radSingle.IsChecked = false;
            grid2.IsEnabled = false;
            grid1.IsEnabled = true;
            data.useFixed = true;
            data.useSingle = false;
        }

        private void btnRemoveFixedTime_Click(object sender, RoutedEventArgs e)
        {
            var b = (Button)sender;
            var item = b.DataContext;
            var grid = b.ParentOfType<RadGridView>();
            // Any row still in edit mode is committed first, so its pending edit is applied before
            // the item is removed.
            if (grid.RowInEditMode != null) grid.RowInEditMode.CommitEdit();

            // A removal drops the row count, so insertion is allowed again after the 10-row cap in
            // CellEditEnded.
            grdFixedTimes.CanUserInsertRows = true;
            grdFixedTimes.Items.Remove(item);

            UpdateDataFixedTimes();
        }

        private void grdCustmLn2_AddingNewDataItem(object sender, GridViewAddingNewEventArgs e)
        {
            // New rows start with the DENextra name until the user renames them.
            addingNewRecord = true;
            var newRecord = new FixedTimesPeriods();
            newRecord.Name = Goldfish.Languages.Language.DENextra;
            e.NewObject = newRecord;
        }

        private void grdCustmLn2_CellEditEnded(object sender, GridViewCellEditEndedEventArgs e)
        {
            // The grid is capped at 10 rows. Once the count reaches 10, new rows can no longer be
            // inserted.
            if (this.grdFixedTimes.Items.Count >= 10)
                this.grdFixedTimes.CanUserInsertRows = false;
            UpdateDataFixedTimes();
        }

        private void UpdateDataFixedTimes()
        {
            try
            {
                // All slots are cleared first, so that rows removed from the list leave no stale
                // names or times behind. The list is then copied in by index.
                for (int i = 0; i < data.tsfixed.Length; i++)
                {
                    // When data.tsfixedName is null, names are not stored and only the times are
                    // kept.
                    if (data.tsfixedName != null) data.tsfixedName[i] = null;
                    data.tsfixed[i] = null;
                }
                for (int i = 0; i < FTPList.Count; i++)
                {
                    if (data.tsfixedName != null) data.tsfixedName[i] = FTPList[i].Name;
                    data.tsfixed[i] = FTPList[i].Times;
                }
            }
            catch (NullReferenceException) { }
        }

        /// <summary>
        /// When the picker's data context changes, the picker is seeded with the new row's time,
        /// and then the fixed times are resynced to data.
        /// </summary>
        private void RadTimePicker_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var picker = (RadTimePicker)sender;
            var row = (FixedTimesPeriods)picker.DataContext;
            // An unbound container has a null context, and then the picker is left as it is.
            if (row != null)
            {
                picker.SelectedTime = row.Times;
            }
            
            UpdateDataFixedTimes();
        }

        private void RadTimePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var picker = (RadTimePicker)sender;
            var row = (FixedTimesPeriods)picker.DataContext;
            // A cleared picker leaves the row's time unchanged. A new value is written into the
            // FTPList item, so the resync below picks it up.
            if (row != null && picker.SelectedTime != null)
            {
                row.Times = picker.SelectedTime.Value;
            }

            UpdateDataFixedTimes();
        }

        private void RadTimePicker_Initialized(object sender, EventArgs e)
        {
            var picker = (RadTimePicker)sender;
            var row = (FixedTimesPeriods)picker.DataContext;
            // The picker is seeded with its row's time as soon as it is created.
            picker.SelectedTime = row.Times;
        }
    }
}
