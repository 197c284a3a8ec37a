using System.Drawing;
using System.IO;

namespace SolvoZo.SoundSign.Properties
{
	/// <summary>
	/// The images the forms show, embedded from this folder. They are blank placeholders: the
	/// artwork is not in the code base.
	/// </summary>
	internal static class Resources
	{
		private static Stream Open(string file) => typeof(Resources).Assembly.GetManifestResourceStream("SolvoZo.SoundSign.Properties." + file);

		internal static Icon icon => new Icon(Open("icon.ico"));
		internal static Bitmap logger_download => new Bitmap(Open("logger_download.png"));
		internal static Bitmap logger_start => new Bitmap(Open("logger_start.png"));
		internal static Bitmap mousebutton_left => new Bitmap(Open("mousebutton_left.png"));
		internal static Bitmap mousebutton_middle => new Bitmap(Open("mousebutton_middle.png"));
		internal static Bitmap mousebutton_right => new Bitmap(Open("mousebutton_right.png"));
		internal static Bitmap mousewheel_down => new Bitmap(Open("mousewheel_down.png"));
		internal static Bitmap mousewheel_up => new Bitmap(Open("mousewheel_up.png"));
		internal static Bitmap save => new Bitmap(Open("save.png"));
	}
}
