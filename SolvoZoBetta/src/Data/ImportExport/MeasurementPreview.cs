/*
 * Holds a measurement's name, start, end and instrument as plain settable values and derives its
 * duration from them.
 */
using System;

namespace SolvoZo.Betta.Data.ImportExport
{
	public class MeasurementPreview
	{
		private string name;
		private DateTime start;
		private DateTime end;
		private string instrument;

		#region Properties

		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		public DateTime Start
		{
			get
			{
				return start;
			}
			set
			{
				start = value;
			}
		}

		public DateTime End
		{
			get
			{
				return end;
			}
			set
			{
				end = value;
			}
		}

		public string Instrument
		{
			get
			{
				return instrument;
			}
			set
			{
				instrument = value;
			}
		}

		/// <summary>
		/// Computed on each read as End minus Start, so it is negative when End is set earlier than
		/// Start.
		/// </summary>
		public TimeSpan Duration
		{
			get
			{
				return end - start;
			}
		}

		#endregion
	}
}
