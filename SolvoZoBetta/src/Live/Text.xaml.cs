/*
 * Shows one live acoustic value in a WPF control, refreshing its caption and number text each time
 * Data is assigned.
 */
using SolvoZo.Betta.Data;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Squid.Languages;

namespace SolvoZo.Betta.Live {
    /// <summary>
    /// Interaction logic for Text.xaml
    /// </summary>
    public partial class Text : LiveDataDisplay
    {
        public Text()
        {
            InitializeComponent();
        }

        public override AcousticValue Data
        {
            get => base.Data;
            set
            {
                base.Data = value;
                // Label updates go through Dispatcher.Invoke so they run on the control's thread,
                // and the setter blocks until they finish.
                Dispatcher.Invoke(() =>
                {
                    this.lblType.Content = this.Data.Name+" "+ this.Data.Units;
                    string sVal="---";
					// NaN keeps the "---" placeholder; otherwise the value shows with one decimal
					// place, e.g. 42.36 becomes 42.4.
					if (!float.IsNaN((this.Data.ToSingle())))
                    {
                         sVal = this.Data.ToSingle().ToString("0.0");
                    }

                    if (Overload)
                    {
                        sVal += " "+SolvoZo.Squid.Languages.Language.OverloadOL;
                    }
					lblValue.Text = sVal;
                });
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
        public override LiveDataDisplay Create() => new Text();

    }
}
