/*
 * A page of the periodic calculation wizard where the user picks how markers are used: default,
 * automatic or a custom set of marker groups. Every choice is written straight into the PCWData
 * object passed in by the wizard, so the wizard reads the result without asking the page. Picking
 * custom shows a grid of distinct marker groups gathered from all measurements. The grid is built
 * only the first time custom is picked. Refresh puts the radio buttons back in line with the data
 * when the page is shown again.
 */
using SolvoZo.Goldfish;

using SolvoZo.Squid;
using Language = SolvoZo.Goldfish.Languages.Language;
using Core    = SolvoZo.Betta.Core;

using SolvoZo.Betta.Data;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace SolvoZo.Betta.GUI.PeriodicCalculation
{
	/// <summary>
	/// Defines the second page of the wizard, for the periodic calculation.
	/// </summary>
	public partial class PeriodicCalculationMarkers : Page
	{
		/// <summary>
		/// Shared with the wizard; this page reads markerUse and writes markerUse, markers and
		/// excludeUnmarked.
		/// </summary>
		private PeriodicCalculationWizard.PCWData data;
		
		private Core core;
		private PeriodicCalculationWizard wizard;

		/// <summary>
		/// Set once the custom list has been built, so later custom picks reuse the same list and
		/// keep the user's ticks.
		/// </summary>
		private bool loaded;
		
		#region Constructors
		
		public PeriodicCalculationMarkers(PeriodicCalculationWizard.PCWData data, Core core, PeriodicCalculationWizard wizard)
		{
			InitializeComponent();

			this.data = data;
			this.core = core;
			this.wizard = wizard;

			Title                 = SolvoZo.Goldfish.Languages.Language.Markers;
			grpOptions.Header     = SolvoZo.Goldfish.Languages.Language.MarkerGroups;
			radDefault.Content    = SolvoZo.Goldfish.Languages.Language.Default;
			radAuto   .Content    = SolvoZo.Goldfish.Languages.Language.Automatic;
			radCustom .Content    = SolvoZo.Goldfish.Languages.Language.Custom;
			lblDefault.Content    = SolvoZo.Goldfish.Languages.Language.DefaultMarkerDescription;
			lblAuto   .Content    = SolvoZo.Goldfish.Languages.Language.AutomaticMarkerDescription;
			lblCustom .Content    = SolvoZo.Goldfish.Languages.Language.CustomMarkerDescription;
			lblNoData .Content    = SolvoZo.Goldfish.Languages.Language.NoMarkersAvailable;
			// Matches the unticked toggle set below; the toggle handlers swap this text when it
			// changes.
			lblUnmarked.Content   = SolvoZo.Goldfish.Languages.Language.IncludeUnmarked;

			// The page starts on the default choice with unmarked sections included.
			radDefault.IsChecked = true;
			btnExcludeUnmarked.IsChecked = false;
		}

		#endregion

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
		}

		internal void Refresh()
		{
			// Any markerUse value other than these three leaves the radio buttons as they are.
			switch (data.markerUse)
			{
				case SolvoZo.Betta.PeriodicCalculation.MarkerUsage.Default:
					radDefault.IsChecked = true;
					break;

				case SolvoZo.Betta.PeriodicCalculation.MarkerUsage.Auto:
					radAuto.IsChecked = true;
					break;

				case SolvoZo.Betta.PeriodicCalculation.MarkerUsage.Custom:
					radCustom.IsChecked = true;
					break;
			}
		}

		private async System.Threading.Tasks.Task PopulateCustomList()
		{
			lstMarkers.Columns.Clear();
			// The first column shows a colour box and the last one an include button, both from
			// page resources with no header text.
			lstMarkers.Columns.Add(new GridViewDataColumn() { Header = "", CellTemplate = (DataTemplate) Resources[ "colourBoxTemplate" ]});
			lstMarkers.Columns.Add(new GridViewDataColumn() { Header = SolvoZo.Squid.Languages.Language.Label, DataMemberBinding = new Binding("Name"), Width = new GridViewLength(300) });
			lstMarkers.Columns.Add(new GridViewDataColumn() { Header = "", CellTemplate = (DataTemplate) Resources[ "includeButton"   ], Width = new GridViewLength(32) });

			List<Marker> markers = new List<Marker>();
			// Fetches each measurement's markers in turn, waiting for each before the next, and
			// pools them into one list.
			foreach (MeasurementBase measurement in data.measurements)
				markers.AddRange(await measurement.GetTHAudioMarkers(core, false));
			IList<Marker> distinctMarkers = MarkerGroup.GetMarkerGroups(markers, true, false, true, true);
			List<MarkerGroup> markerGroups = new List<MarkerGroup>(distinctMarkers.Count);

			// Wraps each distinct marker in a group that has no further settings and a zero time
			// span.
			for (int i = 0; i < distinctMarkers.Count; i++)
				markerGroups.Add(new MarkerGroup(distinctMarkers[i], null, TimeSpan.Zero, null, null));
			markerGroups.Sort();

			// An empty result shows the no-markers label in place of a blank grid.
			if (markerGroups.Count > 0)
				lblNoData.Visibility = Visibility.Hidden;
			else
				lblNoData.Visibility = Visibility.Visible;

			lstMarkers.ItemsSource = markerGroups;
			// The wizard data holds the same list the grid shows, so each group's Exclude tick set
			// in the grid is seen directly through data.markers.
			data.markers = markerGroups;
		}

		private void radDefault_Checked(object sender, RoutedEventArgs e)
		{
			data.markerUse = SolvoZo.Betta.PeriodicCalculation.MarkerUsage.Default;
			grpOptions.Visibility = Visibility.Collapsed;
		}

		private void radAuto_Checked(object sender, RoutedEventArgs e)
		{
			data.markerUse = SolvoZo.Betta.PeriodicCalculation.MarkerUsage.Auto;
			grpOptions.Visibility = Visibility.Collapsed;
		}

		private void radCustom_Checked(object sender, RoutedEventArgs e)
		{
			data.markerUse = SolvoZo.Betta.PeriodicCalculation.MarkerUsage.Custom;
			grpOptions.Visibility = Visibility.Visible;

			// Without this guard, each switch back to custom would rebuild the list and drop the
			// Exclude ticks already set.
			if (!loaded)
			{
				PopulateCustomList();
				loaded = true;
			}
		}

		private void btnExcludeUnmarked_Checked(object sender, RoutedEventArgs e)
		{
			// The label follows the toggle, so it always names the current behaviour.
			lblUnmarked.Content = SolvoZo.Goldfish.Languages.Language. ExcludeUnmarked;
			data.excludeUnmarked = true;
		}

		private void btnExcludeUnmarked_Unchecked(object sender, RoutedEventArgs e)
		{
			lblUnmarked.Content = SolvoZo.Goldfish.Languages.Language.IncludeUnmarked;
			data.excludeUnmarked = false;
		}
	}
}
