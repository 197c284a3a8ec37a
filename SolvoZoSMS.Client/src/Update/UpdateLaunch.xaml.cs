using System;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.AutoUpdate.Languages;
using SolvoZo.SMS.Data;
using Microsoft.Web.WebView2.Core;

namespace SolvoZo.SMS.Update
{
	/// <summary>
	/// Window for downloading firmware files before launching Software Updater
	/// </summary>
	public partial class UpdateLaunch : Window
	{
		/// <summary>
		/// Update server address
		/// </summary>
		private readonly string server;

		/// <summary>
		/// Selected product to be updated
		/// </summary>
		private readonly SoftwareInfo software;

		/// <summary>
		/// Create instance of <see cref="UpdateLaunch"/>.
		/// </summary>
		public UpdateLaunch(string server, SoftwareInfo software)
		{
			InitializeComponent();
			this.server = server;
			this.software = software;
			// Starts in the downloading state; Update stays disabled until Finished(true) enables
			// it.
			btnUpdate.Content = "Downloading...";
			btnUpdate.IsEnabled = false;
			proInstall.IsIndeterminate = true;
			btnCancel.Content = "Cancel";
			Title = "New Update";
		}

		/// <summary>
		/// Loaded event - load relnotes into browser
		/// </summary>
		private async void Window_Loaded(object sender, RoutedEventArgs e)
		{
				try
				{
					// Awaited first so a browser initialization failure is reported by the catch
					// below.
					await webNotes.EnsureCoreWebView2Async();
					// UrlPart is appended as is and must end with its own separator, e.g. "S" and
					// "a/" give "S/a/relnotes.html".
					string url = server + "/" + software.UrlPart + "relnotes.html";
					webNotes.Source = new Uri(url);
				}
				catch (Exception ex)
				{
					MessageBox.Show($"Failed to load the browser component: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				}
		}

		/// <summary>
		/// Sets the progress bar value.
		/// </summary>
		/// <param name="percent">Percentage value to set.</param>
		public void SetProgress(int percent)
		{
			// -1 means progress is unknown; any other value is shown without clamping.
			if (percent == -1)
			{
				proInstall.IsIndeterminate = true;
				return;
			}

			proInstall.IsIndeterminate = false;
			proInstall.Value = percent;
		}

		/// <summary>
		/// Called when updates is finished.
		/// </summary>
		public void Finished(bool successful)
		{
			proInstall.Visibility = Visibility.Hidden;
			if (successful)
			{
				btnUpdate.Content = "Update";
				btnUpdate.IsEnabled = true;
			}
			else
			{
				// On failure Update stays disabled, so Cancel is the only way out.
				_ = MessageBox.Show("Error downloading updates.", "Update Error", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// Cancel closes window with dialog result false.
		/// </summary>
		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		/// <summary>
		/// Update button, so closes form as default to true.
		/// </summary>
		private void btnUpdate_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}
	}
}
