using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Diagnostics.Contracts;
using System.IO;

namespace SolvoZo.Betta.Data
{
	/// <summary>
	/// A TimeHistoryMeasurement holds a sequence of measurements that relate to the period between its start and end time.
	/// </summary>
	[DataContract(Namespace = "")]
	[Serializable]
	public class TimeHistoryMeasurement : Measurement
	{
		/// <summary>
		/// The name or type of the measurement.
		/// </summary>
		string name;
		
		/// <summary>
		/// The units referred to by this measurement.
		/// </summary>
		string units;
		
		/// <summary>
		/// The date and time this measurement starts.
		/// </summary>
		DateTime start;
		
		/// <summary>
		/// The date and time this measurement finishes.
		/// </summary>
		DateTime end;
		
		/// <summary>
		/// The values or value in this measurement.
		/// </summary>
		IList<float> values;
		
		/// <summary>
		/// The binary data for the measurement.
		/// </summary>
		byte[] data;
		
		/// <summary>
		/// Get/set the sample rate in Hz
		/// </summary>
		float sampleRate;
		
		/// <summary>
		/// Default constructor.
		/// </summary>
		TimeHistoryMeasurement() : base()
		{
			// Used directly by deserialisation; it leaves name, units, values and data unset.
			TypeName = "TimeHistory";
		}

		/// <summary>
		/// Construct a TimeHistoryMeasurement.
		/// </summary>
		/// <param name="name">The name or type of the measurement.</param>
		/// <param name="units">The units referred to in the measurement.</param>
		/// <param name="start">Start time of the measured period.</param>
		/// <param name="end">End time of the measured period.</param>
		/// <param name="values">The sequence of values or value of this measurement.</param>
		/// <param name="sampleRate"></param>
		public TimeHistoryMeasurement(string name, string units, DateTime start, DateTime end, IList<float> values, float sampleRate) : this()
		{
			Contract.Requires<ArgumentNullException>(name != null);
			Contract.Requires<ArgumentException>(name != "");
			Contract.Requires<ArgumentNullException>(units != null);
			Contract.Requires<ArgumentException>(units != "");
			Contract.Requires<ArgumentNullException>(values != null);
			
			this.name = name;
			this.units = units;
			this.start = start;
			this.end = end;
			this.values = values;
			this.sampleRate = sampleRate;
		}
		
		/// <summary>
		/// Construct a TimeHistoryMeasurement.
		/// </summary>
		/// <param name="name">The name or type of the measurement.</param>
		/// <param name="units">The units referred to in the measurement.</param>
		/// <param name="start">Start time of the measured period.</param>
		/// <param name="end">End time of the measured period.</param>
		/// <param name="data"></param>
		/// <param name="sampleRate"></param>
		public TimeHistoryMeasurement(string name, string units, DateTime start, DateTime end, Byte[] data, float sampleRate) : this()
		{
			Contract.Requires<ArgumentNullException>(name != null);
			Contract.Requires<ArgumentException>(name != "");
			Contract.Requires<ArgumentNullException>(units != null);
			Contract.Requires<ArgumentException>(units != "");
			Contract.Requires<ArgumentNullException>(data != null);
			
			this.name = name;
			this.units = units;
			this.start = start;
			this.end = end;
			this.data = data;
			this.sampleRate = sampleRate;
		}

		/// <summary>
		/// Construct a TimeHistoryMeasurement.
		/// </summary>
		/// <param name="name">The name or type of the measurement.</param>
		/// <param name="units">The units referred to in the measurement.</param>
		/// <param name="start">Start time of the measured period.</param>
		/// <param name="end">End time of the measured period.</param>
		/// <param name="sampleRate"></param>
		public TimeHistoryMeasurement(string name, string units, DateTime start, DateTime end, float sampleRate) : this()
		{
			Contract.Requires<ArgumentNullException>(name != null);
			Contract.Requires<ArgumentException>(name != "");
			Contract.Requires<ArgumentNullException>(units != null);
			Contract.Requires<ArgumentException>(units != "");
			
			this.name = name;
			this.units = units;
			this.start = start;
			this.end = end;
			this.sampleRate = sampleRate;
		}
		
		/// <summary>
		/// The name or type of the measurement.
		/// </summary>
		[DataMember]
		public string Name
		{
			get { return name; }
			// The private setter lets DataContract serialisation read the member back.
			private set { name = value; }
		}
		
		/// <summary>
		/// The units referred to by this measurement.
		/// </summary>
		[DataMember]
		public string Units
		{
			get { return units; }
			private set { units = value; }
		}
		
		/// <summary>
		/// The sequence of values or value in this measurement.
		/// </summary>
		[DataMember]
		public IList<float> Values
		{
			get
			{
				// Values take priority over packed data; only one of them is normally set, as
				// SetData and SetValues enforce.
				if (values != null)
				{
					return values;
				}
				else if (data != null)
				{
					var result = new List<float>();
					// Each sample is two little-endian bytes. Stored value = (level + 50) * 100,
					// so 6500 decodes to 15.00. An odd-length array throws on its last byte.
					for (var i = 0; i < data.Length; i += 2)
					{
						float value = BitConverter.ToUInt16(data, i) / 100f;
						value -= 50f;
						value = (float)Math.Round(value, 2);
						result.Add(value);
					}
					return result;
				}
				else
				{
					return new float[0];
				}
			}
			
			private set { values = value; }
		}
		
		/// <summary>
		/// Packed binary data.
		/// </summary>
		public Byte[] Data 
		{
			get
			{
				if (data != null)
				{
					return data;
				}
				else if (values != null)
				{
					using (var stream = new MemoryStream())
					using (var writer = new BinaryWriter(stream))
					{
						for (var i = 0; i < values.Count; i++)
						{
							float value = values[i];
							// NaN is packed as 0 dB (stored as 5000), so it cannot be told apart
							// from a real 0 after a round trip.
							if (float.IsNaN(value))
							{
								value = 0;
							}
							value += 50;
							// Truncation and the ushort range limit the packing to about -50 to
							// 605.35 at 0.01 steps; values outside that range wrap around. For
							// example, 42.357 becomes 9235 and unpacks as 42.35.
							ushort converted = (ushort)(value * 100);
							writer.Write(converted);
						}
						return stream.ToArray();
					}
				}
				else
				{
					return new byte[0];
				}
				
			}
			
			private set { }
		}
		
		/// <summary>
		/// The date and time this measurement begin being captured.
		/// </summary>
		[DataMember]
		public DateTime StartTime
		{
			get { return start; }
			private set { start = value; }
		}
		
		/// <summary>
		/// The date and time this measurement finished being captured.
		/// </summary>
		[DataMember]
		public DateTime EndTime
		{
			get { return end; }
			private set { end = value; }
		}
		
		/// <summary>
		/// Get/set the sample rate in Hz
		/// </summary>
		[DataMember]
		public float SampleRate
		{
			get { return sampleRate; }
			private set { sampleRate = value; }
		}
		
		/// <summary>
		/// Set the data.
		/// Can be used to set data where Values is not available.
		/// </summary>
		public void SetData(Byte[] data)
		{
			Contract.Requires<ArgumentNullException>(data != null);
			// Data and values are mutually exclusive and set only once; constructors that supply
			// either one also block these setters.
			if (this.data != null || values != null)
			{
				throw new InvalidOperationException("Data or Values already set.");
			}
			
			this.data = data;
		}
		
		/// <summary>
		/// Set the Values.
		/// Can be used to set data where Values is not available.
		/// Once one of SetData or SetValues is called then the other becomes unavailable.
		/// </summary>
		public void SetValues(IList<float> values)
		{
			Contract.Requires<ArgumentNullException>(values != null);
			if (data != null || this.values != null)
			{
				throw new InvalidOperationException("Data or Values already set.");
			}
			
			this.values = values;
		}
		
		/// <summary>
		/// Sets the Start and End times.
		/// Will overwrite and existing values.
		/// </summary>
		/// <param name="start"></param>
		/// <param name="end"></param>
		public void SetTimes(DateTime start, DateTime end)
		{
			this.start = start;
			this.end = end;
		}
		
		/// <summary>
		/// String representation, tyoename, id, name, start, end
		/// </summary>
		public override string ToString()
		{
			return TypeName + " " + MeasurementID + " " + Name + " " + StartTime + " - " + EndTime;
		}
	}
}
