/*
 * Lets the user tick markers and removes each ticked one through a supplied async callback, then
 * closes. The constructor turns every marker into an unchecked item labelled name, short date and
 * long time, keeping the marker in Tag. The Remove handler matches ticked items back to the marker
 * list and awaits the callback one marker at a time, while Cancel closes without calling it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using SolvoZo.GUILibrary;
using SolvoZo.Betta.Data;
using SolvoZo.Squid.Languages;

namespace SolvoZo.Betta.GUI.Drawing
{
	/// <summary>
	/// Interaction logic for RemoveMarkersDialog.xaml
	/// </summary>
	public partial class RemoveMarkersDialog : BasicWindow
	{
		/// <summary>
		/// Awaited once per ticked marker; the actual removal happens inside this callback.
		/// </summary>
		private Func<Marker, Task> Remove { get; set; }

		/// <summary>
		/// Kept so ticked items can be matched back to their markers through Tag.
		/// </summary>
		private IList<Marker> Markers { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="RemoveMarkersDialog"/> class.
		/// </summary>
		/// <param name="markers">The markers.</param>
		/// <param name="method">The method.</param>
		public RemoveMarkersDialog(IList<Marker> markers, Func<Marker, Task> method)
		{
			this.InitializeComponent();

			this.Remove = method;
			this.Markers = markers;

			List<CheckedListBoxItem> items = [];
			foreach (Marker m in markers)
			{
				StringBuilder mark = new();
				mark.Append(m.Name);
				mark.Append(" - ");
				mark.Append(m.Start.ToShortDateString());
				mark.Append(' ');
				mark.Append(m.Start.ToLongTimeString());

				CheckedListBoxItem item = new(false, mark.ToString())
				{
					Tag = m
				};
				items.Add(item);
			}
			this.lstMarkers.ItemsSource = items;

			this.Title = Squid.Languages.Language.RemoveMarker;
			this.btnRemove.Content = Goldfish.Languages.Language.Remove;
			this.btnCancel.Content = Squid.Languages.Language.Cancel;
		}

		private async void btnRemove_Click(object sender, RoutedEventArgs e)
		{
			foreach (CheckedListBoxItem i in this.lstMarkers.ItemsSource)
			{
				if (i.IsChecked)
				{
					foreach (Marker m in this.Markers)
					{
						// This is a reference comparison, so only the exact object stored in Tag
						// matches.
						if ((object)m == i.Tag)
						{
							// Awaiting inside the loop runs removals one after another, so Close
							// runs only after every callback has finished.
							await this.Remove(m);
						}
					}
				}
			}
			this.Close();
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
		}
	}
}
