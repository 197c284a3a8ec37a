/*
 * A WPF window for managing trigger templates. The library is stored as .oafp XML files under
 * core.TriggerPath; when the window is opened for an instrument, it also shows the templates held
 * in that instrument's settings. On load it renames .xml files to .oafp, deserializes every .oafp
 * file into allTemplates and fills two bound lists, moving instrument templates out of the library
 * list. Button handlers create, copy, edit, remove, move, import and export templates in memory.
 * OK saves the instrument list to the settings, deletes the folder's .oafp files and writes one
 * file per entry of allTemplates. A static instance field allows one window at a time and lets the
 * static import path add a new file to the open window.
 */
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Instrument;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.SMS.Error;
using Flurl.Http;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace SolvoZo.Betta.GUI.Triggers
{
    /// <summary>
    /// Interaction logic for TriggerTemplateLibrary.xaml
    /// </summary>
    public partial class TriggerTemplateLibrary : BasicWindow
    {
        /// <summary>
        /// Category passed to Logger.Exception when ImportTriggerTemplate fails to download or copy
        /// a template.
        /// </summary>
        private const string LOGGER_CATEGORY_ERROR = "Error.TriggerTemplateLibrary";
        /// <summary>
        /// The open window, or null. Both Show overloads do nothing while it is set. It is cleared
        /// by the Closed handler for the modeless window, and after ShowDialog returns for the
        /// modal one. Refresh uses it to reach the open window from static code.
        /// </summary>
        private static TriggerTemplateLibrary instance;

        private Core core;
        /// <summary>
        /// Master set of all templates, both library and instrument ones. btnOK_Click writes
        /// exactly these to disk. Duplicate checks use List.Contains, so they follow
        /// TriggerTemplate's Equals.
        /// </summary>
        private List<TriggerTemplate> allTemplates;
        /// <summary>
        /// Bound to lstTemplates and lstInstTemplates in the constructor, so each Add, Remove or
        /// Insert on them updates the lists on screen.
        /// </summary>
        private ObservableCollection<TriggerTemplate> libraryTemplates, instrumentTemplates;
        /// <summary>
        /// Stays null unless the window was opened through the instrument overload and
        /// CheckBeforeLoad accepted the settings. The move buttons and the settings save in
        /// btnOK_Click both test it.
        /// </summary>
        private SLM instrument;
        private SettingsStream settings;
        /// <summary>
        /// Opened through the shell by TextBlock_MouseLeftButtonUp and shown in the error message
        /// if opening fails.
        /// </summary>
        private string TECHNOTE_URL = "https://downloads.example/technical-paper/";

        /// <summary>
        /// Shared setup for both window kinds: localized texts, button icons, the new-template menu
        /// and the empty bound collections. The instrument overload chains to it.
        /// </summary>
        private TriggerTemplateLibrary(Core core)
        {
            InitializeComponent();

            this.core = core;

            this.Title = SolvoZo.Goldfish.Languages.Language.AcousticFingerprintLibrary;
            this.btnNewTemplate.ToolTip = SolvoZo.Goldfish.Languages.Language.NewTemplate;
            this.btnCopy.ToolTip = SolvoZo.Goldfish.Languages.Language.CopyTemplate;
            this.btnEdit.ToolTip = SolvoZo.Goldfish.Languages.Language.EditTemplate;
            this.btnRemoveTemplate.ToolTip = SolvoZo.Goldfish.Languages.Language.RemoveTemplate;
            this.btnImportFile.ToolTip = SolvoZo.Squid.Languages.Language.ImportFile;
            this.btnFromInstrument.ToolTip = SolvoZo.Goldfish.Languages.Language.RemoveFromInstrument;
            this.btnExportFile.ToolTip = SolvoZo.Squid.Languages.Language.ExportFile;
            this.btnToInstrument.ToolTip = SolvoZo.Goldfish.Languages.Language.SendToInstrument;
            this.lblLibrary.Text = SolvoZo.Goldfish.Languages.Language.InLibrary;
            this.lblInstrument.Text = SolvoZo.Goldfish.Languages.Language.OnInstrument;
            this.btnOK.Content = SolvoZo.Squid.Languages.Language.OK;
            this.btnCancel.Content = SolvoZo.Squid.Languages.Language.Cancel;
            this.txtMenuItemTemplateStandardTitle.Text = SolvoZo.Squid.Languages.Language.TemplateStandardMenuTitle;
            this.txtMenuItemTemplateStandardDescription.Text = SolvoZo.Squid.Languages.Language.TemplateStandardMenuDescription;
            this.txtMenuItemTemplateDoseTitle.Text = SolvoZo.Squid.Languages.Language.TemplateDoseMenuTitle;
            this.txtMenuItemTemplateDoseDescription.Text = SolvoZo.Squid.Languages.Language.TemplateDoseMenuDescription;
            this.lblTechNote.Text = SolvoZo.Goldfish.Languages.Language.OpenAcousticFingerprintTechNote;

            // Each button gets its own new Image because a WPF element can have only one visual
            // parent; one Image reused as content of several buttons would fail.
            Image img = new();
            img.Source = new BitmapImage(new Uri(ImageManager.GetPath("afp_add")));
            this.btnNewTemplate.Content = img;

            img = new();
            img.Source = new BitmapImage(new Uri(ImageManager.GetPath("afp_copy")));
            this.btnCopy.Content = img;

            img = new();
            img.Source = new BitmapImage(new Uri(ImageManager.GetPath("afp_edit")));
            this.btnEdit.Content = img;

            img = new();
            img.Source = new BitmapImage(new Uri(ImageManager.GetPath("afp_remove")));
            this.btnRemoveTemplate.Content = img;

            img = new();
            img.Source = new BitmapImage(new Uri(ImageManager.GetPath("import_file")));
            this.btnImportFile.Content = img;

            img = new();
            img.Source = new BitmapImage(new Uri(ImageManager.GetPath("from_instrument")));
            this.btnFromInstrument.Content = img;

            img = new();
            img.Source = new BitmapImage(new Uri(ImageManager.GetPath("export_file")));
            this.btnExportFile.Content = img;

            img = new();
            img.Source = new BitmapImage(new Uri(ImageManager.GetPath("to_instrument")));
            this.btnToInstrument.Content = img;

            this.imgTemplateStandard.Source = new BitmapImage(new Uri(ImageManager.GetPath("livedata")));
            this.imgTemplateDose.Source = new BitmapImage(new Uri(ImageManager.GetPath("ln")));

            // The context menu is anchored below btnNewTemplate because btnNewTemplate_Click opens
            // it from code rather than by right click.
            RadContextMenu mnu = RadContextMenu.GetContextMenu(this.btnNewTemplate);
            mnu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            mnu.PlacementTarget = this.btnNewTemplate;

            // With the dose item removed, the menu shows only the standard template entry.
            this.mnuNewTemplatMenu.Items.Remove(this.mnuItemTemplateDose);

            allTemplates = new List<TriggerTemplate>();
            libraryTemplates = new ObservableCollection<TriggerTemplate>();
            instrumentTemplates = new ObservableCollection<TriggerTemplate>();
            this.lstTemplates.ItemsSource = libraryTemplates;
            this.lstInstTemplates.ItemsSource = instrumentTemplates;
            // Registers this window's type name with CommonTasks together with a localized task
            // label and the key "acl".
            CommonTasks.AddUpdateTask(this.GetType().Name, "", SolvoZo.Squid.Languages.Language.TaskAcousticFingerprintLibrary, "", "acl");
        }

        /// <summary>
        /// Runs the shared constructor first, so the controls already exist when the instrument
        /// label is overwritten with text that includes the instrument's name.
        /// </summary>
        private TriggerTemplateLibrary(Core core, SLM instrument, SettingsStream settings): this(core)
        {
            this.instrument = instrument;
            this.settings = settings;
            lblInstrument.Text = string.Format(SolvoZo.Goldfish.Languages.Language.OnInstrument, this.instrument.Name);
        }

        /// <summary>
        /// Modeless library-only window. The Closed handler resets instance so the window can be
        /// opened again later.
        /// </summary>
        public static void Show(Core core)
        {
            if (instance == null)
            {
                instance = new TriggerTemplateLibrary(core);
                instance.Closed += instance_Closed;
                instance.Show();
            }
        }

        /// <summary>
        /// Modal window for an instrument. ShowDialog blocks until the window closes, and instance
        /// is cleared right after, since no Closed handler is attached here.
        /// </summary>
        public static void Show(Core core, SLM instrument, SettingsStream settings)
        {
            if (instance == null)
            {
                instance = new TriggerTemplateLibrary(core, instrument, settings);
                instance.ShowDialog();
                instance = null;
            }
        }

        private static void instance_Closed(object sender, EventArgs e)
        {
            instance = null;
        }

        /// <summary>
        /// Load order matters: .xml files are renamed first so that the .oafp loader sees them, and
        /// library templates are listed before instrument templates so AddInstrumentTemplate can
        /// pull matching ones out of the library list.
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //Convert AFP oafp
            try
            {
                // The try wraps the whole loop, so the first failing move (for example when a file
                // with the target .oafp name already exists) silently stops all later renames.
                foreach (string afp in Directory.GetFiles(core.TriggerPath, "*.xml", SearchOption.AllDirectories)) //list all .xml in Trigger folder
                {
                    File.Move(afp, Path.ChangeExtension(afp, ".oafp"));
                }
            }
            catch (Exception) { }

            // Files with equal templates are pruned here, so only the first of each equal set
            // reaches allTemplates.
            LoadLibraryTemplates(core.TriggerPath, allTemplates);

            // Every loaded template starts in the library list; the instrument block below may
            // move some of them.
            foreach (TriggerTemplate tt in allTemplates)
            {
                libraryTemplates.Add(tt);
            }

            // Instrument
            if (instrument != null && settings != null && TemplateManager.CheckBeforeLoad(settings))
            {
                // Instrument templates are read only when both instrument and settings were given
                // and CheckBeforeLoad accepts the settings. A template equal to a library one
                // shares its allTemplates entry and leaves the library list.
                List<TriggerTemplate> instTemplates = new List<TriggerTemplate>();
                TemplateManager.LoadFromSettings(settings, instTemplates);
                foreach (TriggerTemplate tt in instTemplates)
                {
                    AddInstrumentTemplate(tt);
                }
            }
            else
            {
                // Without an instrument, columns 1 and 2 of gridMain collapse to zero width and
                // both labels hide. Clearing instrument and settings makes btnOK_Click skip the
                // settings save and makes the move handlers return early.
                gridMain.ColumnDefinitions[1].Width = new GridLength(0);
                gridMain.ColumnDefinitions[2].Width = new GridLength(0);
                lblInstrument.Visibility = Visibility.Collapsed;
                lblLibrary.Visibility = Visibility.Collapsed;
                instrument = null;
                settings = null;
            }

            // Both move buttons start disabled; the SelectionChanged handlers enable them once the
            // matching list has a selection.
            btnToInstrument.IsEnabled = false;
            btnFromInstrument.IsEnabled = false;
        }

        /// <summary>
        /// Reads every .oafp file in path and its subfolders into templates, skipping files it
        /// cannot read. For files whose templates are equal, only the first one found is kept, and
        /// the later files are deleted from disk. Example: a.oafp and b.oafp hold equal templates
        /// and GetFiles returns a first, so a's template is added and b.oafp is deleted.
        /// </summary>
        internal static void LoadLibraryTemplates(string path, List<TriggerTemplate> templates)
        {
            // The outer catches cover listing the folder; a missing folder raises
            // DirectoryNotFoundException, an IOException, and leaves templates unchanged.
            try
            {
                // One serializer is built and reused for every file.
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(TriggerTemplate));

                foreach (string afp in Directory.GetFiles(path, "*.oafp", SearchOption.AllDirectories)) //list all .oafp in the given folder and its subfolder
                {
                    // Per-file catches mean a corrupt, locked or inaccessible file is skipped and
                    // the scan goes on with the next file.
                    try
                    {
                        TriggerTemplate tt;

                        using (StreamReader sr = new StreamReader(afp)) //read .oafp file as TriggerTemplate object
                        {
                            tt = (TriggerTemplate)xmlSerializer.Deserialize(sr);
                        }

                        // Contains uses TriggerTemplate's Equals, so "duplicate" here means equal
                        // by that definition, not the same file.
                        if (templates.Contains(tt)) //delete .oafp file if duplicate
                        {
                            File.Delete(afp);
                        }
                        else
                        {
                            templates.Add(tt);
                        }
                    }
                    catch (InvalidOperationException) { } //corrupted file cannot be read
                    catch (IOException) { } //file lock issue
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { } //file lock issue
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Used by Refresh for an imported file. An equal template already present is not added
        /// again; its copied file stays on disk until the next load or until OK rewrites the
        /// folder.
        /// </summary>
        private void AddLibraryTemplate(TriggerTemplate tt)
        {
            if (!allTemplates.Contains(tt))
            {
                allTemplates.Add(tt);
                libraryTemplates.Add(tt);
            }
        }

        /// <summary>
        /// allTemplates keeps a single entry per template, while the template is always appended to
        /// the instrument list. Removing it from the library list does nothing if it is not there.
        /// </summary>
        private void AddInstrumentTemplate(TriggerTemplate tt)
        {
            if (!allTemplates.Contains(tt))
            {
                allTemplates.Add(tt);
            }
            instrumentTemplates.Add(tt);
            libraryTemplates.Remove(tt);
        }

        #region events
        /// <summary>
        /// For the one instrument type name checked here, the menu of template kinds opens.
        /// Otherwise, including when instrument is null (the ?. yields null), the standard editor
        /// opens directly.
        /// </summary>
        private void btnNewTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (instrument?.InstrumentTypeName == "CR:247")
            {
                RadContextMenu.GetContextMenu(this.btnNewTemplate).IsOpen = true;
            }
            else
            {
                mnuItemTemplateStandard_Click(sender, e);
            }
        }
        /// <summary>
        /// Removing the template from all three collections stops it being shown or written by OK.
        /// Its file is only removed when OK rewrites the folder; Cancel leaves it on disk.
        /// </summary>
        private void btnRemoveTemplate_Click(object sender, RoutedEventArgs e)
        {
            TriggerTemplate tt = GetSelectedTemplate();
            if (tt == null)
            {
                return;
            }

            allTemplates.Remove(tt);
            libraryTemplates.Remove(tt);
            instrumentTemplates.Remove(tt);
        }
        /// <summary>
        /// The editor is given a new TriggerTemplate built from tt, and the selection is replaced
        /// only when the dialog returns true.
        /// </summary>
        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            TriggerTemplate tt = GetSelectedTemplate();
            if (tt == null)
            {
                return;
            }

            TriggerTemplate newtt = null;
            // Dose templates are edited with the dose editor and every other type with the
            // standard editor.
            if (tt.Type == TemplateType.Dose) //Dose template
            {
                DoseTriggerTemplateEditor dose = new DoseTriggerTemplateEditor(new TriggerTemplate(tt));
                bool? result = dose.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    newtt = dose.TTemplate;
                }
            }
            else
            {
                TriggerTemplateEditor ep = new TriggerTemplateEditor(new TriggerTemplate(tt));
                bool? result = ep.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    newtt = ep.TTemplate;
                }
            }

            //Replace old tempalte with new one
            if (newtt != null && !allTemplates.Contains(newtt))
            {
                // Replacement happens only if the edited result is not equal to any template in
                // allTemplates. Otherwise the edit is dropped without a message.
                allTemplates.Remove(tt);
                allTemplates.Add(newtt);

                // The old index is kept so newtt takes the same position in its list and stays
                // selected.
                int libIndex = libraryTemplates.IndexOf(tt);
                int instIndex = instrumentTemplates.IndexOf(tt);

                // The library list is checked first; the selection handlers keep at most one list
                // selected, so only one index is normally valid.
                if (libIndex >= 0) //tt is in library templates
                {
                    libraryTemplates.Remove(tt);
                    libraryTemplates.Insert(libIndex, newtt);
                    this.lstTemplates.SelectedItem = newtt;
                }
                else if (instIndex >= 0)
                {
                    instrumentTemplates.Remove(tt);
                    instrumentTemplates.Insert(instIndex, newtt);
                    this.lstInstTemplates.SelectedItem = newtt;
                }
            }
        }
        /// <summary>
        /// The copy is built from the selected template and its name is prefixed, so "Pump" becomes
        /// "Copy of Pump". It then goes through an editor and, if accepted, is added to the library
        /// list, even when the source was an instrument template.
        /// </summary>
        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            TriggerTemplate tt = GetSelectedTemplate();
            if (tt == null)
            {
                return;
            }

            TriggerTemplate copyTT = null;
            TriggerTemplate newtt = new(tt);
            newtt.Name = $"Copy of {newtt.Name}";

            // Only for this instrument type are Dose templates copied with the dose editor; for
            // any other instrument, or none, every copy uses the standard editor.
            if (instrument?.InstrumentTypeName == "CR:247")
            {
                if (tt.Type == TemplateType.Dose) //Dose template
                {
                    DoseTriggerTemplateEditor dose = new DoseTriggerTemplateEditor(newtt);
                    dose.ShowDialog();
                    if (dose.DialogResult.HasValue)
                    {
                        if (dose.DialogResult.Value)
                        {
                            copyTT = dose.TTemplate;
                        }
                    }
                }
                else
                {
                    TriggerTemplateEditor ep = new TriggerTemplateEditor(newtt);
                    ep.ShowDialog();
                    if (ep.DialogResult.HasValue)
                    {
                        if (ep.DialogResult.Value)
                        {
                            copyTT = ep.TTemplate;
                        }
                    }
                }
            }
            else 
            {
                TriggerTemplateEditor ep = new TriggerTemplateEditor(newtt);
                ep.ShowDialog();
                if (ep.DialogResult.HasValue)
                {
                    if (ep.DialogResult.Value)
                    {
                        copyTT = ep.TTemplate;
                    }
                }
            }

            // An accepted copy equal to an existing template triggers an error message and is
            // discarded.
            if (copyTT != null)
            {
                if (allTemplates.Contains(copyTT))
                {
                    RadMessageBox.Show(SolvoZo.Goldfish.Languages.Language.TemplateDuplicateError, SolvoZo.Squid.Languages.Language.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                allTemplates.Add(copyTT);
                libraryTemplates.Add(copyTT);
            }
        }
        /// <summary>
        /// A double click edits the selection through btnEdit_Click, which takes it from whichever
        /// list currently has a selection.
        /// </summary>
        private void lstTemplates_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            btnEdit_Click(sender, e);
        }

        /// <summary>
        /// Same as the library list: edits the selected instrument template.
        /// </summary>
        private void lstInstTemplates_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            btnEdit_Click(sender, e);
        }

        //Move selected template from Instrument to Library
        private void btnFromInstrument_Click(object sender, RoutedEventArgs e)
        {
            // This only moves the template between the two views; allTemplates is unchanged, and
            // the instrument settings change only when OK saves.
            if (instrument == null || this.lstInstTemplates.SelectedItem == null)
            {
                return;
            }

            TriggerTemplate tt = (TriggerTemplate)this.lstInstTemplates.SelectedItem;
            instrumentTemplates.Remove(tt);
            libraryTemplates.Add(tt);
        }

        //Move selected template from Library to Instrument
        private void btnToInstrument_Click(object sender, RoutedEventArgs e)
        {
            // Moves the template between views only; nothing is written until OK.
            if (instrument == null || this.lstTemplates.SelectedItem == null)
            {
                return;
            }
            TriggerTemplate tt = (TriggerTemplate)this.lstTemplates.SelectedItem;
            libraryTemplates.Remove(tt);
            instrumentTemplates.Add(tt);
        }
        /// <summary>
        /// The chosen file goes through ImportTriggerTemplate. Since this window is the current
        /// instance, Refresh adds the imported template to its library list.
        /// </summary>
        private void btnImportFile_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts in the user's Documents folder and shows only .oafp files.
            RadOpenFileDialog dlg = FileDialogHelper.CreateOpenFileDialog(this, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "oafp", "OAFP Files|*.oafp");

            dlg.ShowDialog();

            if (dlg.DialogResult.GetValueOrDefault())
            {
                ImportTriggerTemplate(dlg.FileName, core);
            }
        }

        /// <summary>
        /// Writes the selected template as XML to the chosen path. Lock and access errors are
        /// swallowed without telling the user.
        /// </summary>
        private void btnExportFile_Click(object sender, RoutedEventArgs e)
        {
            TriggerTemplate tt = GetSelectedTemplate();
            if (tt == null)
            {
                return;
            }

            RadSaveFileDialog dlg = FileDialogHelper.CreateSaveFileDialog(this, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "oafp", "OAFP Files|*.oafp", 1, tt.Name);

            dlg.ShowDialog();

            if (dlg.DialogResult.GetValueOrDefault())
            {
                try
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(TriggerTemplate));
                    using (StreamWriter sw = new StreamWriter(dlg.FileName))
                    {
                        xmlSerializer.Serialize(sw, tt);
                    }
                }
                catch (IOException) { } //file lock issue
                catch (UnauthorizedAccessException) { }
            }
        }
        #endregion

        #region Process Template

        //For AFP protocol communication
        public static async Task ImportTriggerTemplate(string trigger, Core core)
        {
            if (trigger.StartsWith("trigger://"))
            {
                string url = trigger.Replace("trigger://", "https://");
                try
                {
                    // GetRandomFileName returns a random name with its own short extension, so the
                    // file ends up as something like name.ext.oafp. The plain concatenation
                    // assumes TriggerPath ends with a separator.
                    string localFile = core.TriggerPath + System.IO.Path.GetRandomFileName() + ".oafp";
                    await url.DownloadFileAsync(core.TriggerPath, System.IO.Path.GetFileName(localFile));

                    // The user is told the download finished before Refresh adds the template to
                    // the open window, if there is one.
                    RadMessageBox.Show(SolvoZo.Goldfish.Languages.Language.AFPDownloadReady, SolvoZo.Goldfish.Languages.Language.NoiseTools);
                    Refresh(localFile);
                }
                catch (Exception ex)
                {
                    // Any failure, whether in the download, the message or Refresh, is logged
                    // under LOGGER_CATEGORY_ERROR and reported with the generic failure message.
                    Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                    RadMessageBox.Show(SolvoZo.Goldfish.Languages.Language.AFPFailed, SolvoZo.Squid.Languages.Language.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else if (File.Exists(trigger))
            {
                try
                {
                    // Copying a local file uses a fresh random name, so the source file name is
                    // never kept in the trigger folder.
                    string localfile = core.TriggerPath + System.IO.Path.GetRandomFileName() + ".oafp";
                    File.Copy(trigger, localfile);

                    RadMessageBox.Show(SolvoZo.Goldfish.Languages.Language.AFPImportReady, SolvoZo.Goldfish.Languages.Language.NoiseTools);
                    Refresh(localfile);
                }
                catch(Exception ex) 
                {
                    Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                    RadMessageBox.Show(SolvoZo.Goldfish.Languages.Language.AFPFailed, SolvoZo.Squid.Languages.Language.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                RadMessageBox.Show(SolvoZo.Goldfish.Languages.Language.AFPFailed, SolvoZo.Squid.Languages.Language.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        
        }

        /// <summary>
        /// Does nothing when no window is open; the imported file still sits in the trigger folder
        /// and is read on the next load. An unreadable file is skipped without a message.
        /// </summary>
        private static void Refresh(string localFile) 
        {
            if (instance != null)
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(TriggerTemplate));
                try
                {
                    using (StreamReader sr = new StreamReader(localFile)) //read .oafp file as TriggerTemplate object
                    {
                        TriggerTemplate tt = (TriggerTemplate)xmlSerializer.Deserialize(sr);
                        instance.AddLibraryTemplate(tt);
                    }
                }
                catch (InvalidOperationException) { } //corrupted file cannot be read
                catch (IOException) { } //file lock issue
                catch (UnauthorizedAccessException) { }
            }
        }
        #endregion

        /// <summary>
        /// The new template's flags depend on the instrument: for the type name checked here,
        /// IsVersionB is set and ActionMarker cleared; otherwise ActionEvent is cleared. A result
        /// equal to an existing template is rejected with an error.
        /// </summary>
        private void mnuItemTemplateStandard_Click(object sender, RoutedEventArgs e)
        {
            TriggerTemplate tt = new TriggerTemplate();
            if (instrument?.InstrumentTypeName == "CR:247")
            {
                tt.IsVersionB = true;
                tt.ActionMarker = false;
            }
            else
            {
                tt.ActionEvent = false;
            }
            
            TriggerTemplateEditor ep = new TriggerTemplateEditor(tt);
            ep.ShowDialog();
            if (ep.DialogResult.HasValue)
            {
                if (ep.DialogResult.Value)
                {
                    if (allTemplates.Contains(ep.TTemplate))
                    {
                        RadMessageBox.Show(SolvoZo.Goldfish.Languages.Language.TemplateDuplicateError, SolvoZo.Squid.Languages.Language.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    allTemplates.Add(ep.TTemplate);
                    libraryTemplates.Add(ep.TTemplate);
                }
            }
        }

        /// <summary>
        /// Same flow as the standard entry, but with the dose editor and a default template.
        /// </summary>
        private void mnuItemTemplateDose_Click(object sender, RoutedEventArgs e)
        {
            DoseTriggerTemplateEditor dte = new DoseTriggerTemplateEditor(new TriggerTemplate());
            dte.ShowDialog();
            if (dte.DialogResult.HasValue)
            {
                if (dte.DialogResult.Value)
                {
                    if (allTemplates.Contains(dte.TTemplate))
                    {
                        RadMessageBox.Show(SolvoZo.Goldfish.Languages.Language.TemplateDuplicateError, SolvoZo.Squid.Languages.Language.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    allTemplates.Add(dte.TTemplate);
                    libraryTemplates.Add(dte.TTemplate);
                }
            }
        }

        /// <summary>
        /// The library selection takes precedence. Because each SelectionChanged handler clears the
        /// other list's selection, at most one list normally has a selection.
        /// </summary>
        private TriggerTemplate GetSelectedTemplate()
        {
            if (this.lstTemplates.SelectedItem != null)
            {
                return this.lstTemplates.SelectedItem as TriggerTemplate;
            }
            else if (this.lstInstTemplates.SelectedItem != null)
            {
                return this.lstInstTemplates.SelectedItem as TriggerTemplate;
            }
            return null;
        }

        private void lstInstTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the library selection here fires lstTemplates_SelectionChanged, which
            // disables btnToInstrument, so only the button for the selected list stays enabled.
            if (this.lstInstTemplates.SelectedItem != null)
            {
                btnFromInstrument.IsEnabled = true;
                this.lstTemplates.SelectedItem = null;
            }
            else
            {
                btnFromInstrument.IsEnabled = false;
            }
        }

        private void lstTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Mirror of the instrument handler: enables the move-to-instrument button and clears
            // the other list's selection.
            if (this.lstTemplates.SelectedItem != null)
            {
                btnToInstrument.IsEnabled = true;
                this.lstInstTemplates.SelectedItem = null;
            }
            else
            {
                btnToInstrument.IsEnabled = false;
            }
        }

        /// <summary>
        /// Order matters: the instrument list is saved to settings first, and if CheckBeforeSave
        /// rejects it the method returns before any file is touched. Then every .oafp file is
        /// deleted and allTemplates is rewritten, so the folder ends up holding exactly the
        /// in-memory set.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (instrument != null)
            {
                if (TemplateManager.CheckBeforeSave(settings, instrumentTemplates))
                {
                    TemplateManager.SaveToSettings(settings, instrumentTemplates);
                }
                else
                {
                    return;
                }
            }

            try
            {
                // Files in subfolders are deleted too, while the rewrite below puts every file
                // directly in TriggerPath, so after OK the library is flat.
                foreach (string afp in Directory.GetFiles(core.TriggerPath, "*.oafp", SearchOption.AllDirectories)) //list all .oafp in the given folder and its subfolder
                {
                    File.Delete(afp);
                }
            }
            catch (ArgumentException) { }
            catch (IOException) { } //file lock issue
            catch (UnauthorizedAccessException) { }

            bool saveFailed = false;
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(TriggerTemplate));
                // The running counter makes each file name unique even when templates share a
                // name. Example: two templates named "A/B" become A_B_1.oafp and A_B_2.oafp, since
                // '/' is an invalid file name character.
                int cnt = 1;
                foreach (TriggerTemplate tt in allTemplates)
                {
                    try
                    {
                        string name = tt.Name;
                        // Every invalid file name character is replaced with '_' so the template
                        // name can be used as a file name.
                        foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                        {
                            name = name.Replace(c, '_');
                        }

                        using (StreamWriter sw = new StreamWriter(core.TriggerPath + name + "_" + cnt.ToString() + ".oafp"))
                        {
                            xmlSerializer.Serialize(sw, tt);
                        }
                    }
                    catch (IOException) { saveFailed = true; } //file lock issue
                    catch (UnauthorizedAccessException) { saveFailed = true; }
                    // The counter advances even after a failed write, so numbering follows the
                    // position in allTemplates.
                    cnt++;
                }
            }
            catch (ArgumentException) { saveFailed = true; }
            catch (IOException) { saveFailed = true; } //file lock issue
            catch (UnauthorizedAccessException) { saveFailed = true; }

            // If any write failed, the user sees the failure message and the window stays open, so
            // OK can be pressed again.
            if (saveFailed)
            {
                RadMessageBox.Show(SolvoZo.Goldfish.Languages.Language.AFPFailed, SolvoZo.Squid.Languages.Language.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without saving settings or writing templates; in-memory changes are dropped.
            // Renames and duplicate deletions done while loading remain on disk.
            this.Close();
        }

        /// <summary>
        /// UseShellExecute lets the system's default handler open the URL. If it fails, the error
        /// message includes the URL so the user can open it by hand.
        /// </summary>
        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(TECHNOTE_URL)
                {
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
            catch (Exception)
            {
                RadMessageBox.Show(string.Format(SolvoZo.Goldfish.Languages.Language.OpenAFPTechNoteError, TECHNOTE_URL), SolvoZo.Squid.Languages.Language.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
