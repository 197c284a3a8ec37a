/*
 * Records a report in the Report table, either from what the user types into this dialog or from a
 * zip package. On load the window fills a combo box from ReportCategory and preselects the id
 * given to the three-argument constructor. OK passes the entered fields and the stored filename to
 * AddToDatabase, and its result becomes DialogResult. ImportPackage is a static path that reads
 * info.json from the package, checks its category, extracts the other entries under a target path
 * and then calls the same AddToDatabase. Each database step opens the shared connection and closes
 * it in finally, and the connection is disposed when the window closes.
 */
using SolvoZo.Betta.Database;
using SolvoZo.GUILibrary;
using SolvoZo.Squid.Languages;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Zip;
namespace SolvoZo.Betta.GUI.Report
{
    /// <summary>
    /// Interaction logic for AddReport.xaml
    /// </summary>
    public partial class AddReport : BasicWindow
    {
        /// <summary>
        /// Combo box item; ToString returns the name so the combo box shows the category name for
        /// each entry.
        /// </summary>
        public class ReportCategory
        {
            public int id;
            public string name;
            public override string ToString()
            {
                return name;
            }
        }
        private DBConnection connection;
        /// <summary>
        /// Stays 0 unless the three-argument constructor sets it; 0 means there is no category to
        /// preselect.
        /// </summary>
        private int category;
        private string filename;

        public AddReport(DBConnection connection, string filename)
        {
            InitializeComponent();
            this.connection = connection;
            this.filename = filename;
            Title = Squid.Languages.Language.Report;
            btnOK.Content = Squid.Languages.Language.OK;
            btnCancel.Content = Squid.Languages.Language.Cancel;
            label1.Content = Squid.Languages.Language.Name;
            label2.Content = Squid.Languages.Language.Description;
            label3.Content = Squid.Languages.Language.Category;
            lblDetails.Text = Squid.Languages.Language.DetailedInformation;
            txtDetails.IsEnabled = true;
        }
        /// <summary>
        /// Fixes the category by hiding its label and combo box. Category is still read from the
        /// combo, whose selection Window_Loaded sets to the matching id.
        /// </summary>
        public AddReport(DBConnection connection, int category, string filename) : this(connection, filename)
        {
            this.category = category;
            label3.Visibility = Visibility.Collapsed;
            cmbCategory.Visibility = Visibility.Collapsed;
        }

        public string ReportName { get { return txtName.Text; } }
        public string Description { get { return txtDescription.Text; } }
        public string Details { get { return txtDetails.Text; } }

        /// <summary>
        /// Returns the id of the selected entry, or 1 when nothing is selected, for example when
        /// loading the categories failed before any entry was added.
        /// </summary>
        public int Category
        {
            get
            {
                if (cmbCategory.SelectedItem is ReportCategory reportCategory)
                {
                    return reportCategory.id;
                }
                return 1;
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Stays 0 when no loaded id matches, so the first entry is selected; a fixed category
            // that is missing from the table therefore yields the first entry's id.
            int selectIndex = 0;
            try
            {
                await connection.Open();

                DBCommand command = new DBCommand("SELECT ID, Name FROM ReportCategory");
                DBReader reader = await connection.ExecuteReader(command);
                while (reader.Read())
                {
                    ReportCategory category = new ReportCategory
                    {
                        id = reader.GetInt(0),
                        name = reader.GetString(1)
                    };
                    cmbCategory.Items.Add(category);
                    // For example, if the wanted id is the third row read, Count - 1 = 2 becomes
                    // the index; if ids repeat, the last match wins.
                    if (this.category != 0 && category.id == this.category)
                    {
                        selectIndex = cmbCategory.Items.Count - 1;
                    }
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                // Runs after success or a swallowed DBException, so the connection is closed again
                // before AddToDatabase opens it.
                connection.Close();
            }
            cmbCategory.SelectedIndex = selectIndex;
        }

        private async void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Category is read at click time, so with a hidden combo it is the id of the entry
            // preselected in Window_Loaded.
            bool success = await AddToDatabase(connection, ReportName, Description, Details, Category, filename);
            this.DialogResult = success;
            this.Close();
        }

        /// <summary>
        /// Opens the connection and inserts one Report row with bound parameters. It returns true
        /// only if Execute finished without a DBException, and it closes the connection either way.
        /// </summary>
        private static async Task<bool> AddToDatabase(DBConnection connection, string name, string description, string details, int category, string filename)
        {
            bool success = false;
            try
            {
                await connection.Open();

                DBCommand command = new DBCommand("INSERT INTO Report (Name, Description, Details, Filename, Category) VALUES (@Name, @Description, @Details, @Filename, @Category)");
                command.AddParameter("@Details", details);  // add details to the parameters to pass spaces and special characters
                command.AddParameter("@Name", name);
                command.AddParameter("@Description", description);
                command.AddParameter("@Filename", filename);
                command.AddParameter("@Category", category);
                await connection.Execute(command, null);
                success = true;
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }
            return success;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Returns (success, name, description, details, filename), where filename is path plus the
        /// package's FileName. After an IOException or UnauthorizedAccessException all the strings
        /// are empty. path is joined by plain concatenation: for example, path C:\r\ and entry
        /// a/b.txt give C:\r\a/b.txt.
        /// </summary>
        public static async Task<(bool, string, string, string, string)> ImportPackage(DBConnection connection, int category, string packageFile, string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                string name;
                string description;
                string details;
                string filename;
                using (var zip = ZipArchive.Read(File.OpenRead(packageFile)))
                {
                    JObject info;
                    using (Stream infoStream = zip.GetEntry("info.json").Open())
                    {
                        info = await JObject.LoadAsync(new Newtonsoft.Json.JsonTextReader(new StreamReader(infoStream)));
                    }
                    name = info.Value<string>("Name");
                    description = info.Value<string>("Description");
                    details = info.Value<string>("Details");
                    var cat = info.Value<int>("Category");
                    filename = path + info.Value<string>("FileName");

                    // reject if the report category id does not match
                    if (cat != category)
                    {
                        // On a category mismatch nothing is extracted or inserted, but the
                        // package's values are still returned to the caller.
                        return (false, name, description, details, filename);
                    }

                    // write the files to local directory
                    string targetFolder = Path.GetDirectoryName(Path.GetFullPath(path + "_"));
                    // targetFolder is the directory of path + "_": C:\r\ gives C:\r, and C:\r\pre
                    // also gives C:\r, so a path ending in a name prefix is bounded by its parent
                    // folder.
                    foreach (var entry in zip.Entries)
                    {
                        // Any entry whose name ends with info.json is skipped, including one
                        // inside a subfolder.
                        if (!entry.FullName.EndsWith("info.json"))
                        {
                            string target = path + entry.FullName;
                            // Rejects entries that resolve outside targetFolder, such as ../x. The
                            // IOException is caught below, and files already written stay on disk.
                            if (!IsInsideFolder(targetFolder, target))
                            {
                                throw new IOException("Package entry is outside the target directory: " + entry.FullName);
                            }
                            // Created before the directory-entry check, so entries ending in / or
                            // \ still produce their folder and are then skipped.
                            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                            if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                            {
                                continue;
                            }
                            // File.Create overwrites any existing file at the target.
                            using (var fs = File.Create(target))
                            {
                                using (Stream fileStream = entry.Open())
                                {
                                    await fileStream.CopyToAsync(fs);
                                }
                            }
                        }
                    }
                }

                // update the database
                bool success = await AddToDatabase(connection, name, description, details, category, filename);
                // The caller's category is stored, which at this point equals the package's
                // category.
                return (success, name, description, details, filename);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // Reached only through one of the caught exceptions.
            return (false, "", "", "", "");
        }

        /// <summary>
        /// Appending the separator keeps C:\r from matching C:\rx\file. The comparison ignores
        /// case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string file)
        {
            string root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Disposes the connection passed in by the caller, so it cannot be used after the
            // window closes.
            connection?.Dispose();
        }

    }
}
