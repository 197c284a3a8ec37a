using System.Windows;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Base of the dialogs and windows of the GUI libraries (here and in 001): a plain WPF window,
    /// so Title, DialogResult, ShowDialog, SizeToContent and WindowStartupLocation are Window's.
    /// </summary>
    public class BasicWindow : Window
    {
    }
}
