/*
 * Collects a user's name, email and notes, and sends them with exception details as a crash
 * report. It opens after a fatal error, or from a report-a-problem entry with no exception. The OK
 * button stays disabled until the user types or a ten-second timer fires. Sending first packages
 * recent log sessions into a temp file, then posts a one-element JSON array to the configured URL;
 * if that post throws HttpRequestException, the packaged file goes through the cases client
 * instead. Any other attempt to close is cancelled and turned into a send, and errorSent lets the
 * final Close through.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Gibraltar.Agent;
using System.Threading.Tasks;
using System.Timers;
using System.ComponentModel;
using System.IO;
using Telerik.Windows.Controls;
using SolvoZo.SMS.Data;
using SolvoZo.Squid.Languages;
using System.Net.Http;
using System.Runtime.Versioning;

namespace SolvoZo.SMS.Error
{
    /// <summary>
    /// Interaction logic for FatalErrorDisplay.xaml
    /// </summary>
    public partial class FatalErrorDisplay : SmsWindow, INotifyPropertyChanged
    {
        // Setting: SMS_CRASH_REPORT_URL points the crash report at another server (see README.md).
        private static readonly string ERROR_URL = Environment.GetEnvironmentVariable("SMS_CRASH_REPORT_URL") ?? "https://crashreports.example/api/CrashReport";

		Exception exception;
        SoftwareInfo software;
		/// <summary>
		/// A System.Timers.Timer raises Elapsed on a pool thread, which is why Timer_Elapsed goes
		/// through the Dispatcher.
		/// </summary>
		Timer timer;
		/// <summary>
		/// Set just before the send's own Close, so SmsWindow_PreviewClosed stops cancelling the
		/// close.
		/// </summary>
		bool errorSent = false;
		/// <summary>
		/// Stops a second send while the first is still awaiting, for example a click followed by
		/// an attempt to close. It is not cleared afterwards.
		/// </summary>
		bool sending = false;

		string userName = "";
		string email = "";
		string notes = "";

		public event PropertyChangedEventHandler PropertyChanged;

		void OnPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public string UserName
		{
			get { return userName; }
			set { userName = value; OnPropertyChanged("UserName"); }
		}

		public string Email
		{
			get { return email; }
			set { email = value; OnPropertyChanged("Email"); }
		}

		public string Notes
		{
			get { return notes; }
			set { notes = value; OnPropertyChanged("Notes"); }
		}

		private FatalErrorDisplay(Exception ex, SoftwareInfo software)
        {
            InitializeComponent();
			// Binding to itself lets the XAML text boxes bind to UserName, Email and Notes, which
			// raise PropertyChanged.
			DataContext = this;
			exception = ex;
            this.software = software;
        }

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Title = Squid.Languages.Language.ErrorReport;
			if (exception != null)
			{
				lblTitle.Text = exception.GetType().Name + " " + Squid.Languages.Language.Error;
				lblErrorDescription.Text = Squid.Languages.Language.FatalError;
			}
			else
			{
				// A null exception means the window was opened through Show(), so it reads as a
				// problem report and logs that the user asked for it.
				lblTitle.Text = AutoUpdate.Languages.AutoUpdate.ReportAProblem;
				lblErrorDescription.Text = "";
				Logger.Information("Error.SMS", "User click Report Problem button", null);
			}

			lblNotify.Text = Squid.Languages.Language.ErrorReportMessage1;
			lblName.Text = Squid.Languages.Language.Name;
			lblEmail.Text = Squid.Languages.Language.Email;
			lblAdditionalInfo.Text = Squid.Languages.Language.ErrorReportMessage3;
			btnOk.Content = Squid.Languages.Language.OK;
			// Kept disabled until the user edits a field or the timer fires, so the form cannot be
			// sent at once by a stray click.
			btnOk.IsEnabled = false;

			txtName.Focus();

			timer = new Timer(10000);
			timer.Elapsed += Timer_Elapsed;
			timer.Start();
		}

		/// <summary>
		/// Opens the form from Report a problem, with no exception.
		/// </summary>
		public static new void Show() => Show(null);

		public static void Show(Exception ex)
		{
            var window = new FatalErrorDisplay(ex, null);
            window.ShowDialog();
        }

        public static void Show(Exception ex, SoftwareInfo software)
        {
            var window = new FatalErrorDisplay(ex, software);
            window.ShowDialog();
        }

        /// <summary>
        /// Runs both from the button and from SmsWindow_PreviewClosed, which passes null args that
        /// this method never reads.
        /// </summary>
        private async void BtnOk_Click(object sender, RoutedEventArgs e)
		{
			if (sending)
				return;
			sending = true;
			// The same string feeds the report's Time field and the temp file name. Colons become
			// dashes in the file name because Windows file names cannot contain them.
			string date = DateTime.Now.ToString("MMM d yyyy HH:mm:ss");
			string path = $"{Path.GetTempPath()}\\{date.Replace(':', '-')}_Stumble.sessionz";
			Packager packager = new Packager();
            // Packaging runs on a worker thread. Only sessions for which IsVeryRecent is true go
            // into the file, meaning those that ended within the last two days.
            await Task.Run(() => packager.SendToFile(x => x.IsVeryRecent(), false, path));

			var id = Guid.NewGuid();
			var client = new HttpClient();
			// An empty name or email is sent as "Unknown". Notes go as typed. Without a
			// SoftwareInfo the application field falls back to a fixed product name.
			var error = new
			{ 
				Id = id,
                Name = (string.IsNullOrEmpty(UserName)==true? "Unknown":UserName),
				Email = (string.IsNullOrEmpty(Email)==true? "Unknown":Email),
				Notes = notes,
				Application = software!=null ? software.Name+" "+software.Version : "QuanoVia", 
				Time = date, 
				Message = exception?.Message, 
				Type = exception?.GetType().FullName, 
				StackTrace = exception?.StackTrace
            };
			// The single report is wrapped in an array, so the request body is a JSON array with
			// one element.
			var data = Newtonsoft.Json.JsonConvert.SerializeObject(new[] { error });
			HttpResponseMessage response = null;
			try
			{
				var request = new HttpRequestMessage(HttpMethod.Post, ERROR_URL);
				request.Content = new StringContent(data, System.Text.Encoding.UTF8, System.Net.Mime.MediaTypeNames.Application.Json);
				response = await client.SendAsync(request);
			}
			catch (HttpRequestException ex)
			{
				// Only HttpRequestException reaches this path. The file written by the packager
				// above is opened read-only and handed to the cases client together with the
				// user's details.
				FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
				VerintCasesService.CasesClient.Send(id, UserName, Email, notes, exception, stream);

				Local.AddUser();
			}
			// A response with a failure status takes neither the fallback nor AddUser, but the
			// window still closes.
			if (response != null && response.IsSuccessStatusCode)
			{
				Local.AddUser();
			}
			errorSent = true;
			Close();
		}

		private void txtName_TextChanged(object sender, TextChangedEventArgs e)
		{
			btnOk.IsEnabled = true;
			timer.Stop();
		}

		private void txtEmail_TextChanged(object sender, TextChangedEventArgs e)
		{
			btnOk.IsEnabled = true;
			timer.Stop();
		}

		private void txtNotes_TextChanged(object sender, TextChangedEventArgs e)
		{
			btnOk.IsEnabled = true;
			timer.Stop();
		}

		/// <summary>
		/// Stopping first makes the timer fire once. The button change goes through the Dispatcher
		/// because this runs off the UI thread.
		/// </summary>
		private void Timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			timer.Stop();
			Dispatcher.Invoke(() =>
			{
				btnOk.IsEnabled = true;
			});
		}

		private void SmsWindow_PreviewClosed(object sender, WindowPreviewClosedEventArgs e)
		{
			if (!errorSent)
			{
				// Cancels this close and starts a send instead. Once the send sets errorSent, its
				// own Close passes through here.
				e.Cancel = true;
				BtnOk_Click(this, null);
			}
		}
	}
}
