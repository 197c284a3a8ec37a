/*
 * Popup that lists library trigger templates not yet on the instrument and adds the chosen one.
 * The constructor loads the library from core.TriggerPath and, if the settings support trigger
 * combining, the instrument's templates. It then removes the instrument's templates from the
 * library list by Contains, so only new ones appear. The add button appends the pick to the
 * instrument list, checks slot and rule limits, and only then saves to the settings.
 */
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Instrument;
using SolvoZo.GUILibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace SolvoZo.Betta.GUI.Triggers
{
    /// <summary>
    /// Interaction logic for TemplatePicker.xaml
    /// </summary>
    public partial class TemplatePicker : Popup
    {
        private Core core;
        private SolvoZo.Betta.Instrument.SLM instrument;
        private SettingsStream settings;
        private List<TriggerTemplate> libraryTemplates;
        private List<TriggerTemplate> instrumentTemplates;

        public TemplatePicker()
        {
            InitializeComponent();

            txtAdd.Text = SolvoZo.Squid.Languages.Language.AddToInstrument;
            txtInLibrary.Text = SolvoZo.Goldfish.Languages.Language.InLibrary;
        }

        public TemplatePicker(Core core, SLM instrument, SettingsStream settings) : this()
        {
            this.core = core;
            this.instrument = instrument;
            this.settings = settings;

            libraryTemplates = new List<TriggerTemplate>();
        instrumentTemplates = new List<TriggerTemplate>();

            TriggerTemplateLibrary.LoadLibraryTemplates(core.TriggerPath, libraryTemplates);

            if (TemplateManager.CheckBeforeLoad(settings))
            {
                var tmps = new List<TriggerTemplate>();
                TemplateManager.LoadFromSettings(settings, tmps);

                foreach (TriggerTemplate tmp in tmps)
                {
                    instrumentTemplates.Add(tmp);
                    if (libraryTemplates.Contains(tmp)) { libraryTemplates.Remove(tmp); }
                }
            }

            // The list shows libraryTemplates as filtered above.
            lstTemplates.ItemsSource = libraryTemplates;                
        }

        public static TemplatePicker Show(Button button, Core core, SLM instrument, SettingsStream settings)
        {
            TemplatePicker window = new TemplatePicker(core, instrument, settings);
            window.PlacementTarget = button;
            window.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            window.StaysOpen = false;

            // With nothing left to add, no popup opens: a warning is shown and the caller gets
            // null.
            if (window.libraryTemplates.Count > 0)
            {
                window.IsOpen = true;
                return window;
            }
            RadMessageBox.Show(SolvoZo.Goldfish.Languages.Language.NoTemplatesInLibraryError, SolvoZo.Squid.Languages.Language.Error, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            TriggerTemplate template = lstTemplates.SelectedItem as TriggerTemplate;

            if (template == null) { return; }

            // The instrument list keeps its loaded order, so the new template goes into the slot
            // after the existing ones.
            instrumentTemplates.Add(template);

            if (TemplateManager.CheckBeforeSave(settings, instrumentTemplates))
            {
                TemplateManager.SaveToSettings(settings, instrumentTemplates);
            }

            // The popup closes whether or not the save went through.
            IsOpen = false;
        }
    }
}
