/*
 * Holds one instrument's record as settable properties with no logic of its own: sensor type,
 * serial and model, description and image, server and auth key, last connection, coordinates,
 * plan, audio and quantum flags, the quantum serial and model, features, and measuring point.
 */
using System;

namespace SolvoZo.AzureFunctions.OC.Data
{
    public class QuantumInstrumentInfo
    {
        public SensorType Type { get; set; }

        public string Serial { get; set; }

        public string Model { get; set; }

        public string Description { get; set; }

        public string Image { get; set; }

        public string Server { get; set; }

        public string AuthKey { get; set; }

        public double LastConnect { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public string SubscriptionPlan { get; set; }

        public bool HasAudioModule { get; set; }

        public bool IsQuantum { get; set; }

        /// <summary>
        /// Nothing here links QuantumSerial or QuantumModel to IsQuantum; callers set each one
        /// separately.
        /// </summary>
        public string QuantumSerial { get; set; }

        public string QuantumModel { get; set; }

        public QuantumInstrumentFeatures Features { get; set; }

        public string MeasuringPointId { get; set; }
    }
}
