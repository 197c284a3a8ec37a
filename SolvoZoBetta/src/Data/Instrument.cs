/*
 * Holds an instrument's identity, type, group, position and picture, plus a list of connections
 * and the index of the one in use. The connection list and index are marked NonSerialized, so they
 * are left out when the object is serialised. The constructor fixes most fields, while location,
 * serial, subtype, picture and the auto-properties can change afterwards. The internal connection
 * members expose the list itself and let other code choose the active connection by index.
 */
using System;
using System.Collections.Generic;
using SolvoZo.Betta.Communication;

namespace SolvoZo.Betta.Data
{
	[Serializable]
	public class Instrument
	{
		int id;
		string name;
		double longitude;
		double latitude;
		string instrumentType;
		string serial;
		string idChar;
		bool enabled;
		string group;
		string subType;
		byte[] picture;

		// No need for these to be serialised over a connection
		[NonSerialized]
		List<Connection> connections;
		[NonSerialized]
		int currentConnection;

		public Instrument(int id, string name, double longitude, double latitude, string instrumentType, string serial, string idChar, bool enabled, string group, string subtype)
		{
			this.id = id;
			this.name = name;
			this.longitude = longitude;
			this.latitude = latitude;
			this.instrumentType = instrumentType;
			this.serial = serial;
			this.idChar = idChar;
			this.enabled = enabled;
			this.group = group;
			this.subType = subtype;

			// Starts with an empty connection list and index 0, so CurrentConnection throws until
			// at least one connection is added.
			connections = new List<Connection>();
			currentConnection = 0;
		}

		public int Id
		{
			get { return id; }
		}

		#region Internal Betta Properties

		internal List<Connection> Connections
		{
			get { return connections; }
		}

		internal int ConnectionNumber
		{
			get
			{
				return currentConnection;
			}

			set
			{
				currentConnection = value;
			}
		}

		/// <summary>
		/// Indexes the list with the stored number, which ConnectionNumber sets without a range
		/// check, so an index outside the list throws ArgumentOutOfRangeException.
		/// </summary>
		internal Connection CurrentConnection
		{
			get { return connections[currentConnection]; }
		}

		#endregion

		public string InstrumentType
		{
			get { return instrumentType; }
		}

		public string SubType
		{
			// A null subtype falls back to InstrumentType, so assigning null restores that
			// default.
			get { return (subType == null ? InstrumentType : subType); }
			set { subType = value; }
		}

		public string Name
		{
			get { return name; }
		}

		public double Longitude
		{
			get { return longitude; }
			set { longitude = value; }
		}

		public double Latitude
		{
			get { return latitude; }
			set { latitude = value; }
		}

		public string Serial
		{
			get { return serial; }
			set { serial = value; }
		}

		public string IdChar
		{
			get { return idChar; }
		}

		public bool IsEnabled
		{
			get { return enabled; }
		}

		public bool AutoConnect
		{
			get;
			set;
		}

		public string Group
		{
			get { return group; }
		}

		public bool AutoLocation
		{
			get;
			set;
		}

		public string CpuId
		{
			get;
			set;
		}

		public byte[] Picture
		{
			get { return picture; }
			set { picture = value; }
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
