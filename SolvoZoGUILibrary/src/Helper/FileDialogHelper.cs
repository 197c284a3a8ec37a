/*
 * Builds Telerik open and save file dialogs owned by the window that contains a given element,
 * with folder, filter and file name preset. Save dialogs also get event handlers. On load, the
 * dialog's ExplorerControl is found and kept in a static field. A double-click on a shortcut then
 * moves that explorer to the shortcut's target. On close, the handlers are removed and the field
 * is cleared. Open dialogs instead resolve shortcuts through DereferenceLinks.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.FileDialogs;

namespace SolvoZo.GUILibrary.Helper
{
    public static class FileDialogHelper
    {
        /// <summary>
        /// Shared by all save dialogs from this class; a save dialog's Loaded handler sets it and
        /// its Closed handler resets it to null.
        /// </summary>
        private static ExplorerControl? explorerControl;

        public static RadSaveFileDialog CreateSaveFileDialog(DependencyObject owner, string initailDir, string defaultExt, string filter, int filterIndex = 1, string filename = "")
        {
            // If the owner is not itself a Window, the nearest ancestor Window is used; the result
            // can still be null when no Window encloses the element.
            Window? parent = owner as Window;
            parent ??= WindowHelper.GetParent(owner);

            RadSaveFileDialog dialog = new RadSaveFileDialog();
            dialog.LoadDrivesInBackground = true;
            dialog.Owner = parent!;
            dialog.InitialDirectory = initailDir;
            dialog.DefaultExt = defaultExt;
            dialog.Filter = filter;
            dialog.FilterIndex = filterIndex;
            dialog.FileName = filename;

            // These handlers are removed again in SaveFileDialog_Closed, so the dialog drops its
            // links to this static class when it closes.
            dialog.Loaded += SaveFileDialog_Loaded;
            dialog.PreviewMouseDoubleClick += SaveFileDialog_PreviewMouseDoubleClick;
            dialog.Closed += SaveFileDialog_Closed;

            return dialog;
        }

        public static RadOpenFileDialog CreateOpenFileDialog(DependencyObject owner, string initailDir, string defaultExt, string filter, int filterIndex = 1, string filename = "", bool multiselect = false)
        {
            Window? parent = owner as Window;
            parent ??= WindowHelper.GetParent(owner);

            RadOpenFileDialog dialog = new RadOpenFileDialog();
            dialog.LoadDrivesInBackground = true;
            dialog.DereferenceLinks = true;
            dialog.Owner = parent!;
            dialog.InitialDirectory = initailDir;
            dialog.DefaultExt = defaultExt;
            dialog.Filter = filter;
            dialog.FilterIndex = filterIndex;
            dialog.FileName = filename;
            dialog.Multiselect = multiselect;

            return dialog;
        }

        private static void SaveFileDialog_Loaded(object sender, RoutedEventArgs e)
        {
            RadSaveFileDialog senderControl = (RadSaveFileDialog)sender;
            explorerControl = senderControl.ChildrenOfType<ExplorerControl>().FirstOrDefault();
        }

        private static void SaveFileDialog_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Does nothing until Loaded has found the explorer control.
            if (explorerControl == null)
            {
                return;
            }

            FrameworkElement? fe = e.OriginalSource as FrameworkElement;
            if (fe != null)
            {
                FileInfoWrapper? item = fe.DataContext as FileInfoWrapper;
                // Only shortcut items are redirected; marking the event handled stops the dialog's
                // own double-click handling for that item.
                if (item != null && item.IsShortcut)
                {
                    explorerControl.CurrentDirectoryPath = item.ShortcutLocation;
                    e.Handled = true;
                }
            }
        }

        private static void SaveFileDialog_Closed(object? sender, WindowClosedEventArgs e)
        {
            RadSaveFileDialog self = (RadSaveFileDialog)sender!;
            self.Loaded -= SaveFileDialog_Loaded;
            self.PreviewMouseDoubleClick -= SaveFileDialog_PreviewMouseDoubleClick;
            self.Closed -= SaveFileDialog_Closed;
            explorerControl = null;
        }
    }
}
