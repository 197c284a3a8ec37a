/*
 * Lets the user export a Graph to an image file, with a preset or custom pixel size, an optional
 * title and, in two modes chosen by the four-argument constructor, a set of marker checkboxes.
 * Window_Loaded fills in the localized captions and picks the marker captions for the mode.
 * comboBox1_SelectionChanged enables the custom size fields only for the last size entry.
 * button1_Click works out and clamps the size, asks for a file name, calls Graph.Export with
 * arguments arranged for the mode, remembers the folder, optionally opens the file and closes the
 * window. Both methods test isNoiseTools before isNoiseHub, so isNoiseTools wins if both are true.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Betta.Drawing;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.Squid.Languages;
using Telerik.Windows.Controls;

namespace SolvoZo.Betta.GUI
{
    public partial class SaveGraphToImage : BasicWindow
    {
        /// <summary>
        /// The graph to be exported; the on-screen size option reads its Width and Height.
        /// </summary>
        private readonly Graph graph;
        /// <summary>
        /// This flag and isNoiseHub decide both the marker captions shown and the order in which
        /// checkbox values are passed to Export.
        /// </summary>
        private bool isNoiseTools = false;
        private bool isNoiseHub = false;
        /// <summary>
        /// Initial title text, replaced by a default in Window_Loaded when null or empty;
        /// button1_Click uses a local of the same name instead.
        /// </summary>
        private String title;

        public SaveGraphToImage(Graph graph, String title)
        {
            this.InitializeComponent();
            this.graph = graph;
            this.title = title;
        }

        /// <summary>
        /// Chains to the two-argument constructor, so InitializeComponent runs and graph and title
        /// are set before the mode flags.
        /// </summary>
        public SaveGraphToImage(Graph graph, String title, bool isNoiseTools, bool isNoiseHub)
            : this(graph, title)
        {
            this.isNoiseTools = isNoiseTools;
            this.isNoiseHub = isNoiseHub;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title              = SolvoZo.Squid.Languages.Language.SaveImage;
            this.lblTitle.Content   = SolvoZo.Goldfish.Languages.Language.ShowTitleOnImage;

            // Null and empty titles both fall back to the localized default graph title.
            if (String.IsNullOrEmpty(title))
            {
                title = SolvoZo.Goldfish.Languages.Language.TimeHistoryGraph;
            }

            this.txtTitle.Text = title;

            this.label1.Content = SolvoZo.Goldfish.Languages.Language.ImageSize;
            // The order of these four items fixes the indices that comboBox1_SelectionChanged and
            // button1_Click switch on: 0 on screen, 1 large, 2 small, 3 custom. Reordering them
            // means updating both methods.
            this.comboBox1.Items.Add(SolvoZo.Goldfish.Languages.Language.OnScreen);
            this.comboBox1.Items.Add(SolvoZo.Goldfish.Languages.Language.Large + " (1400 x 800)");
            this.comboBox1.Items.Add(SolvoZo.Goldfish.Languages.Language.Small + " (600 x 400)");
            this.comboBox1.Items.Add(SolvoZo.Goldfish.Languages.Language.CustomImage);
            // Selecting index 0 raises SelectionChanged, which leaves the custom width and height
            // fields disabled.
            this.comboBox1.SelectedIndex = 0;
            this.label2.Content = SolvoZo.Squid.Languages.Language.Width;
            this.label3.Content = SolvoZo.Squid.Languages.Language.Height;

            if (isNoiseTools)
            {
                this.pnlMarkers.Visibility = Visibility.Visible;
                this.checkBox1.Content     = SolvoZo.Squid.Languages.Language.ShowTriggerMarkers;
                this.checkBox2.Content     = SolvoZo.Squid.Languages.Language.ShowUserMarkers;
                this.checkBox3.Content     = SolvoZo.Squid.Languages.Language.ShowAudioMarkers;
                // Only the third box is forced off in this mode; the other boxes keep the state
                // set in the markup.
                this.checkBox3.IsChecked   = false;
            }
            else if (isNoiseHub)
            {
                this.pnlMarkers.Visibility = Visibility.Visible;
                this.checkBox1.Content     = SolvoZo.Squid.Languages.Language.ShowEventMarkers;
                this.checkBox2.Content     = SolvoZo.Squid.Languages.Language.ShowUserMarkers;
                this.checkBox3.Content     = SolvoZo.Squid.Languages.Language.ShowFlightMarkers;
            }
            else
            {
                this.pnlMarkers.Visibility = Visibility.Collapsed;
            }
            this.chkOpen.Content    = SolvoZo.Goldfish.Languages.Language.OpenAfterSaving;
            this.button1.Content    = SolvoZo.Squid.Languages.Language.Save;
            this.button2.Content    = SolvoZo.Squid.Languages.Language.Cancel;
            // The title starts switched off, so txtTitle stays disabled until chkTitle is checked.
            this.chkTitle.IsChecked = false;
            this.txtTitle.IsEnabled = false;
        }

        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A NullReferenceException from these controls is swallowed, which leaves their
            // enabled state as it was.
            try
            {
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
            // Both start at 0, so a custom value that fails to parse is raised to 100 by the
            // clamp. For example, "800" and "abc" give 800 x 100, because width was assigned
            // before the height parse failed.
            var width = 0;
            var height = 0;
            switch (this.comboBox1.SelectedIndex)
            {
                case 0 :
                    width  = this.graph.Width;
                    height = this.graph.Height;
                    break;
                case 1 :
                    width  = 1400;
                    height = 800;
                    break;
                case 2 :
                    width  = 600;
                    height = 400;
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

            // Every size, including the on-screen one, is clamped to 100..5000 per side; 6000 x 50
            // becomes 5000 x 100.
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
                
                // The return value is ignored; the outcome is read from DialogResult on the next
                // line.
                saveFileDialog.ShowDialog();

                // Check that the DialogResult is OK
                if (saveFileDialog.DialogResult == true)
                {
                    // Stays null unless chkTitle is checked, so Export receives no title text in
                    // that case.
                    string title = null;

                    if (this.chkTitle.IsChecked.Value)
                    {
                        title = this.txtTitle.Text;
                    }

                    // The checkboxes land in different argument slots per mode: NoiseTools passes
                    // checkBox1, checkBox3 and checkBox2 as the last three arguments, while
                    // NoiseHub passes checkBox1 and checkBox3 fifth and sixth and checkBox2 last.
                    // checkBox2, captioned user markers in both modes, always goes last.
                    if (isNoiseTools)
                    {
                        this.graph.Export(saveFileDialog.FileName, width, height, title, false, false,
                                          this.checkBox1.IsChecked.Value, this.checkBox3.IsChecked.Value,
                                          this.checkBox2.IsChecked.Value);
                    }
                    else if (isNoiseHub)
                    {
                        this.graph.Export(saveFileDialog.FileName, width, height, title, this.checkBox1.IsChecked.Value,
                                          this.checkBox3.IsChecked.Value, false, false, this.checkBox2.IsChecked.Value);
                    }
                    else
                    {
                        this.graph.Export(saveFileDialog.FileName, width, height, title, false, false, false, false, false);
                    }

                    // Updated only after Export returns; if Export throws, control jumps to the
                    // catch and the folder is not remembered.
                    ExportHelper.LastExportDirectory = Path.GetDirectoryName(saveFileDialog.FileName);

                    // A failure to open the file is swallowed, so it shows no error box and does
                    // not stop the window from closing.
                    if (this.chkOpen.IsChecked.GetValueOrDefault())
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
                // Any failure from the dialog or from Export is shown with the localized
                // save-image caption.
                System.Windows.MessageBox.Show(ex.Message, SolvoZo.Squid.Languages.Language.SaveImage,
                                               MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Reached on every path, including a cancelled file dialog or an exception reported
            // above, so the dialog always closes after Save.
            this.Close();
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Mirrors the checkbox onto txtTitle; GetValueOrDefault treats an indeterminate (null)
        /// state as unchecked.
        /// </summary>
        private void chkTitle_Checked(object sender, RoutedEventArgs e)
        {
            this.txtTitle.IsEnabled = this.chkTitle.IsChecked.GetValueOrDefault();
        }
    }
}
