/*
 * Resolves image names to files in an images folder beside the running executable. It prefers an
 * .ico, then a copy marked for the screen's scale, then an unscaled .png or .jpg, and falls back
 * to none.png. The scale suffix comes from a DPI read once when the class is first used. Other
 * helpers load a resolved file as a GDI+ bitmap, optionally redrawn to a fixed size, and produce a
 * WPF image of the shell icon associated with a file's extension.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Image = System.Drawing.Image;
using Size = System.Drawing.Size;

namespace SolvoZo.GUILibrary.Resources
{
    public static class ImageManager
    {
        private static readonly string IMAGE_DIR = Path.GetDirectoryName(Environment.ProcessPath) + Path.DirectorySeparatorChar + "images" + Path.DirectorySeparatorChar;
        /// <summary>
        /// Read once at type initialization from a new Image element, so GetScaleModifier does not
        /// see later DPI changes.
        /// </summary>
        private static readonly DpiScale DPI = VisualTreeHelper.GetDpi(new System.Windows.Controls.Image());

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        public static string GetPath(string name)
        {
            string? path = FindImage(name);
            if (path != null) return path;

            Console.WriteLine($"ImageManager: Cannot find '{name}'");
            // Missing images are logged and replaced by the fallback path; Exists reports whether
            // a real match was found.
            return IMAGE_DIR + "none.png";
        }

        public static bool Exists(string name) { return FindImage(name) != null; }

        private static string? FindImage(string name)
        {
            // Null or empty names find nothing.
            if (name != null && name.Length > 0)
            {
                name = ReplaceName(name);
                string path = IMAGE_DIR + name + ".ico";
                if (File.Exists(path)) { return path; }

                // For example, at PixelsPerDip 1.5 the name open tries open.ico, open_x2.png,
                // open_x2.jpg, open.png and open.jpg in that order.
                string modifier = GetScaleModifier();
                path = IMAGE_DIR + name + modifier + ".png";
                if (File.Exists(path)) { return path; }

                path = IMAGE_DIR + name + modifier + ".jpg";
                if (File.Exists(path)) { return path; }

                path = IMAGE_DIR + name + ".png";
                if (File.Exists(path)) { return path; }

                path = IMAGE_DIR + name + ".jpg";
                if (File.Exists(path)) { return path; }
            }
            return null;
        }

        private static string ReplaceName(string name)
        {
            // For example, tool/icons:save becomes tool\icons_save on Windows, so names can
            // address subfolders.
            name = name.Replace(':', '_');
            name = name.Replace('/', Path.DirectorySeparatorChar);
            name = name.Replace('\\', Path.DirectorySeparatorChar);
            return name;
        }

        public static Image LoadImage(string name)
        {
            return new Bitmap(GetPath(name));
        }

        public static Image LoadImage(string name, Size requiredSize)
        {
            Image img = LoadImage(name);
            Bitmap newImg = new Bitmap(requiredSize.Width, requiredSize.Height);
            Graphics g = Graphics.FromImage(newImg);
            // The whole source is stretched into the target rectangle, so the aspect ratio is not
            // kept.
            g.DrawImage(
                img, 
                    new Rectangle(0, 0, newImg.Width, newImg.Height), 
                    new Rectangle(0, 0, img.Width, img.Height),
                GraphicsUnit.Pixel);
            g.Dispose();
            img.Dispose();
            return newImg;
        }

        public static ImageSource? GetAssociatedIcon(string file)
        {
            try
            {
                // An empty temporary file with the same name lets the shell pick the icon by
                // extension without the original file having to exist.
                string temp = Path.GetTempPath() + "TEMP_" + Path.GetFileName(file);
                File.WriteAllText(temp, "");
                ImageSource iconSource;
                using (Icon icon = Icon.ExtractAssociatedIcon(temp))
                using (Bitmap bitmap = icon.ToBitmap())
                {
                    nint handle = bitmap.GetHbitmap();
                    iconSource = Imaging.CreateBitmapSourceFromHBitmap(handle, IntPtr.Zero,
                        Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Frees the GDI bitmap handle from GetHbitmap, which the converted
                    // BitmapSource no longer needs.
                    DeleteObject(handle);
                }
                File.Delete(temp);
                return iconSource;
            }
            catch (ArgumentException) 
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Win32Exception)
            {
            }
            return null;
        }

        public static string GetScaleModifier()
        {
            string modifier = "";
            // Thresholds are exclusive: 2.0 gives _x2, 2.25 gives _x3, and 1.0 or less gives no
            // suffix.
            if (DPI.PixelsPerDip > 3)
            {
                modifier = "_x4";
            }
            else if (DPI.PixelsPerDip > 2)
            {
                modifier = "_x3";
            }
            else if (DPI.PixelsPerDip > 1)
            {
                modifier = "_x2";
            }
            return modifier;
        }
    }
}
