using SolvoZo.Betta.Instrument;

namespace SolvoZo.Betta
{
    public abstract partial class Core
    {
        /// <summary>
        /// Connects an instrument that a plug-in created and keeps it among the connected
        /// instruments, this core handling its events; Disconnect detaches them again.
        /// </summary>
        /// <param name="instrument">The instrument to connect</param>
        public virtual void Connect(InstrumentBase instrument)
        {
            instrument.Connect();
            connectedInstruments.Add(instrument);
            instrument.LiveDataReceived += instrument_LevelChanged;
            instrument.StatusChanged += instrument_StatusChanged;
            instrument.Alarm += instrument_Alarm;
            instrument.Error += instrument_Error;
            instrument.DownloadCompleted += instrument_DownloadCompleted;
            instrument.DownloadProgressChanged += instrument_DownloadProgressChanged;
        }
    }
}
