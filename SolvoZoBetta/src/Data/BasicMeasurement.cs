/*
 * Stores a measurement's named values in two separate dictionaries, one for basic values and one
 * for acoustic values, each keyed by the value's name. Add rejects a name already in the same
 * dictionary, but the same name may appear once in each; Has and Remove look at both. Typed reads
 * unbox the stored object to the requested type. Reads also convert a stored int when long or
 * string is asked for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Linq;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Betta.Data
{
	[DebuggerDisplay("{DebuggerDisplay(),nq}")]
	[Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptOut)] // its values too, as in the XML form
	public class BasicMeasurement : Measurement
	{
		/// <summary>
		/// This is only the initial dictionary capacity; the dictionaries grow past it.
		/// </summary>
		private const int DEFAULT_CAPACITY = 10;

		private Dictionary<string, BasicValue> basicValues;
		private Dictionary<string, AcousticValue> acousticValues;

		public BasicMeasurement()
		{
			basicValues = new Dictionary<string, BasicValue>(DEFAULT_CAPACITY);
			acousticValues = new Dictionary<string, AcousticValue>(DEFAULT_CAPACITY);
		}

		public Dictionary<string, BasicValue> BasicValues { get { return basicValues; } }
		public Dictionary<string, AcousticValue> AcousticValues { get { return acousticValues; } }

		public void Add(BasicValue bv)
		{
			ArgumentNullException.ThrowIfNull(bv, "bv");
			if (basicValues.ContainsKey(bv.Name))
				throw new ArgumentException("Value already exists: " + bv.Name);

			basicValues.Add(bv.Name, bv);
		}
		public void Add(AcousticValue av)
		{
			ArgumentNullException.ThrowIfNull(av, "av");
			if (acousticValues.ContainsKey(av.Name))
				throw new ArgumentException("Value already exists: " + av.Name);

			acousticValues.Add(av.Name, av);
		}
		/// <summary>
		/// All items are checked for null before any is added, so a null item means nothing is
		/// added. A duplicate name throws after the earlier items were already added, unless
		/// ignoreDuplicates is set, in which case the existing value stays.
		/// </summary>
		public void AddRange(IList<AcousticValue> list, bool ignoreDuplicates = false)
		{
			ArgumentNullException.ThrowIfNull(list, "list");
			if (list.Any(x => x == null))
				throw new ArgumentException("List contains null items");

			foreach (var av in list)
			{
				if (acousticValues.TryAdd(av.Name, av) == false && !ignoreDuplicates)
					throw new ArgumentException("Value already exists: " + av.Name);
			}
		}
		public BasicValue Get(string name)
		{
			ArgumentException.ThrowIfNullOrEmpty(name, "name");
			BasicValue bv;
			if (basicValues.TryGetValue(name, out bv))
				return bv;
			return null;
		}
		public AcousticValue GetAcousticValue(string name)
		{
			ArgumentException.ThrowIfNullOrEmpty(name, "name");
			AcousticValue av;
			if (acousticValues.TryGetValue(name, out av))
				return av;
			return null;
		}
		/// <summary>
		/// Returns default(T) for a missing name. A stored type other than T throws
		/// InvalidCastException, except an int read as long.
		/// </summary>
		public T GetValue<T>(string name)
		{
			ArgumentException.ThrowIfNullOrEmpty(name, "name");
			BasicValue bv;
			if (basicValues.TryGetValue(name, out bv))
			{
				// hack to return the long type from old clients database
				if (bv.Value is int iv && typeof(T) == typeof(long))
					return (T)(object)(long)iv;

				// Unboxing needs the exact type, so without the conversion above a boxed int 7
				// read as long would throw.
				return (T)bv.Value;
			}

			return default(T);
		}
		public bool TryGetValue<T>(string name, out T value)
		{
			ArgumentException.ThrowIfNullOrEmpty(name, "name");
			BasicValue bv;
			if (basicValues.TryGetValue(name, out bv))
			{
				// hack to return the long type from old clients database
				if (bv.Value is int iv && typeof(T) == typeof(long))
				{
					value = (T)(object)(long)iv;
					return true;
				}
				// hack to return the string type from new cliet database with int type
				if (bv.Value is int ii && typeof(T) == typeof(string))
				{
					// For example, a stored int 42 read as string yields the text 42.
					value = (T)(object)(ii.ToString());
					return true;
				}

				try
				{
					// A mismatched type is caught below, which gives false and default(T) instead
					// of an exception.
					value = (T)bv.Value;
					return true;
				}
				catch (InvalidCastException)
				{
					// Do nothing, go below and return false;
				}
			}
			value = default(T);
			return false;
		}
		public bool Has(string name)
		{
			ArgumentException.ThrowIfNullOrEmpty(name, "name");
			if (basicValues.ContainsKey(name))
				return true;
			if (acousticValues.ContainsKey(name))
				return true;
			return false;
		}

		public void Remove(string name)
		{
			ArgumentException.ThrowIfNullOrEmpty(name, "name");
			basicValues.Remove(name);
			acousticValues.Remove(name);
		}

		private string DebuggerDisplay()
		{
			// A missing value reads as its default, so the text shows empty strings, 0 or
			// DateTime.MinValue rather than failing.
			switch(TypeName)
			{
				case "Measurment":
					return TypeName + " " + GetValue<string>("Type") + " " + GetValue<long>("SequenceNum").ToString() + " " + GetValue<DateTime>("StartTime").ToString() + " - " + GetValue<DateTime>("EndTime").ToString();
					
				case "THAudioMarker":
					return GetValue<string>("Name") + " " + GetValue<DateTime>("StartTime").ToString() + " - " + GetValue<DateTime>("EndTime").ToString();

				default:
					return TypeName;
			}
		}
	}
}
