using System;
using System.Collections.Generic;

// Test stand-ins for the WPF parts of 001's AddReport.cs, which the tests compile in as a linked
// file (WPF does not run here): its base window and the controls its XAML names.
namespace System.Windows.Controls
{
}

namespace SolvoZo.Betta.GUI.Report
{
    public enum Visibility { Visible, Collapsed }

    public class RoutedEventArgs : EventArgs
    {
    }

    public class Control
    {
        public object Content;
        public string Text;
        public bool IsEnabled;
        public Visibility Visibility;
        public List<object> Items = new List<object>();
        public object SelectedItem;
        public int SelectedIndex;
    }

    public class BasicWindow
    {
        public string Title;
        public bool? DialogResult;

        public void Close()
        {
        }
    }

    public partial class AddReport
    {
        private readonly Control btnOK = new(), btnCancel = new(), label1 = new(), label2 = new(), label3 = new(), lblDetails = new(),
            txtName = new(), txtDescription = new(), txtDetails = new(), cmbCategory = new();

        private void InitializeComponent()
        {
        }
    }
}
