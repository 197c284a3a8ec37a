/*
 * Renders any FrameworkElement to a PNG or JPEG file at a chosen size. Size selection works by
 * index as in the graph export dialog, and each side is clamped to 100..5000. On save, the element
 * is measured and arranged at that size and rendered at 300 DPI into a bitmap. Its layout is then
 * invalidated so its container sizes it again, and the bitmap is encoded by file extension and
 * written. Finally the folder is remembered, the file is opened if requested and the window
 * closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.Squid.Languages;
using Telerik.Windows.Controls;

namespace SolvoZo.Betta.GUI
{
    public partial class SaveVisualToImage : BasicWindow
    {
        /// <summary>
        /// The element to capture; it is temporarily laid out at the export size during a save.
        /// </summary>
        private readonly FrameworkElement visual;

        public SaveVisualToImage(FrameworkElement visual)
        {
            this.InitializeComponent();
            this.visual = visual;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = SolvoZo.Squid.Languages.Language.SaveImage;
            this.label1.Content = SolvoZo.Goldfish.Languages.Language.Size;
            // Item order fixes the indices used below: 0 on screen, 1 large, 2 small, 3 custom.
            this.comboBox1.Items.Add(SolvoZo.Goldfish.Languages.Language.OnScreen);
            this.comboBox1.Items.Add(SolvoZo.Goldfish.Languages.Language.Large + " (1200x1000)");
            this.comboBox1.Items.Add(SolvoZo.Goldfish.Languages.Language.Small + " (600x500)");
            this.comboBox1.Items.Add(SolvoZo.Goldfish.Languages.Language.CustomImage);
            this.comboBox1.SelectedIndex = 0;
            this.label2.Content      = SolvoZo.Squid.Languages.Language.Width;
            this.label3.Content      = SolvoZo.Squid.Languages.Language.Height;
            this.checkBox1.Content   = SolvoZo.Goldfish.Languages.Language.OpenAfterSaving;
            this.button1.Content     = SolvoZo.Squid.Languages.Language.Save;
            this.button2.Content     = SolvoZo.Squid.Languages.Language.Cancel;
        }

        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Index 3 is the custom entry, the only one whose width and height fields can be
                // edited.
                if (this.comboBox1.SelectedIndex == 3)
                {
                    this.textBox1.IsEnabled = true;
                    this.textBox2.IsEnabled = true;
                    this.label2.IsEnabled = true;
                    this.label3.IsEnabled = true;
                }
                else
                {
                    this.textBox1.IsEnabled = false;
                    this.textBox2.IsEnabled = false;
                    this.label2.IsEnabled   = false;
                    this.label3.IsEnabled   = false;
                }
            }
            catch (NullReferenceException)
            {
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Starting from the on-screen size covers index 0, which has no case. It also means a
            // failed custom parse keeps the on-screen value (truncated to int) instead of falling
            // to 100.
            var width = (int)this.visual.ActualWidth;
            var height = (int)this.visual.ActualHeight;
            switch (this.comboBox1.SelectedIndex)
            {
                case 1 :
                    width  = 1200;
                    height = 1000;
                    break;
                case 2 :
                    width  = 600;
                    height = 500;
                    break;
                case 3 :
                    try
                    {
                        width  = int.Parse(this.textBox1.Text);
                        height = int.Parse(this.textBox2.Text);
                    }
                    catch (FormatException)
                    {
                    }
                    catch (OverflowException)
                    {
                    }
                    break;
            }

            // The clamp holds each side to 100..5000 device-independent units before the scale-up
            // for 300 DPI.
            width  = Math.Max(width,  100);
            height = Math.Max(height, 100);
            width  = Math.Min(width,  5000);
            height = Math.Min(height, 5000);

            try
            {
                var saveFileDialog = FileDialogHelper.CreateSaveFileDialog(
                    this, 
                    ExportHelper.LastExportDirectory, 
                    "png", 
                    SolvoZo.Squid.Languages.Language.SaveImageFilter, 
                    1);
                
                saveFileDialog.ShowDialog();

                // Check that the DialogResult is OK
                if (saveFileDialog.DialogResult == true)
                {
                    // Path.GetExtension includes the dot. The comparison is exact and
                    // case-sensitive, so any name not ending in ".jpg" is written as PNG data.
                    var extension = Path.GetExtension(saveFileDialog.FileName);
                    
                    // Any existing file is deleted first, before rendering starts.
                    if (File.Exists(saveFileDialog.FileName))
                        File.Delete(saveFileDialog.FileName);
                    
                    // Need this to get required resolution. If the visual is being rendered on screen 
                    // it will show fuzzy, at any resolution. The ratio here is not particularly important.
                    this.visual.Measure(new Size(width, height));
                    this.visual.Arrange(new Rect(0, 0, width, height));
                    this.visual.UpdateLayout();
                    
                    // WPF lays out in 1/96-inch units, and 300 / 96 = 3.125, so the pixel size is
                    // scaled by the same factor and the arranged element fills the bitmap. For
                    // example, 600 x 500 gives 1875 x 1562 pixels, because 1562.5 is truncated.
                    var rtb = new RenderTargetBitmap((Int32)(width * 3.125), (Int32)(height * 3.125), 300, 300, PixelFormats.Pbgra32);
                    rtb.Render(this.visual);

                    // Restore layout
                    this.visual.InvalidateMeasure();
                    this.visual.InvalidateArrange();

                    // The cast requires the parent to be a FrameworkElement; any exception it
                    // raises is reported by the catch below.
                    if (this.visual.Parent != null)
                    {
                        ((FrameworkElement)this.visual.Parent).InvalidateMeasure();
                        ((FrameworkElement)this.visual.Parent).InvalidateArrange();
                    }

                    BitmapEncoder encoder;

                    if (extension == ".jpg")
                    {
                        encoder = new JpegBitmapEncoder();
                    }
                    else
                    {
                        encoder = new PngBitmapEncoder();
                    }

                    // The rendered bitmap is added as the encoder's only frame.
                    encoder.Frames.Add(BitmapFrame.Create(rtb));
                    // The using block closes the stream before the file may be opened with the
                    // shell below.
                    using (Stream fileStream = File.Create(saveFileDialog.FileName))
                    {
                        encoder.Save(fileStream);
                    }

                    
                    // Reached only after the file is written, so a failed save does not change the
                    // remembered folder.
                    ExportHelper.LastExportDirectory = Path.GetDirectoryName(saveFileDialog.FileName);

                    if (this.checkBox1.IsChecked.GetValueOrDefault())
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the dialog, rendering, encoding or file access is shown as an
                // error box; the window still closes afterwards.
                System.Windows.MessageBox.Show(
                    ex.Message,
                    SolvoZo.Squid.Languages.Language.SaveImage,
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }

            // The window closes on every path, including a cancelled dialog and a reported error.
            this.Close();
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    }
}
