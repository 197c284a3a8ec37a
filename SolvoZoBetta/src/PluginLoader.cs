/*
 * Holds four lists of plugin instances: instruments, connections, connection settings and
 * instrument containers. The constructor starts each list empty, and each is exposed through a
 * read-write property. The class itself fills none of them.
 */
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Instrument;
using System.Collections.Generic;

namespace SolvoZo.Betta
{
    public class PluginLoader
    {
        private List<InstrumentBase> instrumentPlugins;
        private List<Connection> connectionPlugins;
        private List<IConnectionSettings> connectionSettingsPlugins;
        private List<InstrumentContainer> instrumentContainerPlugins;

        /// <summary>
        /// Because every list is created here, the getters return empty lists rather than null
        /// until a setter assigns something else.
        /// </summary>
        public PluginLoader()
        {
            instrumentPlugins = new List<InstrumentBase>();
            connectionPlugins = new List<Connection>();
            connectionSettingsPlugins = new List<IConnectionSettings>();
            instrumentContainerPlugins = new List<InstrumentContainer>();
        }

        /// <summary>
        /// A setter replaces the list object itself, so a caller still holding the previous list
        /// keeps a separate list.
        /// </summary>
        public List<InstrumentBase> InstrumentPlugins
        {
            get { return instrumentPlugins; }
            set { instrumentPlugins = value; }
        }

        public List<Connection> ConnectionPlugins
        {
            get { return connectionPlugins; }
            set { connectionPlugins = value; }
        }

        public List<IConnectionSettings> ConnectionSettingsPlugins
        {
            get { return connectionSettingsPlugins; }
            set { connectionSettingsPlugins = value; }
        }

        public List<InstrumentContainer> InstrumentContainerPlugins
        {
            get { return instrumentContainerPlugins; }
            set { instrumentContainerPlugins = value; }
        }
    }
}
