/*
 * Serializable snapshot of a microphone's state: whether it is connected, tilted and fitted with a
 * windshield. The parameterless constructor marks it unsupported with all flags false, while the
 * three-argument one marks it supported. ToString gives three lines of True or False values, or
 * "Not Supported".
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace SolvoZo.Betta.Instrument
{
    [DataContract(Namespace = "")]
    [Serializable]
    public class MicrophoneStatus
    {
        private bool isSupported;
        private bool isConnected;
        private bool isTilted;
        private bool isWindshieldAttached;

        public MicrophoneStatus()
        {
            // The other flags stay false.
            isSupported = false;
        }

        public MicrophoneStatus(bool connected, bool tilted, bool windshield)
        {
            isSupported = true;
            isConnected = connected;
            isTilted = tilted;
            isWindshieldAttached = windshield;
        }

        [DataMember]
        public bool IsSupported
        {
            get { return isSupported; }
            // The private setter exists so DataContract deserialization can restore the value.
            private set { isSupported = value; }
        }

        [DataMember]
        public bool IsConnected
        {
            get { return isConnected; }
            private set { isConnected = value; }
        }

        [DataMember]
        public bool IsTilted
        {
            get { return isTilted;  }
            private set { isTilted = value; }
        }

        [DataMember]
        public bool IsWindshieldAttached
        {
            get { return isWindshieldAttached; }
            private set { isWindshieldAttached = value; }
        }

        public override string ToString()
        {
            if (IsSupported)
            {
                StringBuilder sb = new StringBuilder();
                // bool.ToString yields "True" or "False".
                sb.AppendLine("Connected: " + IsConnected.ToString());
                sb.AppendLine("Tilted: " + IsTilted.ToString());
                sb.Append("Windshield Attached: " + IsWindshieldAttached.ToString());
                return sb.ToString();
            }
            return "Not Supported";
        }
    }
}
