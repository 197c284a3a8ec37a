/*
 * Serializable data-contract snapshot saying whether a connection state can be reported and, if it
 * can, whether the link is up.
 */
namespace SolvoZo.Betta.Instrument
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    [DataContract(Namespace = "")]
    public class CommunicationStatus
    {
        private bool isSupported;
        private bool isConnected;

        /// <summary>
        /// The default means the state is unsupported, and IsConnected stays false.
        /// </summary>
        public CommunicationStatus()
        {
            this.isSupported = false;
        }

        /// <summary>
        /// Any value passed here marks the status as supported.
        /// </summary>
        public CommunicationStatus(bool connected)
        {
            this.isSupported = true;
            this.isConnected = connected;
        }

        [DataMember]
        public bool IsSupported
        {
            get { return this.isSupported; }
            // Private setters keep the type read-only to callers while still letting the
            // data-contract serializer restore values.
            private set { this.isSupported = value; }
        }

        [DataMember]
        public bool IsConnected
        {
            get { return this.isConnected; }
            private set { this.isConnected = value; }
        }

        /// <summary>
        /// For example, new CommunicationStatus(true) prints "Connected: True", and the default
        /// prints "Not Supported".
        /// </summary>
        public override string ToString()
        {
            if (this.IsSupported)
            {
                return "Connected: " + this.IsConnected.ToString();
            }
            else
            {
                return "Not Supported";
            }
        }
    }
}
