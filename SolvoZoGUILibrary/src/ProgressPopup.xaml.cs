using System;
using System.Windows;
using SolvoZo.GUILibrary.Helper;
using Telerik.Windows.Controls.Navigation;

namespace SolvoZo.GUILibrary;

	public partial class ProgressPopup:BasicWindow
	{

		/// <summary>
		/// Default constructor
		/// </summary>
		public ProgressPopup(string caption)
		{
			InitializeComponent();
			this.Title = caption;
		}

		/// <summary>
		/// Remove from task bar
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// This runs on Loaded, once the window exists, and keeps the popup off the taskbar.
			RadWindowInteropHelper.SetShowInTaskbar(this, false);
			// Topmost is set on the window WindowHelper.GetParent returns, or on this one when it
			// stands alone (a BasicWindow has no parent window).
			(WindowHelper.GetParent(this) ?? this).Topmost = true;
		}

		/// <summary>
		/// Setter for progress bar
		/// </summary>
		/// <value>The progress ranging from 0 to 100.</value>
		public int Progress
		{
			// Convert.ToInt32 rounds half to even, so a Value of 42.5 reads as 42 and 43.5 as 44.
			get { return Convert.ToInt32(this.proStatus.Value); }
			// The bar clamps values to 0..100, so setting 150 stores 100.
			set { this.proStatus.Value = value; }
		}

		/// <summary>
		/// Sets and gets the isIndeterminate mode od the progress bar
		/// </summary>
		/// <value>The is indeterminate</value>
		public bool IsIndeterminate
		{
			get { return this.proStatus.IsIndeterminate; }
			set { this.proStatus.IsIndeterminate = value; }
		}

		/// <summary>
		/// Sets and gets the status message
		/// </summary>
		/// <value>The status message</value>
		public string Status
		{
			get { return this.lblStatus.Text; }
			set { this.lblStatus.Text = value; }
		}

		/// <summary>
		/// Gets the Windows caption
		/// </summary>
		/// <value>The caption</value>
		public string Caption
		{
			get { return this.Title; }
			set { this.Title = value; }
		}
	}
