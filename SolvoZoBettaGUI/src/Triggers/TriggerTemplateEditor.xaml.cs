/*
 * A WPF dialog that edits a TriggerTemplate in place. The constructor localizes labels and images,
 * binds the rule list to the template's own rule collection (adding one LevelRule if it is empty)
 * and sets DisableHashCode on every rule while editing. Window_Loaded copies the template's
 * settings into the controls, the add buttons and the remove command change the rule collection
 * directly, and btnOK_Click writes the control values back and closes with DialogResult true.
 * Callers read TTemplate afterwards, which clears DisableHashCode again. IsVersionB decides which
 * action controls appear and whether the audio checkbox depends on the event checkbox.
 */
using System.Linq;
using SolvoZo.Betta.GFData;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Helper;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SolvoZo.Betta.GUI.Triggers
{
    /// <summary>
    /// Interaction logic for TriggerTemplateEditor.xaml
    /// </summary>
    public partial class TriggerTemplateEditor : BasicWindow
    {
        /// <summary>
        /// The template being edited; it is set in the constructor and every handler reads and
        /// changes this same object rather than a copy.
        /// </summary>
        private TriggerTemplate template;

        /// <summary>
        /// Offers only A and Z weighting, building a new two-element array on each read.
        /// </summary>
        public static ToneWeighting[] ToneWeightingList
        {
            get
            {
                return [ToneWeighting.A_WEIGHTING, ToneWeighting.Z_WEIGHTING];
            }
        }

        /// <summary>
        /// Resets DisableHashCode to false on every rule, undoing what the constructor and the add
        /// handlers set, so the rules leave the editor with hashing enabled; each read repeats the
        /// loop.
        /// </summary>
        public TriggerTemplate TTemplate
        {
            get
            {
                foreach (Rule item in template.TemplateRulesCollection)
                {
                    item.DisableHashCode = false;
                }
                return template;
            }
        }

        /// <summary>
        /// Set to false on load and to true by Button_Click; nothing in this class reads it.
        /// </summary>
        public bool AdvancedView
        {
            get;
            set;
        }

        public TriggerTemplateEditor(TriggerTemplate template)
        {
            InitializeComponent();

            Title = Goldfish.Languages.Language.AcousticFingerprintEditor;

            // RemoveCommand wraps DeleteRule, and AdvancedView starts as Hidden until Button_Click
            // replaces it with Visible.
            Resources.Add("RemoveImage", new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("remove"))));
            Resources.Add("RemoveCommand", new RelayCommand(DeleteRule));
            Resources.Add("AdvancedView", Visibility.Hidden);

            lblLevelRule.Text = Goldfish.Languages.Language.NewLevelRule;
            lblEventRule.Text = Goldfish.Languages.Language.NewEventRule;
            lblToneRule.Text = Goldfish.Languages.Language.NewToneRule;

            imgLevelRule.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("rule_level")));
            imgEventRule.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("rule_roc")));
            imgToneRule.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("rule_tone")));

            newLevelRule.ToolTip = Goldfish.Languages.Language.NewLevelRuleTooltip;
            newEventRule.ToolTip = Goldfish.Languages.Language.NewEventRuleTooltip;
            newToneRule.ToolTip = Goldfish.Languages.Language.NewToneRuleTooltip;

            lblName.Content = SolvoZo.Squid.Languages.Language.Name;
            lblMaxEvents.Content = Goldfish.Languages.Language.MaxEvents;
            lblSustain.Content = Goldfish.Languages.Language.SustainDuration;

            lblCombine.Content = Goldfish.Languages.Language.CombineRules;
            radAnd.Content = Goldfish.Languages.Language.And;
            radOr.Content = Goldfish.Languages.Language.Or;

            grpActions.Header = Goldfish.Languages.Language.Actions;

            chkMarker.ToolTip = Goldfish.Languages.Language.CreateMarker;
            lblMarker.Text = Goldfish.Languages.Language.CreateMarker;
            chkAudio.ToolTip = Goldfish.Languages.Language.RecordAudio;
            lblAudio.Text = Goldfish.Languages.Language.RecordAudio;
            chkEvent.ToolTip = SolvoZo.Squid.Languages.Language.RecordEvent;
            lblEvent.Text = SolvoZo.Squid.Languages.Language.RecordEvent;

            lblNotification.Text = Goldfish.Languages.Language.SendNotification_;
            lblIOLine.Text = Goldfish.Languages.Language.ToggleOutputLine;
            lblActionsInfo.Text = Goldfish.Languages.Language.TriggerActionsInfo;
            txtReport.Text = Squid.Languages.Language.IncludeValues;

            btnAdvanced.Content = Squid.Languages.Language.Advanced;

            imgMarker.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("action_marker")));
            imgAudio.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("action_audio")));
            imgNotification.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("optimus_cloud")));
            imgEvent.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("action_event")));
            imgIOLine.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("action_io")));

            btnOK.Content = SolvoZo.Squid.Languages.Language.OK;
            btnCancel.Content = SolvoZo.Squid.Languages.Language.Cancel;

            // The list is bound to the caller's live collection, so rule additions and removals
            // reach the template at once and are not undone by Cancel.
            this.template = template;
            lstRules.ItemsSource = template.TemplateRulesCollection;

            // An empty template gets one LevelRule and AND combination, so the dialog always opens
            // with at least one rule, which the index-0 selection in Window_Loaded relies on.
            if (template.TemplateRulesCollection.Count == 0)
            {
                template.TemplateRulesCollection.Add(new LevelRule());
                template.CombineAnd = true;
            }

            // Covers existing rules and the one just added; TTemplate clears the flag again.
            foreach (Rule item in template.TemplateRulesCollection)
            {
                item.DisableHashCode = true;
            }

            // Templates that are not version B hide the event-recording and value-report controls,
            // while version B hides the marker action instead and uses the Squid wording for the
            // info text.
            if (!template.IsVersionB)
            {
                chkEvent.Visibility = Visibility.Collapsed;
                txtReport.Visibility = Visibility.Collapsed;
                chkReport.Visibility = Visibility.Collapsed;
            }
            else 
            {
                lblActionsInfo.Text = Squid.Languages.Language.TriggerActionsInfo;
                chkMarker.Visibility = Visibility.Collapsed;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtName.Text = template.Name;

            // Maps the stored count to a combo index; any value not listed, for example 0 or 7,
            // selects index 9, which btnOK_Click maps back to 0, so a stored 7 becomes 0 after OK.
            switch (template.MaxEventPerTimer)
            {
                case 1: cmbMaxEvents.SelectedIndex = 0; break;
                case 2: cmbMaxEvents.SelectedIndex = 1; break;
                case 3: cmbMaxEvents.SelectedIndex = 2; break;
                case 4: cmbMaxEvents.SelectedIndex = 3; break;
                case 5: cmbMaxEvents.SelectedIndex = 4; break;
                case 10: cmbMaxEvents.SelectedIndex = 5; break;
                case 20: cmbMaxEvents.SelectedIndex = 6; break;
                case 30: cmbMaxEvents.SelectedIndex = 7; break;
                case 50: cmbMaxEvents.SelectedIndex = 8; break;
                default: cmbMaxEvents.SelectedIndex = 9; break;
            }

            numSustain.Value = template.SustainTime;

            radOr.IsChecked = template.CombineOr;
            radAnd.IsChecked = template.CombineAnd;

            chkMarker.IsChecked = template.ActionMarker;
            chkEvent.IsChecked = template.ActionEvent;
            chkAudio.IsChecked = template.ActionAudio;

            // In version B, audio recording is offered only while event recording is on;
            // chkEvent_CheckedChanged keeps this in step afterwards.
            if (template.IsVersionB && template.ActionEvent == false) 
            {
                chkAudio.IsEnabled = false;
            }

            // One checkbox stands for both SMS and email: it is checked if either is set, and OK
            // writes the same value to both.
            chkNotification.IsChecked = (template.ActionSMS || template.ActionEmail);
            chkIOLine.IsChecked = template.ActionIOLine;
            chkReport.IsChecked = template.ReportValues;

            lstRules.SelectedIndex = 0;

            // Every load starts in the basic view with the combine controls hidden, although
            // Resources["AdvancedView"] is not reset here.
            AdvancedView = false;
            lblCombine.Visibility = Visibility.Hidden;
            radAnd.Visibility = Visibility.Hidden;
            radOr.Visibility = Visibility.Hidden;
            btnAdvanced.IsEnabled = true;
        }

        #region Methods

        /// <summary>
        /// Ignores anything that is not a Rule, including null. Removing the last rule is allowed
        /// here; btnOK_Click then refuses to close.
        /// </summary>
        private void DeleteRule(object obj)
        {
            Rule rule = obj as Rule;
            if (rule != null)
            {
                template.TemplateRulesCollection.Remove(rule);
            }
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Each new rule gets DisableHashCode like the existing ones and is selected so it opens in
        /// the editor straight away; the next two handlers do the same for RoC and tone rules.
        /// </summary>
        private void newLevelRule_Click(object sender, RoutedEventArgs e)
        {
            Rule rule = new LevelRule() { DisableHashCode = true };
            template.TemplateRulesCollection.Add(rule);
            lstRules.SelectedItem = rule;
        }
        private void newEventRule_Click(object sender, RoutedEventArgs e) 
        {
            Rule rule = new RoCRule() { DisableHashCode = true };
            template.TemplateRulesCollection.Add(rule);
            lstRules.SelectedItem = rule;
        }
        private void newToneRule_Click(object sender, RoutedEventArgs e) 
        { 
            Rule rule = new ToneRule() { DisableHashCode = true };
            template.TemplateRulesCollection.Add(rule);
            lstRules.SelectedItem = rule;
        }

        /// <summary>
        /// An empty rule list shows an error and keeps the dialog open without writing anything
        /// back.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (template.TemplateRulesCollection.Count < 1)
            {
                RadMessageBox.Show(Goldfish.Languages.Language.NoRulesError, Goldfish.Languages.Language.NoiseTools, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            template.Name = txtName.Text;


            // The inverse of the mapping in Window_Loaded; index 9, or no selection at all (-1),
            // stores 0.
            switch (cmbMaxEvents.SelectedIndex)
            {
                case 0: template.MaxEventPerTimer = 1; break;
                case 1: template.MaxEventPerTimer = 2; break;
                case 2: template.MaxEventPerTimer = 3; break;
                case 3: template.MaxEventPerTimer = 4; break;
                case 4: template.MaxEventPerTimer = 5; break;
                case 5: template.MaxEventPerTimer = 10; break;
                case 6: template.MaxEventPerTimer = 20; break;
                case 7: template.MaxEventPerTimer = 30; break;
                case 8: template.MaxEventPerTimer = 50; break;
                default: template.MaxEventPerTimer = 0; break;
            }

            // IsInteger and Minimum="0" in the XAML keep this a whole, non-negative number. .Value
            // keeps the stored value if the control has been left empty.
            template.SustainTime = numSustain.Value.HasValue ? (int)numSustain.Value.Value : template.SustainTime;

            // Both radio states are written, so exactly what the user left selected is stored for
            // each flag.
            template.CombineAnd = radAnd.IsChecked.Value;
            template.CombineOr = radOr.IsChecked.Value;

            // chkEvent is collapsed for non-B templates, so only version B forces audio off
            // whenever event recording is unchecked, whatever the audio checkbox shows.
            if (chkEvent.IsVisible)
            {
                if (!chkEvent.IsChecked.Value)
                {
                    template.ActionAudio = false;
                }
                else
                {
                    template.ActionAudio = chkAudio.IsChecked.Value;
                }
            }
            else
            {
                template.ActionAudio = chkAudio.IsChecked.Value;
            }

            template.ActionSMS = chkNotification.IsChecked.Value;
            template.ActionEmail = chkNotification.IsChecked.Value;
            // Written even when chkEvent is hidden, in which case it keeps the state loaded from
            // the template.
            template.ActionEvent = chkEvent.IsChecked.Value;
            template.ActionIOLine = chkIOLine.IsChecked.Value;
            template.ReportValues = chkReport.IsChecked.Value;

            // OK always marks the template as Standard, whatever type it had before.
            template.Type = TemplateType.Standard;

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Only the dialog result is set; rule additions and removals already applied to the
        /// collection remain.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Version B only: audio is enabled exactly while event recording is checked, the same rule
        /// Window_Loaded applies at start.
        /// </summary>
        private void chkEvent_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (template.IsVersionB)
            {
                chkAudio.IsEnabled = chkEvent.IsChecked.Value;
            }
        }

        private void lstRules_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When nothing is selected the cast gives null and the edit group is emptied.
            Rule rule = lstRules.SelectedItem as Rule;
            grpEditRule.Content = rule;
        }
        /// <summary>
        /// Switches to the advanced view one way only: the combine controls appear and the button
        /// disables itself, and only Window_Loaded hides them again.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            AdvancedView = true;
            Resources["AdvancedView"] = Visibility.Visible;

            lblCombine.Visibility = Visibility.Visible;
            radAnd.Visibility = Visibility.Visible;
            radOr.Visibility = Visibility.Visible;
            btnAdvanced.IsEnabled = false;
        }
        #endregion
    }
}
