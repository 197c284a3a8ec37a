using System.Windows;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Delegate for Wizard return result event handler
    /// </summary>
    public delegate void WizardReturnEventHandler(object sender, WizardReturnEventArgs e);
}
