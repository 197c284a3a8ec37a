/*
 * Shows a modal error window whose title and description depend on the kind of exception passed
 * in, after first unwrapping one level of TargetInvocationException. Known kinds get localised
 * texts: CRException, timeouts, missing files or directories, and denied access. Any other kind is
 * marked unknown, and when the window closes that mark passes the original exception on to
 * FatalErrorDisplay, which collects a crash report.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Squid.Languages;
using SolvoZo.Localisation;
using Telerik.Windows.Controls;

namespace SolvoZo.SMS.Error
{
    /// <summary>
    /// Interaction logic for ErrorDisplay.xaml
    /// </summary>
    public partial class ErrorDisplay : SmsWindow
    {
		/// <summary>
		/// Holds the exception exactly as passed in, before any unwrapping, so the fatal report
		/// gets the full wrapper.
		/// </summary>
		Exception exception;
		bool isUnknown = false;

        public ErrorDisplay(Exception ex)
        {
            InitializeComponent();

			this.Title = Squid.Languages.Language.ErrorReport;
			exception = ex;

			btnOk.Content = Squid.Languages.Language.OK;

			// Only one level is unwrapped, so an exception wrapped twice lands in the unknown
			// branch.
			if (ex is TargetInvocationException && ex.InnerException != null)
				ex = ex.InnerException;

			if (ex is CRException)
			{
				lblTitle.Text = ((CRException)ex).Title;
				lblDescription.Text = ((CRException)ex).Description;
			}
			else if (ex is TimeoutException)
			{
				lblTitle.Text = Squid.Languages.Language.CommunicationError;
				lblDescription.Text = StringManager.GetString(ex.Message) + "\n" + Squid.Languages.Language.CommunicationErrorAdvice;
			}
			else if (ex is FileNotFoundException)
			{
				lblTitle.Text = Squid.Languages.Language.FileNotFoundError;
				lblDescription.Text = string.Format(Squid.Languages.Language.FileNotFoundErrorAdvice, ((FileNotFoundException)ex).FileName);
			}
			else if (ex is DirectoryNotFoundException)
			{
				lblTitle.Text = Squid.Languages.Language.FileNotFoundError;
				// For a directory the exception message takes the slot that the file name takes
				// for FileNotFoundException.
				lblDescription.Text = string.Format(Squid.Languages.Language.FileNotFoundErrorAdvice, ((DirectoryNotFoundException)ex).Message);
			}
			else if (ex is UnauthorizedAccessException)
			{
				lblTitle.Text = Squid.Languages.Language.UnauthorisedAccessError;
				lblDescription.Text = Squid.Languages.Language.UnauthorisedAccessErrorAdvice;
			}
			else
			{
				// Read by Window_Closed once the window has shut.
				isUnknown = true;
				lblTitle.Text = Squid.Languages.Language.UnknownError;
				lblDescription.Text = string.Format(Squid.Languages.Language.UnknownErrorDescription, ex.GetType().Name);
            }
        }

		public static void Show(Exception ex)
		{
			ErrorDisplay error = new ErrorDisplay(ex);
			error.ShowDialog();
		}

		private void BtnOk_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Runs however the window is closed, so an unknown error always leads on to the fatal
		/// report.
		/// </summary>
		private void Window_Closed(object sender, WindowClosedEventArgs e)
		{
			if (isUnknown)
				FatalErrorDisplay.Show(exception);
		}
	}
}
