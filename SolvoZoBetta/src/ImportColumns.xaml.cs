/*
 * A window that previews the first lines of a text file and lets the user map each column to a
 * field name before importing. The file is read when the window loads, split on commas, and laid
 * out as one grid column per field of the first line, with a combo box of `fields` above a list of
 * that column's values. After the grid is filled, it is handed to the recogniser delegate. On OK,
 * the chosen mapping from column index to field name goes to the importer delegate. The resulting
 * measurements are then stored one by one through the connection, which is closed and disposed
 * afterwards.
 */
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Squid.Languages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SquidLanguage = SolvoZo.Squid.Languages.Language;



namespace SolvoZo.Betta
{
    /// <summary>
    /// Interaction logic for ImportColumns.xaml
    /// </summary>
    public partial class ImportColumns : Window
    {
        /// <summary>
        /// Called with the preview grid once every combo box and list is in place; the combo boxes
        /// in row 0 are named "penguins" followed by their column index.
        /// </summary>
        public delegate void ColumnRecogniser(Grid pnl);
        /// <summary>
        /// Turns the mapping from column index to field name into measurements; btnOk_Click treats
        /// a true result as a format problem and asks the user whether to continue.
        /// </summary>
        public delegate bool Importer(Dictionary<int, String> columns, out Measurement[] measurements, Boolean skipFirst, Char separator);

        private ColumnRecogniser columnRecogniser;
        private Importer importer;
        /// <summary>
        /// Holds at most 20 preview rows, each split into fields; slots past the end of a short
        /// file stay null and are skipped when the lists are filled.
        /// </summary>
        private string[][] data;
        private string[] fields;
        private string filename;

        DBConnection connection;

        public ImportColumns(string filename, string[] fields, DBConnection connection, ColumnRecogniser columnRecogniser, Importer importer)
        {
            InitializeComponent();
            data = new string[20][];
            this.importer = importer;
            this.fields = fields;
            this.columnRecogniser = columnRecogniser;
            this.filename = filename;
            this.connection = connection;

            // The file is not read here but in the Loaded handler, which may also close the
            // window.
            this.Loaded += new RoutedEventHandler(ImportColumns_Load);
        }

        private void ImportColumns_Load(object sender, EventArgs e)
        {
            Title = SquidLanguage.ChooseColumns;
            Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            btnCancel.Content = SquidLanguage.Cancel;
            btnOk.Content = SquidLanguage.OK;
            tbMatchData.Text = SquidLanguage.ChooseColumnsDescription;
            cbSkip.Content = SquidLanguage.SkipFirstRow;
            tbColoumnSeperator.Text = SquidLanguage.ColumnSeparator;
            // The selected separator is not used for the preview; it is passed to the importer in
            // btnOk_Click, and index 0 selects the comma.
            cbColoumnSeperator.ItemsSource = new char[] { ',', ';' };
            cbColoumnSeperator.SelectedIndex = 0;
           
            try
            {
                if (File.Exists(filename))
                {
                    using (StreamReader sr = File.OpenText(filename))
                    {
                        // Stops at 20 lines or end of file: a 5-line file fills data[0] to data[4]
                        // and leaves the other 15 slots null.
                        for (int i = 0; i < 20 && !sr.EndOfStream; i++)
                        {
                            String[] lineData = sr.ReadLine().Split(',');
                            data[i] = lineData;
                        }
                    }

                    // An empty file leaves data[0] null, so the window closes with nothing to map.
                    if (data[0] == null)
                    {
                        Close();
                        return;
                    }
                   


                    pnlData.Visibility = Visibility.Hidden;

                    //Add column definitions
                    pnlData.ColumnDefinitions.Clear();
                    pnlData.Children.Clear();
                    // The column count comes from the first line only. If the first line has 3
                    // fields and a later line has 4, the fourth value finds no list named
                    // "penguin3" and is not shown.
                    for (int i = 0; i < data[0].Length; i++)
                    {
                        ColumnDefinition col = new ColumnDefinition();
                        col.Width = new GridLength(1, GridUnitType.Star);
                        pnlData.ColumnDefinitions.Add(col);
                    }

                    //Add comboboxes to UI
                    for (int i = 0; i < data[0].Length; i++)
                    {
                        // The combo box ("penguins" + i) and the list ("penguin" + i) of one
                        // column are paired only by these names; btnOk_Click finds each combo box
                        // by its name, so changing the pattern breaks the mapping.
                        RadComboBox cb = new RadComboBox();
                        cb.ItemsSource = fields;
                        cb.Name = "penguins" + i.ToString();
                        Grid.SetColumn(cb, i);
                        Grid.SetRow(cb, 0);
                        pnlData.Children.Add(cb);

                        ListBox result = new ListBox();
                        result.Name = "penguin" + i.ToString();
                        Grid.SetColumn(result, i);
                        Grid.SetRow(result, 1);
                        pnlData.Children.Add(result);
                    }

                    //Add data to UI
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (data[i] != null)
                        {
                            for (int j = 0; j < data[i].Length; j++)
                            {
                                // For each cell, this searches the children for the list whose
                                // name ends in the cell's column index and stops at the first
                                // match.
                                foreach (var child in pnlData.Children)
                                {
                                    if (child is ListBox listBox)
                                    {
                                        if (listBox.Name == "penguin" + j.ToString())
                                        {
                                            listBox.Items.Add(data[i][j]);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    pnlData.Visibility = Visibility.Visible;

                    //Set column combobox items according to equipment
                    columnRecogniser(pnlData);
                    // Returning here skips the Close below, which is reached only when the file
                    // does not exist or an I/O or access error occurs.
                    return;
                }
            }
            catch (IOException)
            {
                
            }
            catch (UnauthorizedAccessException)
            {

            }

            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void btnOk_Click(object sender, RoutedEventArgs e)
        {

            Dictionary<int, String> newCol = new Dictionary<int, String>();
            var skip = cbSkip.IsChecked.Value;

            // For each column index, finds its combo box. A column with no selection or with the
            // Skip entry is left out, so mapping columns 0 and 2 gives a dictionary with keys 0
            // and 2 only.
            for (int i = 0; i < pnlData.ColumnDefinitions.Count; i++)
            {
                foreach (var child in pnlData.Children)
                {
                    var combobox = child as RadComboBox;
                    if (combobox != null && combobox.Name == "penguins" + i.ToString())
                    {
                        if (combobox.SelectedItem == null || (string)combobox.SelectedItem == SquidLanguage.Skip)
                        {
                            break;
                        }
                        else if (newCol.ContainsValue((String)combobox.SelectedItem))
                        {
                            RadMessageBox.Show(SquidLanguage.MultipleColumns, SquidLanguage.Import, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        else
                        {
                            newCol.Add(i, (String)combobox.SelectedItem);
                        }
                        break;
                    }
                }

            }

            if (newCol.Count == 0)
            {
                RadMessageBox.Show(SquidLanguage.NoColumnHeadersWereSelected, SquidLanguage.Import, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Measurement[] measurements;

            // The window stays hidden while the importer runs and is shown again only if the user
            // declines to continue after a format problem.
            Visibility = Visibility.Hidden;

            // On a true result, answering No returns to the mapping screen; answering Yes goes on
            // to store whatever measurements the importer produced.
            if (importer(newCol, out measurements, (bool)skip, (char)cbColoumnSeperator.SelectedItem))
            {

                if (RadMessageBox.Show(SquidLanguage.ImportFormatError, SquidLanguage.Import, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.No)
                {
                    Visibility = Visibility.Visible;
                    return;
                }
            }

            try
            {
                await connection.Open();

                bool dbErrors = false;

                // Each record's DBException is caught separately, so the remaining records are
                // still stored and the user sees one summary message.
                foreach (var m in measurements)
                {
                    try
                    {
                        await MeasurementManager.QuickStore(m,connection,false);
                    }
                    catch (DBException)
                    {
                        dbErrors = true;
                    }
                }

                if (dbErrors)
                {
                    RadMessageBox.Show(SquidLanguage.ImportSomeRecordsFailed, SquidLanguage.Import);
                }
                
            }
            catch (DBException ex)
            {
                RadMessageBox.Show(ex.Message, SquidLanguage.Import, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs whether or not storing succeeded, so the connection passed to the
                // constructor cannot be used again once this path has run.
                connection.Close();
                connection.Dispose();
            }

            Close();
        }
    }
}
