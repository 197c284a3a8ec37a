/*
 * Opens a window that displays the page at a given URL under a given title. The static Show
 * returns right away, while ShowDialog blocks until the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Interaction logic for WebPopup.xaml
    /// </summary>
    public partial class WebPopup : BasicWindow
    {
        #region Constructor

        public WebPopup(string title, string url)
        {
            InitializeComponent();

            Title = title;
            // A relative or malformed string makes this throw, so no window is created.
            web.Source = new Uri(url);
        } 

        #endregion

        #region Events

        #region Initialization

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        #endregion

        #region Form controls

        public static void Show(string title, string url)
        {
            (new WebPopup(title, url)).Show();
        }

        public static void ShowDialog(string title, string url)
        {
            (new WebPopup(title, url)).ShowDialog();
        }

        #endregion

        #endregion
    }
}
