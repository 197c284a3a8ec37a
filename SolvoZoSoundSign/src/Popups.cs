using System.Windows.Forms;
using SolvoZo.SoundSign.Languages;

namespace SolvoZo.SoundSign
{
	/// <summary>
	/// Tells the user that the logger has been started, and when it starts recording.
	/// </summary>
	static class StartPopup
	{
		public static void ShowD(string text)
		{
			MessageBox.Show(text, SoundSign.SOFTWARE_INFO.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
	}

	/// <summary>
	/// Shows a logger error; "DNI" stands for "driver not installed".
	/// </summary>
	static class ErrorPopup
	{
		public static void ShowD(string text)
		{
			MessageBox.Show(text == "DNI" ? SSLanguage.DriverNotInstalled : text, SoundSign.SOFTWARE_INFO.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
