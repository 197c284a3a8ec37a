/*
 * Abstract contract for measurements with start and end times, an id, integrators, and async
 * loading of audio markers through a Core, optionally forcing a reload.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Betta.Data
{
    public abstract class MeasurementBase
    {
        public abstract DateTime StartTime { get; set; }
        public abstract DateTime EndTime { get; set; }

        public abstract IList<Integrator> Integrators { get; }
        public abstract long Id { get; set; }

        public abstract Task<List<Marker>> GetTHAudioMarkers(Core core, bool forceReload = false);
    }
}
