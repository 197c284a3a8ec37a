using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace SolvoZo.Betta.Data
{
	/// <summary>
	/// Named plain value of a measurement (a column of its table); immutable after construction.
	/// </summary>
	[Serializable]
	[DataContract(Namespace = "")]
	public class BasicValue
	{
		private string name;
		private object value;

		[JsonConstructor]
		public BasicValue(string name, object value)
		{
			this.name = name;
			this.value = value;
		}

		[DataMember]
		public string Name { get { return name; } private set { name = value; } }
		[DataMember]
		public object Value { get { return value; } private set { this.value = value; } }

		public override int GetHashCode()
		{
			return HashCode.Combine(name, value);
		}
		public override bool Equals(object obj)
		{
			// Values compare with object.Equals, so a boxed int 1 and a long 1 are not equal.
			return obj is BasicValue bv && Equals(name, bv.name) && Equals(value, bv.value);
		}
		public static bool operator ==(BasicValue bv1, BasicValue bv2)
		{
			// The static Equals makes two nulls equal and a null unequal to any value.
			return Equals(bv1, bv2);
		}
		public static bool operator !=(BasicValue bv1, BasicValue bv2)
		{
			return !Equals(bv1, bv2);
		}

		public override string ToString()
		{
			return Name + ": " + Value?.ToString();
		}
	}
}
