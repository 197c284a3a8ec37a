/*
 * Lets the user build a list of periodic calculations for the wizard, one at a time, through a
 * series of expanders. The data-type tree is filled once from the wizard's cached time-history
 * names, or from the core for the first measurement. The other expanders start disabled and are
 * enabled step by step as the user makes choices. One working `calculation` field is changed in
 * place by every radio, list and numeric handler, and `lblCalcInfo` shows its `ToString()` after
 * each change. Add stores that instance in `data.calculations` and then `Reset` replaces it with a
 * new one. Clicking a stored entry replays its settings by resetting and then checking the
 * matching tree node and radio buttons, whose own handlers write the values into the fresh
 * calculation.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.PeriodicCalculation;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Squid.Languages;
using Telerik.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RadTreeViewItem = Telerik.Windows.Controls.RadTreeViewItem;
using TimeWeighting = SolvoZo.Betta.PeriodicCalculation.TimeWeighting;
using FrequencyWeighting = SolvoZo.Betta.PeriodicCalculation.FrequencyWeighting;

namespace SolvoZo.Betta.GUI.PeriodicCalculation
{
    /// <summary>
    /// Interaction logic for PeriodicCalculationData.xaml
    /// </summary>
    public partial class PeriodicCalculationData : Page
    {
        /// <summary>
        /// Shared wizard state: its `calculations` collection is both the list this page edits and
        /// the `ItemsSource` of `lstSelected`, and its `measurements` feed the data-type tree.
        /// </summary>
        private readonly PeriodicCalculationWizard.PCWData data;
        private readonly Core core;
        /// <summary>
        /// Supplies the cached `AvailableTHTypes`/`AvailableOctTHTypes`; if either is null,
        /// `ShowDataTypes` asks the core instead.
        /// </summary>
        private readonly PeriodicCalculationWizard wizard;

        /// <summary>
        /// Set after the first tree build so that later runs of `Page_Loaded` only reset the
        /// controls and do not query or rebuild the tree again.
        /// </summary>
        private bool loaded;

        public PeriodicCalculationData(PeriodicCalculationWizard.PCWData data, Core core, PeriodicCalculationWizard wizard)
        {
            InitializeComponent();
            this.data = data;
            this.core = core;
            this.wizard = wizard;

            Title = Goldfish.Languages.Language.CalculationOptions;
            label3.Content = Goldfish.Languages.Language.ChooseDataandCalculation;
            label1.Content = Goldfish.Languages.Language.SelectedCalculations;
            expData.Header = Goldfish.Languages.Language.Data;
            expCalc.Header = Goldfish.Languages.Language.Calculation;
            expLn.Header = Goldfish.Languages.Language.LnOptions;
            expConfirm.Header = Goldfish.Languages.Language.Confirm;

            textBlock5.Text = Goldfish.Languages.Language.SelectSourceTHData;
            textBlock4.Text = Goldfish.Languages.Language.SelectOverallCalc;
            textBlock6.Text = Goldfish.Languages.Language.SelectTimeWeighting;
            textBlock7.Text = Goldfish.Languages.Language.SelectFreqWeighting;
            textBlock1.Text = Goldfish.Languages.Language.SelectStandardLn;
            textBlock2.Text = Goldfish.Languages.Language.EnterCustomLn;
            textBlock3.Text = Goldfish.Languages.Language.OverallCalcIs;
            btnAdd.Content = SolvoZo.Squid.Languages.Language.Add;

            // The remove button shows an image from the `ImageManager` path for "remove" instead
            // of text; its tooltip carries the label.
            var im = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("remove"))) };
            btnRemove.Content = im;

            radTWN.Content = SolvoZo.Squid.Languages.Language.None;
            radTWF.Content = Goldfish.Languages.Language.Fast;
            radTWS.Content = Goldfish.Languages.Language.Slow;
            radFWN.Content = SolvoZo.Squid.Languages.Language.None;
            radLeq.Content = "Leq";
            radMax.Content = Goldfish.Languages.Language.Maximum;
            radMin.Content = Goldfish.Languages.Language.Minimum;
            radLn.Content = Goldfish.Languages.Language.StatisticalLevel;

            btnRemove.ToolTip = Goldfish.Languages.Language.DeleteSelected;
            radLE.Content = Goldfish.Languages.Language.Exposure_LE;
            radTaktMax.Content = "Takt-maximal";

            // Presets are boxed as `float` because `lstLns_SelectionChanged` unboxes
            // `SelectedItem` with a `(float)` cast, so an item added as an `int` or `double` would
            // throw `InvalidCastException` there.
            lstLns.Items.Add(1f);
            lstLns.Items.Add(5f);
            lstLns.Items.Add(10f);
            lstLns.Items.Add(50f);
            lstLns.Items.Add(90f);
            lstLns.Items.Add(95f);
            lstLns.Items.Add(99f);
            // `calculation` is still null at this point; if setting the value raises
            // `ValueChanged`, `numLn_ValueChanged` skips that call because `intial` is still true.
            numLn.Value = 50;

            // The list is bound to the shared collection itself, so the add/remove handlers call
            // `Items.Refresh()` after changing it to redraw the list.
            lstSelected.ItemsSource = data.calculations;
        }

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            var createMeas = data.createMeasurements;

            if (!loaded)
            {
                // The tree is filled before `loaded` is set, so if the await fails the next load
                // tries again.
                await ShowDataTypes(data.measurements);

                loaded = true;
            }
            // Runs on every load, so returning to the page starts with a new empty calculation and
            // only the data step open.
            Reset();
        }

        internal void Reset()
        {
            // A new object is needed because Add stores the old instance in `data.calculations`;
            // without the swap, later edits would change an entry already in the list.
            calculation = new Calculation();

            expData.IsExpanded = true;
            // Clearing the tree selection can raise `SelectionChanged`;
            // `SelectionChangedForlistOrTree` returns early on null, so `DataType` stays unset.
            treeDataType.SelectedItem = null;
            expCalc.IsEnabled = false;
            expCalc.IsExpanded = false;
            // All calculation-type radios return to enabled, unchecked and visible;
            // `SelectionChangedForlistOrTree` narrows them again once a data type is chosen.
            radLeq.IsEnabled = true;
            radLeq.IsChecked = false;
            radLeq.Visibility = Visibility.Visible;
            radMax.IsEnabled = true;
            radMax.IsChecked = false;
            radMax.Visibility = Visibility.Visible;
            radMin.IsEnabled = true;
            radMin.IsChecked = false;
            radMin.Visibility = Visibility.Visible;
            radLn.IsEnabled = true;
            radLn.IsChecked = false;
            radLn.Visibility = Visibility.Visible;
            radLE.IsEnabled = true;
            radLE.IsChecked = false;
            radLE.Visibility = Visibility.Visible;
            radTaktMax.IsEnabled = true;
            radTaktMax.IsChecked = false;
            radTaktMax.Visibility = Visibility.Visible;
            // The sub-resets check the default radios, whose Checked handlers write the defaults
            // into the new calculation. Checked only fires on a change, so a radio that is already
            // checked leaves the value from the `Calculation` constructor.
            ResetTW();
            ResetFW();
            ResetTaktMax();
            ResetLn();
            ResetConfirm();

            lstSelected.Items.Refresh();
        }

        /// <summary>
        /// Hides the frequency-weighting choices and selects None, which through `radFWN_Checked`
        /// sets `FrequencyWeighting` to null.
        /// </summary>
        private void ResetFW()
        {
            gridFreqWeight.Visibility = Visibility.Hidden;
            radFWN.IsChecked = true;
        }

        /// <summary>
        /// Hides the time-weighting choices and selects None, which through `radTWN_Checked` sets
        /// `TimeWeighting` to null.
        /// </summary>
        private void ResetTW()
        {
            gridTimeWeight.Visibility = Visibility.Hidden;
            radTWN.IsChecked = true;
        }

        /// <summary>
        /// Hides the Takt-max interval choice and selects the 3 option, which through
        /// `radTM3_Checked` sets `TaktMaxTime` to 3.
        /// </summary>
        private void ResetTaktMax()
        {
            gridTaktMax.Visibility = Visibility.Hidden;
            radTM3.IsChecked = true;
        }

        /// <summary>
        /// Closes the confirm step and refreshes the summary; reads `calculation`, so it must not
        /// run before `Reset` has assigned it.
        /// </summary>
        private void ResetConfirm()
        {
            expConfirm.IsEnabled = false;
            expConfirm.IsExpanded = false;
            lblCalcInfo.Text = calculation.ToString();
        }

        /// <summary>
        /// Clearing the preset selection raises `lstLns_SelectionChanged`, which ignores a null
        /// selection, so the stored `Ln` value is not changed.
        /// </summary>
        private void ResetLn()
        {
            expLn.IsEnabled = false;
            expLn.IsExpanded = false;
            lstLns.SelectedItem = null;
        }

        /// <summary>
        /// Groups time-history names into tree nodes by prefix and suffix. The tests run in order,
        /// so the first match wins: "LAeq" goes to Leq, "LAeqI" to Other because it ends in "eqI"
        /// and not "eq", and "LAeqT1" to the moving-average group. A name matching no test, such as
        /// "LAF", is listed under SPL as "LAFMax". Names starting with "TWA" are skipped.
        /// `measurements` must hold at least one item.
        /// </summary>
        private async System.Threading.Tasks.Task ShowDataTypes(IList<MeasurementBase> measurements)
        {
            treeDataType.Items.Clear();

            var thTypes = wizard.AvailableTHTypes;
            var thOctTypes = wizard.AvailableOctTHTypes;

            // The fallback query looks only at the first measurement; the numbers and the two
            // extra strings in the returned tuple are not used here.
            if (thTypes == null || thOctTypes == null)
            {
                (IList<(string, double)> names, string neededTimeHistory, string alternativeTimeHistory) type = await core.GetAvailableTimeHistory(measurements[0]);

                // Names containing "octave" go to the band list and all other names to the
                // broadband list.
                thTypes = type.names.Where(x => !x.Item1.Contains("octave")).Select(x => x.Item1).ToList();
                thOctTypes = type.names.Where(x => x.Item1.Contains("octave")).Select(x => x.Item1).ToList();
            }

            var leq = new RadTreeViewItem { Header = "Leq" };
            var lavg = new RadTreeViewItem { Header = "Lavg" };
            var taktmax = new RadTreeViewItem { Header = Goldfish.Languages.Language.MovingAverage };
            var peak = new RadTreeViewItem { Header = Goldfish.Languages.Language.Peak };
            var spl = new RadTreeViewItem { Header = "SPL" };
            var oct = new RadTreeViewItem { Header = Goldfish.Languages.Language._11Octave };
            var thirdOct = new RadTreeViewItem { Header = Goldfish.Languages.Language._13Octave };
            var other = new RadTreeViewItem { Header = SolvoZo.Squid.Languages.Language.Other };

            foreach (string type in thTypes)
            {
                if (!type.StartsWith("TWA"))
                {
                    if (type.EndsWith("eq"))
                        leq.Items.Add(type);
                    else if (type.StartsWith("Lavg"))
                    {
                        var integ = measurements[0].Integrators;
                        bool differs = false;
                        // `differs` becomes true as soon as any measurement's integrators differ
                        // from the first one's. Lavg types are listed only when every measurement
                        // has an identical integrator sequence.
                        foreach ( var me in measurements)
                        {
                            if (!(me.Integrators.SequenceEqual(integ)))
                            {
                                 differs = true;
                                 break;
                            }
                        }
                        if (!differs)
                            lavg.Items.Add(type);
                    }    
                    else if (type.EndsWith("eqI"))
                        other.Items.Add(type);
                    else if (type.EndsWith("eqT1") || type.EndsWith("eqT2"))
                    {
                        // The moving-average group checks for duplicates because repeated T1/T2
                        // names can occur; the other groups add every match as it comes.
                        if (!taktmax.Items.Contains(type))
                            taktmax.Items.Add(type);
                    }
                    else if (type.EndsWith("Peak"))
                        peak.Items.Add(type);
                    else
                        spl.Items.Add(type + "Max");
                }
            }

            // "thirdoctave" is tested first because it also contains "octave". The part after the
            // first comma is passed to `OctaveHelper`, so a name without a comma throws
            // `IndexOutOfRangeException`.
            foreach (string type in thOctTypes)
                if (type.Contains("thirdoctave"))
                {
                    foreach (OctaveHelper.ThirdOctaveBand band in OctaveHelper.GetThirdOctaveBands(type.Split(',')[1]))
                        thirdOct.Items.Add(band.FullName3);
                }
                else if (type.Contains("octave"))
                    foreach (OctaveHelper.OctaveBand band in OctaveHelper.GetOctaveBands(type.Split(',')[1]))
                        oct.Items.Add(band.FullName);

            // Groups are added in a fixed order and empty groups are left out, so the first group
            // present, and the only one expanded, depends on which names exist.
            if (leq.Items.Count > 0) treeDataType.Items.Add(leq);
            if (lavg.Items.Count > 0) treeDataType.Items.Add(lavg);
            if (taktmax.Items.Count > 0) treeDataType.Items.Add(taktmax);
            if (peak.Items.Count > 0) treeDataType.Items.Add(peak);
            if (spl.Items.Count > 0) treeDataType.Items.Add(spl);
            if (oct.Items.Count > 0) treeDataType.Items.Add(oct);
            if (thirdOct.Items.Count > 0) treeDataType.Items.Add(thirdOct);
            if (other.Items.Count > 0) treeDataType.Items.Add(other);

            if (treeDataType.Items != null && treeDataType.Items.Count > 0)
                ((RadTreeViewItem)treeDataType.Items[0]).IsExpanded = true;
        }

        /// <summary>
        /// Leq needs no further input, so the confirm step opens at once. The Takt-max and Ln steps
        /// are closed because they do not apply to this choice.
        /// </summary>
        private void radLeq_Checked(object sender, RoutedEventArgs e)
        {
            calculation.CalcType = CalculationType.Leq;
            expConfirm.IsEnabled = true;
            expConfirm.IsExpanded = true;
            expConfirm.BringIntoView();
            lblCalcInfo.Text = calculation.ToString();

            ResetTaktMax();
            ResetLn();
        }

        private void radMax_Checked(object sender, RoutedEventArgs e)
        {
            calculation.CalcType = CalculationType.Max;
            expConfirm.IsEnabled = true;
            expConfirm.IsExpanded = true;
            expConfirm.BringIntoView();
            lblCalcInfo.Text = calculation.ToString();

            ResetTaktMax();
            ResetLn();
        }

        private void radMin_Checked(object sender, RoutedEventArgs e)
        {
            calculation.CalcType = CalculationType.Min;
            expConfirm.IsEnabled = true;
            expConfirm.IsExpanded = true;
            expConfirm.BringIntoView();
            lblCalcInfo.Text = calculation.ToString();

            ResetTaktMax();
            ResetLn();
        }

        /// <summary>
        /// Unlike the other types, Ln opens the percentile step and closes confirm. Confirm opens
        /// again only when a preset is picked or the number box changes.
        /// </summary>
        private void radLn_Checked(object sender, RoutedEventArgs e)
        {
            calculation.CalcType = CalculationType.Ln;
            expLn.IsEnabled = true;
            expLn.IsExpanded = true;

            ResetTaktMax();
            ResetConfirm();
        }

        private void radLE_Checked(object sender, RoutedEventArgs e)
        {
            calculation.CalcType = CalculationType.LE;
            expConfirm.IsEnabled = true;
            expConfirm.IsExpanded = true;
            expConfirm.BringIntoView();
            lblCalcInfo.Text = calculation.ToString();

            ResetTaktMax();
            ResetLn();
        }

        /// <summary>
        /// Shows the interval choice and, unlike the other types, does not call `ResetTaktMax`, so
        /// the current 3/5 choice is kept.
        /// </summary>
        private void radTaktMax_Checked(object sender, RoutedEventArgs e)
        {
            calculation.CalcType = CalculationType.TaktMax;
            gridTaktMax.Visibility = Visibility.Visible;
            expConfirm.IsEnabled = true;
            expConfirm.IsExpanded = true;
            expConfirm.BringIntoView();
            lblCalcInfo.Text = calculation.ToString();

            ResetLn();
        }

        /// <summary>
        /// The working instance itself is stored, so `Reset` must replace it before any further
        /// edit. Duplicates are judged by `Contains`, which uses the equality that `Calculation`
        /// defines.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (!data.calculations.Contains(calculation))
                data.calculations.Add(calculation);

            lstSelected.Items.Refresh();
            Reset();
        }

        /// <summary>
        /// Removes only the stored entry; the calculation being edited is left as it is, even if it
        /// was loaded from that entry.
        /// </summary>
        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (lstSelected.SelectedItem != null)
            {
                data.calculations.Remove((Calculation)lstSelected.SelectedItem);
                lstSelected.Items.Refresh();
            }
        }

        /// <summary>
        /// A null selection comes from `ResetLn` clearing the list; it is ignored so the stored
        /// `Ln` value is kept.
        /// </summary>
        private void lstLns_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstLns.SelectedItem != null)
            {
                calculation.Ln = (float)lstLns.SelectedItem;

                expConfirm.IsEnabled = true;
                expConfirm.IsExpanded = true;
                expConfirm.BringIntoView();
                lblCalcInfo.Text = calculation.ToString();
            }
        }

        /// <summary>
        /// Searches each group for a generated container of the given data-type string, expands
        /// that group and selects the node. It then applies the data-type rules directly and stops
        /// at the first match. If no group holds the string, nothing is selected and the
        /// calculation step stays closed.
        /// </summary>
        private void SetTreeItemSelected(object treeitem, bool selected)
        {
            foreach (RadTreeViewItem item in treeDataType.Items)
            {
                var tvitem = item.ItemContainerGenerator.ContainerFromItem(treeitem);
                if (tvitem != null)
                {
                    item.IsExpanded = true;
                    ((RadTreeViewItem)tvitem).IsSelected = selected;

                    SelectionChangedForlistOrTree();

                    return;
                }
            }
        }

        /// <summary>
        /// Applies the rules for the selected data type: which calculation types are shown and
        /// enabled, and which weighting grids appear. A radio that becomes hidden while checked is
        /// unchecked and the confirm step is closed, so the user must choose again. The tree leaves
        /// are plain strings; group headers are blocked by the preview handler, so the string cast
        /// holds.
        /// </summary>
        private void SelectionChangedForlistOrTree()
        {
            if (treeDataType.SelectedItem == null) return;

            calculation.DataType = (string)treeDataType.SelectedItem;
            expCalc.IsEnabled = true;
            expCalc.IsExpanded = true;

            // Example: "LAeq" and "LAvg…" names land here, but "LAeqT1" and "LAeqI" do not,
            // because they do not end in "eq".
            if (calculation.DataType.EndsWith("eq") || calculation.DataType.StartsWith("Lavg")) //include eq and no weightingeq
            {
                //Leq, Max, Min, Ln
                radLeq.IsEnabled = true;
                radMax.IsEnabled = true;
                radMin.IsEnabled = true;
                radLn.IsEnabled = true;
                radTaktMax.IsEnabled = false;
                radLeq.Visibility = Visibility.Visible;
                radMax.Visibility = Visibility.Visible;
                radMin.Visibility = Visibility.Visible;
                radLn.Visibility = Visibility.Visible;
                radTaktMax.Visibility = Visibility.Hidden;

                // Exposure (LE) is offered only for these three exact names; other "eq" names such
                // as "LAFeq" have it hidden.
                if (calculation.DataType == "LAeq" || calculation.DataType == "LCeq" || calculation.DataType == "LZeq")
                {
                    radLE.IsEnabled = true;
                    radLE.Visibility = Visibility.Visible;
                }
                else
                {
                    radLE.IsEnabled = false;
                    radLE.Visibility = Visibility.Hidden;
                }

                if ((bool)radTaktMax.IsChecked)
                {
                    radTaktMax.IsChecked = false;
                    ResetConfirm();
                }

                gridTimeWeight.Visibility = Visibility.Visible;

                ResetFW();
                ResetTaktMax();
            }
            else if (calculation.DataType == "LAeqI")
            {
                //it has no weighting
                radLeq.IsEnabled = true;
                radMax.IsEnabled = true;
                radMin.IsEnabled = true;
                radLn.IsEnabled = true;
                radLE.IsEnabled = false;
                radTaktMax.IsEnabled = false;
                radLeq.Visibility = Visibility.Visible;
                radMax.Visibility = Visibility.Visible;
                radMin.Visibility = Visibility.Visible;
                radLn.Visibility = Visibility.Visible;
                radLE.Visibility = Visibility.Hidden;
                radTaktMax.Visibility = Visibility.Hidden;

                ResetTW();
                ResetFW();
                ResetTaktMax();
            }
            else if (calculation.DataType.EndsWith("eqT1") || calculation.DataType.EndsWith("eqT2"))
            {
                //Max, Min
                radLeq.IsEnabled = false;
                radMax.IsEnabled = true;
                radMin.IsEnabled = true;
                radLn.IsEnabled = false;
                radLE.IsEnabled = false;
                radTaktMax.IsEnabled = false;
                radLeq.Visibility = Visibility.Hidden;
                radMax.Visibility = Visibility.Visible;
                radMin.Visibility = Visibility.Visible;
                radLn.Visibility = Visibility.Hidden;
                radLE.Visibility = Visibility.Hidden;
                radTaktMax.Visibility = Visibility.Hidden;

                if ((bool)radLeq.IsChecked)
                {
                    radLeq.IsChecked = false;
                    ResetConfirm();
                }
                else if ((bool)radLn.IsChecked)
                {
                    radLn.IsChecked = false;
                    ResetLn();
                    ResetConfirm();
                }

                ResetTW();
                ResetFW();
                ResetTaktMax();
            }
            else if (calculation.DataType.EndsWith("Hz") || calculation.DataType.EndsWith("Hz3"))
            {
                //Leq, Max, Min, Ln
                radLeq.IsEnabled = true;
                radMax.IsEnabled = true;
                radMin.IsEnabled = true;
                radLn.IsEnabled = true;
                radLE.IsEnabled = false;
                radTaktMax.IsEnabled = false;
                radLeq.Visibility = Visibility.Visible;
                radMax.Visibility = Visibility.Visible;
                radMin.Visibility = Visibility.Visible;
                radLn.Visibility = Visibility.Visible;
                radLE.Visibility = Visibility.Hidden;
                radTaktMax.Visibility = Visibility.Hidden;

                gridFreqWeight.Visibility = Visibility.Visible;
                gridTimeWeight.Visibility = Visibility.Visible;

                ResetTaktMax();
            }
            else if (calculation.DataType.EndsWith("Peak"))
            {
                //no weighting
                radLeq.IsEnabled = false;
                radMax.IsEnabled = true;
                radMin.IsEnabled = true;
                radLn.IsEnabled = false;
                radLE.IsEnabled = false;
                radTaktMax.IsEnabled = false;
                radLeq.Visibility = Visibility.Hidden;
                radMax.Visibility = Visibility.Visible;
                radMin.Visibility = Visibility.Visible;
                radLn.Visibility = Visibility.Hidden;
                radLE.Visibility = Visibility.Hidden;
                radTaktMax.Visibility = Visibility.Hidden;

                if ((bool)radLeq.IsChecked)
                {
                    radLeq.IsChecked = false;
                    ResetConfirm();
                }
                else if ((bool)radLn.IsChecked)
                {
                    radLn.IsChecked = false;
                    ResetLn();
                    ResetConfirm();
                }

                ResetTW();
                ResetFW();
                ResetTaktMax();
            }
            else
            {
                //SPL etc (Leq not allowed)
                radLeq.IsEnabled = false;
                radMax.IsEnabled = true;
                radMin.IsEnabled = true;
                radLn.IsEnabled = true;
                radLE.IsEnabled = false;
                radLeq.Visibility = Visibility.Hidden;
                radMax.Visibility = Visibility.Visible;
                radMin.Visibility = Visibility.Visible;
                radLn.Visibility = Visibility.Visible;
                radLE.Visibility = Visibility.Hidden;
                if (Localisation.LocalisationHelper.GetCurrentCulture().Name == "de-DE" &&
                    (calculation.DataType == "LAFMax" || (calculation.DataType == "LAIMax")))
                {
                    radTaktMax.IsEnabled = true;
                    radTaktMax.Visibility = Visibility.Visible;
                }
                else
                {
                    radTaktMax.IsEnabled = false;
                    radTaktMax.Visibility = Visibility.Hidden;
                }

                if ((bool)radLeq.IsChecked)
                {
                    radLeq.IsChecked = false;
                    ResetConfirm();
                }

                else if ((bool)radLE.IsChecked)
                {
                    radLE.IsChecked = false;
                    ResetConfirm();
                }

                ResetTW();
                ResetFW();
                ResetTaktMax();

            }

            lblCalcInfo.Text = calculation.ToString();
        }

        private void treeDataType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectionChangedForlistOrTree();
        }

        /// <summary>
        /// Group nodes are `RadTreeViewItem` objects, while leaves are strings. Marking a header
        /// selection as handled keeps headers from becoming the selected item.
        /// </summary>
        private void treeDataType_PreviewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null && e.AddedItems.Count > 0 && e.AddedItems[0] is RadTreeViewItem)
                e.Handled = true;
        }

        /// <summary>
        /// Replays a stored calculation into the controls. `Reset` runs first so every control
        /// starts from its default. The data type is selected before the radios because the
        /// data-type rules reset the weightings and the Takt-max choice and uncheck hidden types.
        /// Each checked radio's handler then writes its value into the new calculation, not into
        /// the stored entry.
        /// </summary>
        private void lstSelected_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (lstSelected.SelectedItem != null)
            {
                Reset();

                var tc = (Calculation)lstSelected.SelectedItem;

                //Select DataType
                SetTreeItemSelected(tc.DataType, true);

                //Select CalcType
                switch (tc.CalcType)
                {
                    case CalculationType.Ln:
                        radLn.IsChecked = true;
                        break;
                    case CalculationType.Leq:
                        radLeq.IsChecked = true;
                        break;
                    case CalculationType.Max:
                        radMax.IsChecked = true;
                        break;
                    case CalculationType.Min:
                        radMin.IsChecked = true;
                        break;
                    case CalculationType.TaktMax:
                        radTaktMax.IsChecked = true;
                        break;
                    case CalculationType.LE:
                        radLE.IsChecked = true;
                        break;
                }

                //Select TW
                switch (tc.TimeWeighting)
                {
                    case TimeWeighting.Fast:
                        radTWF.IsChecked = true;
                        break;
                    case TimeWeighting.Slow:
                        radTWS.IsChecked = true;
                        break;
                }

                //Select FW
                switch (tc.FrequencyWeighting)
                {
                    case FrequencyWeighting.A:
                        radFWA.IsChecked = true;
                        break;
                    case FrequencyWeighting.C:
                        radFWC.IsChecked = true;
                        break;
                }

                // This comes after the calculation type because the non-Takt handlers reset the
                // interval to 3. Any value other than 3 or 5 leaves the default 3 option checked.
                if (tc.TaktMaxTime == 5)
                    radTM5.IsChecked = true;
                else if (tc.TaktMaxTime == 3)
                    radTM3.IsChecked = true;

                //Select LN
                if (tc.CalcType == CalculationType.Ln)
                {
                    // The value always goes into the number box, even for a preset percentile. The
                    // handler is then called directly because `ValueChanged` does not fire when
                    // the value is unchanged, which would leave `Ln` unset on the new calculation.
                    numLn.Value = tc.Ln;
                    numLn_ValueChanged(null, null);
                }
            }
        }

        /// <summary>
        /// True only until the first call to `numLn_ValueChanged`, which is skipped; this protects
        /// against the call made while the constructor sets the default value.
        /// </summary>
        private bool intial = true;
        /// <summary>
        /// The calculation being edited; it is null until the first `Reset` in `Page_Loaded`.
        /// </summary>
        private Calculation calculation;

        /// <summary>
        /// Null means no time weighting, so `TimeWeighting` must be nullable.
        /// </summary>
        private void radTWN_Checked(object sender, RoutedEventArgs e)
        {
            calculation.TimeWeighting = null;
            lblCalcInfo.Text = calculation.ToString();
        }

        private void radTWF_Checked(object sender, RoutedEventArgs e)
        {
            calculation.TimeWeighting = TimeWeighting.Fast;
            lblCalcInfo.Text = calculation.ToString();
        }

        private void radTWS_Checked(object sender, RoutedEventArgs e)
        {
            calculation.TimeWeighting = TimeWeighting.Slow;
            lblCalcInfo.Text = calculation.ToString();
        }

        /// <summary>
        /// Null means no frequency weighting, so `FrequencyWeighting` must be nullable.
        /// </summary>
        private void radFWN_Checked(object sender, RoutedEventArgs e)
        {
            calculation.FrequencyWeighting = null;
            lblCalcInfo.Text = calculation.ToString();
        }

        private void radFWA_Checked(object sender, RoutedEventArgs e)
        {
            calculation.FrequencyWeighting = FrequencyWeighting.A;
            lblCalcInfo.Text = calculation.ToString();
        }

        private void radFWC_Checked(object sender, RoutedEventArgs e)
        {
            calculation.FrequencyWeighting = FrequencyWeighting.C;
            lblCalcInfo.Text = calculation.ToString();
        }

        /// <summary>
        /// 3 is also the value `ResetTaktMax` restores.
        /// </summary>
        private void radTM3_Checked(object sender, RoutedEventArgs e)
        {
            calculation.TaktMaxTime = 3;
            lblCalcInfo.Text = calculation.ToString();
        }

        private void radTM5_Checked(object sender, RoutedEventArgs e)
        {
            calculation.TaktMaxTime = 5;
            lblCalcInfo.Text = calculation.ToString();
        }

        /// <summary>
        /// Does not use `sender` or `e`, so the replay code can call it with nulls. Every call
        /// after the first writes the value as a `float` (for example 50 becomes 50f) and opens the
        /// confirm step.
        /// </summary>
        private void numLn_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
        {
            if (!intial)
                if (numLn.Value.HasValue)
                {
                    calculation.Ln = (float)numLn.Value.Value;

                    expConfirm.IsEnabled = true;
                    expConfirm.IsExpanded = true;
                    expConfirm.BringIntoView();
                    lblCalcInfo.Text = calculation.ToString();
                }

            intial = false;
        }
    }
}
