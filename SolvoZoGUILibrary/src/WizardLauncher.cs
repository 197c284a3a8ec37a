/*
 * A page function that forwards navigation to a given first page and turns that page's Return
 * event into a WizardReturn event carrying its bool result. Dispose unhooks the page and lets the
 * launcher leave the journal.
 */
using System;
using System.Windows.Navigation;

namespace SolvoZo.GUILibrary
{
    public class WizardLauncher : PageFunction<bool>, IDisposable
    {
        public event WizardReturnEventHandler? WizardReturn;

        private PageFunction<bool>? page1;

        public WizardLauncher(PageFunction<bool> page1)
        {
            this.page1 = page1;
        }

        protected override void Start()
        {
            base.Start();
            // KeepAlive keeps this same instance in the navigation journal, so its WizardReturn
            // subscribers are still attached when the page returns.
            KeepAlive = true;
            page1!.Return += wizardPage_Return;
            NavigationService.Navigate(page1);
        }

        public void wizardPage_Return(object sender, ReturnEventArgs<bool> e)
        {
            if (WizardReturn != null)
            {
                WizardReturn(this, new WizardReturnEventArgs(e.Result));
            }
        }

        public void Dispose()
        {
            page1!.Return -= wizardPage_Return;
            page1 = null;
            KeepAlive = false;
        }
    }

    public class WizardReturnEventArgs
    {
        private bool result;

        public WizardReturnEventArgs(bool result)
        {
            this.result = result;
        }

        public bool Result
        {
            get { return result; }
        }
    }
}
