using System.Windows;
using SolvoZo.GUILibrary.Languages;

namespace SolvoZo.GUILibrary
{
	/// <summary>
	/// Interaction logic for PasswordInputBox.xaml
	/// </summary>
	public partial class PasswordInputBox:BasicWindow
	{

		/// <summary>
		/// The minimum length
		/// </summary>
		/// <value>The minimum length</value>
		public int MinLength { get; set; }
		/// <summary>
		/// The warning
		/// </summary>
		/// <value>The warning</value>
		public string LengthWarning { get; set; }
		private ErrorProvider error = new ErrorProvider();

		/// <summary>
		/// Default constructor
		/// </summary>
		public PasswordInputBox()
		{
			InitializeComponent();
			// Starting from "" keeps Password.Length valid even before the user types.
			this.Password = "";
			this.MinLength = 0;
			this.LengthWarning = "";
			this.btnOk.Content = Languages.Language.OK;
			this.btnCancel.Content = Languages.Language.Cancel;
			this.txtValue.Focus();
		}

		/// <summary>
		/// Show the dialog
		/// </summary>
		/// <param name="message">Text message</param>
		/// <param name="caption">Dialog title</param>
		/// <returns></returns>
		public bool? ShowDialog(string message, string caption)
		{
			this.label.Text = message;
			this.Title = caption;
			return base.ShowDialog();
		}

		/// <summary>
		/// Gets or sets the Password
		/// </summary>
		/// <value>The Password</value>
		public string Password
		{
			get { return this.txtValue.Password; }
			set { this.txtValue.Password = value; }
		}

		/// <summary>
		/// OK handler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void BtnOk_Click(object sender, RoutedEventArgs e)
		{
			// The check runs again on every OK click.
			error.ClearAll();
			// MinLength defaults to 0, so by default any password is accepted, including an empty
			// one.
			if (this.Password.Length < this.MinLength)
			{
				// A too-short password sets no DialogResult and returns early, so the dialog stays
				// open with LengthWarning shown against the box until a long enough password or
				// Cancel.
				error.DisplayError(txtValue, this.LengthWarning); return;
			}
				this.DialogResult = true;
			this.Close();
		}

		/// <summary>
		/// Cancel handler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void BtnCancel_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}
	}
}
