/*
 * Base trigger rule made of a RuleData value plus an invert flag, written to XML under the element
 * name Rule with the other properties marked XmlIgnore. For editor combo boxes the type is split
 * into a family (DisplayType) and a member within it (DisplayTypeSub), both worked out from the
 * enum member's name. Setting the family moves the type to a default member and raises
 * notifications so the sub-type list, its value and its editability refresh. Setting the sub-type
 * only searches the current family. Equality and hashing depend on type and invert alone.
 */
using System;
using System.Windows.Media;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Linq;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Languages;
using Language = SolvoZo.Goldfish.Languages.Language;

namespace SolvoZo.Betta.GUI.Triggers
{
    [XmlRoot("Rule")]
    public class Rule : INotifyPropertyChanged
    {
        #region - Fields -

        private bool invert;
        /// <summary>
        /// Holds the whole rule selection; every display property below is derived from it.
        /// </summary>
        private RuleData type;

        #endregion

        #region - Constructors -

        public Rule()
        {
            invert = false;
            // Defaults to LAEQ, not inverted.
            type = RuleData.LAEQ;
        }

        public Rule(RuleData type, bool invert)
            : this()
        {
            this.invert = invert;
            this.type = type;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="rule"></param>
        public Rule(Rule rule) : this()
        {
            // Copies only type and invert; DisableHashCode starts out false on the copy.
            this.invert = rule.invert;
            this.type = rule.type;
        }
        #endregion

        #region - Properties -

        /// <summary>
        /// Not serialised. When set, GetHashCode uses object identity instead of the field values.
        /// </summary>
        [XmlIgnore]
        public bool DisableHashCode { get; set;  }

        public bool Invert
        {
            get
            {
                return invert;
            }

            set
            {
                // Raises no change notification, unlike Type.
                invert = value;
            }
        }

        public RuleData Type
        {
            get
            {
                return type;
            }

            set
            {
                type = value;

                // Only Description is announced here; DisplayTypeSub, its list and CanEditTypeSub
                // are notified only by the DisplayType setter.
                InvokePropertyChanged("Description");
            }
        }

        [XmlIgnore]
        public virtual string DisplayType
        {
            get
            {
                // Families are recognised from the enum member's name, and the EQ suffix is tested
                // before the octave prefixes. For example, LAEQ gives Leq, ANY gives the localised
                // All text, and any member that matches no test, such as LAF, falls into SPL.
                switch (type.ToString())
                {
                    case "ANY":
                        return Squid.Languages.Language.All;

                    default:
                        if (type.ToString().EndsWith("EQ"))
                        {
                            return "Leq";
                        }

                        if (type.ToString().StartsWith("OCT_"))
                        {
                            return Language._11Octave;
                        }

                        if (type.ToString().StartsWith("OCT3_"))
                        {
                            return Language._13Octave;
                        }

                        if (type.ToString() == "LAE")
                        {
                            return "LAE";
                        }
                        return "SPL";
                }
            }

            set
            {
                // Each family maps to one fixed default member. Any text that matches none of the
                // others, including SPL, selects LAF.
                if (value == Squid.Languages.Language.All)
                {
                    type = RuleData.ANY;
                }
                else if (value == "Leq")
                {
                    type = RuleData.LAEQ;
                }
                else if (value == Language._11Octave)
                {
                    type = RuleData.OCT_16K;
                }
                else if (value == Language._13Octave)
                {
                    type = RuleData.OCT3_80;
                }
                else if (value == "LAE")
                {
                    type = RuleData.LAE;
                }
                else
                {
                    type = RuleData.LAF;
                }

                // The sub-type value, its list, its editability and the description all depend on
                // type, so bound controls are told to reload them.
                InvokePropertyChanged("DisplayTypeSub");
                InvokePropertyChanged("DisplayTypeSubList");
                InvokePropertyChanged("CanEditTypeSub");
                InvokePropertyChanged("Description");
            }
        }

        /// <summary>
        /// DisplayTypeSub treats the OCT_ members as consecutive enum values starting at 2 in this
        /// array's order, and the OCT3_ members as consecutive values starting at 12 in THIRD's
        /// order.
        /// </summary>
        static readonly string[] OCTAVE = OctaveHelper.GetOctaveBands().Select(x=>x.StorageName).ToArray<string>();

        static readonly string[] THIRD = OctaveHelper.GetThirdOctaveBands().Select(x=>x.StorageName).ToArray<string>();

        [XmlIgnore]
        public virtual string DisplayTypeSub
        {
            get
            {
                // ANY has no sub-type, so the getter returns null and CanEditTypeSub is false.
                if (type.ToString() == "ANY")
                {
                    return null;
                }

                if (type.ToString().EndsWith("EQ"))
                {
                    // LAEQ becomes LAeq, matching the entries of the Leq list.
                    return type.ToString().Replace("EQ", "eq");
                }

                if (type.ToString().StartsWith("OCT_"))
                {
                    // Offsets the enum value into the band array, so a member at value 2 maps to
                    // OCTAVE[0].
                    return OCTAVE[(int) type - 2];
                }

                if (type.ToString().StartsWith("OCT3_"))
                {
                    return THIRD[(int) type - 12];
                }

                // Members in the SPL family and LAE show their enum name unchanged, for example
                // LAF.
                return type.ToString();
            }

            set
            {
                // The current type, not the new value, chooses the family, so changing family must
                // go through DisplayType first. With type ANY, the assignment leaves the type as
                // ANY.
                if (type.ToString() == "ANY")
                {
                    type = RuleData.ANY;
                }
                else if (type.ToString().EndsWith("EQ"))
                {
                    try
                    {
                        // LCeq becomes LCEQ. Text that names no member throws ArgumentException,
                        // which is caught so the type stays as it was.
                        type = (RuleData) Enum.Parse(typeof (RuleData), value.Replace("eq", "EQ"));
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                else if (type.ToString().StartsWith("OCT_"))
                {
                    // A matching band at index i selects member 2 + i; no match leaves the type
                    // unchanged.
                    for (int i = 0; i < OCTAVE.Length; i++)
                    {
                        if(OCTAVE[i] == value)
                        {
                            type = (RuleData)(2 + i);
                        }
                    }
                }
                else if (type.ToString().StartsWith("OCT3_"))
                {
                    for (int i = 0; i < THIRD.Length; i++)
                    {
                        if (THIRD[i] == value)
                        {
                            type = (RuleData)(12 + i);
                        }
                    }
                }
                else
                {
                    try
                    {
                        // Parses the text as given, for example LZS; unparsable text keeps the
                        // current type.
                        type = (RuleData) Enum.Parse(typeof (RuleData), value);
                    }
                    catch (ArgumentException)
                    {
                    }
                }

                InvokePropertyChanged("Description");
            }
        }

        [XmlIgnore]
        public virtual string[] DisplayTypeList
        {
            get
            {
                return new string[]{ Squid.Languages.Language.All, "Leq", "SPL", "LAE",
                    SolvoZo.Goldfish.Languages.Language._11Octave, SolvoZo.Goldfish.Languages.Language._13Octave };
            }
        }

        [XmlIgnore]
        public virtual string[] DisplayTypeSubList
        {
            get
            {
                if (type.ToString() == "ANY")
                {
                    // Empty list for ANY, whose sub-type cannot be edited.
                    return new string[] {};
                }

                if (type.ToString().EndsWith("EQ"))
                {
                    return new[] { "LAeq", "LCeq", "LZeq" };
                }

                if (type.ToString().StartsWith("OCT_"))
                {
                    // Returns the shared static array itself, not a copy.
                    return OCTAVE;
                }

                if (type.ToString().StartsWith("OCT3_"))
                {
                    return THIRD;
                }

                // Also returned for LAE, whose sub-type is not editable.
                return new[] { "LAF", "LCF", "LZF", "LAS", "LCS", "LZS", "LAI", "LCI", "LZI" };
            }
        }

        [XmlIgnore]
        public virtual bool CanEditTypeSub
        {
            get
            {
                // ANY and LAE offer no choice of sub-type.
                return type != RuleData.ANY
                    && type != RuleData.LAE;
            }
        }

        [XmlIgnore]
        public virtual ImageSource RuleImage
        {
            get
            {
                // Builds a new bitmap on each read.
                return new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("rule")));
            }		
        }

        [XmlIgnore]
        public virtual string Description
        {
            get
            {
                // Virtual so that derived rules can supply their own text; the base text is fixed.
                return "Unknown Rule";
            }
        }
        #endregion

        #region - INotifyPropertyChanged -

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void InvokePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

        #region - System.Object -

        /// <summary>
        /// Matches any Rule, derived or not, that has the same type and invert. Null and other
        /// types give false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is Rule))
            {
                return false;
            }

            if (this.type.Equals((obj as Rule).type) &&
                this.invert.Equals((obj as Rule).invert))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hashes invert and then type. With invert false this is (17*23 + 0)*23 + type hash = 8993
        /// + type hash, and with invert true it is 9016 + type hash.
        /// </summary>
        public override int GetHashCode()
        {
            if(DisableHashCode)
            {
                return base.GetHashCode();
            }

            unchecked
            {
                int hash = 17;

                hash = hash * 23 + invert.GetHashCode();
                hash = hash * 23 + type.GetHashCode();

                return hash;
            }
        }
        #endregion
    }
}
