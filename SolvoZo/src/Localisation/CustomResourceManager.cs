using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace SolvoZo.Localisation
{
	/// <summary>
	/// Customized ResourceManager, that handles null values.
	/// some Decendants of this class don't produce the same behaviour
	/// as this class. They expect InvariantCulture to be used as default
	/// language, in place of UICulture.
	/// Most of the time names are missing because new texts were added
	/// to the default, invariant language strings, or the fallback behaviour
	/// didn't work properly.
	/// </summary>
	public class CustomResourceManager : ResourceManager
	{
		#region void Constructor(Type resourceSource)

		public CustomResourceManager(Type resourceSource)
			: base(resourceSource)
		{
		}

		#endregion void Constructor(Type resourceSource)

		#region void Constructor(string baseName, Assembly assembly)

		public CustomResourceManager(String baseName, Assembly assembly)
			: base(baseName, assembly)
		{
		}

		#endregion void Constructor(string baseName, Assembly assembly)

		#region void Constructor(string baseName, Assembly assembly, Type usingResourceSet)

		public CustomResourceManager(String baseName, Assembly assembly, Type usingResourceSet)
			: base(baseName, assembly, usingResourceSet)
		{
		}

		#endregion void Constructor(string baseName, Assembly assembly, Type usingResourceSet)

		#region void Constructor()

		protected CustomResourceManager()
			: base()
		{
		}

		#endregion void Constructor()

		#region string GetString(string name)

		public override string GetString(String name)
		{
			string returnString = base.GetString(name);

#if DEBUG
			Debug.WriteLineIf(returnString == null, "Trying to get resource: " + name + "_ for culture: " + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
			if (returnString == null)
				Debug.Indent();
#endif
			return returnString;
		}

		#endregion string GetString(string name)

		#region string GetString(string name, CultureInfo culture)

		public override string GetString(String name, CultureInfo culture)
		{
			String returnString = base.GetString(name, culture);

#if DEBUG
			Debug.WriteLineIf(returnString == null, "Trying to get resource: " + name + "_ for culture: " + (culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName);
#endif

			return returnString;
		}

		#endregion string GetString(string name, CultureInfo culture)
	}
}
