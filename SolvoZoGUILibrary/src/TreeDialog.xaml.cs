/*
 * Shows a message above a checkable tree that the caller fills with AddItem before showing the
 * dialog, then returns the names of the checked leaves. A recursive walk collects leaf headers
 * whose own state is On or that sit under an ancestor that is On, skipping duplicate names. That
 * walk runs on every check change to enable OK only when at least one leaf counts. OK stores the
 * result for CheckedItems and closes with DialogResult true, while Cancel closes with false and
 * leaves CheckedItems null. User checks expand an item, and user unchecks collapse items that have
 * children.
 */
using Telerik.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SolvoZo.GUILibrary.Languages;
using Telerik.Windows;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Interaction logic for TreeDialog.xaml
    /// </summary>
    public partial class TreeDialog : BasicWindow
    {
        #region Vars

        #region Others

        IList<string> checkedItems;
        /// <summary>
        /// True only while CheckAll runs, so tree_Checked skips auto-expanding items that are
        /// checked in code.
        /// </summary>
        bool noExpand = false;

        #endregion

        #endregion

        #region Constructor

        public TreeDialog(string message, string caption)
        {
            InitializeComponent();
            label.Text = message;
            Title = caption;
        }

        #endregion

        #region Events

        #region Initialization

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            btnOk.Content = Languages.Language.OK;
            btnCancel.Content = Languages.Language.Cancel;

            // OK starts disabled if nothing added before showing is already checked.
            btnOk.IsEnabled = GetCheckedItems().Count > 0;
        }

        #endregion

        #region Form controls

        public RadTreeViewItem AddItem(string name)
        {
            RadTreeViewItem tvwItem = new RadTreeViewItem();
            tvwItem.Header = name;
            tree.Items.Add(tvwItem);
            return tvwItem;
        }

        public RadTreeViewItem AddItem(RadTreeViewItem parent, string name)
        {
            RadTreeViewItem tvwItem = new RadTreeViewItem();
            tvwItem.Header = name;
            parent.Items.Add(tvwItem);
            return tvwItem;
        }

        public void CheckAll()
        {
            // Set before the loop so any Checked handling raised by these assignments returns
            // before expanding. It is cleared afterwards so user checks expand again. Only
            // top-level items are set here.
            noExpand = true;
            foreach (RadTreeViewItem tvwItem in tree.Items)
                tvwItem.IsChecked = true;
            noExpand = false;
        }

        public IList<string> CheckedItems
        {
            get { return checkedItems; }
        }

        private IList<string> GetCheckedItems()
        {
            List<string> result = new List<string>();
            GetCheckedItems(tree.Items, result, false);
            return result;
        }

        /// <summary>
        /// Only leaves are collected, and a parent's On state flows down through parentState. For
        /// example, a checked parent with unchecked leaves "A" and "B" yields both names. Headers
        /// are cast to string, and a name already in the list is not added again.
        /// </summary>
        private void GetCheckedItems(ItemCollection collection, List<string> checkedItems, bool parentState)
        {
            foreach (RadTreeViewItem tvwItem in collection)
            {
                if (tvwItem.Items.Count == 0)
                {
                    if (!checkedItems.Contains((string)tvwItem.Header) && (tvwItem.CheckState == System.Windows.Automation.ToggleState.On || parentState))
                        checkedItems.Add((string)tvwItem.Header);
                }
                else
                {
                    // An indeterminate parent passes down only what its ancestors passed, so its
                    // leaves count only by their own state.
                    GetCheckedItems(tvwItem.Items, checkedItems, tvwItem.CheckState == System.Windows.Automation.ToggleState.On || parentState);
                }
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // The snapshot is taken at OK, so CheckedItems reflects the final tree state.
            checkedItems = GetCheckedItems();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void tree_Checked(object sender, RadRoutedEventArgs e)
        {
            btnOk.IsEnabled = GetCheckedItems().Count > 0;

            if (noExpand)
                return;

            RadTreeViewItem item = e.OriginalSource as RadTreeViewItem;
            if ((e as RadTreeViewCheckEventArgs).IsUserInitiated)
                item.IsExpanded = true;
        }

        private void tree_Unchecked(object sender, RadRoutedEventArgs e)
        {
            btnOk.IsEnabled = GetCheckedItems().Count > 0;

            RadTreeViewItem item = e.OriginalSource as RadTreeViewItem;
            // Only items with children collapse, since collapsing a leaf has no visible effect.
            if ((e as RadTreeViewCheckEventArgs).IsUserInitiated && item.Items.Count > 0)
                item.IsExpanded = false;
        }

        #endregion

        #endregion
    }
}
