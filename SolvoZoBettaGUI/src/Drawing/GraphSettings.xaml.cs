/*
 * Shows a settings dialog for a GraphUI and copies the user's choices back into it. The
 * constructor fills the localised captions, sets up the combo boxes and loads every control from
 * the graph's current state. Nothing except the two line widths is written back until OK:
 * Button_Click then copies the marker flags, grid style and Y-axis scaling into the graph, redraws
 * it and closes the dialog. The line-width combos change static Graph values as soon as their
 * selection changes, and stay hidden until the user presses Ctrl+Shift+A.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Betta.Drawing;
using static SolvoZo.Betta.Drawing.Graph;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.Squid.Languages;
using Telerik.Windows.Controls;

namespace SolvoZo.Betta.GUI.Drawing
{
    public partial class GraphSettings : BasicWindow
    {
        /// <summary>
        /// The graph being edited; marker flags live on it, while grid and axis settings live on
        /// its inner graph object.
        /// </summary>
        private GraphUI graph;
        public GraphSettings(GraphUI graph)
        {
            InitializeComponent();
            this.graph = graph;

            Title = Squid.Languages.Language.ViewSettings;

            grpMarkers.Header = Goldfish.Languages.Language.Markers;
            menuShowMarkers.Content = Squid.Languages.Language.ShowUserMarkers;
            menuShowEvents.Content = Squid.Languages.Language.ShowEventMarkers;
            menuShowFlights.Content = Squid.Languages.Language.ShowFlightMarkers;
            menuShowTrigger.Content = Squid.Languages.Language.ShowTriggerMarkers;
            menuShowAudio.Content = Squid.Languages.Language.ShowAudioMarkers;

            lblGrid.Content = Squid.Languages.Language.ShowAxisGrid;
            // The order of these three items is the index mapping (0 grid, 1 strips, 2 none) used
            // both when loading and in Button_Click.
            cmbGrid.Items.Add(Squid.Languages.Language.Grid);
            cmbGrid.Items.Add(Squid.Languages.Language.Strips);
            cmbGrid.Items.Add(Squid.Languages.Language.None);

            grpAxis.Header = Squid.Languages.Language.YAxisSettings;
            lblAutoAxis.Content = Squid.Languages.Language.AxisScalingMode;
            // SelectedItem is later matched against graph.graph.AxisScaling, so these values must
            // cover every mode the graph can hold.
            cmbAutoAxis.ItemsSource = new[] { AxisScalingMode.AutoData, AxisScalingMode.AutoView, AxisScalingMode.Manual };

            lblMax.Content = Squid.Languages.Language.MaximumLevel;
            lblMin.Content = Squid.Languages.Language.MinimumLevel;

            btnOK.Content = Squid.Languages.Language.OK;

            // All four optional marker items start hidden; the mode then reveals exactly one pair,
            // events and flights in NoiseHubMode, otherwise trigger and audio, while user markers
            // always stay visible.
            menuShowEvents.Visibility = Visibility.Collapsed;
            menuShowFlights.Visibility = Visibility.Collapsed;
            menuShowTrigger.Visibility = Visibility.Collapsed;
            menuShowAudio.Visibility = Visibility.Collapsed;
            if (graph.NoiseHubMode)
            {
                menuShowEvents.Visibility = Visibility.Visible;
                menuShowFlights.Visibility = Visibility.Visible;
            }
            else
            {
                menuShowTrigger.Visibility = Visibility.Visible;
                menuShowAudio.Visibility = Visibility.Visible;
            }

            // A single CanShowMarkers flag enables or disables all five marker items together,
            // whichever of them are visible.
            menuShowEvents.IsEnabled = graph.CanShowMarkers;
            menuShowFlights.IsEnabled = graph.CanShowMarkers;
            menuShowMarkers.IsEnabled = graph.CanShowMarkers;
            menuShowAudio.IsEnabled = graph.CanShowMarkers;
            menuShowTrigger.IsEnabled = graph.CanShowMarkers;
            menuShowMarkers.IsChecked = graph.ShowUserMarkers;
            menuShowEvents.IsChecked = graph.ShowEventMarkers;
            menuShowFlights.IsChecked = graph.ShowFlightMarkers;
            menuShowTrigger.IsChecked = graph.ShowTriggerMarkers;
            menuShowAudio.IsChecked = graph.ShowAudioMarkers;

            // ShowGrid wins over ShowGridStrips when both are set, so such a graph loads as
            // "Grid", and pressing OK clears the strips flag.
            if (graph.graph.ShowGrid)
                cmbGrid.SelectedIndex = 0;
            else if (graph.graph.ShowGridStrips)
                cmbGrid.SelectedIndex = 1;
            else
                cmbGrid.SelectedIndex = 2;

            cmbAutoAxis.SelectedItem = graph.graph.AxisScaling;
            numMax.Value = graph.graph.MaximumLevel;
            numMin.Value = graph.graph.MinimumLevel;

            // Both width combos offer the same five steps from 1 to 3; the current static widths
            // are preselected only if they match one of these values.
            cmbLineThicknessO.ItemsSource = new float[] { 1, 1.5f, 2, 2.5f, 3 };
            cmbLineThicknessTH.ItemsSource = new float[] { 1, 1.5f, 2, 2.5f, 3 };
            cmbLineThicknessO.SelectedItem = Graph.LineWidthOverall;
            cmbLineThicknessTH.SelectedItem = Graph.LineWidthTimeHistory;
            // Both combos stay collapsed unless revealed by the key combination in Window_KeyUp.
            cmbLineThicknessO.Visibility = Visibility.Collapsed;
            cmbLineThicknessTH.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Enables the max/min level rows only in Manual mode, because in both auto modes the
        /// levels are not taken from the inputs.
        /// </summary>
        private void cmbAutoAxis_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AxisScalingMode mode = (AxisScalingMode)cmbAutoAxis.SelectedItem;

            switch (mode)
            {
                case AxisScalingMode.AutoData:
                case AxisScalingMode.AutoView:
                    gridMax.IsEnabled = false;
                    gridMin.IsEnabled = false;
                    break;

                case AxisScalingMode.Manual:                    
                    gridMax.IsEnabled = true;
                    gridMin.IsEnabled = true;
                    break;
            }

        }

        /// <summary>
        /// Writes every choice back to the graph, then redraws and closes; Draw runs after all
        /// properties are set, so the redraw sees the complete new state.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            graph.ShowUserMarkers = menuShowMarkers.IsChecked.Value;
            graph.ShowEventMarkers = menuShowEvents.IsChecked.Value;
            graph.ShowFlightMarkers = menuShowFlights.IsChecked.Value;
            graph.ShowTriggerMarkers = menuShowTrigger.IsChecked.Value;
            graph.ShowAudioMarkers = menuShowAudio.IsChecked.Value;

            // Any index other than 0 or 1, including no selection, is treated as "None" and clears
            // both grid flags.
            if (cmbGrid.SelectedIndex == 0)
            {
                graph.graph.ShowGrid = true;
                graph.graph.ShowGridStrips = false;
            }
            else if (cmbGrid.SelectedIndex == 1)
            {
                graph.graph.ShowGrid = false;
                graph.graph.ShowGridStrips = true;
            }
            else
            {
                graph.graph.ShowGrid = false;
                graph.graph.ShowGridStrips = false;
            }

            AxisScalingMode mode = (AxisScalingMode)cmbAutoAxis.SelectedItem;
            graph.graph.AxisScaling = mode;
            // In Manual mode the limits are put in order before saving, so the graph never
            // receives a minimum above its maximum.
            if (mode == AxisScalingMode.Manual)
            {
                float min = (float)numMin.Value.Value;
                float max = (float)numMax.Value.Value;
                if (min > max)
                {
                    // Swaps reversed limits, e.g. min 90 and max 40 are saved as 40 and 90.
                    float temp = min;
                    min = max;
                    max = temp;
                }
                else if (min == max)
                {
                    // Equal limits are widened by 20 each way, e.g. 60 and 60 become 40 and 80, so
                    // the axis keeps a non-zero span.
                    min -= 20.0f;
                    max += 20.0f;
                }
                graph.graph.MinimumLevel = min;
                graph.graph.MaximumLevel = max;
            }
            else
            {
                // In auto modes the inputs are ignored and the minimum is set to Int32.MaxValue
                // and the maximum to Int32.MinValue, an inverted pair.
                graph.graph.MinimumLevel = Int32.MaxValue;
                graph.graph.MaximumLevel = Int32.MinValue;
            }            

            graph.Draw();
            Close();
        }       

        /// <summary>
        /// Changes the static width at once, so it affects Graph drawing without OK and is not
        /// undone if the dialog is closed another way.
        /// </summary>
        private void cmbLineThicknessO_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Graph.LineWidthOverall = (float)cmbLineThicknessO.SelectedItem;
        }

        private void cmbLineThicknessTH_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Graph.LineWidthTimeHistory = (float)cmbLineThicknessTH.SelectedItem;
        }

        /// <summary>
        /// Reveals the hidden width combos when A is released while left Ctrl and left Shift are
        /// both held; right-hand modifiers do not count.
        /// </summary>
        private void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.KeyboardDevice.IsKeyDown(System.Windows.Input.Key.LeftCtrl) &&
                e.KeyboardDevice.IsKeyDown(System.Windows.Input.Key.LeftShift) &&
                e.Key == System.Windows.Input.Key.A)
            {
                cmbLineThicknessO.Visibility = Visibility.Visible;
                cmbLineThicknessTH.Visibility = Visibility.Visible;
            }
        }
    }
}
