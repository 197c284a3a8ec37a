/*
 * Pairs a model name with its feature set; no logic.
 */
using SolvoZo.AzureFunctions.OC.Data;

namespace SolvoZo.Ics.Pi.Instruments
{
    public class ModelInfo
    {
        public string Model { get; set; }

        public QuantumInstrumentFeatures Features { get; set; }
    }

    
}
