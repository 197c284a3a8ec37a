/*
 * Gives the program's texts in the current UI language. Each property looks up a key of the same
 * name in the embedded SSLanguage resources, through one ResourceManager created on first use and
 * kept after that. No text is cached, so a change of CultureInfo.CurrentUICulture shows in the
 * next property read.
 */
using System.Resources;

namespace SolvoZo.SoundSign.Languages
{
	/// <summary>
	/// The program's own texts (SSLanguage.resx beside this file). Each property name is its own key;
	/// {Product} in a text is the program's name (BrandingHelper.Rebrand).
	/// </summary>
	public class SSLanguage
	{
		private static ResourceManager resourceMan;

		public static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new ResourceManager("SolvoZo.SoundSign.Languages.SSLanguage", typeof(SSLanguage).Assembly);
				return resourceMan;
			}
		}

		/// <summary>
		/// GetString looks in CurrentUICulture's resources, then falls back to the neutral ones; a
		/// key that is found nowhere gives null rather than an error.
		/// </summary>
		private static string Get(string key) => ResourceManager.GetString(key);

		/// <summary>
		/// The key is the property's name, so renaming a property without renaming its resx entry
		/// makes it give null.
		/// </summary>
		public static string AboutTooltip => Get("AboutTooltip");
		public static string ConnectTooltip => Get("ConnectTooltip");
		public static string DownloadTooltip => Get("DownloadTooltip");
		public static string DriverNotInstalled => Get("DriverNotInstalled");
		public static string ExitTooltip => Get("ExitTooltip");
		public static string FileTooltip => Get("FileTooltip");
		public static string GraphHelpText => Get("GraphHelpText");
		public static string HelpTooltip => Get("HelpTooltip");
		public static string Information => Get("Information");
		public static string InformationTooltip => Get("InformationTooltip");
		public static string Interval => Get("Interval");
		public static string LocationTooltip1 => Get("LocationTooltip1");
		public static string LoggerNotStarted => Get("LoggerNotStarted");
		public static string Menu => Get("Menu");
		public static string NotesTooltip1 => Get("NotesTooltip1");
		public static string OneLoggerErrorText => Get("OneLoggerErrorText");
		public static string OnlineHelp => Get("OnlineHelp");
		public static string OnlineHelpTooltip => Get("OnlineHelpTooltip");
		public static string OpenTooltip => Get("OpenTooltip");
		public static string Pan => Get("Pan");
		public static string RunningText1 => Get("RunningText1");
		public static string RunningText1Delayed => Get("RunningText1Delayed");
		public static string SaveAsTooltip => Get("SaveAsTooltip");
		public static string Select => Get("Select");
		public static string ShowHelp => Get("ShowHelp");
		public static string ShowHelpTooltip => Get("ShowHelpTooltip");
		public static string StartButtonTooltip => Get("StartButtonTooltip");
		public static string StartLogger => Get("StartLogger");
		public static string StartTooltip => Get("StartTooltip");
		public static string TriggerLevel => Get("TriggerLevel");
		public static string UnreadDataError => Get("UnreadDataError");
		public static string ZoomIn => Get("ZoomIn");
		public static string ZoomOut => Get("ZoomOut");
	}
}
