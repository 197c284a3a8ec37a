using System;
using System.IO;

namespace SolvoZo.SMS.Error
{
	/// <summary>
	/// This machine's own record of the users who sent a crash report from it.
	/// </summary>
	internal static class Local
	{
		/// <summary>
		/// Records that the current user sent a report: one line (time and user name) in
		/// Northwind Instruments\SMS\users.log in the user's local application data.
		/// </summary>
		public static void AddUser()
		{
			try
			{
				string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Northwind Instruments", "SMS");
				Directory.CreateDirectory(folder);
				File.AppendAllText(Path.Combine(folder, "users.log"), DateTime.Now.ToString("O") + " " + Environment.UserName + Environment.NewLine);
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}
	}
}
