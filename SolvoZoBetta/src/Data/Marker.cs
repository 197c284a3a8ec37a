using System;
using System.Collections.Generic;
using MessagePack;

namespace SolvoZo.Betta.Data
{
	[Serializable]
	[MessagePackObject]
	public class Marker : IComparable
	{
		public enum Type
		{
			/// <summary>
			/// The enum starts at 1, so a default (0) Type value matches no named member.
			/// </summary>
			Data = 1, // any type of data (i.e. overload, tamper, pause, back-erase etc...)
			Event, // an indidivual event on an instrument
			Flight, // a flight period
			Trigger, // a trigger causing an audio break
			Audio, // audio playing
			User, // a special (coloured) marker added by a user
			Other,
			Dose, // marks a dose period (will become the standard way to visualize dose periods in the future)
		}
		public enum SubType
		{
			Overload = 1,
			Pause,
			BackErase,
			Tamper,
		}

		long id; // the unqiue assigned ID of the marker in the database
		DateTime start;
		DateTime end;
		string name;
		string description;
		Colour colour;
		Type markerType;
		SubType markerSubType;
		bool exclude;


		/// <summary>
		/// MessagePack keys are positional, so existing key numbers must not be renumbered. Type,
		/// subtype and colour travel only through StoredTypeString (key 4).
		/// </summary>
		[Key(0)]
		public DateTime Start
		{
			get { return start; }
			set { start = value; }
		}

		[Key(1)]
		public DateTime End
		{
			get { return end; }
			set { end = value; }
		}

		[IgnoreMember]
		public TimeSpan Duration
		{
			get { return End.Subtract(Start); }
		}

		[Key(2)]
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		[Key(3)]
		public string Description
		{
			get { return description; }
			set { description = value; }
		}

		[IgnoreMember]
		public Colour Colour
		{
			get { return colour; }
			set { colour = value; }
		}

		[IgnoreMember]
		public Type MarkerType
		{
			get { return markerType; }
			set { markerType = value; }
		}

		[IgnoreMember]
		public SubType MarkerSubType
		{
			get { return markerSubType; }
			set { markerSubType = value; }
		}

		/// <summary>
		/// Format: "Data:&lt;SubType&gt;", "User:&lt;colour int&gt;" or "Dose:&lt;colour int&gt;",
		/// otherwise just the type name. The setter parses the same forms, and a malformed value
		/// throws from Enum.Parse or int.Parse.
		/// </summary>
		[Key(4)]
		public string StoredTypeString
		{
			get
			{
				if (markerType == Type.Data)
				{
					return markerType.ToString() + ":" + markerSubType.ToString();
				}
				if(markerType == Type.User || markerType == Type.Dose)
				{
					return markerType.ToString() + ":" + colour.ToInt().ToString();
				}

				return markerType.ToString();
			}
			set
			{
				int pos = value.IndexOf(':');
				// pos > 0 requires a type name before the colon; a string beginning with ':' falls
				// to the whole-string parse and fails.
				if(pos > 0)
				{
					markerType = Enum.Parse<Type>(value.Substring(0, pos));
					if(markerType == Type.Data)
					{
						markerSubType = Enum.Parse<SubType>(value.Substring(pos + 1));
					}
					else if(markerType == Type.User || markerType == Type.Dose)
					{
						colour = Colour.FromInt(int.Parse(value.Substring(pos + 1)));
					}
				}
				else
				{
					markerType = Enum.Parse<Type>(value);
				}
			}
		}

		/// <summary>
		/// If true the marker should be ignored by analysis algorithms
		/// </summary>
		[Key(5)]
		public bool Exclude
		{
			get { return exclude; }
			set { exclude = value; }
		}

		/// <summary>
		/// This property is used by Betta. It stores the unique ID of the marker for DB update operations. Although not used by OpView it would be good practice to preserve the value if OpView wants to do updates.
		/// </summary>
		[IgnoreMember]
		public long ID
		{
			get { return id; }
			set { id = value; }
		}

		/// <summary>
		/// This property is used by Betta. It stores a guid that is assigned to each marker. It is only populated for markers that come from live instruments to stop marker ids getting confused when multiple instruments are being used.
		/// </summary>
		[Key(6)]
		public string IdStr { get; set; }

		/// <summary>
		/// This property is used by Betta. It stores the name of the instrument that a marker comes from. This is only populated for markers that come form a live instrument to keep track of markers from multiple instruments.
		/// </summary>
		[Key(7)]
		public string Instrument { get; set; }

		#region Constructors

		public Marker() { }

		public Marker(Marker copyFrom)
		{
			// The copy leaves out ID, IdStr and Instrument, so a copied marker carries none of its
			// database or source identity.
			start = copyFrom.Start;
			end = copyFrom.End;
			name = copyFrom.Name;
			description = copyFrom.Description;
			colour = copyFrom.Colour;
			markerType = copyFrom.MarkerType;
			markerSubType = copyFrom.MarkerSubType;
			exclude = copyFrom.exclude;
		}

		public Marker(DateTime start, DateTime end, string name, Colour colour, Type markerType)
		{
			this.start = start;
			this.end = end;
			this.name = name;
			this.colour = colour;
			this.markerType = markerType;
		}

		public Marker(DateTime start, DateTime end, string name, Colour colour, Type markerType, bool exclude)
		{
			this.start = start;
			this.end = end;
			this.name = name;
			this.colour = colour;
			this.markerType = markerType;
			this.exclude = exclude;
		}

		public Marker(DateTime start, DateTime end, string name, Type markerType, SubType markerSubType)
		{
			this.start = start;
			this.end = end;
			this.name = name;
			this.markerType = markerType;
			this.markerSubType = markerSubType;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Displays the name of a marker.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return Name;
		}

		public bool CompareSettingsTo(Marker m)
		{
			return m.MarkerType == MarkerType
				&& m.Name == Name
				&& m.Colour == Colour;
		}

		#region External Methods

		/// <summary>
		/// Returns the gaps within [start, end] that no marker covers. This sorts the caller's list
		/// in place.
		/// </summary>
		public static List<Marker> InvertMarkers(List<Marker> markers, DateTime start, DateTime end)
		{
			List<Marker> newMarkers = new List<Marker>();

			if (markers.Count == 0)
			{
				// With no markers, the whole range is a single gap.
				newMarkers.Add(new Marker(start, end, null, System.Drawing.Color.White, Type.Other));
				return newMarkers;
			}

			// sort the list first
			markers.Sort(delegate (Marker m1, Marker m2) { return m1.Start.CompareTo(m2.Start); });

			// combine overlapping markers together
			int i = 0;
			List<Marker> tempList = new List<Marker>();
			while (i < markers.Count)
			{
				DateTime s = markers[i].Start;
				DateTime e = markers[i].End;

				// Overlapping markers are merged into one span. Only a strict overlap (next start
				// < current end) merges, so touching markers stay separate but produce no gap
				// between them.
				while (i < markers.Count - 1 && markers[i + 1].Start < e)
				{
					if (markers[i + 1].End > e)
						e = markers[i + 1].End;
					i++;
				}

				tempList.Add(new Marker(s, e, null, System.Drawing.Color.White, Type.Other));
				i++;
			}

			// invert the markers
			DateTime conStart = start;
			for (int j = 0; j < tempList.Count; j++)
			{
				if (conStart < tempList[j].Start && conStart < end)
				{
					newMarkers.Add(new Marker(conStart, tempList[j].Start < end ? tempList[j].Start : end, null, System.Drawing.Color.White, Type.Other));
				}
				// The cursor only moves forward to a merged span's end, and gaps stop at end, so
				// spans beginning before start or ending after end are clipped.
				if (tempList[j].End > conStart)
					conStart = tempList[j].End;
			}
			if (conStart < end)
			{
				newMarkers.Add(new Marker(conStart, end, null, System.Drawing.Color.White, Type.Other));
			}

			return newMarkers;
		}

		#endregion

		/// <summary>
		/// Fills in the name and colour for types whose name and colour are not stored in the
		/// database. Any type not handled below is rewritten as Other.
		/// </summary>
		public void SetExtraParameters()
		{
			if (MarkerType == Type.User || MarkerType == Type.Dose)
			{
				// colour already set
				// nothing more to do
				return;
			}

			if (MarkerType == Type.Data)
			{
				// set colour and name here as we cannot store the
				// name in the database for data markers.
				if (this.MarkerSubType == SubType.Overload)
				{
					this.Name = "Overload";
					this.Colour = System.Drawing.Color.FromArgb(140, System.Drawing.Color.Red);
				}
				else if (this.MarkerSubType == SubType.Tamper)
				{
					this.Name = "Tamper";
					this.Colour = System.Drawing.Color.FromArgb(140, System.Drawing.Color.OrangeRed);
				}
				else if (this.MarkerSubType == SubType.Pause)
				{
					this.Name = "Pause";
					this.Colour = System.Drawing.Color.FromArgb(100, System.Drawing.Color.DimGray);
				}
				else if (this.MarkerSubType == SubType.BackErase)
				{
					this.Name = "Back-erase";
					this.Colour = System.Drawing.Color.FromArgb(140, System.Drawing.Color.DimGray);
				}
				else
				{
					// stop default colouring by Microsoft Charting of markers added to a datapoint
					// which otherwise will turn the enclosing datapoint black rather than its original colour.
					this.Colour = System.Drawing.Color.FromArgb(100, System.Drawing.Color.DimGray);
				}

				return;
			}

			if (MarkerType == Type.Trigger)
			{
				this.Colour = System.Drawing.Color.FromArgb(100, System.Drawing.Color.Blue);
				return;
			}

			if (MarkerType == Type.Audio)
			{
				// set the name to audio as the name of the audio file may not be relevent.
				// It should always be played whole.
				this.Name = "Audio";
				this.Colour = System.Drawing.Color.FromArgb(140, System.Drawing.Color.Orange);

				return;
			}

			// default
			this.Colour = System.Drawing.Color.FromArgb(100, System.Drawing.Color.Green);
			this.MarkerType = Type.Other;
		}

		/// <summary>
		/// Added in MC6.0.6 to look at ordering markers by MarkerType first, followed by SubType
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public int CompareTo(object obj)
		{
			var otherMarker = obj as Marker;

			if (otherMarker != null)
			{
				if (this.MarkerType == otherMarker.MarkerType)
				{
					if (this.MarkerType == Type.Data)
					{
						// Enum subtraction orders Data markers by subtype value, and markers of
						// different types by type value.
						return this.MarkerSubType - otherMarker.MarkerSubType;
					}

					// Throws if this marker's Name is null.
					return this.Name.CompareTo(otherMarker.Name);
				}

				return this.MarkerType - otherMarker.MarkerType;
			}

			// A non-Marker argument, including null, always sorts after this marker.
			return -1;
		}

		#endregion
	}
}
