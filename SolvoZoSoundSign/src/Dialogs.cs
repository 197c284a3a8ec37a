using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using SolvoZo.SoundSign.Languages;
using SolvoZo.Squid.Languages;

namespace SolvoZo.SoundSign
{
	/// <summary>
	/// A fixed dialog laid out as rows of a label and a control, its buttons below. With help
	/// shown, the controls given a help text show it as a tooltip.
	/// </summary>
	class DialogForm : Form
	{
		private readonly TableLayoutPanel table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8) };
		private readonly ToolTip toolTip = new ToolTip();

		protected DialogForm(string title, bool showHelp)
		{
			Text = title;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			toolTip.Active = showHelp;
			Controls.Add(table);
		}

		protected void AddRow(string label, Control control, string help = null)
		{
			table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
			table.Controls.Add(control);
			toolTip.SetToolTip(control, help);
		}

		protected void AddRow(string label, string value, string help = null)
		{
			AddRow(label, new Label { Text = value, AutoSize = true, MaximumSize = new Size(300, 0) }, help);
		}

		/// <summary>
		/// Without an accept handler the one button closes the dialog; with one, the accept button
		/// runs it and a Cancel button closes the dialog.
		/// </summary>
		protected void AddButtons(string acceptText, EventHandler accept)
		{
			FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
			Button acceptButton = new Button { Text = acceptText, AutoSize = true };
			buttons.Controls.Add(acceptButton);
			AcceptButton = acceptButton;
			if (accept == null)
			{
				acceptButton.DialogResult = DialogResult.OK;
			}
			else
			{
				acceptButton.Click += accept;
				Button cancelButton = new Button { Text = Language.Cancel, AutoSize = true, DialogResult = DialogResult.Cancel };
				buttons.Controls.Add(cancelButton);
				CancelButton = cancelButton;
			}
			table.Controls.Add(buttons);
			table.SetColumnSpan(buttons, 2);
		}
	}

	/// <summary>
	/// The user sets what the logger records and when it starts; Start writes that to the logger.
	/// </summary>
	class StartLogger : DialogForm
	{
		private readonly CR203 logger;
		private readonly NumericUpDown interval = new NumericUpDown { Minimum = 1, Maximum = ushort.MaxValue };
		private readonly NumericUpDown triggerLevel = new NumericUpDown { Minimum = 0, Maximum = 140, DecimalPlaces = 1 };
		/// <summary>
		/// Unchecked: the logger starts at once; checked: at the next time of day shown.
		/// </summary>
		private readonly DateTimePicker startTime = new DateTimePicker { Format = DateTimePickerFormat.Time, ShowUpDown = true, ShowCheckBox = true, Checked = false };
		private readonly TextBox location = new TextBox { MaxLength = 64, Width = 250 };
		private readonly TextBox notes = new TextBox { MaxLength = 256, Width = 250, Height = 60, Multiline = true, ScrollBars = ScrollBars.Vertical };

		public StartLogger(CR203 logger, bool showHelp) : base(SSLanguage.StartLogger, showHelp)
		{
			this.logger = logger;
			interval.Value = Math.Clamp(logger.SampleRate, interval.Minimum, interval.Maximum);
			triggerLevel.Value = Math.Clamp((decimal)logger.TriggerLevel, triggerLevel.Minimum, triggerLevel.Maximum);
			location.Text = logger.Location;
			notes.Text = logger.Notes;
			AddRow(SSLanguage.Interval, interval);
			AddRow(SSLanguage.TriggerLevel, triggerLevel);
			AddRow(Language.StartTime, startTime);
			AddRow(Language.Location, location, BrandingHelper.Rebrand(SSLanguage.LocationTooltip1));
			AddRow(Language.Notes, notes, SSLanguage.NotesTooltip1);
			AddButtons(SSLanguage.StartLogger, Start);
		}

		private void Start(object sender, EventArgs e)
		{
			CR203.LoggerState previous = logger.State;
			DateTime now = DateTime.Today.AddSeconds((int)DateTime.Now.TimeOfDay.TotalSeconds);
			DateTime start = DateTime.Today + startTime.Value.TimeOfDay;
			if (start <= now)
			{
				start = start.AddDays(1);
			}
			logger.SampleRate = (int)interval.Value;
			logger.TriggerLevel = (float)triggerLevel.Value;
			logger.Location = location.Text;
			logger.Notes = notes.Text;
			logger.StartTimeOffset = startTime.Checked ? (int)(start - now).TotalSeconds : 1;
			logger.StartTime = now.AddSeconds(logger.StartTimeOffset);
			logger.State = CR203.LoggerState.DelayStart;
			try
			{
				logger.WriteConfiguration();
				DialogResult = DialogResult.OK;
			}
			catch (IOException ex)
			{
				// The logger was not started: the caller reads the state it still has.
				logger.State = previous;
				ErrorPopup.ShowD(ex.Message);
			}
		}
	}

	/// <summary>
	/// Shows the configuration read from the logger.
	/// </summary>
	class LoggerInfo : DialogForm
	{
		public LoggerInfo(CR203 logger, bool showHelp) : base(SSLanguage.Information, showHelp)
		{
			AddRow(Language.Name, logger.Name);
			AddRow(Language.SerialNumber, logger.SerialNumber);
			AddRow(Language.Status, logger.State.ToString());
			AddRow(Language.StartTime, logger.StartTime.ToString());
			AddRow(SSLanguage.Interval, logger.SampleRate + " s");
			AddRow(SSLanguage.TriggerLevel, logger.TriggerLevel + " dB");
			AddRow(Language.Location, logger.Location, BrandingHelper.Rebrand(SSLanguage.LocationTooltip1));
			AddRow(Language.Notes, logger.Notes, SSLanguage.NotesTooltip1);
			AddButtons(Language.OK, null);
		}
	}

	/// <summary>
	/// The program's name and version.
	/// </summary>
	class About : DialogForm
	{
		public About() : base(Language.About, false)
		{
			AddRow(SoundSign.SOFTWARE_INFO.Name, Application.ProductVersion);
			AddButtons(Language.OK, null);
		}
	}
}
