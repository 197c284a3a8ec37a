using System.Globalization;
using System.Resources;

namespace SolvoZo.AutoUpdate.Languages
{
	/// <summary>
	/// The updater's texts (AutoUpdate.resx beside this file). Each property name is its own key.
	/// </summary>
	public class AutoUpdate
	{
		private static ResourceManager resourceMan;

		public static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new ResourceManager("SolvoZo.AutoUpdate.Languages.AutoUpdate", typeof(AutoUpdate).Assembly);
				return resourceMan;
			}
		}

		/// <summary>
		/// Null until set: lookups then follow the current UI culture of the calling thread.
		/// </summary>
		public static CultureInfo Culture { get; set; }

		private static string Get(string key) => ResourceManager.GetString(key, Culture);

		public static string Cancel => Get("Cancel");
		public static string Close => Get("Close");
		public static string ErrorDownloadingUpdates => Get("ErrorDownloadingUpdates");
		public static string Finish => Get("Finish");
		public static string NewTitle => Get("NewTitle");
		public static string NoUpdates => Get("NoUpdates");
		public static string ReportAProblem => Get("ReportAProblem");
		public static string StartFailed => Get("StartFailed");
		public static string StartUpload => Get("StartUpload");
		public static string UpdateNow => Get("UpdateNow");
	}
}
