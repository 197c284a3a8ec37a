using System;
using System.Text;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Diagnostics.Contracts;

using Newtonsoft.Json;

namespace SolvoZo.Betta.Instrument
{
	/// <summary>
	/// Represents the status of the wireless communication facilities in Optimus.
	/// </summary>
	[Serializable]
	[DataContract(Namespace = "")]
	public class WirelessCommunicationStatus : CommunicationStatus
	{
		/// <summary>
		/// Null after the parameterless constructor; only the three-argument constructor requires
		/// it.
		/// </summary>
		private String type;
		/// <summary>
		/// Stays 0 unless set through the three-argument constructor.
		/// </summary>
		private int signal;

		/// <summary>
		/// Initializes a new instance of the <see cref="WirelessCommunicationStatus"/> class.
		/// </summary>
		public WirelessCommunicationStatus() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="WirelessCommunicationStatus"/> class.
		/// </summary>
		/// <param name="connected"><c>true</c> if the instrument is connected to the wireless communications.</param>
		/// <param name="type">The type of connection.</param>
		/// <param name="signal">The signal quality.</param>
		public WirelessCommunicationStatus(Boolean connected, String type, int signal) : base(connected) {
			Contract.Requires<ArgumentNullException>(type != null);
			this.type = type;
			this.signal = signal;
		}

		/// <summary>
		/// Gets the type of the connection.
		/// </summary>
		/// <value>The type of the connection.</value>
		[DataMember]
		public String ConnectionType {
			get { return type; }
			private set { type = value; }
		}
		/// <summary>
		/// Gets the signal quality.
		/// </summary>
		/// <value>The signal quality.</value>
		[DataMember]
		public int SignalQuality {
			get { return signal; }
			private set { signal = value; }
		}

		/// <summary>
		///  returns a string describing the current instance
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// IsSupported comes from the base class and controls whether details are printed.
			if (IsSupported)
			{
				var builder = new StringBuilder();
				// The base text comes first, then the wireless details.
				builder.AppendLine(base.ToString());
				builder.AppendLine("Connection Type: " + ConnectionType);
				builder.Append("Signal Quality: " + SignalQuality.ToString());
				return builder.ToString();
			}
			else
				return "Not Supported";
		}
	}
}
