/*
 * Holds one named acoustic reading: an arbitrary value object with its units, plus optional JSON
 * parameter text and a positive group id. It can write itself out as XML or JSON, either as text
 * or to a stream. The public constructors enforce non-null, non-empty arguments through code
 * contracts, while the private JSON constructor assigns fields without any checks. Equality and
 * hashing use only name, value and units, so parameter data and group id never affect comparisons.
 * CreateMultiple builds batches of readings that share units and group id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolvoZo.Betta.Data
{
	[Serializable]
	[DataContractAttribute(Namespace = "")]
	public class AcousticValue
	{
		/// <summary>
		/// These fields back the read-only DataMember properties, and nothing in the class assigns
		/// them after construction.
		/// </summary>
		private string name;
		private object value;
		private string units;
		private string parameterData;
		/// <summary>
		/// Zero means no group. The constructors that take a group id require it to be positive.
		/// </summary>
		private int groupId;

		/// <summary>
		/// Creates an acoustic value without parameters or group id.
		/// </summary>
		public AcousticValue(string name, object value, string units)
		{
			Contract.Requires<ArgumentNullException>(name != null);
			Contract.Requires<ArgumentException>(name != "");
			Contract.Requires<ArgumentNullException>(value != null);
			Contract.Requires<ArgumentNullException>(units != null);

			this.name = name;
			this.value = value;
			this.units = units;
		}
		/// <summary>
		/// Creates an acoustic value with json parameters, without a group id.
		/// </summary>
		public AcousticValue(string name, object value, string units, string parameterData)
			: this(name, value, units)
		{
			Contract.Requires<ArgumentNullException>(parameterData != null);
			Contract.Requires<ArgumentException>(parameterData != "");

			this.parameterData = parameterData;
		}
		/// <summary>
		/// Creates an acoustic value with a group id, without json parameters.
		/// </summary>
		public AcousticValue(string name, object value, string units, int groupId)
			: this(name, value, units)
		{
			Contract.Requires<ArgumentException>(groupId > 0);

			this.groupId = groupId;
		}
		/// <summary>
		/// Creates an accoustic value with json parameters and with a group id.
		/// </summary>
		public AcousticValue(string name, object value, string units, string parameterData, int groupId)
			: this(name, value, units)
		{
			Contract.Requires<ArgumentNullException>(parameterData != null);
			Contract.Requires<ArgumentException>(parameterData != "");
			Contract.Requires<ArgumentException>(groupId > 0);

			this.parameterData = parameterData;
			this.groupId = groupId;
		}


		/// <summary>
		/// Json.NET uses this constructor when reading. The extra int parameter gives it a
		/// signature distinct from the public five-argument constructor, and no contract checks run
		/// here.
		/// </summary>
		[JsonConstructor]
		private AcousticValue(string name, object value, string units, string parameterData, int groupId, int ignore)
		{
			this.name = name;
			this.value = value;
			this.units = units;
			this.parameterData = parameterData;
			this.groupId = groupId;
		}

		/// <summary>
		/// Names and values are paired by index and the loop stops at the shorter list, so extra
		/// items in either list are dropped; for example, 3 names and 2 values give 2 results. Each
		/// item goes through the group-id constructor, so groupId must be positive.
		/// </summary>
		public static IList<AcousticValue> CreateMultiple(IList<string> names, IList values, string units, int groupId)
		{
			Contract.Requires<ArgumentNullException>(names != null);
			Contract.Requires<ArgumentNullException>(values != null);

			List<AcousticValue> list = new List<AcousticValue>(names.Count);
			for (int i = 0; i < names.Count && i < values.Count; i++)
				list.Add(new AcousticValue(names[i], values[i], units, groupId));
			return list;
		}
		/// <summary>
		/// Pairs items the same way as the overload above, and paramData must be non-empty for
		/// every item.
		/// </summary>
		public static IList<AcousticValue> CreateMultiple(IList<string> names, IList values, string units, string paramData, int groupId)
		{
			Contract.Requires<ArgumentNullException>(names != null);
			Contract.Requires<ArgumentNullException>(values != null);

			List<AcousticValue> list = new List<AcousticValue>(names.Count);
			for (int i = 0; i < names.Count && i < values.Count; i++)
				list.Add(new AcousticValue(names[i], values[i], units, paramData, groupId));
			return list;
		}

		[DataMember]
		public string Name { get { return name; } private set { } }
		[DataMember]
		public object Value { get { return value; } private set { } }
		[DataMember]
		public string Units { get { return units; } private set { } }
		[DataMember]
		public string ParameterData { get { return parameterData; } private set { } }
		[DataMember]
		public int GroupId { get { return groupId; } private set { } }

		/// <summary>
		/// Combines name, value and units, the same fields Equals compares, so equal values hash
		/// alike; group id and parameter data are left out.
		/// </summary>
		public override int GetHashCode()
		{
			return ((unchecked(17 * 23) + name.GetHashCode()) * 23 + value.GetHashCode()) * 23 + units.GetHashCode();
		}
		public bool Equals(AcousticValue value)
		{
			if ((object)value == null)
				return false;
			if (ReferenceEquals(this, value))
				return true;
			// Uses the static object.Equals, so the boxed Value is compared by its own Equals; for
			// example, two separately boxed doubles of 3.5 match.
			return Equals(name, value.name) && Equals(this.value, value.value) && Equals(units, value.units);
		}
		public override bool Equals(object obj)
		{
			var av = obj as AcousticValue;
			if (av == null)
				return false;
			return Equals(av);
		}
		/// <summary>
		/// Two nulls compare equal through ReferenceEquals, and a single null gives false before
		/// Equals runs.
		/// </summary>
		public static bool operator ==(AcousticValue av1, AcousticValue av2)
		{
			if (ReferenceEquals(av1, av2))
				return true;
			if (((object)av1 == null) || ((object)av2 == null))
				return false;
			return av1.Equals(av2);
		}
		public static bool operator !=(AcousticValue av1, AcousticValue av2)
		{
			return !(av1 == av2);
		}

		public string ToXml()
		{
			// Writes the DataMember properties as XML into a string. The Flush is needed before
			// reading the StringWriter's contents.
			DataContractSerializer serializer = new DataContractSerializer(typeof(AcousticValue));
			using (StringWriter sw = new StringWriter())
			using (XmlTextWriter xtw = new XmlTextWriter(sw))
			{
				serializer.WriteObject(xtw, this);
				xtw.Flush();
				return sw.ToString();
			}
		}
		/// <summary>
		/// Serializes the value into an xml file.
		/// </summary>
		public void ToXml(Stream stream)
		{
			Contract.Requires<ArgumentNullException>(stream != null);
			Contract.Requires<ArgumentException>(stream.CanWrite);

			DataContractSerializer serializer = new DataContractSerializer(typeof(AcousticValue));
			serializer.WriteObject(stream, this);
		}
		public string ToJson()
		{
			return JsonConvert.SerializeObject(this);
		}
		/// <summary>
		/// Serializes the value into an json file.
		/// </summary>
		public void ToJson(Stream stream)
		{
			Contract.Requires<ArgumentNullException>(stream != null);
			Contract.Requires<ArgumentException>(stream.CanWrite);

			// Encodes the ToJson text as UTF-8 without a byte order mark and writes it at the
			// stream's current position; the stream is neither flushed nor closed here.
			var bytes = System.Text.Encoding.UTF8.GetBytes(ToJson());
			stream.Write(bytes, 0, bytes.Length);
		}

		public override string ToString()
		{
			return Name + ": " + Value?.ToString() + " " + Units;
		}
	}
}
