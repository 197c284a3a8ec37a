using System.Windows;
using SolvoZo.GUILibrary.Languages;

namespace SolvoZo.GUILibrary.Graphs
{
    /// <summary>
    /// Settings for BarGraph
    /// </summary>
    public partial class BarGraphSettings : BasicWindow
    {
        private BarGraph chart;
        private bool _showHighest;

        /// <summary>
        /// Gets or sets a flag indicating if the highest value should be shown in the graph
        /// </summary>
        public bool ShowHighest
        {
            get => _showHighest;
            private set => _showHighest = value;
        }

        private bool _showTone;

        /// <summary>
        /// Gets or sets a flag indicating if the selected tone should be shown in the graph
        /// </summary>
        public bool ShowTone
        {
            get => _showTone;
            private set => _showTone = value;
        }

        /// <summary>
        /// Creates settings
        /// </summary>
        /// <param name="chart">The chart to be set settings for</param>
        /// <param name="showHighest">A flag indicating if the highest value in the intrested tone set should be shown</param>
        /// <param name="showTone">A flag inidcating if the intrested tone should be shown</param>
        public BarGraphSettings(BarGraph chart, bool showHighest, bool showTone)
        {
            InitializeComponent();
            this.chart = chart;
            Title = Languages.Language.ViewSettings;
            ShowHighest = showHighest;
            ShowTone = showTone;

            chkShowHighest.Content = Languages.Language.ShowHighest;
            chkShowTone.Content = Languages.Language.ShowTone;
            grpAxis.Header = Languages.Language.AxisSettings;
            grpHighlighting.Header = Languages.Language.Highlighting;
            lblMax.Content = Languages.Language.Maximum;
            lblMin.Content = Languages.Language.Minimum;
            btnOK.Content = Languages.Language.OK;

            chkShowHighest.IsChecked = ShowHighest;
            chkShowTone.IsChecked = ShowTone;
            numMax.Value = chart.Maximum;
            numMin.Value = chart.Minimum;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Read values
            float min = (float)numMin.Value.Value;
            float max = (float)numMax.Value.Value;

            // Verify correctness of the values
            if (min > max)
            {
                // Reversed limits are swapped rather than rejected, e.g. minimum 80 and maximum 10
                // become 10 and 80.
                float temp = min;
                min = max;
                max = temp;
            }
            else if (min == max)
            {
                // Equal limits would leave the axis with no range, so both are pushed 20 apart
                // from the shared value, e.g. 50 and 50 become 30 and 70.
                min -= 20;
                max += 20;
            }

            // Set values
            chart.Minimum = min;
            chart.Maximum = max;
            // The flags change only on confirm; any other close keeps the values passed to the
            // constructor.
            ShowHighest = chkShowHighest.IsChecked.Value;
            ShowTone = chkShowTone.IsChecked.Value;

            // Close
            DialogResult = true;
            Close();
        }
    }
}
