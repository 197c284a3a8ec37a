/*
 * Wraps one representative marker together with the markers grouped under it, a duration, indexed
 * acoustic values and detail rows, so a group can be shown and toggled as a single entry. The
 * exclusion flag is combined from all inner markers when reading, and is pushed down to each of
 * them when writing. The static helpers pick one representative per distinct marker, optionally
 * filtered by marker type. They then build, for each representative, the list of markers that
 * match it. Set, which the full constructor calls, must run before the name, colour, count or
 * indexer are used, because those members dereference the stored references.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Windows.Input;

namespace SolvoZo.Betta.Data
{
    public class MarkerGroup : IComparable
    {
        /// <summary>
        /// The representative marker; type, subtype, name, colour and the ordering in CompareTo all
        /// come from it.
        /// </summary>
        private Marker group;
        private IList<Marker> markers;
        private TimeSpan duration;

        private IList<AcousticValue> values;
        private IList<MarkerDetail> mdList;
        /// <summary>
        /// Used only while markers is null, so a group without inner markers can still hold an
        /// exclusion state.
        /// </summary>
        private bool exclude;

        public Marker.Type MarkerType { get { return group.MarkerType; } }
        public Marker.SubType MarkerSubType { get { return group.MarkerSubType; } }

        public string Name { get { return group.Name; } }
        public TimeSpan Duration { get { return duration; } }
        public Colour Colour { get { return group.Colour; } }
        public int Count { get { return markers.Count; } }

        public bool? Exclude
        {
            // Returns true when every inner marker is excluded, false when none are, and null when
            // they are mixed: for example, [true, false] gives null. An empty list leaves both all
            // and none true, and because all is checked first it yields true.
            get
            {
                if (markers == null)
                    return exclude;

                bool all = true;
                bool none = true;

                foreach (Marker marker in markers)
                {
                    if (marker.Exclude) none = false;
                    else all = false;
                }

                if (all) return true;
                if (none) return false;

                return null;
            }
            set
            {
                // A null value (the mixed state) is ignored; otherwise the value is written to
                // every inner marker, and the backing field is left unchanged.
                if (value.HasValue)
                {
                    if (markers == null)
                    {
                        exclude = value.Value;
                        return;
                    }

                    foreach (Marker marker in markers)
                        marker.Exclude = value.Value;
                }
            }
        }

        public float this[int index]
        {
            get
            {
                // An index past the end gives NaN rather than throwing: with 3 values, index 3
                // fails 3 < 4 and returns NaN.
                if (values.Count < index + 1)
                    return Single.NaN;

                return ValueHelper.ToSingle(values[index]);
            }
        }

        public IList<Marker> InnerMarkers { get { return this.markers; } }
        public IList<MarkerDetail> Details { get { return mdList; } }
        public ICommand DeleteCommand { get; set; }

        /// <summary>
        /// Leaves every field null, so Set has to be called before the members that read group,
        /// markers or values.
        /// </summary>
        public MarkerGroup()
        {
        }

        public MarkerGroup(Marker marker, IList<Marker> groupedMarkers, TimeSpan duration, IList<AcousticValue> values, IList<MarkerDetail> mdList)
        {
            Set(marker, groupedMarkers, duration, values, mdList);

            // Data markers start excluded, and through the Exclude setter every grouped marker is
            // set to excluded as well.
            if (marker.MarkerType == Marker.Type.Data)
                Exclude = true;
        }

        internal void Set(Marker marker, IList<Marker> groupedMarkers, TimeSpan duration, IList<AcousticValue> values, IList<MarkerDetail> mdList)
        {
            group = marker;
            markers = groupedMarkers;
            this.values = values;
            this.mdList = mdList;
            this.duration = duration;
        }

        /// <summary>
        /// Keeps only User markers, and only the first one seen for each (type, name, colour)
        /// combination; a later marker matching all three is dropped. For example, two red User
        /// markers named "A" give one entry, the earlier one. The result is an array copy, so it
        /// cannot grow.
        /// </summary>
        public static IList<Marker> GetMarkerGroups(IList<Marker> list)
        {
            List<Marker> markers = new List<Marker>();

            foreach (Marker marker in list)
            {
                if (marker.MarkerType == Marker.Type.User)
                {
                    if (!markers.Exists((Marker m) =>
                    {
                        return m.MarkerType == marker.MarkerType && m.Name == marker.Name && m.Colour == marker.Colour;
                    }))
                    {
                        markers.Add(marker);
                    }
                }
            }
                
            return markers.ToArray();
        }

        /// <summary>
        /// Uses the same first-wins deduplication as the overload above, but a marker passes only
        /// if the flag for its type is set. showOverloadPause controls Data markers. The
        /// non-short-circuit &amp; gives the same result as &amp;&amp; here.
        /// </summary>
        public static IList<Marker> GetMarkerGroups(IList<Marker> list, bool showUser, bool showAudio, bool showTrigger, bool showOverloadPause)
        {
            List<Marker> markers = new List<Marker>();

            foreach (Marker marker in list)
            {
                if ((marker.MarkerType == Marker.Type.Audio  & showAudio) ||
                    (marker.MarkerType == Marker.Type.Trigger & showTrigger) ||
                    (marker.MarkerType == Marker.Type.User & showUser) ||
                    (marker.MarkerType == Marker.Type.Data & showOverloadPause))
                {
                    if (!markers.Exists((Marker m) =>
                    {
                        return m.MarkerType == marker.MarkerType && m.Name == marker.Name && m.Colour == marker.Colour;
                    }))
                    {
                        markers.Add(marker);
                    }
                }
            }

            return markers.ToArray();
        }

        /// <summary>
        /// First picks one User marker for each set of settings that CompareSettingsTo treats as
        /// matching. Then, for each pick, it collects every marker in the input, of any type, that
        /// matches it. The pick itself is included, and Contains keeps one entry from being added
        /// twice. Returns null instead of an empty list when there are no User markers.
        /// </summary>
        public static List<List<Marker>> GetGroupedMarkerList(IList<Marker> list)
        {
            List<List<Marker>> groupedMarkers = new List<List<Marker>>();

            IList<Marker> users = new List<Marker>();

            foreach (Marker marker in list)
            {
                if (marker.MarkerType == Marker.Type.User)
                {
                    bool add = true;
                    foreach (Marker um in users)
                    {
                        if (um.CompareSettingsTo(marker))
                        {
                            add = false;
                            break;
                        }
                    }
                    if (add)
                    {
                        users.Add(marker);
                    }
                }
            }

            foreach (Marker user in users)
            {
                List<Marker> list1 = new List<Marker>();
                foreach (Marker marker in list)
                {
                    if (marker.CompareSettingsTo(user))
                    {
                        if (!list1.Contains(marker))
                        {
                            list1.Add(marker);
                        }
                    }
                }
                groupedMarkers.Add(list1);
            }

            if (groupedMarkers.Count > 0)
            {
                return groupedMarkers;
            }
            return null;
        }
        /// <summary>
        /// Works like the overload above, except that representatives may be Audio, Trigger or User
        /// depending on the flags; there is no option for Data markers. The collection pass still
        /// scans the whole input list without filtering by type.
        /// </summary>
        public static List<List<Marker>> GetGroupedMarkerList(IList<Marker> list, bool showUser, bool showAudio, bool showTrigger)
        {
            List<List<Marker>> groupedMarkers = new List<List<Marker>>();

            IList<Marker> users = new List<Marker>();

            foreach (Marker marker in list)
            {
                if ( (marker.MarkerType == Marker.Type.Audio & showAudio) ||
                     (marker.MarkerType == Marker.Type.Trigger & showTrigger) ||
                     (marker.MarkerType == Marker.Type.User & showUser))
                {
                    bool add = true;
                    foreach (Marker um in users)
                    {
                        if (um.CompareSettingsTo(marker))
                        {
                            add = false;
                            break;
                        }
                    }
                    if (add)
                    {
                        users.Add(marker);
                    }
                }
            }

            foreach (Marker user in users)
            {
                List<Marker> list1 = new List<Marker>();
                foreach (Marker marker in list)
                {
                    if (marker.CompareSettingsTo(user))
                    {
                        if (!list1.Contains(marker))
                        {
                            list1.Add(marker);
                        }
                    }
                }
                groupedMarkers.Add(list1);
            }

            if (groupedMarkers.Count > 0)
            {
                return groupedMarkers;
            }
            return null;
        }

        /// <summary>
        /// Orders groups by their representative markers; any argument that is not a MarkerGroup,
        /// null included, sorts as -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is MarkerGroup) return this.group.CompareTo(((MarkerGroup)obj).group);

            return -1;
        }
    }
}
