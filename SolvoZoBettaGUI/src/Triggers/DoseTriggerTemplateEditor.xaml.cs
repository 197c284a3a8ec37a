/*
 * Dialog that edits a TriggerTemplate as a single dose rule. The constructor localises the labels
 * and takes the template's first rule when it is a DoseRule, otherwise a new one. Window_Loaded
 * then copies the template and rule values into the controls. OK writes the control values back
 * into that same template object and its rule, replaces the template's rule list with the one dose
 * rule and closes with a true DialogResult, while Cancel closes with false.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Betta.GUI.Triggers
{
    /// <summary>
    /// Interaction logic for DoseTriggerTemplateEditor.xaml
    /// </summary>
    public partial class DoseTriggerTemplateEditor : BasicWindow
    {
        /// <summary>
        /// The caller's own instance, not a copy, so OK edits it in place and TTemplate returns
        /// that same object.
        /// </summary>
        private TriggerTemplate template;
        private DoseRule doseRule;

        /// <summary>
        /// Property to get <see cref="TriggerTemplate"/>.
        /// </summary>
        public TriggerTemplate TTemplate { get { return template; } }

        public DoseTriggerTemplateEditor(TriggerTemplate template)
        {
            InitializeComponent();

            Title = Goldfish.Languages.Language.AcousticFingerprintEditor;
            lblName.Content = SolvoZo.Squid.Languages.Language.Name;
            lblLevel.Content = SolvoZo.Goldfish.Languages.Language.Level;
            lblDataType.Content = SolvoZo.Goldfish.Languages.Language.DataType;
            lblAlert.Content = SolvoZo.Squid.Languages.Language.FirstAlertAt;
            lblRepeatEvery.Content = SolvoZo.Squid.Languages.Language.RepeatEveryPercent;
            lblStartTime.Content = SolvoZo.Squid.Languages.Language.StartTime;
            lblEndTime.Content = SolvoZo.Squid.Languages.Language.EndTime;
            grpActions.Header = SolvoZo.Goldfish.Languages.Language.Actions;
            lblIOLine.Text = SolvoZo.Goldfish.Languages.Language.ToggleOutputLine;
            lblNotification.Text = SolvoZo.Goldfish.Languages.Language.SendNotification_;
            lblActionsInfo.Text = SolvoZo.Squid.Languages.Language.TriggerActionsInfo;
            imgIOLine.Source = new BitmapImage(new System.Uri(ImageManager.GetPath("action_io")));
            imgNotification.Source = new BitmapImage(new System.Uri(ImageManager.GetPath("optimus_cloud")));
            btnOK.Content = SolvoZo.Squid.Languages.Language.OK;
            btnCancel.Content = SolvoZo.Squid.Languages.Language.Cancel;

            // Store template and get definitive rule...
            this.template = template;
            // Fallback rule for a template with no rules or a first rule that is not a DoseRule;
            // OK later makes it the template's only rule.
            doseRule = new DoseRule();

            // The count check guards the index. When the first rule is a DoseRule, the editor
            // works on that same object rather than a copy.
            if (template.TemplateRulesCollection.Count > 0 && template.TemplateRules[0] is DoseRule)
            {
                doseRule = template.TemplateRules[0] as DoseRule;
            }

            // Data Types...
            cmbDataType.ItemsSource = doseRule.DisplayTypeSubList;
            // Placeholder selection; Window_Loaded replaces it with the rule's own sub-type.
            cmbDataType.SelectedIndex = 0;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Populate from template...
            txtName.Text = template.Name;
            numLevel.Value = doseRule.TargetLevel;
            numAlert.Value = doseRule.Dose;
            numStep.Value = doseRule.StepPercent;
            dtpStart.SelectedTime = doseRule.StartTime;
            dtpEnd.SelectedTime = doseRule.EndTime;
            cmbDataType.SelectedItem = doseRule.DisplayTypeSub;

            // Actions...
            chkIOLine.IsChecked = template.ActionIOLine;
            // One checkbox stands for both SMS and email, so a template with only one of them set
            // shows as checked, and OK then sets both.
            chkNotification.IsChecked = (template.ActionSMS || template.ActionEmail);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Create template...
            template.Type = GFData.TemplateType.Dose;
            template.IsVersionB = true;
            template.ActionMarker = false;
            template.Name = txtName.Text;
            // An empty numeric box keeps the rule's current value; otherwise the value is narrowed
            // to the rule's float or ushort field.
            doseRule.TargetLevel = numLevel.Value.HasValue ? (float)numLevel.Value.Value : doseRule.TargetLevel;
            doseRule.Dose        = numAlert.Value.HasValue ? (ushort)numAlert.Value.Value : doseRule.Dose;

            doseRule.StepPercent = numStep.Value.HasValue ? (ushort)numStep.Value.Value : doseRule.StepPercent;

            if (dtpStart.SelectedTime.HasValue)
            {
                doseRule.StartTime = dtpStart.SelectedTime.Value;
            }

            if (dtpEnd.SelectedTime.HasValue)
            {
                System.TimeSpan period;

                // StartTime has just been updated above, so the period is measured from the newly
                // chosen start. An end at or before the start wraps to the next day: 22:00 to
                // 02:00 gives 26:00 minus 22:00, which is 240 minutes, and equal times give 1440.
                if (dtpEnd.SelectedTime.Value <= doseRule.StartTime)
                {
                    period = dtpEnd.SelectedTime.Value.Add(new System.TimeSpan(1, 0, 0, 0));
                    period = period.Subtract(doseRule.StartTime);
                }
                else
                {
                    // For example, 08:00 to 17:30 gives 570 minutes.
                    period = dtpEnd.SelectedTime.Value.Subtract(doseRule.StartTime);
                }

                // Only the length is stored, not the end time itself, and the cast drops any
                // fraction of a minute.
                doseRule.PeriodInMinutes = (ushort)period.TotalMinutes;
            }

            doseRule.DisplayTypeSub = cmbDataType.SelectedItem.ToString();
            template.ActionSMS = (bool)chkNotification.IsChecked;
            template.ActionEmail = (bool)chkNotification.IsChecked;
            template.ActionIOLine = (bool)chkIOLine.IsChecked;
            // Clearing first keeps the rule from being added twice when it already came from this
            // template. Each change also makes the template rebuild FirstTwoRules.
            template.TemplateRulesCollection.Clear();
            template.TemplateRulesCollection.Add(doseRule);

            // Reports acceptance to the ShowDialog caller; the template has already been updated
            // at this point.
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

    }
}
