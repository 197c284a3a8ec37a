/*
 * Base data for a report. It stores logos, a start and end time with a duration and a printable
 * period derived from them, display flags, a footer, notes and a tracking code. The tracking code
 * is rendered into a QR image by building WPF controls on a separate STA thread and exporting them
 * to a GDI+ bitmap. Three nested row types carry series samples, and CopyFrom copies the shared
 * settings into a derived instance. The constructor is protected, so only subclasses are created.
 */
using SolvoZo.GUILibrary.Resources;
using Telerik.Windows.Controls;
using Telerik.Windows.Media.Imaging;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SmsImage = System.Drawing.Image;
using System.Drawing;
using SolvoZo.SMS.Error;
using SolvoZo.Squid.Languages;

namespace SolvoZo.Betta.Report
{
    public class ReportData
    {
        private SmsImage logo;
        /// <summary>
        /// Every read returns a new clone, so a caller can dispose or change it without touching
        /// the stored logo. Null stays null, and a failed clone is logged and yields null. The
        /// setter keeps the reference it is given.
        /// </summary>
        public SmsImage Logo
        {
            get
            {
                try
                {
                    return (SmsImage)logo?.Clone();
                }
                catch (InvalidOperationException e)
                {
                    Logger.Exception(e, "Error copying logo for report!");
                    return null;
                }
            }
            set { logo = value; }
        }

        private SmsImage customLogo;
        public SmsImage CustomLogo
        {
            get
            {
                try
                {
                    return (SmsImage)customLogo?.Clone();
                }
                catch (InvalidOperationException e)
                {
                    Logger.Exception(e, "Error copying logo for report!");
                    return null;
                }
            }
            set { customLogo = value; }
        }


        /// <summary>
        /// Time is only another name for Start.
        /// </summary>
        public DateTime? Time => Start;

        public DateTime? Start { get; set; }

        public DateTime? End { get; set; }

        public bool ShowPerson { get; set; }
        public bool ShowPlace { get; set; }
        public bool ShowProject { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowQr { get; set; }

        public String Footer { get; set; }

        public string TrackingCode { get; set; }
        public bool ShowLocation { get; set; }


        /// <summary>
        /// Zero unless both ends are set; Start 08:00 and End 10:30 give 2:30. The value is
        /// negative when End is before Start.
        /// </summary>
        public virtual TimeSpan Duration
        {
            get
            {
                if (Start.HasValue)
                {
                    if (End.HasValue)
                    {
                        return End.Value - Start.Value;
                    }
                }
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Joins the short date of Start, the trimmed localised "to" word and the short date of End
        /// with single spaces; it is empty when either date is missing.
        /// </summary>
        public string Period
        {
            get
            {
                if (Start.HasValue)
                {
                    if (End.HasValue)
                    {
                        return Start.Value.ToShortDateString() + " "+Language.To.Trim()+" " + End.Value.ToShortDateString();
                    }
                }
                return "";
            }
        }

        public string Instrument { get; set; }
        
        public string Notes { get; set; }
        
        protected ReportData() { }

        /// <summary>
        /// Both properties prefix "CRNT " to the tracking code, so a null code gives just "CRNT ".
        /// Every read of TrackingCodeQR builds a new image.
        /// </summary>
        public string MeasurementCodeQR => "CRNT " + TrackingCode;

        public SmsImage TrackingCodeQR => CreateQRCode("CRNT " + TrackingCode);

        /// <summary>
        /// Builds the image on a new thread set to STA, which WPF controls require, and blocks the
        /// caller until it finishes. It returns null if any step throws, and the exception is
        /// logged.
        /// </summary>
        protected static SmsImage CreateQRCode(string data)
        {
            SmsImage img = null;
            Thread t = new Thread(() => {
                try {
                    var qr = new RadBarcode();
                    qr.BeginInit();
                    QRCode qrCode = new QRCode();
                    qrCode.CodeMode = CodeMode.Byte;
                    qrCode.ErrorCorrectionLevel = ErrorCorrectionLevel.H;

                    // The QR version follows the character count: over 93 gives 8, 85 to 93 gives
                    // 7, 65 to 84 gives 6, and anything else gives 5. A 10-character tracking code
                    // makes "CRNT " plus 10, which is 15 characters, so version 5.
                    if (data.Length > 93)
                    {
                        qrCode.Version = 8;
                    }
                    else if (data.Length > 84)
                    {
                        qrCode.Version = 7;
                    }
                    else if (data.Length > 64)
                    {
                        qrCode.Version = 6;
                    }
                    else
                    {
                        qrCode.Version = 5;
                    }
                    qr.Symbology = qrCode;

                    qr.Value = data;

                    qr.EndInit();

                    // An 84 by 104 grid holds the QR code, a bold label at the top, and a 10 by 10
                    // white-bordered centre image pushed down by a 20-unit margin.
                    var canvas = new Grid();

                    qr.Margin = new System.Windows.Thickness(-8, 12, -8, -8);
                    qr.Padding = new System.Windows.Thickness(0, 0, 0, 0);

                    canvas.Children.Add(qr);
                    
                    var tb = new TextBlock();
                    tb.Text = SolvoZo.Goldfish.Languages.Language.ReportID;
                    tb.FontWeight = System.Windows.FontWeights.Bold;
                    tb.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                    
                    canvas.Children.Add(tb);

                    var image = new System.Windows.Controls.Image();
                    image.Source = new BitmapImage(new Uri(ImageManager.GetPath("qr_centre")));
                    
                    var border = new Border();
                    border.BorderThickness = new System.Windows.Thickness(1);
                    border.BorderBrush = System.Windows.Media.Brushes.White;
                    border.Width = 10;
                    border.Height = 10;
                    border.Margin = new System.Windows.Thickness(0, 20, 0, 0);
                    border.Child = image;

                    canvas.Children.Add(border);

                    canvas.Width = 84;
                    canvas.Height = 104;

                    // The grid is never shown in a window, so measuring and arranging it by hand
                    // gives the elements their size before export.
                    canvas.Measure(new System.Windows.Size(84, 104));
                    canvas.Arrange(new System.Windows.Rect(new System.Windows.Size(84, 104)));

                    using (var memoryStream = new MemoryStream())
                    {
                        // Renders at 300 DPI as PNG into memory, then rewinds the stream so the
                        // Bitmap decodes from the start.
                        canvas.ExportToImage(memoryStream, 300, 300, new PngBitmapEncoder());
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        // A GDI+ Bitmap read from a stream needs that stream for its whole life.
                        // Copying it into a new Bitmap lets both the stream and the first Bitmap
                        // be disposed, and the resolution is carried over to the copy by hand.
                        using (var streamImage = new Bitmap(memoryStream))
                        {
                            var copy = new Bitmap(streamImage);
                            copy.SetResolution(streamImage.HorizontalResolution, streamImage.VerticalResolution);
                            img = copy;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Exception(e, "Report.Error");
                }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            
            return img;
        }

        /// <summary>
        /// Row shapes that pair a series name with a group label, a date or a second value.
        /// </summary>
        public class GroupValueSample
        {
            public string Series { get; set; }
            public string Group { get; set; }
            public double Value { get; set; }
        }

        public class DateValueSample
        {
            public string Series { get; set; }
            public DateTime Date { get; set; }
            public double Value { get; set; }
        }

        public class ValueValueSample
        {
            public string Series { get; set; }
            public double Value1 { get; set; }
            public double Value2 { get; set; }
        }

        /// <summary>
        /// The logos are copied through their getters, so this instance gets its own clones. Time,
        /// Duration and Period are derived, so they follow Start and End and need no copy.
        /// </summary>
        protected void CopyFrom(ReportData data)
        {
            Logo = data.Logo;
            CustomLogo = data.CustomLogo;
            Start = data.Start;
            End = data.End;
            Instrument = data.Instrument;
            Notes = data.Notes;
            Footer = data.Footer;
            TrackingCode = data.TrackingCode;
            ShowQr = data.ShowQr;
            ShowPerson = data.ShowPerson;
            ShowPlace = data.ShowPlace;
            ShowProject = data.ShowProject;
            ShowFooter = data.ShowFooter;
            ShowLocation = data.ShowLocation;
        }
    }
}
