// Stand-in for Telerik UI for WPF (see README.md): exporting an element that has been laid out
// as an image.
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Telerik.Windows.Media.Imaging
{
    public static class ExportExtensions
    {
        /// <summary>
        /// Renders the element at its laid-out size and the given resolution (dots per inch, so an
        /// 84 wide element at 300 dpi gives 263 pixels) and writes it with the encoder.
        /// </summary>
        public static void ExportToImage(this FrameworkElement element, Stream stream, double dpiX, double dpiY, BitmapEncoder encoder)
        {
            int width = Math.Max(1, (int)Math.Ceiling(element.ActualWidth * dpiX / 96));
            int height = Math.Max(1, (int)Math.Ceiling(element.ActualHeight * dpiY / 96));
            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, dpiX, dpiY, PixelFormats.Pbgra32);
            bitmap.Render(element);
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
        }
    }
}
