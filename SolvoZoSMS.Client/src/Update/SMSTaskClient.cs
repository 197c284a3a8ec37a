using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Windows;
using SolvoZo.AutoUpdate.Languages;
using SolvoZo.SMS.Data;

namespace SolvoZo.SMS.Update
{
	/// <summary>
	/// Provides client access to the SMS running service.
	/// </summary>
	public class SMSTaskClient : IDisposable
	{
		/// <summary>
		/// SMS running service pipe stream
		/// </summary>
		private NamedPipeClientStream npcs;

		/// <summary>
		/// SMS running service input stream reader
		/// </summary>
		private StreamReader reader;

		/// <summary>
		/// SMS running service outpur stream writer
		/// </summary>
		private StreamWriter writer;

		/// <summary>
		/// Creates an instance of <see cref="SMSTaskClient"/>
		/// </summary>
		public SMSTaskClient()
		{
		}

		/// <summary>
		/// Event: fired when an install has finished
		/// </summary>
		public event EventHandler<InstallCompleteEventArgs> InstallComplete;

		/// <summary>
		/// Event: fired when a download has finished
		/// </summary>
		public event EventHandler<DownloadCompleteEventArgs> DownloadComplete;
		
		/// <summary>
		/// Event: fired when a status message from the task service is received.
		/// </summary>		
		public event EventHandler<StatusChangedEventArgs> StatusChanged;

		/// <summary>
		/// Connect to the Software Task service.
		/// </summary>
		/// <returns>True if connected</returns>
		public async Task<bool> Connect()
		{
			try
			{
				npcs = new NamedPipeClientStream(".", @"SolvoZo_SMS_Pipe", PipeDirection.InOut, PipeOptions.Asynchronous);
				await npcs.ConnectAsync(2000);
				if (!npcs.IsConnected)
				{
					npcs.Dispose();
					return false;
				}

				reader = new StreamReader(npcs);
				writer = new StreamWriter(npcs);
				return true;
			}
			catch (ArgumentException)
			{
			}
			catch (TimeoutException)
			{
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			return false;
		}

		/// <summary>
		/// Does minimum check for active products if it needs updating.
		/// </summary>
		/// <param name="software">Product to check</param>
		/// <param name="current">Currently installed version</param>
		/// <returns>True if product needs updating.</returns>
		public async Task<bool> QuickCheck(SoftwareInfo software, Version current)
		{
			try
			{
				if (npcs.IsConnected)
				{
					writer.WriteLine("QUICKCHECK=" + software.Id + ";" + current);
					writer.Flush();
					return bool.Parse(await ReadPipe());
				}
			}
			catch (IOException)
			{
			}
			catch (FormatException)
			{
			}
			return false;
		}

		/// <summary>
		/// Check for software updates for specified software
		/// </summary>
		/// <param name="software">Software to check for updates</param>
		/// <returns>True if software update available</returns>
		public async Task<bool> Check(SoftwareInfo software)
		{
			try
			{
				if (npcs.IsConnected)
				{
					writer.WriteLine("CHECK=" + software.Id);
					writer.Flush();
					bool status = bool.Parse(await ReadPipe());
					if (status)
					{
						_ = ListenForEvents();
					}

					return status;
				}
			}
			catch (IOException)
			{
			}
			catch (FormatException)
			{
			}
			return false;
		}

		/// <summary>
		/// Install supplied software
		/// </summary>
		/// <param name="software">Software to install</param>
		/// <returns>True if install successful</returns>
		public async Task<bool> Install(SoftwareInfo software)
		{
			try
			{
				if (npcs.IsConnected)
				{
					writer.WriteLine("INSTALL=" + software.Id);
					writer.Flush();
					bool status = bool.Parse(await ReadPipe());
					if (status)
					{
						_ = ListenForEvents();
					}

					return status;
				}
			}
			catch (IOException)
			{
			}
			catch (FormatException)
			{
			}
			return false;
		}

		/// <summary>
		/// Gets the last updated datetime of software.
		/// </summary>
		/// <param name="software">Software to query</param>
		/// <returns>DateTime of last update if successful, otherwise minimum value</returns>
		public async Task<DateTime> LastUpdated(SoftwareInfo software)
		{
			try
			{
				if (npcs.IsConnected)
				{
					writer.WriteLine("LASTUPDATE=" + software.Id);
					writer.Flush();
					return DateTime.ParseExact(await ReadPipe(), "O", System.Globalization.CultureInfo.CurrentCulture);
				}
			}
			catch (IOException)
			{
			}
			catch (FormatException)
			{
			}
			return DateTime.MinValue;
		}

		/// <summary>
		/// Waits for a response message from the service
		/// </summary>
		/// <returns>Message received, or empty if the pipe is closed</returns>
		private async Task<string> ReadPipe()
		{
			while (npcs != null && npcs.IsConnected)
			{
				string message = await reader.ReadLineAsync();
				if (!string.IsNullOrEmpty(message))
				{
					Console.WriteLine(message);
					return message;
				}
			}

			return "";
		}

		/// <summary>
		/// Wait for install or download events.
		/// </summary>
		private async Task ListenForEvents()
		{
			string message = await ReadPipe();
			while (!string.IsNullOrEmpty(message))
			{
				if (message.StartsWith("DOWNLOADCOMPLETE"))
				{
					bool status = bool.Parse(message[17..]);
					DownloadComplete?.Invoke(this, new DownloadCompleteEventArgs(){Successful = status });
					return;
				}

				if (message.StartsWith("INSTALLCOMPLETE"))
				{
					string[] result = message[16..].Split(';');
					bool successful = bool.Parse(result[0]);
					bool restart = bool.Parse(result[1]);
					InstallComplete?.Invoke(this, new InstallCompleteEventArgs() { Successful = successful, RestartRequired = restart });
					return;
				}
				
				if (message.StartsWith("STATUS"))
				{
					string[] result = message[7..].Split(';'); //Split message into the status & progress elements
					StatusChanged?.Invoke(this, new StatusChangedEventArgs() { Status = result[0], Progress = int.Parse(result[1]) });
				}

				message = await ReadPipe();
			}
		}

		/// <summary>
		/// Launchs the update process passing in the name of the software to be updated.
		/// </summary>
		public static void LaunchUpdater(SoftwareInfo software)
		{
			try
			{
				var update = new Process()
				{
					StartInfo = {
						WorkingDirectory = Const.SMS_PATH,
						FileName = Const.SMS_PATH + Path.DirectorySeparatorChar + "QuanoVia.exe"
					}
				};
				update.StartInfo.Arguments = "Update " + software.Id;
				update.Start();
				Environment.Exit(0);
			}
			catch (Exception)
			{
			}

			_ = MessageBox.Show(AutoUpdate.Languages.AutoUpdate.StartFailed, AutoUpdate.Languages.AutoUpdate.NewTitle);
		}

		/// <summary>
		/// Perform object clean up
		/// </summary>
		public void Dispose()
		{
			if (reader != null)
			{
				reader = null;
			}

			if (writer != null)
			{
				writer = null;
			}

			if (npcs != null)
			{
				npcs.Dispose();
				npcs = null;
			}
		}

		/// <summary>
		/// Event argument for install complete event
		/// </summary>
		public class InstallCompleteEventArgs : EventArgs
		{
			/// <summary>
			/// Gets or sets if update was successful
			/// </summary>
			public bool Successful {
				get; set; }

			/// <summary>
			/// Gets or sets if a restart is required
			/// </summary>
			public bool RestartRequired {
				get; set; }
		}

		/// <summary>
		/// Event argument for download complete event
		/// </summary>
		public class DownloadCompleteEventArgs : EventArgs
		{
			/// <summary>
			/// Gets or sets if update was successful
			/// </summary>
			public bool Successful {
				get; set; }
		}

		/// <summary>
		/// Event argument for when the task status changes
		/// </summary>
		public class StatusChangedEventArgs : EventArgs
		{
			/// <summary>
			/// Gets or sets the status text
			/// </summary>
			public string Status {
				get; set; }

			/// <summary>
			/// Gets or sets the progress value.
			/// </summary>
			public int Progress {
				get; set; }
		}
	}
}
