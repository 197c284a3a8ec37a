/*
 * Window that charts date-value series for one instrument. The constructor keeps the core and
 * instrument name, binds an observable collection as the chart's series source, and changes one
 * chart stripe brush when the dark theme is on.
 */
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Graphs;
using SolvoZo.GUILibrary.Helper;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace SolvoZo.Betta.GUI.Instrument
{
    /// <summary>
    /// Interaction logic for AuditStoreAnalysis.xaml
    /// </summary>
    public partial class AuditStoreAnalysis : BasicWindow
    {
        #region private members

        private Core core;
        private string instrument;
        private ObservableCollection<DateValueSeriesItem> graphData;

        #endregion

        #region constructor

        public AuditStoreAnalysis(Core core, string instrument)
        {
            InitializeComponent();
            this.core = core;
            this.instrument = instrument;
            graphData = new ObservableCollection<DateValueSeriesItem>();
            // The same collection instance is handed to serieProvider, so the window's code
            // changes the chart's data by changing graphData.
            serieProvider.Source = graphData;

            if (SolvoZo.GUILibrary.Helper.ThemeHelper.IsDarkTheme() == true)
            {
                // Under the dark theme the first Y stripe brush is swapped for a fixed solid
                // color. Removing it before inserting at index 0 keeps the number and order of the
                // stripe brushes.
                this.radChart1.Grid.YStripeBrushes.RemoveAt(0);
                this.radChart1.Grid.YStripeBrushes.Insert(0, new SolidColorBrush(Color.FromRgb(0, 21, 41)));

            }
        }

        #endregion

        #region events

        private async void btnAbnormal_Click(object sender, RoutedEventArgs e)
        {



        }
        private void btnShutdown_Click(object sender, RoutedEventArgs e)
        {
        }
        private async void btnUptime_Click(object sender, RoutedEventArgs e)
        {
        }
        private async void btnException_Click(object sender, RoutedEventArgs e)
        {

        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
        #endregion
    }
}
