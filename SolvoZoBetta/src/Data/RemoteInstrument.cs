/*
 * Holds identification and network details for a remote instrument in public fields, with a
 * default port of 22850, and raises Updated whenever LastUpdated is assigned.
 */
using System;

namespace SolvoZo.Betta.Data
{
    public class RemoteInstrument
    {
        public string serial;
        public string type;
        public string cpuId;
        public string ipAddress;
        public string ipAddress2;

        private DateTime lastUpdated;

        public DateTime LastUpdated
        {
            get { return lastUpdated; }
            // Raises Updated on every assignment, even when the value is unchanged; the
            // null-conditional call means having no subscribers is fine.
            set { 
                lastUpdated = value;
                Updated?.Invoke(this, EventArgs.Empty);
            }
        }

        public string image;
        public string authKey;

        public int port = 22850;

        public RemoteInstrument()
        {
        }

        public RemoteInstrument(string serial, string cpuId)
        {
            this.serial = serial;
            this.cpuId = cpuId;
        }

        public event EventHandler Updated;
    }
}
