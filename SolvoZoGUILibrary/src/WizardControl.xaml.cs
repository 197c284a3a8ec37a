/*
 * Hosts a wizard in a frame. Init stores the first page, and the first Loaded event wraps it in a
 * WizardLauncher and navigates there. After that, the launcher's return value is kept in Result.
 * Reset walks back through the journal, and Dispose clears the journal and releases the launcher
 * and the first page.
 */
using System;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Interaction logic for WizardControl.xaml
    /// </summary>
    public partial class WizardControl : UserControl, IDisposable
    {
        /// <summary>
        /// Stays false until the wizard returns a value.
        /// </summary>
        private bool result = false;
        private PageFunction<bool>? page1;
        private WizardLauncher? wizardLauncher;

        public bool Result { get => result; }

        public WizardControl()
        {
            InitializeComponent();
        }

        public void Init(PageFunction<bool> page1)
        {
            this.page1 = page1;
        }

        private void wizardLauncher_WizardReturn(object sender, WizardReturnEventArgs e)
        {
            result = e.Result;
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Init must come before the control loads; the null check keeps a later Loaded event
            // from starting a second launcher.
            if (wizardLauncher == null && page1 != null)
            {
                wizardLauncher = new WizardLauncher(page1);
                wizardLauncher.WizardReturn += wizardLauncher_WizardReturn;
                fraPages.Navigate(wizardLauncher);
            }
        }

        public void Reset()
        {
            while (fraPages.NavigationService.CanGoBack)
            {
                fraPages.NavigationService.GoBack();
            }
        }

        public void Dispose()
        {
            // Back entries are dropped so the journal no longer holds earlier pages.
            while (fraPages.NavigationService.CanGoBack)
            {
                fraPages.NavigationService.RemoveBackEntry();
            }

            if (wizardLauncher != null)
            {
                wizardLauncher.WizardReturn -= wizardLauncher_WizardReturn;
                wizardLauncher.Dispose();
            }
            wizardLauncher = null;

            if (page1 is IDisposable disposable)
            {
                disposable.Dispose();
            }
            page1 = null;
        }
    }
}
