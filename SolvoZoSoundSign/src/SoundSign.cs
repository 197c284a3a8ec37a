/*
 * Shows logged sound-level data as a graph and lets the user start, inspect and download a USB
 * logger through the `CR203` and `SiUSBXp` calls. Downloading writes a CSV file into `DATA_PATH`;
 * `OpenFile` parses that same layout back into a series and trigger-level annotation on `graph`.
 * The Location and Notes text boxes are editable, and `SaveFile` writes edits back into the open
 * file, rewriting only those two quoted fields. `currentFile` and `locationNotesChanged` are
 * shared by every load, save and close path. Settings such as help visibility and window placement
 * are restored in the constructor and stored on closing through `formState`.
 */
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GUI.Drawing;
using SolvoZo.SMS;
using SolvoZo.SMS.Data;
using SolvoZo.SMS.Error;
using SolvoZo.SMS.Update;
using SolvoZo.SoundSign.Languages;
using SolvoZo.SoundSign.Properties;
using SolvoZo.Squid.Languages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using Brushes = System.Windows.Media.Brushes;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;

namespace SolvoZo.SoundSign
{
	internal partial class SoundSign : Form
	{
		/// <summary>
		/// Default identity of the program. It is registered with `SMSManager` and is used as
		/// `softwareInfo` when `GetSoftwareInfo` returns null.
		/// </summary>
		internal static readonly SoftwareInfo SOFTWARE_INFO = new SoftwareInfo
		{
			Name = "SafeEar",
			Executable = "SafeEar.exe",
			InstallPath = Application.StartupPath,
			HasExtraJobs = false,
			Actions = new ExtraAction[] { }
		};
		
		/// <summary>
		/// Per-user data folder under roaming application data. It ends with a directory separator,
		/// so the download code can append a file name directly.
		/// </summary>
		public static readonly string DATA_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + @"Contoso Meters" + Path.DirectorySeparatorChar + @"ContosoSafeEar" + Path.DirectorySeparatorChar;

		/// <summary>
		/// Field separator for every CSV read and written. It becomes ';' in cultures whose decimal
		/// separator is ',', because a level such as 72,5 would otherwise split into two fields.
		/// </summary>
		private char csvSeparator = ',';
		/// <summary>
		/// Path of the file shown in the graph, or null when none is loaded. `SaveFile` does
		/// nothing while it is null.
		/// </summary>
		private string currentFile;
		/// <summary>
		/// Set by either text box's TextChanged. It is reset after a load or close, so only user
		/// edits trigger a rewrite in `SaveFile`.
		/// </summary>
		private bool locationNotesChanged;
		private FormStateStore formState;
		private GraphUI graph;
		private ScrollBar scrPan;
		private SoftwareInfo softwareInfo;


		public SoundSign()
		{
			InitializeComponent();
			// Subscribed after `InitializeComponent` wired `SoundSign_FormClosing`, so settings
			// are saved and pending edits written before the graph and host are disposed.
			FormClosing += SoundSign_FormClosing1;
			ResizeEnd += SoundSign_ResizeEnd;
			// Resize covers maximize and restore, and ResizeEnd covers the end of a drag. Both
			// re-center the start buttons.
			Resize += SoundSign_Resize;

			// Apply language and branding
			fToolStripMenuItem.Text = Language.File;
			openToolStripMenuItem.Text = Language.Open;
			saveAsToolStripMenuItem.Text = Language.SaveAs;
			exitToolStripMenuItem.Text = Language.Exit;
			connectToolStripMenuItem.Text = Language.Connect;
			startLoggingToolStripMenuItem.Text = SSLanguage.StartLogger;
			downloadToolStripMenuItem.Text = Language.Download;
			configureToolStripMenuItem.Text = SSLanguage.Information;
			helpToolStripMenuItem.Text = Language.Help;
			onlineHelpToolStripMenuItem.Text = SSLanguage.OnlineHelp;
			helpToolStripMenuItem1.Text = SSLanguage.ShowHelp;
			aboutToolStripMenuItem.Text = Language.About;
			btnStartLogger.Text = string.Format("{0}{1}", "   ", SSLanguage.StartLogger);
			button1.Text = string.Format("{0}{1}", "   ", Language.Download);
			button2.Text = "\n" + Language.OpenFile;
			lblLocation.Text = Language.Location;
			lblNotes.Text = Language.Notes;
			lblGraphHelp.Text = SSLanguage.GraphHelpText;
			label1.Text = SSLanguage.ZoomIn;
			label2.Text = SSLanguage.ZoomOut;
			label3.Text = SSLanguage.Select;
			label4.Text = SSLanguage.Menu;
			label5.Text = SSLanguage.Pan;
			toolTip.ToolTipTitle = Language.Help;
			fToolStripMenuItem.ToolTipText = SSLanguage.FileTooltip;
			openToolStripMenuItem.ToolTipText = SSLanguage.OpenTooltip;
			saveAsToolStripMenuItem.ToolTipText = SSLanguage.SaveAsTooltip;
			exitToolStripMenuItem.ToolTipText = BrandingHelper.Rebrand(SSLanguage.ExitTooltip);
			connectToolStripMenuItem.ToolTipText = SSLanguage.ConnectTooltip;
			startLoggingToolStripMenuItem.ToolTipText = SSLanguage.StartTooltip;
			downloadToolStripMenuItem.ToolTipText = SSLanguage.DownloadTooltip;
			configureToolStripMenuItem.ToolTipText = SSLanguage.InformationTooltip;
			helpToolStripMenuItem.ToolTipText = SSLanguage.HelpTooltip;
			onlineHelpToolStripMenuItem.ToolTipText = BrandingHelper.Rebrand(SSLanguage.OnlineHelpTooltip);
			helpToolStripMenuItem1.ToolTipText = SSLanguage.ShowHelpTooltip;
			aboutToolStripMenuItem.ToolTipText = BrandingHelper.Rebrand(SSLanguage.AboutTooltip);
			toolTip.SetToolTip(txtLocation, BrandingHelper.Rebrand(SSLanguage.LocationTooltip1));
			toolTip.SetToolTip(txtNotes, SSLanguage.NotesTooltip1);
			toolTip.SetToolTip(btnStartLogger, SSLanguage.StartButtonTooltip);
			toolTip.SetToolTip(button1, SSLanguage.DownloadTooltip);
			toolTip.SetToolTip(button2, SSLanguage.OpenTooltip);

			this.Text = SOFTWARE_INFO.Name;
			this.Icon = Resources.icon;

			// Load CSV settings
			if (System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
			{
				// Must be set before any file is opened or written, because `OpenFile` and the
				// download writer both split and join on it.
				csvSeparator = ';';
			}

			// Create the data folder if it does not exist
			if (!Directory.Exists(DATA_PATH))
			{
				Directory.CreateDirectory(DATA_PATH);
			}

			locationNotesChanged = false;

			// Set up graph
			graph = new GraphUI();
			// The WPF graph and a horizontal scroll bar sit in a `DockPanel` hosted by `ehGraph`.
			// The scroll bar is added first with Dock=Bottom, so `LastChildFill` gives the
			// remaining space to the graph.
			graph.SimpleMode = true;
			graph.Title = this.Text;
			graph.ZoomPanChanged += Graph_ZoomPanChanged;
			graph.Margin = new System.Windows.Thickness(5, 0, 0, 0);

			// Set up scroll bar
			scrPan = new ScrollBar();
			scrPan.Orientation = System.Windows.Controls.Orientation.Horizontal;
			scrPan.Scroll += ScrPan_Scroll;
			scrPan.SetValue(System.Windows.Controls.DockPanel.DockProperty, System.Windows.Controls.Dock.Bottom);

			System.Windows.Controls.DockPanel panel = new System.Windows.Controls.DockPanel();
			panel.Background = Brushes.White;
			panel.LastChildFill = true;
			panel.Children.Add(scrPan);
			panel.Children.Add(graph);

			ehGraph.Child = panel;

			// Dialogs
			openFileDialog.DefaultExt = "csv";
			openFileDialog.Filter = "CSV Files (*.csv)|*.csv";
			openFileDialog.InitialDirectory = DATA_PATH;
			saveFileDialog.DefaultExt = "csv";
			saveFileDialog.Filter = "CSV Files (*.csv)|*.csv";
			saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

			// Load program settings
			formState = new FormStateStore(SOFTWARE_INFO.Name, DATA_PATH);
			// The restore below stops at the first missing key or bad value. For example, if "X"
			// is absent, ShowHelp and WindowState are already applied and only the location keeps
			// its default. Setting Checked here also raises
			// `helpToolStripMenuItem1_CheckedChanged` when the value changes.
			formState.Load();

			try
			{
				helpToolStripMenuItem1.Checked = bool.Parse(formState.State["ShowHelp"]);
				this.WindowState = (FormWindowState)Enum.Parse(typeof(FormWindowState), formState.State["WindowState"]);

				// Don't restore if minimized
				if (this.WindowState == FormWindowState.Minimized)
				{
					this.WindowState = FormWindowState.Normal;
				}

				this.Location = new System.Drawing.Point(int.Parse(formState.State["X"]), int.Parse(formState.State["Y"]));
			}
			catch (KeyNotFoundException)
			{
				// Just use default values
			}
			catch (ArgumentException)
			{
				// Just use default values
			}
			catch (FormatException)
			{
				// Just use default values
			}

			// Get info from SMS
			SMSManager.Register(SOFTWARE_INFO);
			// The returned info, or the fallback, names the Save As file and is passed to the
			// update checks.
			softwareInfo = SMSManager.GetSoftwareInfo(SOFTWARE_INFO);
			
			// Fallback if SMS fails
			if (softwareInfo == null)
			{
				softwareInfo = SOFTWARE_INFO;
			}
		}

		
		private void SoundSign_FormClosing1(object sender, FormClosingEventArgs e)
		{
			// Runs after `SoundSign_FormClosing`, so `CloseFile` has already used the graph.
			graph?.Dispose();
			ehGraph?.Dispose();
		}

		private void SoundSign_Resize(object? sender, EventArgs e)
		{
			// Minimized is skipped, so the buttons are positioned only for sizes the user can see.
			if (this.WindowState == FormWindowState.Maximized || this.WindowState == FormWindowState.Normal)
			{
				this.SuspendLayout();
				CenterButton();
				this.ResumeLayout();
			}
		}

		private void SoundSign_ResizeEnd(object? sender, EventArgs e)
		{
			CenterButton();
		}

		/// <summary>
		/// Event handler for opening the program
		/// </summary>
		private void Form1_Load(object? sender, EventArgs e)
		{
			// Starts with no file: the graph is cleared and disabled, and the centered button
			// panel offers Open, Start and Download.
			currentFile = null;
			graph.Clear();
			ehGraph.Enabled = false;
			
			locationNotesChanged = false;
			pnlButtons.Visible = true;
			CenterButton();
		}

		/// <summary>
		/// Reads the layout the download code writes: a header and value row (name, serial, start,
		/// interval, trigger), a blank line, then Location and Notes blocks of header, quoted text
		/// and blank line. A data header follows, then rows of time and level. Only the level
		/// column of each data row is read; sample times come from the start time and interval.
		/// </summary>
		private void OpenFile(string file)
		{
			try
			{
				using (StreamReader sr = File.OpenText(file))
				{
					// Name, Serial, Start Time, Interval, Trigger Level
					sr.ReadLine();
					string[] parts = sr.ReadLine().Split(csvSeparator);
					// Start time and numbers are parsed with the current culture, matching how the
					// download code wrote them.
					DateTime start = DateTime.Parse(parts[2]);
					int intervalSeconds = int.Parse(parts[3]);
					float triggerLevel = float.Parse(parts[4]);
					sr.ReadLine();

					// Location
					sr.ReadLine();
					string quoted = sr.ReadLine();
					// A quoted field may span several lines and ends at the first line ending in a
					// quote after the opening one. The KeyPress handlers block quote characters so a
					// user cannot end the field early.
					while (quoted.Length < 2 || !quoted.EndsWith('\"'))
					{
						string line = sr.ReadLine();
						if (line == null)
						{
							throw new FormatException();
						}
						quoted = quoted + Environment.NewLine + line;
					}
					// Strips the surrounding quotes. For example, a first line `"Room` and a next
					// line `B"` join into `"Room` + newline + `B"`, which yields `Room` + newline
					// + `B`. A line holding a single quote is only the opening quote, which is why
					// `Length < 2` keeps reading.
					txtLocation.Text = quoted.Substring(1, quoted.Length - 2);
					sr.ReadLine();

					// Notes
					sr.ReadLine();
					quoted = sr.ReadLine();
					while (quoted.Length < 2 || !quoted.EndsWith('\"'))
					{
						string line = sr.ReadLine();
						if (line == null)
						{
							throw new FormatException();
						}
						quoted = quoted + Environment.NewLine + line;
					}
					// Assigning both text boxes raises their TextChanged handlers.
					// `locationNotesChanged` is therefore cleared again only at the end of a
					// successful load.
					txtNotes.Text = quoted.Substring(1, quoted.Length - 2);
					sr.ReadLine();

					// Data
					sr.ReadLine();
					List<float> data = new List<float>();
					while (!sr.EndOfStream)
					{
						string[] parts2 = sr.ReadLine().Split(csvSeparator);
						float level = float.Parse(parts2[1]);
						data.Add(level);
					}
					TimeHistorySeries series = new TimeHistorySeries(Language.LASdB, GraphLineStyle.SolidLine, 2f, System.Drawing.Color.DarkBlue, GraphApproximationType.Leq, GraphRecalculationType.Leq, null);
					// The block gets the reciprocal of the interval. For example, a 60 s interval
					// is passed as 1/60.
					series.AddBlock(start, 1.0 / intervalSeconds, data);
					graph.Clear();
					graph.Series.Add(series);
					graph.Annotations.Clear();
					graph.Annotations.Add(new LevelAnnotation(triggerLevel, System.Drawing.Color.DarkOrange, SSLanguage.TriggerLevel));

					// Picks the fixed vertical range from the trigger level. For example, 85 gives
					// 60 to 120 and 75 gives 30 to 80.
					if (triggerLevel >= 80)
					{
						graph.OverrideAxis(60, 120);
					}
					else
					{
						graph.OverrideAxis(30, 80);
					}

					graph.Draw();
					// These state changes happen only after the graph has drawn. If any listed
					// exception occurs earlier, the method returns without them and without a
					// message.
					currentFile = file;
					ehGraph.Enabled = true;
					pnlButtons.Visible = false;
					locationNotesChanged = false;
				}
			}
			catch (IOException ex)
			{
				
			}
			catch (UnauthorizedAccessException ex)
			{
				
			}
			catch (ArgumentException ex)
			{
				
			}
			catch (FormatException ex)
			{
				
			}
			catch (IndexOutOfRangeException ex)
			{
				// File is corrupt
				
			}
		}

		/// <summary>
		/// Writes pending Location and Notes edits before dropping the file. Every open, download
		/// and close path calls this first, so edits are not lost when another file replaces the
		/// current one.
		/// </summary>
		private void CloseFile()
		{
			SaveFile();
			currentFile = null;
			graph.Clear();
			ehGraph.Enabled = false;
			
			locationNotesChanged = false;
		}

		/// <summary>
		/// Rebuilds the file into a copy with a "~" suffix. It copies the first four lines, skips
		/// the old quoted Location and writes the new one, copies the blank and Notes header lines,
		/// then replaces Notes the same way and copies the rest unchanged. Finally the copy
		/// overwrites the original and is deleted.
		/// </summary>
		private void SaveFile()
		{
			// Save?
			if (currentFile != null && locationNotesChanged)
			{
				try
				{
					using (StreamReader input = File.OpenText(currentFile))
					{
						using (StreamWriter output = File.CreateText(currentFile + "~"))
						{
							output.WriteLine(input.ReadLine());
							output.WriteLine(input.ReadLine());
							output.WriteLine(input.ReadLine());
							output.WriteLine(input.ReadLine());

							string next = input.ReadLine();
							// A line that is only a quote opens a multi-line field and already
							// ends with a quote. It is skipped first, so the loop below looks for
							// the closing line.
							if (next == "\"") next = input.ReadLine();
							while (!next.EndsWith('\"'))
							{
								next = input.ReadLine();
							}
							output.WriteLine("\"" + txtLocation.Text + "\"");
							output.WriteLine(input.ReadLine());
							output.WriteLine(input.ReadLine());

							next = input.ReadLine();
							if (next == "\"") next = input.ReadLine();
							while (!next.EndsWith('\"'))
							{
								next = input.ReadLine();
							}
							output.WriteLine("\"" + txtNotes.Text + "\"");

							while (!input.EndOfStream)
							{
								output.WriteLine(input.ReadLine());
							}
						}
					}
					// The original is replaced only after both streams have been closed by the
					// using blocks.
					File.Copy(currentFile + "~", currentFile, true);
					File.Delete(currentFile + "~");
				}
				catch (IOException)
				{
					
				}
				catch (UnauthorizedAccessException)
				{
					
				}
				catch (ArgumentException)
				{
					
				}
				catch (ObjectDisposedException)
				{
					
				}
			}
		}

		private string FindLastFile()
		{
			DateTime latest = new DateTime();
			string latestFile = null;

			try
			{
				string[] dataFiles = Directory.GetFiles(DATA_PATH, "*.csv", SearchOption.TopDirectoryOnly);

				foreach (string dataFile in dataFiles)
				{
					FileInfo fileInfo = new FileInfo(dataFile);

					if (fileInfo.LastWriteTime > latest)
					{
						latest = fileInfo.LastWriteTime;
						latestFile = dataFile;
					}
				}
			}
			catch (IOException)
			{
				// No data
				
			}
			catch (UnauthorizedAccessException)
			{
				
			}
			catch (ArgumentException)
			{
				
			}

			return latestFile;
		}

		private void startLoggingToolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				// Requires exactly one listed device, which is then opened as index 0. No device
				// or several both show the same error.
				if (SiUSBXp.ListDevices().Length == 1)
				{
					try
					{
						CR203 logger = new CR203();
						logger.Open(0);
						logger.ReadConfiguration();

						// A logger holding unread data is not reconfigured. The user is warned
						// instead of being shown the start dialog.
						if (logger.UnreadData)
						{
							MessageBox.Show(SSLanguage.UnreadDataError, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						}
						else
						{
							StartLogger form = new StartLogger(logger, helpToolStripMenuItem1.Checked);
							form.ShowDialog();
							logger.Close();

							// After the dialog closes, the logger state picks the message. Normal,
							// or a delayed start with offset 1, reports running at once. Any other
							// delayed start reports its start time of day. Other states show
							// nothing.
							if (logger.State == CR203.LoggerState.Normal || (logger.State == CR203.LoggerState.DelayStart && logger.StartTimeOffset == 1))
							{
								StartPopup.ShowD(SSLanguage.RunningText1);
							}
							else if (logger.State == CR203.LoggerState.DelayStart)
							{
								StartPopup.ShowD(string.Format(SSLanguage.RunningText1Delayed, logger.StartTime.TimeOfDay));
							}
						}
					}
					catch (IOException ex)
					{
						ErrorPopup.ShowD(ex.Message);
					}
					catch (InvalidOperationException ex)
					{
						ErrorPopup.ShowD(ex.Message);
					}
				}
				else
				{
					ErrorPopup.ShowD(SSLanguage.OneLoggerErrorText);
				}
			}
			catch (NotSupportedException)
			{
				// `NotSupportedException` from the device listing or the calls within it shows
				// this fixed text.
				ErrorPopup.ShowD("DNI");
			}
		}

		private void exitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		private void configureToolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				if (SiUSBXp.ListDevices().Length == 1)
				{
					try
					{
						CR203 logger = new CR203();
						logger.Open(0);
						logger.ReadConfiguration();
						// Opens the logger information dialog on the one connected device, passing
						// the help setting, and closes the device after the dialog returns.
						LoggerInfo form = new LoggerInfo(logger, helpToolStripMenuItem1.Checked);
						form.ShowDialog();
						logger.Close();
					}
					catch (IOException ex)
					{
						ErrorPopup.ShowD(ex.Message);
					}
					catch (InvalidOperationException ex)
					{
						ErrorPopup.ShowD(ex.Message);
					}
				}
				else
				{
					ErrorPopup.ShowD(SSLanguage.OneLoggerErrorText);
				}
			}
			catch (NotSupportedException)
			{
				ErrorPopup.ShowD("DNI");
			}
		}

		private void btnStartLogger_Click(object sender, EventArgs e)
		{
			startLoggingToolStripMenuItem_Click(sender, e);
		}

		private void downloadToolStripMenuItem_Click(object sender, EventArgs e)
		{
			this.Cursor = Cursors.WaitCursor;

			try
			{
				if (SiUSBXp.ListDevices().Length == 1)
				{
					try
					{
						CR203 logger = new CR203();
						logger.Open(0);

						logger.ReadConfiguration();
						// A logger still waiting for a delayed start has nothing to download. The
						// user is told, and the device is closed without changes.
						if (logger.State == CR203.LoggerState.DelayStart)
						{
							// Check if the logger has started first
							MessageBox.Show(SSLanguage.LoggerNotStarted, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
							this.Cursor = Cursors.Default;
							logger.Close();
						}
						else
						{
							if (logger.State != CR203.LoggerState.Stopped)
							{
								// Logging is stopped and the configuration written before reading,
								// so the data read is final.
								logger.State = CR203.LoggerState.Stopped;
								logger.WriteConfiguration();
							}
							float[] data = logger.ReadData();
							logger.Close();

							// Save data
							string saveFile = DATA_PATH + logger.StartTime.ToString("yyyyMMdd-HHmmss") + ".csv";

							try
							{
								using (StreamWriter sw = File.CreateText(saveFile))
								{
									DateTime curTime = logger.StartTime;

									sw.WriteLine(Language.Name + csvSeparator + Language.SerialNumber + csvSeparator + Language.StartTime + csvSeparator + SSLanguage.Interval + csvSeparator + SSLanguage.TriggerLevel);
									sw.Write(logger.Name);
									sw.Write(csvSeparator);
									sw.Write(logger.SerialNumber);
									sw.Write(csvSeparator);
									// Written with the current culture's `DateTime` format, which
									// `OpenFile` parses back with `DateTime.Parse`.
									sw.Write(curTime);
									sw.Write(csvSeparator);
									sw.Write(logger.SampleRate);
									sw.Write(csvSeparator);
									sw.WriteLine(logger.TriggerLevel);
									sw.WriteLine();
									sw.WriteLine(Language.Location);
									sw.WriteLine("\"" + logger.Location + "\"");
									sw.WriteLine();
									sw.WriteLine(Language.Notes);
									sw.WriteLine("\"" + logger.Notes + "\"");
									sw.WriteLine();
									sw.WriteLine(Language.Time + csvSeparator + Language.Value);

									// `SampleRate` is used as the interval in seconds. For
									// example, 60 with three levels gives rows at start, start+60
									// s and start+120 s.
									int interval = logger.SampleRate;
									foreach (float level in data)
									{
										sw.Write(curTime);
										sw.Write(csvSeparator);
										sw.WriteLine(level);
										curTime = curTime.AddSeconds(interval);
									}
								}
							}
							catch (IOException)
							{
								
							}
							catch (UnauthorizedAccessException)
							{
								
							}
							catch (ArgumentException)
							{
								
							}
							catch (ObjectDisposedException)
							{
								
							}

							// Pending edits to the previously open file are saved before the new
							// download is loaded and shown.
							CloseFile();
							OpenFile(saveFile);
							this.Cursor = Cursors.Default;
						}
					}
					catch (IOException ex)
					{
						this.Cursor = Cursors.Default;
						ErrorPopup.ShowD(ex.Message);
					}
					catch (InvalidOperationException ex)
					{
						this.Cursor = Cursors.Default;
						ErrorPopup.ShowD(ex.Message);
					}
				}
				else
				{
					ErrorPopup.ShowD(SSLanguage.OneLoggerErrorText);
				}
			}
			catch (NotSupportedException)
			{
				ErrorPopup.ShowD("DNI");
			}

			// Also resets the cursor on the paths that returned early through the device-count
			// error or `NotSupportedException`.
			this.Cursor = Cursors.Default;
		}

		private void openToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (openFileDialog.ShowDialog() == DialogResult.OK)
			{
				// Runs only when a file was chosen, so cancelling keeps the current file and its
				// unsaved edits.
				CloseFile();
				OpenFile(openFileDialog.FileName);
			}
		}


		private void txtNotes_TextChanged(object sender, EventArgs e)
		{
			locationNotesChanged = true;
		}

		private void txtLocation_TextChanged(object sender, EventArgs e)
		{
			locationNotesChanged = true;
		}

		private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Writes the edits first, so the copy made below includes them.
			SaveFile();
			if (currentFile == null)
			{
				return;
			}
			// The suggested name joins the program name and the data file's base name, and an
			// existing target is overwritten.
			saveFileDialog.FileName = softwareInfo.Name + " " + Path.GetFileNameWithoutExtension(currentFile);

			if (saveFileDialog.ShowDialog() == DialogResult.OK)
			{
				File.Copy(currentFile, saveFileDialog.FileName, true);
			}
		}

		private void ScrPan_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
		{
			// Scroll bar to graph. `Graph_ZoomPanChanged` covers the other direction, resetting
			// the bar whenever zoom or pan changes on the graph.
			graph.Pan = scrPan.Value;
		}

		private void Graph_ZoomPanChanged(object sender, EventArgs e)
		{
			graph.SetupScrollBar(scrPan);
		}

		private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			About form = new About();
			form.ShowDialog();
		}

		private void helpToolStripMenuItem1_CheckedChanged(object sender, EventArgs e)
		{
			if (helpToolStripMenuItem1.Checked)
			{
				pnlHelp.Visible = true;
				toolTip.Active = true;
				// The graph host is resized to leave room for the 70-pixel help panel. With the
				// 984-pixel client width this gives 912 when help is shown and 982 when hidden.
				// Balloon tooltips follow the same setting.
				ehGraph.Width = this.ClientSize.Width - pnlHelp.Width - 2;
			}
			else
			{
				pnlHelp.Visible = false;
				toolTip.Active = false;
				ehGraph.Width = this.ClientSize.Width - 2;
			}
		}

		private void SoundSign_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Save any unsaved data
			CloseFile();

			// Save settings
			formState.State["ShowHelp"] = helpToolStripMenuItem1.Checked.ToString();
			formState.State["WindowState"] = this.WindowState.ToString();

			// Position and size are stored only in the normal state. After a maximized close the
			// values loaded at start remain, so the next restore uses the last normal placement.
			if (this.WindowState == FormWindowState.Normal)
			{
				formState.State["X"] = this.Location.X.ToString();
				formState.State["Y"] = this.Location.Y.ToString();
				formState.State["Width"] = this.Size.Width.ToString();
				formState.State["Height"] = this.Size.Height.ToString();
			}

			formState.Save();
		}

		private void onlineHelpToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Load the help page
			try
			{
				var url = "https://contoso-meters.example/support";
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
			}
			catch
			{
				
			}
		}

		private void txtNotes_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Remove inverted comma characters
			if (e.KeyChar == '\"')
			{
				// Blocking typed quote characters keeps the quoted Location and Notes fields
				// parsable by `OpenFile` and `SaveFile`.
				e.Handled = true;
			}
		}

		private void txtLocation_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Remove inverted comma characters
			if (e.KeyChar == '\"')
			{
				e.Handled = true;
			}
		}

		private void reportProblemToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The menu item is visible only while Ctrl is held as the Help menu opens; see
			// `helpToolStripMenuItem_DropDownOpening`.
			FatalErrorDisplay.Show();
		}

		private async void checkForUpdatesToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The client is disposed when the handler finishes, after every awaited step and after
			// the update dialog closes.
			using (SMSTaskClient uc = new SMSTaskClient())
			{
				if (await uc.Connect())
				{
					// A quick check against the running product version decides between the update
					// prompt and the no-updates message. The full check runs only after the user
					// answers Yes.
					if (await uc.QuickCheck(softwareInfo, new Version(Application.ProductVersion)))
					{
						DialogResult res = MessageBox.Show(SolvoZo.AutoUpdate.Languages.AutoUpdate.UpdateNow, SolvoZo.AutoUpdate.Languages.AutoUpdate.NewTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
						if (res == DialogResult.Yes)
						{
							if (await uc.Check(softwareInfo))
							{
								UpdateLaunch updateLaunch = new UpdateLaunch("https://sms.fabrikam.example", softwareInfo);
								// Progress and completion handlers are attached before
								// `ShowDialog`, so the dialog receives updates while it is open.
								// The updater launches only when the dialog returns true.
								uc.DownloadComplete += (x, y) => updateLaunch.Finished(y.Successful);
								uc.StatusChanged += (x, y) => updateLaunch.SetProgress(y.Progress);
								if (updateLaunch.ShowDialog().GetValueOrDefault())
								{
									SMSTaskClient.LaunchUpdater(softwareInfo);
								}
							}
						}
					}
					else
					{
						MessageBox.Show(SolvoZo.AutoUpdate.Languages.AutoUpdate.NoUpdates, SolvoZo.AutoUpdate.Languages.AutoUpdate.NewTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
				}
				else
				{
					MessageBox.Show(SolvoZo.AutoUpdate.Languages.AutoUpdate.ErrorDownloadingUpdates, SolvoZo.AutoUpdate.Languages.AutoUpdate.NewTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
		}

		private void helpToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
		{
			if (System.Windows.Forms.Control.ModifierKeys.HasFlag(Keys.Control))
			{
				reportProblemToolStripMenuItem.Visible = true;
			}
			else
			{
				reportProblemToolStripMenuItem.Visible = false;
			}
		}

		private void CenterButton()
		{
			// Integer centering within the client area. For example, a 984 by 761 client and a 412
			// by 182 panel give Left 286 and Top 289.
			pnlButtons.Left = (this.ClientSize.Width - pnlButtons.Width) / 2;
			pnlButtons.Top = (this.ClientSize.Height - pnlButtons.Height) / 2;
		}

		private void button2_Click(object sender, EventArgs e)
		{
			openToolStripMenuItem_Click(sender, e);
		}

		private void button1_Click(object sender, EventArgs e)
		{
			downloadToolStripMenuItem_Click(sender, e);
		}
	}
}
