using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.GUILibrary.Languages;

namespace SolvoZo.GUILibrary
{
	/// <summary>
	/// Interaction logic for ListDialog.xaml
	/// </summary>
	public partial class ListDialog:BasicWindow
	{

		/// <summary>
		/// Default constructor
		/// </summary>
		public ListDialog()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Setup the language
		/// </summary>
		/// <param name="sender">Objet</param>
		/// <param name="e">The event</param>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Button captions come from Language when the window loads, not in the constructor.
			this.btnOk.Content = Languages.Language.OK;
			this.btnCancel.Content = Languages.Language.Cancel;
		}

		/// <summary>
		/// Show the dialog
		/// </summary>
		/// <param name="message">Text message</param>
		/// <param name="caption">Dialog title</param>
		/// <param name="choices">Possibles choices</param>
		/// <returns></returns>
		public bool? ShowDialog(string message, string caption, ICollection choices)
		{
			this.label.Text = message;
			this.Title = caption;
			// Choices are added to any items already in the list, not swapped in for them.
			foreach (var choice in choices)
			{
				this.list.Items.Add(choice);
			}
			try
			{
				// A SortDescription with no property name sorts the items by their own values. If
				// the items cannot be compared, it throws InvalidOperationException, and the list
				// keeps the order of choices.
				this.list.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription());
			}
			catch (System.InvalidOperationException)
			{
				//Failed to sort
			}
			return base.ShowDialog();
		}

		/// <summary>
		/// Gets or sets the currently selected item
		/// </summary>
		/// <value>The selected item</value>
		public object SelectedItem
		{
			get { return this.list.SelectedItem; }
			set { this.list.SelectedItem = value; }
		}

		/// <summary>
		/// Gets the selected item collection
		/// </summary>
		/// <value>The selected item collection</value>
		public IList SelectedItems
		{
			// This is the list's own live selection collection, not a copy taken at close.
			get { return this.list.SelectedItems; }
		}

		/// <summary>
		/// OK handler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void BtnOk_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			this.Close();
		}

		/// <summary>
		/// Cancel handler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void BtnCancel_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

		/// <summary>
		/// Enables the OK button when something is selected
		/// </summary>
		private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// OK is enabled only while at least one entry is selected. With an empty choices
			// collection it stays disabled, so only Cancel can close the dialog.
			this.btnOk.IsEnabled = (this.list.SelectedItems.Count > 0);
		}

	}
}
