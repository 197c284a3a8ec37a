namespace SolvoZo.SoundSign
{
	partial class SoundSign
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem fToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem saveAsToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem connectToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem startLoggingToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem downloadToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem configureToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
		private System.Windows.Forms.Button btnStartLogger;
		private System.Windows.Forms.OpenFileDialog openFileDialog;
		private System.Windows.Forms.SaveFileDialog saveFileDialog;
		private System.Windows.Forms.ToolTip toolTip;
		private System.Windows.Forms.Panel pnlHelp;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.PictureBox pictureBox5;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.PictureBox pictureBox4;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.PictureBox pictureBox3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.Windows.Forms.Label lblGraphHelp;
		private System.Windows.Forms.ToolStripMenuItem onlineHelpToolStripMenuItem;
		private System.Windows.Forms.Integration.ElementHost ehGraph;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
		private System.Windows.Forms.ToolStripMenuItem reportProblemToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem checkForUpdatesToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem4;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			menuStrip1 = new System.Windows.Forms.MenuStrip();
			fToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			saveAsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
			exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			connectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			startLoggingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			downloadToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
			configureToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			onlineHelpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			helpToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
			toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
			reportProblemToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			checkForUpdatesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			toolStripMenuItem4 = new System.Windows.Forms.ToolStripSeparator();
			aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			openFileDialog = new System.Windows.Forms.OpenFileDialog();
			saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			toolTip = new System.Windows.Forms.ToolTip(components);
			pnlHelp = new System.Windows.Forms.Panel();
			lblGraphHelp = new System.Windows.Forms.Label();
			label5 = new System.Windows.Forms.Label();
			pictureBox5 = new System.Windows.Forms.PictureBox();
			label4 = new System.Windows.Forms.Label();
			pictureBox4 = new System.Windows.Forms.PictureBox();
			label3 = new System.Windows.Forms.Label();
			pictureBox3 = new System.Windows.Forms.PictureBox();
			label2 = new System.Windows.Forms.Label();
			pictureBox2 = new System.Windows.Forms.PictureBox();
			label1 = new System.Windows.Forms.Label();
			pictureBox1 = new System.Windows.Forms.PictureBox();
			btnStartLogger = new System.Windows.Forms.Button();
			ehGraph = new System.Windows.Forms.Integration.ElementHost();
			bottomLayout = new System.Windows.Forms.TableLayoutPanel();
			txtNotes = new System.Windows.Forms.TextBox();
			lblNotes = new System.Windows.Forms.Label();
			txtLocation = new System.Windows.Forms.TextBox();
			lblLocation = new System.Windows.Forms.Label();
			pnlButtons = new System.Windows.Forms.Panel();
			button2 = new System.Windows.Forms.Button();
			button1 = new System.Windows.Forms.Button();
			menuStrip1.SuspendLayout();
			pnlHelp.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)pictureBox5).BeginInit();
			((System.ComponentModel.ISupportInitialize)pictureBox4).BeginInit();
			((System.ComponentModel.ISupportInitialize)pictureBox3).BeginInit();
			((System.ComponentModel.ISupportInitialize)pictureBox2).BeginInit();
			((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
			bottomLayout.SuspendLayout();
			pnlButtons.SuspendLayout();
			SuspendLayout();
			// 
			// menuStrip1
			// 
			menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { fToolStripMenuItem, connectToolStripMenuItem, helpToolStripMenuItem });
			menuStrip1.Location = new System.Drawing.Point(0, 0);
			menuStrip1.Name = "menuStrip1";
			menuStrip1.Padding = new System.Windows.Forms.Padding(7, 2, 0, 2);
			menuStrip1.Size = new System.Drawing.Size(914, 24);
			menuStrip1.TabIndex = 2;
			menuStrip1.Text = "menuStrip1";
			// 
			// fToolStripMenuItem
			// 
			fToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { openToolStripMenuItem, saveAsToolStripMenuItem, toolStripMenuItem1, exitToolStripMenuItem });
			fToolStripMenuItem.Name = "fToolStripMenuItem";
			fToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
			fToolStripMenuItem.Text = "File";
			// 
			// openToolStripMenuItem
			// 
			openToolStripMenuItem.Name = "openToolStripMenuItem";
			openToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
			openToolStripMenuItem.Text = "Open";
			openToolStripMenuItem.Click += openToolStripMenuItem_Click;
			// 
			// saveAsToolStripMenuItem
			// 
			saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
			saveAsToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
			saveAsToolStripMenuItem.Text = "Save As";
			saveAsToolStripMenuItem.Click += saveAsToolStripMenuItem_Click;
			// 
			// toolStripMenuItem1
			// 
			toolStripMenuItem1.Name = "toolStripMenuItem1";
			toolStripMenuItem1.Size = new System.Drawing.Size(111, 6);
			// 
			// exitToolStripMenuItem
			// 
			exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			exitToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
			exitToolStripMenuItem.Text = "Exit";
			exitToolStripMenuItem.Click += exitToolStripMenuItem_Click;
			// 
			// connectToolStripMenuItem
			// 
			connectToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { startLoggingToolStripMenuItem, downloadToolStripMenuItem, toolStripMenuItem2, configureToolStripMenuItem });
			connectToolStripMenuItem.Name = "connectToolStripMenuItem";
			connectToolStripMenuItem.Size = new System.Drawing.Size(64, 20);
			connectToolStripMenuItem.Text = "Connect";
			// 
			// startLoggingToolStripMenuItem
			// 
			startLoggingToolStripMenuItem.Name = "startLoggingToolStripMenuItem";
			startLoggingToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
			startLoggingToolStripMenuItem.Text = "Start Logger";
			startLoggingToolStripMenuItem.Click += startLoggingToolStripMenuItem_Click;
			// 
			// downloadToolStripMenuItem
			// 
			downloadToolStripMenuItem.Name = "downloadToolStripMenuItem";
			downloadToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
			downloadToolStripMenuItem.Text = "Download";
			downloadToolStripMenuItem.Click += downloadToolStripMenuItem_Click;
			// 
			// toolStripMenuItem2
			// 
			toolStripMenuItem2.Name = "toolStripMenuItem2";
			toolStripMenuItem2.Size = new System.Drawing.Size(135, 6);
			// 
			// configureToolStripMenuItem
			// 
			configureToolStripMenuItem.Name = "configureToolStripMenuItem";
			configureToolStripMenuItem.Size = new System.Drawing.Size(138, 22);
			configureToolStripMenuItem.Text = "Information";
			configureToolStripMenuItem.Click += configureToolStripMenuItem_Click;
			// 
			// helpToolStripMenuItem
			// 
			helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { onlineHelpToolStripMenuItem, helpToolStripMenuItem1, toolStripMenuItem3, reportProblemToolStripMenuItem, checkForUpdatesToolStripMenuItem, toolStripMenuItem4, aboutToolStripMenuItem });
			helpToolStripMenuItem.Name = "helpToolStripMenuItem";
			helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
			helpToolStripMenuItem.Text = "Help";
			helpToolStripMenuItem.DropDownOpening += helpToolStripMenuItem_DropDownOpening;
			// 
			// onlineHelpToolStripMenuItem
			// 
			onlineHelpToolStripMenuItem.Name = "onlineHelpToolStripMenuItem";
			onlineHelpToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
			onlineHelpToolStripMenuItem.Text = "Online Help";
			onlineHelpToolStripMenuItem.Click += onlineHelpToolStripMenuItem_Click;
			// 
			// helpToolStripMenuItem1
			// 
			helpToolStripMenuItem1.Checked = true;
			helpToolStripMenuItem1.CheckOnClick = true;
			helpToolStripMenuItem1.CheckState = System.Windows.Forms.CheckState.Checked;
			helpToolStripMenuItem1.Name = "helpToolStripMenuItem1";
			helpToolStripMenuItem1.Size = new System.Drawing.Size(171, 22);
			helpToolStripMenuItem1.Text = "Show Help";
			helpToolStripMenuItem1.CheckedChanged += helpToolStripMenuItem1_CheckedChanged;
			// 
			// toolStripMenuItem3
			// 
			toolStripMenuItem3.Name = "toolStripMenuItem3";
			toolStripMenuItem3.Size = new System.Drawing.Size(168, 6);
			// 
			// reportProblemToolStripMenuItem
			// 
			reportProblemToolStripMenuItem.Name = "reportProblemToolStripMenuItem";
			reportProblemToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
			reportProblemToolStripMenuItem.Text = "Report Problem";
			reportProblemToolStripMenuItem.Click += reportProblemToolStripMenuItem_Click;
			// 
			// checkForUpdatesToolStripMenuItem
			// 
			checkForUpdatesToolStripMenuItem.Name = "checkForUpdatesToolStripMenuItem";
			checkForUpdatesToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
			checkForUpdatesToolStripMenuItem.Text = "Check for Updates";
			checkForUpdatesToolStripMenuItem.Click += checkForUpdatesToolStripMenuItem_Click;
			// 
			// toolStripMenuItem4
			// 
			toolStripMenuItem4.Name = "toolStripMenuItem4";
			toolStripMenuItem4.Size = new System.Drawing.Size(168, 6);
			// 
			// aboutToolStripMenuItem
			// 
			aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
			aboutToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
			aboutToolStripMenuItem.Text = "About";
			aboutToolStripMenuItem.Click += aboutToolStripMenuItem_Click;
			// 
			// openFileDialog
			// 
			openFileDialog.DefaultExt = "csv";
			// 
			// toolTip
			// 
			toolTip.IsBalloon = true;
			toolTip.ShowAlways = true;
			toolTip.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
			toolTip.ToolTipTitle = "Help";
			// 
			// pnlHelp
			// 
			pnlHelp.BackColor = System.Drawing.Color.White;
			pnlHelp.Controls.Add(lblGraphHelp);
			pnlHelp.Controls.Add(label5);
			pnlHelp.Controls.Add(pictureBox5);
			pnlHelp.Controls.Add(label4);
			pnlHelp.Controls.Add(pictureBox4);
			pnlHelp.Controls.Add(label3);
			pnlHelp.Controls.Add(pictureBox3);
			pnlHelp.Controls.Add(label2);
			pnlHelp.Controls.Add(pictureBox2);
			pnlHelp.Controls.Add(label1);
			pnlHelp.Controls.Add(pictureBox1);
			pnlHelp.Dock = System.Windows.Forms.DockStyle.Right;
			pnlHelp.Location = new System.Drawing.Point(914, 0);
			pnlHelp.Name = "pnlHelp";
			pnlHelp.Size = new System.Drawing.Size(70, 713);
			pnlHelp.TabIndex = 12;
			// 
			// lblGraphHelp
			// 
			lblGraphHelp.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			lblGraphHelp.Location = new System.Drawing.Point(0, 1);
			lblGraphHelp.Name = "lblGraphHelp";
			lblGraphHelp.Size = new System.Drawing.Size(70, 81);
			lblGraphHelp.TabIndex = 10;
			lblGraphHelp.Text = "Use your mouse to control the graph";
			// 
			// label5
			// 
			label5.Location = new System.Drawing.Point(0, 392);
			label5.Name = "label5";
			label5.Size = new System.Drawing.Size(70, 15);
			label5.TabIndex = 9;
			label5.Text = "Pan";
			label5.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// pictureBox5
			// 
			pictureBox5.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			pictureBox5.Image = Properties.Resources.mousebutton_middle;
			pictureBox5.Location = new System.Drawing.Point(16, 353);
			pictureBox5.Name = "pictureBox5";
			pictureBox5.Size = new System.Drawing.Size(37, 37);
			pictureBox5.TabIndex = 8;
			pictureBox5.TabStop = false;
			// 
			// label4
			// 
			label4.Location = new System.Drawing.Point(0, 328);
			label4.Name = "label4";
			label4.Size = new System.Drawing.Size(70, 15);
			label4.TabIndex = 7;
			label4.Text = "Menu";
			label4.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// pictureBox4
			// 
			pictureBox4.Image = Properties.Resources.mousebutton_right;
			pictureBox4.Location = new System.Drawing.Point(16, 288);
			pictureBox4.Name = "pictureBox4";
			pictureBox4.Size = new System.Drawing.Size(37, 37);
			pictureBox4.TabIndex = 6;
			pictureBox4.TabStop = false;
			// 
			// label3
			// 
			label3.Location = new System.Drawing.Point(0, 263);
			label3.Name = "label3";
			label3.Size = new System.Drawing.Size(70, 15);
			label3.TabIndex = 5;
			label3.Text = "Select";
			label3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// pictureBox3
			// 
			pictureBox3.Image = Properties.Resources.mousebutton_left;
			pictureBox3.Location = new System.Drawing.Point(16, 224);
			pictureBox3.Name = "pictureBox3";
			pictureBox3.Size = new System.Drawing.Size(37, 37);
			pictureBox3.TabIndex = 4;
			pictureBox3.TabStop = false;
			// 
			// label2
			// 
			label2.Location = new System.Drawing.Point(0, 198);
			label2.Name = "label2";
			label2.Size = new System.Drawing.Size(70, 15);
			label2.TabIndex = 3;
			label2.Text = "Zoom Out";
			label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// pictureBox2
			// 
			pictureBox2.Image = Properties.Resources.mousewheel_down;
			pictureBox2.Location = new System.Drawing.Point(16, 159);
			pictureBox2.Name = "pictureBox2";
			pictureBox2.Size = new System.Drawing.Size(37, 37);
			pictureBox2.TabIndex = 2;
			pictureBox2.TabStop = false;
			// 
			// label1
			// 
			label1.Location = new System.Drawing.Point(0, 134);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(70, 15);
			label1.TabIndex = 1;
			label1.Text = "Zoom In";
			label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// pictureBox1
			// 
			pictureBox1.Image = Properties.Resources.mousewheel_up;
			pictureBox1.Location = new System.Drawing.Point(16, 95);
			pictureBox1.Name = "pictureBox1";
			pictureBox1.Size = new System.Drawing.Size(37, 37);
			pictureBox1.TabIndex = 0;
			pictureBox1.TabStop = false;
			// 
			// btnStartLogger
			// 
			btnStartLogger.Image = Properties.Resources.logger_start;
			btnStartLogger.Location = new System.Drawing.Point(159, 3);
			btnStartLogger.Name = "btnStartLogger";
			btnStartLogger.Size = new System.Drawing.Size(250, 100);
			btnStartLogger.TabIndex = 6;
			btnStartLogger.Text = "Start Logger";
			btnStartLogger.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
			btnStartLogger.UseVisualStyleBackColor = true;
			btnStartLogger.Click += btnStartLogger_Click;
			// 
			// ehGraph
			// 
			ehGraph.Dock = System.Windows.Forms.DockStyle.Fill;
			ehGraph.Location = new System.Drawing.Point(0, 24);
			ehGraph.Name = "ehGraph";
			ehGraph.Size = new System.Drawing.Size(914, 689);
			ehGraph.TabIndex = 0;
			// 
			// bottomLayout
			// 
			bottomLayout.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			bottomLayout.ColumnCount = 4;
			bottomLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			bottomLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
			bottomLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			bottomLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 70F));
			bottomLayout.Controls.Add(txtNotes, 3, 0);
			bottomLayout.Controls.Add(lblNotes, 2, 0);
			bottomLayout.Controls.Add(txtLocation, 1, 0);
			bottomLayout.Controls.Add(lblLocation, 0, 0);
			bottomLayout.Dock = System.Windows.Forms.DockStyle.Bottom;
			bottomLayout.Location = new System.Drawing.Point(0, 713);
			bottomLayout.Margin = new System.Windows.Forms.Padding(2, 1, 2, 1);
			bottomLayout.Name = "bottomLayout";
			bottomLayout.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);
			bottomLayout.RowCount = 1;
			bottomLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
			bottomLayout.Size = new System.Drawing.Size(984, 48);
			bottomLayout.TabIndex = 0;
			// 
			// txtNotes
			// 
			txtNotes.Dock = System.Windows.Forms.DockStyle.Fill;
			txtNotes.Location = new System.Drawing.Point(371, 5);
			txtNotes.Multiline = true;
			txtNotes.Name = "txtNotes";
			txtNotes.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			txtNotes.Size = new System.Drawing.Size(607, 38);
			txtNotes.TabIndex = 11;
			txtNotes.TextChanged += txtNotes_TextChanged;
			txtNotes.KeyPress += txtNotes_KeyPress;
			// 
			// lblNotes
			// 
			lblNotes.AutoSize = true;
			lblNotes.Dock = System.Windows.Forms.DockStyle.Fill;
			lblNotes.Location = new System.Drawing.Point(327, 2);
			lblNotes.Name = "lblNotes";
			lblNotes.Size = new System.Drawing.Size(38, 44);
			lblNotes.TabIndex = 10;
			lblNotes.Text = "Notes";
			// 
			// txtLocation
			// 
			txtLocation.Dock = System.Windows.Forms.DockStyle.Fill;
			txtLocation.Location = new System.Drawing.Point(65, 5);
			txtLocation.Multiline = true;
			txtLocation.Name = "txtLocation";
			txtLocation.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			txtLocation.Size = new System.Drawing.Size(256, 38);
			txtLocation.TabIndex = 9;
			txtLocation.TextChanged += txtLocation_TextChanged;
			txtLocation.KeyPress += txtLocation_KeyPress;
			// 
			// lblLocation
			// 
			lblLocation.AutoSize = true;
			lblLocation.Dock = System.Windows.Forms.DockStyle.Fill;
			lblLocation.Location = new System.Drawing.Point(6, 2);
			lblLocation.Name = "lblLocation";
			lblLocation.Size = new System.Drawing.Size(53, 44);
			lblLocation.TabIndex = 8;
			lblLocation.Text = "Location";
			// 
			// pnlButtons
			// 
			pnlButtons.BackColor = System.Drawing.Color.White;
			pnlButtons.Controls.Add(button2);
			pnlButtons.Controls.Add(button1);
			pnlButtons.Controls.Add(btnStartLogger);
			pnlButtons.Location = new System.Drawing.Point(252, 250);
			pnlButtons.Name = "pnlButtons";
			pnlButtons.Size = new System.Drawing.Size(412, 182);
			pnlButtons.TabIndex = 13;
			// 
			// button2
			// 
			button2.Image = Properties.Resources.save;
			button2.Location = new System.Drawing.Point(3, 3);
			button2.Name = "button2";
			button2.Size = new System.Drawing.Size(150, 176);
			button2.TabIndex = 8;
			button2.Text = "\r\nOpen File";
			button2.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
			button2.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			button2.UseVisualStyleBackColor = true;
			button2.Click += button2_Click;
			// 
			// button1
			// 
			button1.Image = Properties.Resources.logger_download;
			button1.Location = new System.Drawing.Point(159, 109);
			button1.Name = "button1";
			button1.Size = new System.Drawing.Size(250, 70);
			button1.TabIndex = 7;
			button1.Text = "Download";
			button1.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
			button1.UseVisualStyleBackColor = true;
			button1.Click += button1_Click;
			// 
			// SoundSign
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(984, 761);
			Controls.Add(pnlButtons);
			Controls.Add(ehGraph);
			Controls.Add(menuStrip1);
			Controls.Add(pnlHelp);
			Controls.Add(bottomLayout);
			MainMenuStrip = menuStrip1;
			Name = "SoundSign";
			StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			Text = "SoundSign";
			FormClosing += SoundSign_FormClosing;
			Load += Form1_Load;
			menuStrip1.ResumeLayout(false);
			menuStrip1.PerformLayout();
			pnlHelp.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)pictureBox5).EndInit();
			((System.ComponentModel.ISupportInitialize)pictureBox4).EndInit();
			((System.ComponentModel.ISupportInitialize)pictureBox3).EndInit();
			((System.ComponentModel.ISupportInitialize)pictureBox2).EndInit();
			((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
			bottomLayout.ResumeLayout(false);
			bottomLayout.PerformLayout();
			pnlButtons.ResumeLayout(false);
			ResumeLayout(false);
			PerformLayout();

		}

		#endregion

		private System.Windows.Forms.TableLayoutPanel bottomLayout;
		private System.Windows.Forms.TextBox txtNotes;
		private System.Windows.Forms.Label lblNotes;

		private System.Windows.Forms.Label lblLocation;
		private System.Windows.Forms.TextBox txtLocation;

		private System.Windows.Forms.Panel pnlButtons;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Button button1;
	}
}
