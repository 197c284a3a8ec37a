using Telerik.Windows.Controls;

namespace SolvoZo.SMS
{
	/// <summary>
	/// Base of the SMS windows (ErrorDisplay, FatalErrorDisplay, OptimusUpload): a RadWindow
	/// whose Title is the header shown in its frame.
	/// </summary>
	public class SmsWindow : RadWindow
	{
		/// <summary>
		/// Gets or sets the window title; it is the RadWindow Header.
		/// </summary>
		public string Title
		{
			get { return Header as string; }
			set { Header = value; }
		}
	}
}
