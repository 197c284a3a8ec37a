using System;
using System.Runtime.Serialization;
using System.IO;
using System.Xml;
using System.Diagnostics.Contracts;
using System.Xml.Serialization;
using System.Text;

using Newtonsoft.Json;

namespace SolvoZo.Betta.Instrument
{
	/// <summary>
	/// Provides a standard way to describe the status of a peripheral attached to Optimus.
	/// </summary>
	[Serializable]
	[DataContract(Namespace = "")]
	public class PeripheralStatus
	{
		/// <summary>
		/// Each peripheral field starts as a default status object from the parameterless
		/// constructor, so the properties are never null unless a deserializer sets them so.
		/// </summary>
		private WirelessCommunicationStatus modem;
		private WirelessCommunicationStatus wifi;
		private CommunicationStatus ethernet;
		private PowerStatus power;
		private MemoryStatus memory;
		private GpsStatus gps;
		private MicrophoneStatus microphone;
		/// <summary>
		/// Defaults to false; only the eight-argument constructor can set it.
		/// </summary>
		private Boolean caseOpen;

		/// <summary>
		/// Initializes a new instance of the <see cref="PeripheralStatus"/> class.
		/// </summary>
		public PeripheralStatus() {
			// Every other constructor chains here first, so peripherals it does not take keep
			// these default "not supported" objects.
			modem = new WirelessCommunicationStatus();
			wifi = new WirelessCommunicationStatus();
			ethernet = new CommunicationStatus();
			power = new PowerStatus();
			memory = new MemoryStatus();
			gps = new GpsStatus();
			microphone = new MicrophoneStatus();
			caseOpen = false;
		}
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="power"></param>
        public PeripheralStatus(PowerStatus power) : this() {
			// The overloads each check only the peripherals they take; the rest keep their
			// defaults.
			Contract.Requires<ArgumentNullException>(power != null);
			this.power = power;
		}
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="power"></param>
        /// <param name="memory"></param>
        public PeripheralStatus(PowerStatus power, MemoryStatus memory) : this() {
			Contract.Requires<ArgumentNullException>(power != null);
			Contract.Requires<ArgumentNullException>(memory != null);
			this.power = power;
			this.memory = memory;
		}
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="power"></param>
        /// <param name="memory"></param>
        /// <param name="gps"></param>
        /// <param name="modem"></param>
        public PeripheralStatus(PowerStatus power, MemoryStatus memory, GpsStatus gps, WirelessCommunicationStatus modem) : this() {
			Contract.Requires<ArgumentNullException>(power != null);
			Contract.Requires<ArgumentNullException>(memory != null);
			Contract.Requires<ArgumentNullException>(gps != null);
			Contract.Requires<ArgumentNullException>(modem != null);
			this.power = power;
			this.memory = memory;
			this.gps = gps;
			this.modem = modem;
		}
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="power"></param>
        /// <param name="memory"></param>
        /// <param name="gps"></param>
        /// <param name="modem"></param>
        /// <param name="microphone"></param>
		public PeripheralStatus(PowerStatus power, MemoryStatus memory, GpsStatus gps, WirelessCommunicationStatus modem, MicrophoneStatus microphone) : this()
		{
			Contract.Requires<ArgumentNullException>(power != null);
			Contract.Requires<ArgumentNullException>(memory != null);
			Contract.Requires<ArgumentNullException>(gps != null);
			Contract.Requires<ArgumentNullException>(modem != null);
			Contract.Requires<ArgumentNullException>(microphone != null);
			this.power = power;
			this.memory = memory;
			this.gps = gps;
			this.modem = modem;
			this.microphone = microphone;
		}
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="power"></param>
        /// <param name="memory"></param>
        /// <param name="gps"></param>
        /// <param name="modem"></param>
        /// <param name="wifi"></param>
        /// <param name="ethernet"></param>
        /// <param name="microphone"></param>
        /// <param name="caseOpen"></param>
        public PeripheralStatus(PowerStatus power, MemoryStatus memory, GpsStatus gps, WirelessCommunicationStatus modem, WirelessCommunicationStatus wifi, CommunicationStatus ethernet, MicrophoneStatus microphone, Boolean caseOpen) : this() {
			// caseOpen is a value type and needs no null check.
			Contract.Requires<ArgumentNullException>(power != null);
			Contract.Requires<ArgumentNullException>(memory != null);
			Contract.Requires<ArgumentNullException>(gps != null);
			Contract.Requires<ArgumentNullException>(modem != null);
			Contract.Requires<ArgumentNullException>(wifi != null);
			Contract.Requires<ArgumentNullException>(ethernet != null);
			Contract.Requires<ArgumentNullException>(microphone != null);
			this.power = power;
			this.memory = memory;
			this.gps = gps;
			this.modem = modem;
			this.wifi = wifi;
			this.ethernet = ethernet;
			this.microphone = microphone;
			this.caseOpen = caseOpen;
		}

        /// <summary>
        /// Gets the modem.
        /// </summary>
        /// <value>The modem.</value>
        [DataMember]
		public WirelessCommunicationStatus Modem {
			get { return modem; }
			private set { modem = value; }
		}
		/// <summary>
		/// Gets the WiFi status.
		/// </summary>
		/// <value>The WiFi status.</value>
		[DataMember]
		public WirelessCommunicationStatus WiFi {
			get { return wifi; }
			private set { wifi = value; }
		}
		/// <summary>
		/// Gets the Ethernet status.
		/// </summary>
		/// <value>The Ethernet status.</value>
		[DataMember]
		public CommunicationStatus Ethernet {
			get { return ethernet; }
			private set { ethernet = value; }
		}
		/// <summary>
		/// Gets the power.
		/// </summary>
		/// <value>The power.</value>
		[DataMember]
		public PowerStatus Power {
			get { return power; }
			private set { power = value; }
		}
		/// <summary>
		/// Gets the memory.
		/// </summary>
		/// <value>The memory.</value>
		[DataMember]
		public MemoryStatus Memory {
			get { return memory; }
			private set { memory = value; }
		}
		/// <summary>
		/// Gets the GPS.
		/// </summary>
		/// <value>The GPS.</value>
		[DataMember]
		public GpsStatus Gps {
			get { return gps; }
			private set { gps = value; }
		}
		/// <summary>
		/// Gets the microphone.
		/// </summary>
		/// <value>The microphone.</value>
		[DataMember]
		public MicrophoneStatus Microphone {
			get { return microphone; }
			private set { microphone = value; }
		}
		/// <summary>
		/// Gets the case open status.
		/// </summary>
		/// <value>The case open status.</value>
		[DataMember]
		public Boolean IsCaseOpen {
			get { return caseOpen; }
			private set { caseOpen = value; }
		}

		/// <summary>
		/// Serializes the instance to XML.
		/// </summary>
		/// <returns></returns>
		public String ToXml() {
			// The serializer is built per call; the type is always PeripheralStatus, so subclasses
			// would be written under the base contract.
			DataContractSerializer serializer = new DataContractSerializer(typeof(PeripheralStatus));
			using (StringWriter stringWriter = new StringWriter()) {
				// Closing the XmlTextWriter flushes pending output into the StringWriter, so it
				// must happen before reading the string.
				XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
				serializer.WriteObject(xmlWriter, this);
				xmlWriter.Close();

				return stringWriter.ToString();
			}
		}

		/// <summary>
		/// Serializes the instance to a stream.
		/// </summary>
		/// <param name="stream"></param>
		public void ToXml(Stream stream) {
			Contract.Requires<ArgumentNullException>(stream != null);
			// The stream is left open and at its new position; the caller owns it.
			Contract.Requires<ArgumentException>(stream.CanWrite);

			DataContractSerializer serializer = new DataContractSerializer(typeof(PeripheralStatus));
			serializer.WriteObject(stream, this);
		}

		/// <summary>
		/// Serializes the instance to a JSON string.
		/// </summary>
		/// <returns></returns>
		public String ToJson() {
			// Json.NET writes the public properties, so both the JSON and the XML output follow
			// the property names, not the field names.
			return JsonConvert.SerializeObject(this);
		}

		/// <summary>
		/// Serializes the instance to a stream in JSON format.
		/// </summary>
		/// <param name="stream"></param>
		public void ToJson(Stream stream) {
			Contract.Requires<ArgumentNullException>(stream != null);
			Contract.Requires<ArgumentException>(stream.CanWrite);

			// new UTF8Encoding() writes no byte order mark, so the stream holds only the JSON
			// text.
			UTF8Encoding encoder = new UTF8Encoding();
			byte[] output = encoder.GetBytes(ToJson());
			stream.Write(output, 0, output.Length);
		}

		/// <summary>
		/// returns a string describing the current instance
		/// </summary>
		/// <returns></returns>
		public override String ToString() {
			// Every section calls ToString on a peripheral, so a null peripheral here throws
			// NullReferenceException.
			var builder = new StringBuilder();

			builder.AppendLine("Modem:");
			builder.AppendLine(Modem.ToString());
			builder.AppendLine("WiFi:");
			builder.AppendLine(WiFi.ToString());
			builder.AppendLine("Ethernet:");
			builder.AppendLine(Ethernet.ToString());
			builder.AppendLine("Power:");
			builder.AppendLine(Power.ToString());
			builder.AppendLine("Memory:");
			builder.AppendLine(Memory.ToString());
			builder.AppendLine("GPS:");
			builder.AppendLine(Gps.ToString());
			builder.AppendLine("Microphone:");
			builder.AppendLine(Microphone.ToString());
			// The last line uses Append, so the text has no trailing newline.
			builder.Append("Case Open: " + caseOpen.ToString());

			return builder.ToString();
		}
	}

	/// <summary>
	/// Represents the power status of Optimus.
	/// </summary>
	[Serializable]
	[DataContract(Namespace = "")]
	public class PowerStatus
	{
		/// <summary>
		/// False after the parameterless constructor, which marks the power data as unknown; the
		/// other fields then stay at zero.
		/// </summary>
		private Boolean isSupported;
		private Boolean isCharging;
		private Boolean isExternal;
		private Boolean isExternalBatt;
		private int intLevel;
		private float extVoltage;

		/// <summary>
		/// Initializes a new instance of the <see cref="PowerStatus"/> class.
		/// </summary>
		public PowerStatus() {
			isSupported = false;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PowerStatus"/> class.
		/// </summary>
		/// <param name="charging">if set to <c>true</c> the battery is charging.</param>
		/// <param name="external">if set to <c>true</c> the device is connected to an external power source.</param>
		/// <param name="externalBatt">if set to <c>true</c> the device is running on external power.</param>
		/// <param name="internalLevel">The internal power level.</param>
		/// <param name="externalVoltage">The external power level.</param>
		public PowerStatus(Boolean charging, Boolean external, Boolean externalBatt, int internalLevel, float externalVoltage) {
			// Using the full constructor is what marks the status as supported.
			isSupported = true;
			isCharging = charging;
			isExternal = external;
			isExternalBatt = externalBatt;
			intLevel = internalLevel;
			extVoltage = externalVoltage;
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="PowerStatus"/> is supported.
		/// </summary>
		/// <value><c>true</c> if supported; otherwise, <c>false</c>.</value>
		[DataMember]
		public Boolean IsSupported {
			get { return isSupported; }
			private set { isSupported = value; }
		}
		/// <summary>
		/// Gets a value indicating whether this instance is charging.
		/// </summary>
		/// <value><c>true</c> if this instance is charging; otherwise, <c>false</c>.</value>
		[DataMember]
		public Boolean IsBatteryCharging {
			get { return isCharging; }
			private set { isCharging = value; }
		}
		/// <summary>
		/// Gets a value indicating whether this instance is on external power.
		/// </summary>
		/// <value><c>true</c> if this instance is on external power; otherwise, <c>false</c>.</value>
		[DataMember]
		public Boolean IsOnExternalPower {
			get { return isExternal; }
			private set { isExternal = value; }
		}
		/// <summary>
		/// Gets a value indicating whether this instance is on external battery.
		/// </summary>
		/// <value><c>true</c> if this instance is on external battery; otherwise, <c>false</c>.</value>
		[DataMember]
		public Boolean IsOnExternalBattery {
			get { return isExternalBatt; }
			private set { isExternalBatt = value; }
		}
		/// <summary>
		/// Gets the battery level.
		/// </summary>
		/// <value>The battery level.</value>
		[DataMember]
		public int BatteryLevel {
			get { return intLevel; }
			private set { intLevel = value; }
		}
		/// <summary>
		/// Gets the external voltage.
		/// </summary>
		/// <value>The external voltage.</value>
		[DataMember]
		public float ExternalVoltage {
			get { return extVoltage; }
			private set { extVoltage = value; }
		}

		/// <summary>
		/// returns a string describing the current instance
		/// </summary>
		/// <returns></returns>
		public override String ToString() {
			// Charging state is not printed, even when supported.
			if (IsSupported) {
				var builder = new StringBuilder();
				builder.AppendLine("External Power: " + IsOnExternalPower.ToString());
				builder.AppendLine("External Battery: " + IsOnExternalBattery.ToString());
				// Printed as a percentage, for example 80 prints "Battery Level: 80%".
				builder.AppendLine("Battery Level: " + BatteryLevel.ToString() + "%");
				builder.Append("External Voltage: " + ExternalVoltage.ToString() + "V");
				return builder.ToString();
			}
			else
				return "Not Supported";
		}
	}
}
