using System.Globalization;
using System.IO;
using System.Resources;


namespace SolvoZo.Localisation
{
	/// <summary>
	/// Resolves culture-specific variants of a file by inserting the culture name before the
	/// extension.
	/// </summary>
	public static class LocalisationHelper
	{
		/// <summary>
		/// Returns the path to the mostly localised version of the requested file
		/// </summary>
		public static string GetLocalisedFile(string file)
		{
			string directoryPath = Path.GetDirectoryName(file);
			string fileNameR = Path.GetFileNameWithoutExtension(file);
			string fileExt = Path.GetExtension(file);
			string fileName;

			// First we try the exact culture (language and country)
			fileName = directoryPath + Path.DirectorySeparatorChar + fileNameR + "." + GetCurrentCulture().Name + fileExt;
			if (File.Exists(fileName))
			{
				return fileName;
			}

			// then we try the ISO language name
			fileName = directoryPath + Path.DirectorySeparatorChar + fileNameR + "." + GetCurrentCulture().TwoLetterISOLanguageName + fileExt;
			if (File.Exists(fileName))
			{
				return fileName;
			}

			// Then we return the original requested file
			return file;
		}

		/// <summary>
		/// Uses CurrentCulture, not CurrentUICulture, so file choice follows formatting culture
		/// settings.
		/// </summary>
		public static CultureInfo GetCurrentCulture()
		{
			return CultureInfo.CurrentCulture;
		}
	}
}
