/*
 * Pairs a Marker with its acoustic values for display. It passes the marker's fields through,
 * converting start and end to local time, and exposes the values by index as floats.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace SolvoZo.Betta.Data
{
	/// <summary>
	/// Details a marker and its associated acoustic values
	/// </summary>
	public class MarkerDetail
	{
		Marker marker;
		IList<AcousticValue> values;

		public Marker Marker
		{
			get { return marker; }
		}

		public System.DateTime Start
		{
			get { return marker.Start.ToLocalTime(); }
		}

		public System.DateTime End
		{
			get { return marker.End.ToLocalTime(); }
		}

		public string Name
		{
			get { return marker.Name; }
		}

		public string Description
		{
			get { return marker.Description; }
		}

		public Colour Colour
		{
			get { return marker.Colour; }
		}

		public bool Exclude
		{
			get { return marker.Exclude; }
			set { marker.Exclude = value; }
		}

		public float this[int index]
		{
			// An index past the end of the list gives NaN instead of throwing; with three values,
			// index 3 returns NaN.
			get { return (values.Count < index + 1) ? float.NaN : ValueHelper.ToSingle(values[index]); }
		}

		public ICommand DeleteCommand
		{
			get; set;
		}

		public MarkerDetail()
		{
		}

		public MarkerDetail(Marker marker, IList<AcousticValue> values)
		{
			Set(marker, values);
		}

		internal void Set(Marker marker, IList<AcousticValue> values)
		{
			// The parameterless constructor leaves both fields null, so Set must run before any
			// property or the indexer is read.
			this.marker = marker;
			this.values = values;
		}
	}
}
