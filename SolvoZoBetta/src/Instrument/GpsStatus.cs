/*
 * Serializable snapshot of a GPS fix: fix type, satellite count and position, or a marker that GPS
 * is unsupported. Data-contract and Json.NET attributes define its wire form.
 */
namespace SolvoZo.Betta.Instrument
{
    using System;
    using System.Diagnostics.Contracts;
    using System.Runtime.Serialization;
    using System.Text;

    using SolvoZo.Betta.Data;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    [Serializable]
    [DataContract(Namespace = "")]
    public class GpsStatus
    {
        private bool isSupported;
        private GpsStatus.FixTypeEnum fixType;
        private int satellites;
        private GpsPosition position;

        /// <summary>
        /// The default leaves the fix type Unknown, satellites 0 and no position, and ToString
        /// checks IsSupported so it never reads that missing position.
        /// </summary>
        public GpsStatus()
        {
            this.isSupported = false;
        }

        public GpsStatus(GpsStatus.FixTypeEnum fix, int satellites, GpsPosition position)
        {
            // A position is required so a supported status always has a Location for ToString to
            // print.
            Contract.Requires<ArgumentNullException>(position != null);
            this.isSupported = true;
            this.fixType = fix;
            this.satellites = satellites;
            this.position = position;
        }

        [DataMember]
        public bool IsSupported
        {
            get { return this.isSupported; }
            private set
            {
                this.isSupported = value;
            }
        }

        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public GpsStatus.FixTypeEnum FixType
        {
            get { return this.fixType; }
            // Private setters keep callers read-only while letting deserializers fill the
            // property.
            private set
            {
                this.fixType = value;
            }
        }

        [DataMember]
        public int Satellites
        {
            get { return this.satellites; }
            private set
            {
                this.satellites = value;
            }
        }

        [DataMember]
        public GpsPosition Location
        {
            get { return this.position; }
            private set
            {
                this.position = value;
            }
        }

        public override string ToString()
        {
            if (this.IsSupported)
            {
                var sb = new StringBuilder();
                // Output has three lines, for example a location line, then "Fix Type:
                // Acquiring3D", then "Satellites: 7" with no trailing newline.
                sb.AppendLine("Location: " + this.Location.ToString());
                sb.AppendLine("Fix Type: " + this.FixType.ToString());
                sb.Append("Satellites: " + this.Satellites.ToString());
                return sb.ToString();
            }
            else
            {
                return "Not Supported";
            }
        }

        /// <summary>
        /// Unknown is first and so is the default value; EnumMember makes data-contract
        /// serialization use the member names.
        /// </summary>
        [DataContract(Namespace = "")]
        public enum FixTypeEnum
        {
            [EnumMember]
            Unknown,
            [EnumMember]
            Acquiring,
            [EnumMember]
            Acquiring2D,
            [EnumMember]
            Acquiring3D,
        }
    }
}
