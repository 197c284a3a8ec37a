using System;
using System.Diagnostics;
using System.Windows;
using SolvoZo.AutoUpdate.Languages;
using SolvoZo.SMS.Data;

namespace SolvoZo.SMS.Update
{
    /// <summary>
    /// Interaction logic for UpdateProgress.xaml
    /// </summary>
    public partial class UpdateProgress : Window
    {
		private bool successful = true;

        internal UpdateProgress(SoftwareInfo software)
        {
            InitializeComponent();
			Title = AutoUpdate.Languages.AutoUpdate.NewTitle;
			lblStatus.Text = "";
			btnCancel.Content = AutoUpdate.Languages.AutoUpdate.Cancel;
			btnFinish.Content = AutoUpdate.Languages.AutoUpdate.Finish;
        }

        private void UpdateProgress_Load(object sender, RoutedEventArgs e)
        {
        }

		/// <summary>
		/// Updates the status message on the progress window.
		/// </summary>
		public void SetStatus(string status)
		{
			lblStatus.Text = status;
		}

		/// <summary>
		/// When progress is finished, this closes the window if successful, otherwise enables the cancel button.
		/// </summary>
		/// <param name="successful">True if progress successful.</param>
		public void Finished(bool successful)
		{
			if (successful)
			{
				DialogResult = true;
				Close();
			}
			else
			{
				this.successful = successful;
				proInstall.IsIndeterminate = false;
				proInstall.Value = 0;
				btnFinish.IsEnabled = false;
				btnCancel.IsEnabled = true;
			}
		}

		/// <summary>
		/// Cancel button clicked, so close updater
		/// </summary>
		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			if (!successful)
			{
				try
				{
					Process.Start(new ProcessStartInfo("https://www.northwind.example/software/") { UseShellExecute = true });
				}
				catch(Exception)
				{
				}
			}
			DialogResult = false;
			Close();
		}

		/// <summary>
		/// Finish button clicked, so close updater
		/// </summary>
		private void btnFinish_Click(object sender, RoutedEventArgs e)
		{
            DialogResult = true;
            Close();
        }
    }
}
