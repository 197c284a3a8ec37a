/*
 * Holds the settings for one connection across serial-port, dial-up, network and named-device
 * transports, with one constructor per kind that fills only the fields that kind uses. A catch-all
 * constructor takes parity, stop bits and handshake as text and parses them through the String
 * properties. Those properties ignore text they cannot parse and keep the previous value. Equality
 * and hashing compare eleven transport fields, leaving out the serial number and the reconnect,
 * idle-disconnect and verbose flags.
 */
using System;
using System.IO.Ports;
using System.Xml.Serialization;

namespace SolvoZo.Betta.Communication
{
    public class ConnectionInfo: IEquatable<ConnectionInfo>
    {
        string portName;
        int baudRate;
        int dataBits;
        Parity parity;
        StopBits stopBits;
        Handshake handshake;
        string telephoneNumber;
        String iPAddress;
        int portNumber;
        String macAddress;
        string deviceName;
        string serialNumber;
        bool idleDisconnect;
        bool autoReconnect;
        bool verbose;

        /// <summary>
        /// Defaults to 8 data bits, no parity and one stop bit. Baud rate, port number and
        /// handshake stay at zero, and all strings stay null.
        /// </summary>
        public ConnectionInfo()
        {
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
        }

        /// <summary>
        /// Serial-port settings with the same 8N1 framing as the default constructor. Idle
        /// disconnect and auto reconnect are off.
        /// </summary>
        public ConnectionInfo(string portName, int baudRate, Handshake handshake)
        {
            this.portName = portName;
            this.baudRate = baudRate;
            
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;

            this.handshake = handshake;
            idleDisconnect = false;
            autoReconnect = false;
        }

        /// <summary>
        /// The serial-port form plus a telephone number. It is the only typed constructor that
        /// turns idle disconnect on.
        /// </summary>
        public ConnectionInfo(string portName, int baudRate, Handshake handshake, string telephoneNumber)
        {
            this.portName = portName;
            this.baudRate = baudRate;
            
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;

            this.handshake = handshake;
            this.telephoneNumber = telephoneNumber;
            idleDisconnect = true;
            autoReconnect = false;
        }

        /// <summary>
        /// Device-name form with 8N1 framing; the port name stays null.
        /// </summary>
        public ConnectionInfo(int baudRate, Handshake handshake, string deviceName)
        {
            this.baudRate = baudRate;
            
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;

            this.handshake = handshake;
            this.deviceName = deviceName;
            idleDisconnect = false;
            autoReconnect = false;
        }

        /// <summary>
        /// Network endpoint. Unlike the serial forms, dataBits stays 0 and stopBits is
        /// StopBits.None, so this never equals an otherwise identical 8N1 instance.
        /// </summary>
        public ConnectionInfo(String iPAddress, int portNumber)
        {
            this.iPAddress = iPAddress;
            this.portNumber = portNumber;
            idleDisconnect = false;
            autoReconnect = false;
        }

        /// <summary>
        /// Name-only form, also left with dataBits 0 and stopBits None.
        /// </summary>
        public ConnectionInfo(string deviceName)
        {
            this.deviceName = deviceName;
            idleDisconnect = false;
            autoReconnect = false;
        }

        /// <summary>
        /// Framing is likewise left at 0 and None. The serial number stored here takes no part in
        /// Equals or GetHashCode.
        /// </summary>
        public ConnectionInfo(string deviceName, string serialNumber, string macAddress)
        {
            this.deviceName = deviceName;
            this.serialNumber = serialNumber;
            this.macAddress = macAddress;
            idleDisconnect = false;
            autoReconnect = false;
        }

        /// <summary>
        /// Copies field by field but skips serialNumber and verbose, which end up null and false.
        /// The copy still equals the original because Equals ignores both.
        /// </summary>
        public ConnectionInfo(ConnectionInfo ci) 
        {
            this.portName = ci.portName;
            this.baudRate = ci.baudRate;
            this.dataBits = ci.dataBits;
            this.parity = ci.parity;
            this.stopBits = ci.stopBits;
            this.handshake = ci.handshake;
            this.telephoneNumber = ci.telephoneNumber;
            this.iPAddress = ci.iPAddress;
            this.macAddress = ci.macAddress;
            this.portNumber = ci.portNumber;
            this.deviceName = ci.deviceName;
            this.autoReconnect = ci.autoReconnect;
            this.idleDisconnect = ci.idleDisconnect;
        }

        /// <summary>
        /// A null text argument leaves its field at the zero value: dataBits 0, parity None,
        /// stopBits None, and handshake None. dataBits goes through int.Parse, so non-numeric text
        /// throws FormatException, while bad parity, stop-bit or handshake text is silently
        /// ignored. The telephone number and IP address are trimmed; the MAC address and device
        /// name are stored as given.
        /// </summary>
        public ConnectionInfo(string portName, int baudRate, string parity, string dataBits, string stopBits, string handshake,
                          string telephoneNumber, String iPAddress, String mACAddress, int portNumber, string deviceName, 
                          bool disconnect, bool reconnect)
        {
            this.portName = portName;
            this.baudRate = baudRate;

            if (dataBits != null)
                this.dataBits = int.Parse(dataBits);

            if (parity != null)
                ParityString = parity;

            if (stopBits != null)
                StopBitsString = stopBits;

            if (handshake != null)
                HandshakeString = handshake;

            if (telephoneNumber != null)
                this.telephoneNumber = telephoneNumber.Trim();

            if (iPAddress != null)
                this.iPAddress = iPAddress.Trim();

            this.macAddress = mACAddress;
            this.portNumber = portNumber;
            this.deviceName = deviceName;
            autoReconnect = reconnect;
            idleDisconnect = disconnect;
        }

        public string PortName
        {
            get { return portName; }
            set { portName = value; }
        }

        public int BaudRate
        {
            get { return baudRate; }
            set { baudRate = value; }
        }

        public Parity Parity
        {
            get { return parity; }
            set { parity = value; }
        }

        /// <summary>
        /// Skipped by the XML serializer, so only the enum property is written. The string form
        /// serves text input such as the catch-all constructor.
        /// </summary>
        [XmlIgnore]
        public string ParityString
        {
            get { return parity.ToString(); }
            // Parsing ignores case, so "even" and "Even" both give Parity.Even. Null or unknown
            // text leaves parity unchanged.
            set
            {
                try
                {
                    parity = Enum.Parse<Parity>(value, true);
                }
                catch (InvalidCastException) { }
                catch (ArgumentNullException) { }
                catch (ArgumentException) { }
            }
        }

        public StopBits StopBits
        {
            get { return stopBits; }
            set { stopBits = value; }
        }

        [XmlIgnore]
        public string StopBitsString
        {
            get { return stopBits.ToString(); }
            set
            {
                try
                {
                    // Same rule as ParityString; for example, "onepointfive" gives
                    // StopBits.OnePointFive.
                    stopBits = Enum.Parse<StopBits>(value, true);
                }
                catch (InvalidCastException) { }
                catch (ArgumentNullException) { }
                catch (ArgumentException) { }
            }
        }

        public Handshake Handshake
        {
            get { return handshake; }
            set { handshake = value; }
        }

        [XmlIgnore]
        public string HandshakeString
        {
            get { return handshake.ToString(); }
            set
            {
                try
                {
                    // Same rule again; for example, "xonxoff" gives Handshake.XOnXOff.
                    handshake = Enum.Parse<Handshake>(value, true);
                }
                catch (InvalidCastException) { }
                catch (ArgumentNullException) { }
                catch (ArgumentException) { }
            }
        }

        public int DataBits
        {
            get { return dataBits; }
            set { dataBits = value; }
        }

        public string TelephoneNumber
        {
            get { return telephoneNumber; }
            set { telephoneNumber = value; }
        }

        public String IPAddress
        {
            get { return iPAddress; }
            set { iPAddress = value; }
        }

        public String MacAddress
        {
            get { return macAddress; }
            set { macAddress = value; }
        }

        public string DeviceName
        {
            get { return deviceName; }
            set { deviceName = value; }
        }

        public string SerialNumber
        {
            get { return serialNumber; }
            set { serialNumber = value; }
        }

        public int PortNumber
        {
            get { return portNumber; }
            set { portNumber = value; }
        }

        public bool AutoReconnect
        {
            get { return autoReconnect; }
            set { autoReconnect = value; }
        }

        public bool IdleDisconnect
        {
            get { return idleDisconnect; }
            set { idleDisconnect = value; }
        }

        public bool Verbose
        {
            get { return verbose; }
            set { verbose = value; }
        }

        // IEquatable

        public bool Equals(ConnectionInfo other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // string.Equals compares ordinally, so case matters and two nulls count as equal.
            return string.Equals(portName, other.portName)
                && baudRate==other.baudRate
                && dataBits == other.dataBits
                && parity == other.parity
                && stopBits == other.stopBits
                && handshake == other.handshake
                && string.Equals(telephoneNumber, other.telephoneNumber)
                && string.Equals(iPAddress, other.iPAddress)
                && portNumber==other.portNumber
                && string.Equals(macAddress, other.macAddress)
                && string.Equals(deviceName, other.deviceName);
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type, so through this overload a derived instance never
            // equals a base instance.
            if (obj.GetType() != GetType()) return false;

            return Equals((ConnectionInfo)obj);
        }

        public override int GetHashCode()
        {
            // Hashes the same eleven fields that Equals compares, so equal instances hash alike.
            // HashCode is seeded per process, so values differ between runs. Every hashed field
            // has a public setter, so changing one while the instance is a dictionary key or set
            // member makes that entry unfindable.
            var hash = new HashCode();
            hash.Add(portName);
            hash.Add(baudRate);
            hash.Add(dataBits);
            hash.Add(parity);
            hash.Add(stopBits);
            hash.Add(handshake);
            hash.Add(telephoneNumber);
            hash.Add(iPAddress);
            hash.Add(portNumber);
            hash.Add(macAddress);
            hash.Add(deviceName);
            return hash.ToHashCode();
        }
    }
}
