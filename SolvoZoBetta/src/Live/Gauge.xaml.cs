/*
 * Shows one live acoustic value as a label, a one-decimal number and a needle. The Data setter
 * stores the value in the base class and then updates all three controls on the UI thread.
 */
using SolvoZo.Betta.Data;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.Betta.Live
{
    /// <summary>
    /// Interaction logic for Gauge.xaml
    /// </summary>
    public partial class Gauge : LiveDataDisplay
    {
        public Gauge()
        {
            InitializeComponent();
        }

        public override AcousticValue Data
        {
            get
            {
                return base.Data;
            }
            set
            {
                base.Data = value;

                // Invoke runs the update synchronously on the control's dispatcher thread, so the
                // controls are only touched there and the caller waits until they change.
                this.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // Every uppercase K in the name becomes lowercase, and the units follow in
                        // parentheses.
                        lblType.Content = Data.Name.Replace("K", "k") + " (" + Data.Units + ")";
                        // The format "0.0" rounds to one decimal place, so 3.46 shows as 3.5.
                        lblValue.Content = ValueHelper.ToSingle(Data).ToString("0.0");
                        needle.Value = ValueHelper.ToSingle(Data);
                    }
                    catch (NullReferenceException) { }
                });
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Returns a fresh Gauge, so an existing display can create another of its own type.
        /// </summary>
        public override LiveDataDisplay Create()
        {
            return new Gauge();
        }
    }
}
