/*
 * Describes configurable summary views that Json.NET serializes. One kind is a
 * per-instrument-family view with six panels of optional data types, time-history display settings
 * and octave and audio flags. The other is a group view with table and graph data-type lists. Both
 * sort by Order and show their Name and Description through StringManager lookups, which are kept
 * out of the JSON.
 */
using System;
using System.Collections.Generic;
using SolvoZo.Localisation;
using Newtonsoft.Json;

namespace SolvoZo.Betta.Data
{
    public class SummaryViewInfo : IComparable
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string InstrumentFamily { get; set; }
        public bool IsDefault { get; set; }
        public int Order { get; set; }
        public Panel Panel1 { get; set; }
        public Panel Panel2 { get; set; }
        public Panel Panel3 { get; set; }
        public Panel Panel4 { get; set; }
        public Panel Panel5 { get; set; }
        public Panel Panel6 { get; set; }
        public IList<TimeHistoryDisplay> TimeHistoryTypes { get; set; }

        /// <summary>
        /// Show the RTSOctaveSummaryEntry?
        /// </summary>
        public bool ShowThirdOctave { get; set; }
        
        /// <summary>
        /// Show the RTSSummaryEntry?
        /// </summary>
        public bool ShowOctave { get; set; }
        
        /// <summary>
        /// Show the RTSAudioSummaryEntry?
        /// </summary>
        public bool ShowAudio { get; set; }

        /// <summary>
        /// Looked up again on every read, so it follows the current language; JsonIgnore keeps this
        /// derived text out of the JSON.
        /// </summary>
        [JsonIgnore]
        public string NameLocal { get { return StringManager.GetString(Name); } }
        
        [JsonIgnore]
        public string DescriptionLocal { get { return StringManager.GetString(Description); } }

        /// <summary>
        /// Sorts by Order ascending, so Order 2 comes before Order 5; any other object, null
        /// included, throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is SummaryViewInfo)
            {
                return Order.CompareTo(((SummaryViewInfo)obj).Order);
            }
            throw new ArgumentException("object is not a SummaryViewInfo");
        }

        public override string ToString()
        {
            // A null Name gives an empty string instead of a lookup.
            return Name == null ? "" : StringManager.GetString(Name);
        }

        public class Panel
        {
            public string Title { get; set; }
            public IList<OptionalDataType> DataTypes { get; set; }

            public class OptionalDataType
            {
                public string Primary { get; set; }
                public string Secondary { get; set; }
                public string CultureCondition { get; set; }

                /// <summary>
                /// Expects a non-null CultureCondition. A leading "!" negates the test, so "!fr-FR"
                /// is true for every culture except fr-FR; Replace strips every "!" in the string,
                /// not just the first.
                /// </summary>
                public bool CheckCultureCondition()
                {
                    if (CultureCondition.StartsWith("!"))
                    {
                        return (LocalisationHelper.GetCurrentCulture().Name != CultureCondition.Replace("!",""));
                    }
                    return (LocalisationHelper.GetCurrentCulture().Name == CultureCondition);
                }
            }
        }
        
        public class TimeHistoryDisplay
        {
            public string DataType { get; set; }
            public DisplayTypeEnum DisplayType { get; set; }

            public enum DisplayTypeEnum
            {
                Line,
                Dot
            }
        }
    }

    public class GroupSummaryViewInfo : IComparable
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public IList<string> InstrumentFamily { get; set; }
        public int Order { get; set; }

        /// <summary>
        /// Table and Graph reuse the panel data-type entries, including their culture conditions.
        /// </summary>
        public IList<SummaryViewInfo.Panel.OptionalDataType> Table { get; set; } 
        public IList<SummaryViewInfo.Panel.OptionalDataType> Graph { get; set; }

        [JsonIgnore]
        public string NameLocal { get { return StringManager.GetString(Name); } }
        
        [JsonIgnore]
        public string DescriptionLocal { get { return StringManager.GetString(Description); } }

        /// <summary>
        /// Same Order comparison as SummaryViewInfo; comparing with a SummaryViewInfo throws
        /// because the types differ.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is GroupSummaryViewInfo)
            {
                return Order.CompareTo(((GroupSummaryViewInfo)obj).Order);
            }
            throw new ArgumentException("object is not a GroupSummaryViewInfo");
        }

        public override string ToString()
        {
            return Name == null ? "" : StringManager.GetString(Name);
        }
    }
}
