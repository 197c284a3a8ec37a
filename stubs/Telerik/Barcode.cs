// Stand-in for Telerik UI for WPF (see README.md): a barcode control showing its Value as a QR
// code, encoded by the QRCoder package.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QRCoder;

namespace Telerik.Windows.Controls
{
    public enum CodeMode
    {
        Byte
    }

    public enum ErrorCorrectionLevel
    {
        L,
        M,
        Q,
        H
    }

    /// <summary>How a QR code is made: its data in byte mode, its error correction, and its version (0: the smallest that holds the data).</summary>
    public partial class QRCode
    {
        public CodeMode CodeMode { get; set; }

        public ErrorCorrectionLevel ErrorCorrectionLevel { get; set; }

        public int Version { get; set; }
    }

    /// <summary>
    /// Draws Value, coded as its Symbology says, as the largest square that fits, dark modules
    /// on white with the code's quiet zone around it. A value the version cannot hold throws
    /// while rendering.
    /// </summary>
    public partial class RadBarcode : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(string), typeof(RadBarcode),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty SymbologyProperty = DependencyProperty.Register(
            nameof(Symbology), typeof(QRCode), typeof(RadBarcode),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public QRCode Symbology
        {
            get => (QRCode)GetValue(SymbologyProperty);
            set => SetValue(SymbologyProperty, value);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (Symbology == null || string.IsNullOrEmpty(Value))
                return;
            Rect area = new Rect(new Point(Padding.Left, Padding.Top),
                new Size(Math.Max(0, ActualWidth - Padding.Left - Padding.Right), Math.Max(0, ActualHeight - Padding.Top - Padding.Bottom)));
            using QRCodeGenerator generator = new QRCodeGenerator();
            using QRCodeData code = generator.CreateQrCode(Value, Enum.Parse<QRCodeGenerator.ECCLevel>(Symbology.ErrorCorrectionLevel.ToString()),
                forceUtf8: true, requestedVersion: Symbology.Version > 0 ? Symbology.Version : -1);
            int modules = code.ModuleMatrix.Count;
            double size = Math.Min(area.Width, area.Height);
            double module = size / modules;
            Point origin = new Point(area.Left + (area.Width - size) / 2, area.Top + (area.Height - size) / 2);
            dc.DrawRectangle(Brushes.White, null, new Rect(origin, new Size(size, size)));
            Brush dark = Foreground ?? Brushes.Black;
            for (int row = 0; row < modules; row++)
                for (int column = 0; column < modules; column++)
                    if (code.ModuleMatrix[row][column])
                        dc.DrawRectangle(dark, null, new Rect(origin.X + column * module, origin.Y + row * module, module, module));
        }
    }
}
