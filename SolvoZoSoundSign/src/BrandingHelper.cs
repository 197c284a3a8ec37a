namespace SolvoZo.SoundSign
{
	/// <summary>
	/// Puts the program's name into a text where it says {Product}.
	/// </summary>
	static class BrandingHelper
	{
		public static string Rebrand(string text)
		{
			return text.Replace("{Product}", SoundSign.SOFTWARE_INFO.Name);
		}
	}
}
