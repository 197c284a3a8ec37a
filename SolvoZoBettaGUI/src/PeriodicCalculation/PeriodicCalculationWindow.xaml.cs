/*
 * Hosts the periodic calculation wizard control pcw. Every constructor overload first chains to
 * the parameterless one for InitializeComponent, title and icon, then passes the core and any
 * measurements and type lists to the matching pcw.Init overload. Closing is refused while pcw
 * reports that it cannot close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using SolvoZo.Betta.Data;
using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Betta.GUI.PeriodicCalculation
{
    public partial class PeriodicCalculationWindow
    {
        public PeriodicCalculationWindow()
        {
            this.InitializeComponent();

            Title = Goldfish.Languages.Language.PeriodicCalculationWizard;
            //set header icon
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(GUILibrary.Resources.ImageManager.GetPath("window")));
        }

        /// <summary>
        /// Chaining to this() first ensures pcw exists before Init is called.
        /// </summary>
        public PeriodicCalculationWindow(Core core)
            : this()
        {
            this.pcw.Init(core);
        }

        public PeriodicCalculationWindow(MeasurementBase measurement, Core core)
            : this()
        {
            // A single measurement is wrapped in a one-element array so the list-based Init can be
            // reused.
            this.pcw.Init(new MeasurementBase[] { measurement }, core);
        }

        public PeriodicCalculationWindow(IList<MeasurementBase> measurements, Core core) : this()
        {
            this.pcw.Init(measurements, core);
        }

        public PeriodicCalculationWindow(IList<MeasurementBase> measurements, Core core, List<string> availableTHTypes,List<string> availableOctTHTypes)
            : this()
        {
            this.pcw.Init(measurements, core, availableTHTypes, availableOctTHTypes);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            GUILibrary.Helper.GlassHelper.AllGlass(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // don't let window close while the wizard is busy
            if (this.pcw.CanClose == false) e.Cancel = true;
        }
    }
}
