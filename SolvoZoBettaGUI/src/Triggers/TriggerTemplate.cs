/*
 * Trigger template serialised to XML as EventTemplate. It holds a name, tolerance and timing
 * values, action flags and an ordered list of rules, and XmlInclude lets that list hold LevelRule,
 * RoCRule, ToneRule and DoseRule objects. The private collection is the single store of rules:
 * TemplateRules exposes it as an array for serialisation, TemplateRulesCollection exposes the live
 * collection, and every change to it rebuilds FirstTwoRules. CombineAnd and CombineOr are read
 * from Tolerance compared with the rule count rather than stored. The copy constructor duplicates
 * each rule by its concrete type, and Equals compares rules position by position.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using SolvoZo.Betta.GFData;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Betta.GUI.Triggers
{
    [XmlRoot("EventTemplate")]
    [XmlInclude(typeof(LevelRule))]
    [XmlInclude(typeof(RoCRule))]
    [XmlInclude(typeof(ToneRule))]
    [XmlInclude(typeof(DoseRule))]
    public class TriggerTemplate
    {
        #region Fields

        /// <summary>
        /// Source of truth for the rules. Other code can change it through TemplateRulesCollection,
        /// and its CollectionChanged handler keeps firstTwoRules in step.
        /// </summary>
        private ObservableCollection<Rule> templateRules;
        /// <summary>
        /// Mirror of at most the first two rules, rebuilt by templateRules_CollectionChanged.
        /// </summary>
        private ObservableCollection<Rule> firstTwoRules;

        #endregion

        #region Properties

        [XmlIgnore]
        public string Id { get; set; }

        [XmlIgnore]
        public bool IsEnabled { get; set; }
        
        public string Name { get; set; }

        public int Tolerance { get; set; }

        public int MaxEventPerTimer { get; set; }

        public int SustainTime { get; set; }

        public bool ReportValues { get; set; }

        public GFData.TemplateType Type { get; set; }

        public bool IsVersionB { get; set; }

        public bool ActionMarker { get; set; }
        public bool ActionSMS { get; set; }
        public bool ActionEmail { get; set; }
        public bool ActionAudio { get; set; }
        public bool ActionEvent { get; set; }

        public bool ActionIOLine { get; set; }

        [XmlIgnore]
        public bool CombineAnd
        {
            get
            {
                // True when Tolerance equals the current rule count. With three rules, Tolerance 3
                // reads true here and false for CombineOr. With one rule, Tolerance 1 makes both
                // true, and with no rules the default Tolerance of 0 makes this true.
                return Tolerance == MaxTolerance;
            }

            set
            {
                if (value)
                {
                    Tolerance = MaxTolerance;
                }
                else
                {
                    // Clearing CombineAnd falls back to a tolerance of 1.
                    Tolerance = 1;
                }
            }
        }

        [XmlIgnore]
        public bool CombineOr
        {
            get
            {
                return Tolerance == 1;
            }

            set
            {
                if (value)
                {
                    Tolerance = 1;
                }
                else
                {
                    // MaxTolerance is read at the moment of setting, so rules added afterwards
                    // leave Tolerance below the new count.
                    Tolerance = MaxTolerance;
                }
            }
        }

        public Rule[] TemplateRules
        {
            get
            {
                // Returns a new array on each read, so changes to it do not reach the template;
                // changes must go through the setter or TemplateRulesCollection.
                return templateRules.ToArray();
            }

            set
            {
                // The collection instance is kept and refilled rather than replaced, so the
                // CollectionChanged subscription survives. Each Clear and Add fires the handler.
                templateRules.Clear();

                foreach (Rule val in value)
                {
                    templateRules.Add(val);
                }
            }
        }

        [XmlIgnore]
        public ObservableCollection<Rule> TemplateRulesCollection
        {
            get
            {
                return templateRules;
            }
        }

        [XmlIgnore]
        public ObservableCollection<Rule> FirstTwoRules
        {
            get
            {
                return firstTwoRules;
            }
        }

        [XmlIgnore]
        public bool HasMoreRules
        {
            get
            {
                // Tells whether rules exist beyond those held in FirstTwoRules; no change
                // notification is raised for it.
                return templateRules.Count > 2;
            }
        }

        /// <summary>
        /// Maximum tolerance, equal to the number of rules.
        /// </summary>
        [XmlIgnore]
        public int MaxTolerance
        {
            get
            {
                return templateRules.Count;
            }
        }

        [XmlIgnore]
        public System.Windows.Media.ImageSource MarkerImage
        {
            get
            {
                // Each image property builds a new bitmap on every read.
                return new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("action_marker")));
            }
        }

        [XmlIgnore]
        public System.Windows.Media.ImageSource AudioImage
        {
            get
            {
                return new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("action_audio")));
            }
        }

        [XmlIgnore]
        public System.Windows.Media.ImageSource CloudImage
        {
            get
            {
                return new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("optimus_cloud")));
            }
        }

        [XmlIgnore]
        public System.Windows.Media.ImageSource IOImage
        {
            get
            {
                return new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("action_io")));
            }
        }

        [XmlIgnore]
        public System.Windows.Media.ImageSource EventImage
        {
            get
            {
                return new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("action_event")));
            }
        }
        #endregion

        #region Constructors
        public TriggerTemplate()
        {
            // Setup preferred defaults and values...
            Name = "New Template";
            // Zero equals MaxTolerance for the empty rule list, so CombineAnd reads true on a new
            // template.
            Tolerance = 0;
            MaxEventPerTimer = 255;
            SustainTime = 1;
            ActionMarker = true;
            ActionAudio = true;
            ActionEvent = true;

            templateRules = new ObservableCollection<Rule>();
            firstTwoRules = new ObservableCollection<Rule>();

            // Both collections must exist before the handler is attached, because it writes to
            // firstTwoRules.
            templateRules.CollectionChanged += templateRules_CollectionChanged;
        }

        void templateRules_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Rebuilt from scratch on any change. With rules A, B and C it holds A and B, and
            // after A is removed it holds B and C.
            firstTwoRules.Clear();

            foreach(var val in templateRules.Take(2))
            {
                firstTwoRules.Add(val);
            }
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="template"></param>
        public TriggerTemplate(TriggerTemplate template) : this()
        {
            // Copies every serialised field; Id and IsEnabled are not copied.
            Name = template.Name;
            Tolerance = template.Tolerance;
            MaxEventPerTimer = template.MaxEventPerTimer;
            SustainTime = template.SustainTime;
            ActionMarker = template.ActionMarker;
            ActionAudio = template.ActionAudio;
            ActionSMS = template.ActionSMS;
            ActionEmail = template.ActionEmail;
            ActionEvent = template.ActionEvent;
            ActionIOLine = template.ActionIOLine;
            ReportValues = template.ReportValues;
            Type = template.Type;
            IsVersionB = template.IsVersionB;

            // Each rule is duplicated with its own type's copy constructor, so the copy shares no
            // rule objects with the source. The tests run in order and the first match wins. A
            // rule of any other type becomes a plain Rule that keeps only type and invert.
            foreach (var val in template.templateRules)
            {
                if (val is DoseRule)
                {
                    templateRules.Add(new DoseRule(val as DoseRule));
                }
                else if (val is RoCRule)
                {
                    templateRules.Add(new RoCRule(val as RoCRule));
                }
                else if (val is LevelRule)
                {
                    templateRules.Add(new LevelRule(val as LevelRule));
                }
                else if (val is ToneRule)
                {
                    templateRules.Add(new ToneRule(val as ToneRule));
                }
                else
                {
                    // Generic replicator...
                    templateRules.Add(new Rule(val));
                }
            }
        }
        #endregion

        #region Overrides
        public override bool Equals(object obj)
        {
            if (!(obj is TriggerTemplate))
            {
                // Any object that is not a TriggerTemplate, including null, falls back to
                // reference equality and so compares unequal.
                return base.Equals(obj);
            }

            // Id, IsEnabled and ActionMarker take no part in the comparison. The rules must also
            // be equal in count and order.
            if (Name.Equals((obj as TriggerTemplate).Name) &&
                Tolerance.Equals((obj as TriggerTemplate).Tolerance) &&
                MaxEventPerTimer.Equals((obj as TriggerTemplate).MaxEventPerTimer) &&
                SustainTime.Equals((obj as TriggerTemplate).SustainTime) &&
                ActionAudio.Equals((obj as TriggerTemplate).ActionAudio) &&
                ActionSMS.Equals((obj as TriggerTemplate).ActionSMS) &&
                ActionEmail.Equals((obj as TriggerTemplate).ActionEmail) &&
                ActionEvent.Equals((obj as TriggerTemplate).ActionEvent) &&
                ActionIOLine.Equals((obj as TriggerTemplate).ActionIOLine) &&
                ReportValues.Equals((obj as TriggerTemplate).ReportValues) &&
                Type.Equals((obj as TriggerTemplate).Type) &&
                IsVersionB.Equals((obj as TriggerTemplate).IsVersionB) &&
                templateRules.Count.Equals((obj as TriggerTemplate).templateRules.Count))
            {
                for (int i = 0; i < templateRules.Count; i++)
                {
                    // Uses each rule's own Equals, which in the base Rule compares type and
                    // invert.
                    if (!templateRules[i].Equals((obj as TriggerTemplate).templateRules[i]))
                    {
                        return false;
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Hashes the same fields that Equals compares, but takes only the count of the rules.
        /// Templates that differ only in rule contents therefore share a hash, which is consistent
        /// because equal templates always have equal counts. The hash changes whenever any of these
        /// settable values does.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;

                hash = hash * 23 + (Name != null ? Name.GetHashCode() : 0);
                hash = hash * 23 + Tolerance.GetHashCode();
                hash = hash * 23 + MaxEventPerTimer.GetHashCode();
                hash = hash * 23 + (templateRules != null ? templateRules.Count.GetHashCode() : 0);
                hash = hash * 23 + SustainTime.GetHashCode();
                hash = hash * 23 + ActionSMS.GetHashCode();
                hash = hash * 23 + ActionEmail.GetHashCode();
                hash = hash * 23 + ActionAudio.GetHashCode();
                hash = hash * 23 + ActionEvent.GetHashCode();
                hash = hash * 23 + ActionIOLine.GetHashCode();
                hash = hash * 23 + ReportValues.GetHashCode();
                hash = hash * 23 + Type.GetHashCode();
                hash = hash * 23 + IsVersionB.GetHashCode();
                
                return hash;
            }
        }
        #endregion

    }
}
