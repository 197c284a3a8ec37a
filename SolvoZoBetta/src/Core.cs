using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;
using SolvoZo.Squid.Languages;

using SolvoZo.SMS.Error;
using SolvoZo.Localisation;
using SolvoZo.Betta.Instrument;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;


namespace SolvoZo.Betta
{
    /// <summary>
    /// A really basic class that defines a host of methods and properties than any 
    /// Core must contain. This class can be used for testing purposes as it is 
    /// insignificant in itself
    /// </summary>
    public abstract partial class Core : IDisposable
    {
        #region Constants

        private const string LOGGER_CATEGORY_ERROR = "Error.Core";
        private const string LOGGER_CATEGORY_INFO = "Information.Core";

        /// <summary>
        /// The name of the settings database
        /// </summary>
        public const string SETTINGS_DB_NAME = "settings.squid";
        /// <summary>
        /// The name of the main database
        /// </summary>
        public const string DATA_DB_NAME = "data.squid";

		/// <summary>
		/// The name of the old settings xml file
		/// </summary>
		public const string SETTINGS_XML_NAME = "settings.xml";

        /// <summary>
        /// The path for the machine wide settings
        /// </summary>
        public static readonly string SETTINGS_PATH = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "Example Instruments" + Path.DirectorySeparatorChar + "NoiseHub Core" + Path.DirectorySeparatorChar;
        /// <summary>
        /// The path for the user specific settings
        /// </summary>
        public static readonly string CLIENT_SETTINGS_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Example Instruments" + Path.DirectorySeparatorChar + "NoiseHub" + Path.DirectorySeparatorChar;

        /// <summary>
        /// The default values for the column configuration
        /// </summary>
        public static readonly string[] COLUMN_DEFAULTS_ALARM = { "Time", "Status", "Instrument" };
        /// <summary>
        /// The default values for the column configuration
        /// </summary>
        public static readonly string[] COLUMN_DEFAULTS_ALERT = { "Time", "Instrument", "LAeq", "LAeqMax", "Source" };
        /// <summary>
        /// The default values for the column configuration
        /// </summary>
        public static readonly string[] COLUMN_DEFAULTS_CALIBRATION = { "Time", "Status", "Instrument", "Correction" };
        /// <summary>
        /// The default values for the column configuration
        /// </summary>
        public static readonly string[] COLUMN_DEFAULTS_COMMAND = { "Time", "Command", "Instrument" };
        /// <summary>
        /// The default values for the column configuration
        /// </summary>
        public static readonly string[] COLUMN_DEFAULTS_EVENT = { "StartTime", "Duration", "Instrument", "LAeq", "LAMax", "LAE", "LAeqMax", "LAMaxTime" };
        /// <summary>
        /// The default values for the column configuration
        /// </summary>
        public static readonly string[] COLUMN_DEFAULTS_ENVIRONMENT = { "StartTime", "EndTime", "Instrument", "Class", "LAeq", "LAMax", "LAMaxTime", "LAF5", "LAF10", "LAF50", "LAF90", "LAF95" };
        /// <summary>
        /// The default values for the column configuration
        /// </summary>
        public static readonly string[] COLUMN_DEFAULTS_WEATHER = { "StartTime", "EndTime", "Instrument", "WindSpeed", "AirTemperature", "Humidity", "Pressure" };

        /// <summary>
        /// The url for the optimus dynamic lookup
        /// </summary>
        protected const string OPTIMUS_DYNAMIC_LOOKUP = "http://dynamic.lookup.example/lookup1.php";

        /// <summary>
        /// The url for the cloud end points
        /// </summary>
        public static readonly string MYCIRRUS_URL = Cloud.OptimusCloud.WEBSITE_URL;
        #endregion

        #region Private Fields

        /// <summary>
        /// List of the instruments currently connected
        /// </summary>
        protected List<SolvoZo.Betta.Instrument.InstrumentBase> connectedInstruments;

		/// <summary>
		/// A list of instruments found by plugins
		/// </summary>
		protected IList<InstrumentBase> instrumentPlugins;
        /// <summary>
        /// A list of connection types found by plugins
        /// </summary>
        protected IList<Connection> connectionPlugins;

        /// <summary>
        /// An instrument container for each instrument type
        /// </summary>
        protected List<InstrumentContainer> instrumentContainers;

        /// <summary>
        /// Flag used to store whether the core has gone into sleep/logoff mode
        /// </summary>
        protected bool systemSleep;

        /// <summary>
        /// The database connection for the current operating data
        /// </summary>
        protected DBConnection dataDBConn;
        /// <summary>
        /// The database connection for the current settings
        /// </summary>
        protected DBConnection settingsDBConn;
        /// <summary>
        /// The database connection for the current audit storage
        /// </summary>
        protected DBConnection auditStoreDBConn;

        /// <summary>
        /// A que of single instrument measurements to be stored
        /// </summary>
        protected System.Collections.Concurrent.ConcurrentQueue<IList<Measurement>> measurementStorageQueue;

        /// <summary>
        /// A lock object to ensure exclusive use of the measurement queue
        /// </summary>
        protected SemaphoreSlim measurementQueueSemaphore;

        /// <summary>
        /// Plugin objects
        /// </summary>
        protected PluginLoader plugins;

        /// <summary>
        /// Stores the summary of all the downloads per instrument
        /// </summary>
        protected Dictionary<int, List<string>> downloadSummary;

        /// <summary>
        /// The url for the dynamic lookup
        /// </summary>
        protected string optimusDynamicLookup;

        /// <summary>
        /// The General Status of the core
        /// </summary>
        protected StatusReport status;

        /// <summary>
        /// A reference to the current core being run
        /// </summary>
        public static Core CurrentCore;

        /// <summary>
        /// True while the primary database is in use
        /// </summary>
        protected bool usingPrimaryDatabase = true;

        #endregion

        #region Delegates

        /// <summary>
        /// A signature of handler for the StorageStatusChanged event
        /// </summary>
        /// <param name="status">The name of the status</param>
        /// <param name="progress">The progression of the status</param>
        public delegate void StorageStatusChangedHandler(string status, float progress);

        #endregion

        #region Events
        /// <summary>
        /// Raised when the storage status is changed
        /// </summary>
         public event StorageStatusChangedHandler StorageStatusChanged;
        #endregion


        /// <summary>
        /// Create an instance of the core
        /// </summary>
        protected Core()
        {
            //Init connectedInstruments
            downloadSummary = [];
            connectedInstruments = [];

            instrumentContainers = [];

            //Set current core
            CurrentCore = this;
        }


        /// <summary>
        /// Initialise the core and establish the instruments and connections avaliable
        /// </summary>
        /// <returns>An awaitable task for this method to complete</returns>
        public virtual Task Initialise(PluginLoader plugins)
        {
            // Setup a new que of single instrument measurements
            measurementStorageQueue = new System.Collections.Concurrent.ConcurrentQueue<IList<Measurement>>();

            // Setup the storage database lock
            measurementQueueSemaphore = new(1, 1);

            this.plugins = plugins;
            instrumentPlugins = plugins.InstrumentPlugins;
            connectionPlugins = plugins.ConnectionPlugins;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Any additional features to be enabled
        /// </summary>
        public virtual IList<string> Features => Array.Empty<string>();

        /// <summary>
        /// Disconnect from an instrument
        /// </summary>
        /// <param name="instrumentID">The id of the instrument to disconnect</param>
        public virtual void Disconnect(int instrumentID)
        {
            // The loop breaks straight after removing the instrument, because changing the list
            // while enumerating it would throw on the next step.
            foreach(InstrumentBase instrument in connectedInstruments)
            {
                if(instrument != null && instrument.UniqueIdentifier == instrumentID)
                {
                    // Handlers are detached after disconnecting, so events raised during
                    // Disconnect still reach this core. Only the first instrument with a matching
                    // id is removed.
                    instrument.Disconnect();
                    connectedInstruments.Remove(instrument);
                    instrument.LiveDataReceived -= instrument_LevelChanged;
                    instrument.StatusChanged -= instrument_StatusChanged;
                    instrument.Alarm -= instrument_Alarm;
                    instrument.Error -= instrument_Error;
                    instrument.DownloadCompleted -= instrument_DownloadCompleted;
                    instrument.DownloadProgressChanged -= instrument_DownloadProgressChanged;
                    break;
                }
            }
        }

        /// <summary>
        /// Disconnects from a supplied instrument
        /// </summary>
        /// <param name="instrument">The instrument to disconnect</param>
        /// <param name="refreshRemote">True if the remote instruments should be refreshed</param>
        public virtual void Disconnect(SLM instrument, bool refreshRemote = true)
        {
            // Only the id is used. The refreshRemote argument has no effect in this base class.
            Disconnect(instrument.UniqueIdentifier);
        }

        /// <summary>
        /// Disconnect from all and all instruments
        /// </summary>
        public virtual void Disconnect()
        {
            // The ids are copied first because Disconnect(int) removes from connectedInstruments,
            // and looping over the list directly would skip entries.
            int[] ids = new int[connectedInstruments.Count];

            for(int i = 0; i < ids.Length; i++)
            {
                ids[i] = connectedInstruments[i].UniqueIdentifier;
            }

            foreach(int id in ids)
            {
                Disconnect(id);
            }
        }

        /// <summary>
        /// Pauses the core after disconnecting from all instruments
        /// </summary>
        /// <param name="sleep">Determines if the core has logged off due to the system being put to sleep/logging off</param>
        public virtual void Pause(bool sleep = false)
        {
            this.systemSleep = sleep;
        }

        /// <summary>
        /// Restarts the core
        /// </summary>
        public virtual void Restart()
        {

        }

		/// <summary>
		/// A list of supported instrument interfaces
		/// </summary>
		public string[] SupportedConnections
        {
            get
            {
                string[] conns = new string[connectionPlugins.Count];
                for (int i = 0; i < conns.Length; i++)
                {
                    conns[i] = connectionPlugins[i].Type;
                }

                return conns;
            }
        }

		/// <summary>
		/// A list the instrument types avaliable
		/// </summary>
		public string[] SupportedInstruments
        {
            get
            {
                string[] instruments = new string[instrumentPlugins.Count];
                for (int i = 0; i < instruments.Length; i++)
                {
                    instruments[i] = instrumentPlugins[i].InstrumentTypeName;
                }
                return instruments;
            }
        }

        /// <summary>
        /// The instrument containers
        /// </summary>
        public IList<InstrumentContainer> InstrumentContainers
        {
            get { return instrumentContainers; }
        }

        /// <summary>
        /// The audio directory
        /// </summary>
        public virtual string AudioPath
        {
            get { return Core.SETTINGS_PATH + "Audio" + Path.DirectorySeparatorChar; }
        }

        /// <summary>
        /// The main settings path
        /// </summary>
        public virtual string MainPath
        {
            get { return Core.SETTINGS_PATH; }
        }

        /// <summary>
        /// The trigger template path
        /// </summary>
        public virtual string TriggerPath
        {
            get { return Core.SETTINGS_PATH + "Trigger Templates" + Path.DirectorySeparatorChar; }
        }

        /// <summary>
        /// The busy property specifies whether the core is handling or not
        /// </summary>
        public bool IsBusy
        {
            get { return connectedInstruments.Count > 0; }
        }

        /// <summary>
        /// Returns a plugin loader object
        /// </summary>
        public PluginLoader Plugins
        {
            get { return plugins; }
        }

        /// <summary>
        /// The settings database
        /// </summary>
        public DBConnection SettingsDatabase
        {
            get
            {
                // When the connection is missing after sleep, Restart is expected to recreate it.
                // A copy is returned, so callers own and dispose their own connection, not the
                // shared one.
                if(settingsDBConn == null)
                {
                    if(systemSleep)
                    {
                        systemSleep = false;
                        Restart();
                        Logger.Information("Info.Core", "Core Restarted - Forced");
                    }
                }

                return settingsDBConn.Copy();
            }

        }

        /// <summary>
        /// The main database
        /// </summary>
        public DBConnection MainDatabase
        {
            get
            {
                if (dataDBConn == null)
                {
                    if (systemSleep)
                    {
                        systemSleep = false;
                        Restart();
                        Logger.Information("Info.Core", "Core Restarted - Forced");
                    }
                }

                return dataDBConn.Copy();
            }
            
        }

        public DBConnection MainDatabaseReadOnly
        {
            get
            {
                if (dataDBConn == null)
                {
                    if (systemSleep)
                    {
                        systemSleep = false;
                        this.Restart();
                        Logger.Information("Info.Core", "Core Restarted - Forced");
                    }
                }
                // Copy(true) requests a read-only copy of the data connection.
                return dataDBConn.Copy(true);
            }
        }


        public DBConnection AuditStoreDatabase
        {
            get
            {
                if (auditStoreDBConn == null)
                {
                    if (systemSleep)
                    {
                        systemSleep = false;
                        this.Restart();
                        Logger.Information("Info.Core", "Core Restarted - Forced");
                    }
                }
                return auditStoreDBConn.Copy();
            }


        }

        /// <summary>
        /// Returns a list of the connections supported by a specified instrument type.
        /// </summary>
        /// <param name="instrumentType">The type of instrument to retrieve supported connections for</param>
        public IList<string> SupportedConnectionTypes(string instrumentType)
        {
            foreach(InstrumentBase instrument in instrumentPlugins)
            {
                if(instrument.InstrumentTypeName == instrumentType)
                {
                    return instrument.SupportedConnectionTypes;
                }
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Invokes the storage status changed event.
        /// </summary>
        /// <param name="status">The name of the status</param>
        /// <param name="progress">The progression of the status</param>
        public void InvokeStorageStatusChanged(string status, float progress) 
        {
            if (StorageStatusChanged != null)
                StorageStatusChanged(status, progress);
        }
        #region Event handlers

        /// <summary>
        /// The instrument has returned an error
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="message">The error message</param>
        void instrument_Error(InstrumentBase sender, string? message)
        {
            // A null message falls back to the generic "CommandError" key.
            if (message == null)
            {
                message = "CommandError";
            }

            if(message == "CannotLoadConfig")
            {
                // Could not get the instrument configuration
            }            
        }

        /// <summary>
        /// The instrument has entered an alert state
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        void instrument_Alarm(InstrumentBase sender)
        {
            int id = sender.UniqueIdentifier;

            // Calculate the names of the current alarms
            string[] currentNames = sender.GetCurrentAlarms();
            // Alarm names are translated in place in the array returned by the instrument.
            for(int i = 0; i < currentNames.Length; i++)
            {
                currentNames[i] = StringManager.GetString(currentNames[i]);
            }
        }

        /// <summary>
        /// Updates Gui with the latest LAeq level.
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">The live data event arguments</param>
        void instrument_LevelChanged(object? sender, LiveDataEventArgs e)
        {
        }

        /// <summary>
        /// Updates the Gui with the instrmuent's status
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        void instrument_StatusChanged(InstrumentBase sender)
        {
        }

        /// <summary>
        /// Updates the Gui with the download progress.
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">The download progress event arguments</param>
        void instrument_DownloadProgressChanged(object? sender, DownloadProgressEventArgs e)
        {
        }

        /// <summary>
        /// Stores measurements to the database.
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">The download complete event arguments</param>
        void instrument_DownloadCompleted(object? sender, DownloadCompletedEventArgs e)
        {
            // Put the measurements on the storage queue
            if (e.Successful && e.Measurements.Count > 0)
            {
                // Only successful downloads with at least one measurement are queued. Empty or
                // failed ones are still recorded in the summary below.
                StoreMeasurements(e.Measurements);
            }

            InstrumentBase? i = sender as InstrumentBase;

            // The summary is only filled in for instruments already registered in downloadSummary.
            if (downloadSummary != null && downloadSummary.ContainsKey(i.UniqueIdentifier))
            {
                string outcome = "ErrorDownloadingMeasurements";
                if (e.Successful)
                {
                    if (e.Measurements.Count > 0)
                    {
                        // The count follows a semicolon so it can be split off the key, for
                        // example "MeasurementsDownloaded;12".
                        outcome = "MeasurementsDownloaded;"+e.Measurements.Count.ToString();
                    }
                    else
                    {
                        outcome = "NoMeasurementsFound";
                    }
                }
                downloadSummary[i.UniqueIdentifier].Add(e.MeasurementType+" - "+outcome);
            }

            
        }
        #endregion

        /// <summary>
        /// Gets a recent history history of LAeq for a particular instrument
        /// </summary>
        /// <param name="id">The id of the instrument</param>
        /// <param name="name">The type of level</param>
        /// <param name="length">The length of time history</param>
        /// <returns>The time history. This array will contain NaN if the level is not available</returns>
        public float[] GetRecentTimeHistory(int id, string name, int length)
        {
            try
            {
                // The match is made by UniqueIdentifier. The first instrument found wins.
                InstrumentBase? i = connectedInstruments.Find(delegate (InstrumentBase i) { return i.UniqueIdentifier == id; });

                if (i != null)
                {
                    return i.GetRecentTimeHistory(name, length);
                }
            }
            catch (InvalidOperationException)
            { }
            // When the instrument is not connected, an array of zeros of the requested length is
            // returned.
            return new float[length];
        }

        #region IDisposable Implementation

        /// <summary>
        /// Dipose of all resources, now calls the Dispose protected method.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of all the resources
        /// </summary>
        /// <param name="disposing"></param>
        public virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Disconnect();

                // Disconnect runs before the databases are disposed, so instruments are detached
                // while the connections still exist. The audit connection is not disposed here.
                dataDBConn.Dispose();
                settingsDBConn.Dispose();

                DBConnection.ClearAllPools();
            }
        }
        #endregion

        /// <summary>
        /// Gets the path of a file in a localised directory
        /// </summary>
        /// <param name="ci">The culture info</param>
        /// <param name="path">The original path</param>
        /// <returns>The new path</returns>
		public static string GetLocalisedFile(CultureInfo ci, string path)
		{
			// ci.Name is used as a file suffix, for example "report.en-GB.pdf", then cut to the
			// first two characters, "report.en.pdf".
			string postfix = ci.Name;

			try
			{
                // Try a 2-4 character culture name
				string newPath = Path.ChangeExtension(path, "." + postfix + Path.GetExtension(path));

				if (File.Exists(newPath))
				{
                    return newPath;
				}

                // Try just 2 character culture name
				newPath = Path.ChangeExtension(path, "." + postfix.Substring(0, 2) + Path.GetExtension(path));

				if (File.Exists(newPath))
				{
                    return newPath;
				}
			}
			catch (ArgumentException)
			{ }


            // Return the original
            return path;
		}

        /// <summary>
        /// Returns a list of devices for the specified connection type
        /// </summary>
        /// <param name="type">The connection type</param>
        /// <returns>A list of connection devices</returns>
        public IList<ConnectionInfo> ConnectionListDevices(string type)
        {
            foreach(SolvoZo.Betta.Communication.Connection connection in connectionPlugins)
            {
                if(connection.Type == type)
                {
                    return connection.ListDevices();
                }
            }

            return Array.Empty<ConnectionInfo>();
        }

        /// <summary>
        /// Stores a measurement to be put in the que
        /// </summary>
        /// <param name="measurements">The measurements to store</param>
        public virtual void StoreMeasurements(IList<Measurement> measurements)
        {
            //Add the measurement to the measurement storage queue
            measurementStorageQueue.Enqueue(measurements);

            //Run the store measurements method if it is not already 
            RunStoreMeasurements();
        }

		/// <summary>
		/// Stores a fake time history
		/// </summary>
		public virtual void StoreFakeTimeHistory()
		{
			BasicMeasurement measurement = new()
			{
                TypeName = "FakeTimeHistory"
            };

			//Add the measurement to the measurement storage queue
			measurementStorageQueue.Enqueue(new Measurement[] { measurement });

			//Run the store measurements method if it is not already 
			RunStoreMeasurements();
		}

        /// <summary>
        /// Indicates whether to show 2 decimal places for some values
        /// </summary>
        public bool Show2DecimalPlaces { get; set; }

        /// <summary>
        /// Rounds a number to 1 or 2 decimal places
        /// </summary>
        /// <param name="number">The number to round</param>
        /// <returns>The number rounded</returns>
        public float ShowDecimalPlaces(float number)
        {
            if(Show2DecimalPlaces)
            {
                // Math.Round uses banker's rounding by default, so 2.25 rounds to 2.2 at one
                // decimal place.
                return (float)Math.Round(number, 2);
            }
            
            return (float)Math.Round(number, 1);
        }

        /// <summary>
        /// Pause the instrument search feature
        /// </summary>
        public virtual void PauseInstrumentSearch()
        { }

        /// <summary>
        /// Pause and clear the instrument search feature
        /// </summary>
        public virtual void PauseInstrumentSearchAndClear()
        { }

        /// <summary>
        /// Restart the instrument search feature
        /// </summary>
        public virtual void RestartInstrumentSearch()
        { }

        /// <summary>
        /// An array of all active SLM instruments
        /// </summary>
        public virtual SLM[] ConnectedInstrumentsList { get => Array.Empty<SLM>(); }

        /// <summary>
        /// Gets a list of instruments and their types of measurement
        /// </summary>
        /// <returns>A dictionary of instrument ids to the type of measurements they can support</returns>
        public virtual Dictionary<long, string> CurrentDownloadExtraInfo => null;

        /// <summary>
        /// Adds an instrument to the system
        /// </summary>
        /// <param name="serial">The instrument serial</param>
        /// <param name="type">The instrument type</param>
        /// <param name="cpuId">The instrument CPU ID</param>
        /// <param name="register">True if the instrument needs to be added to the registry</param>
        /// <returns></returns>
        public virtual Task AddInstrument(string serial, string type, string cpuId, bool register = false)
        {
            //Remote instruments are only added on the client side and cannot be added locally
            return Task.CompletedTask;
        }

        /// <summary>
        /// Converts byte data into floats based on the measurement parameter
        /// </summary>
        /// <param name="data">The raw byte data</param>
        /// <param name="parameterData">The parameter used when recording the data</param>
        /// <param name="refTime">The reference time to use for any markers</param>
        /// <returns>The data converted into floats</returns>
        public static IList<float> ConvertTimeHistoryData(byte[] data, string parameterData, DateTime refTime, double sampleRate)
        {
            // Still need this to be able to populate the Data Markers for the time history functionality
            List<Marker> markers = [];

            return ConvertTimeHistoryData(data, parameterData, markers, refTime, sampleRate);
        }

        public static IList<float> ConvertTimeHistoryData(byte[] data, string parameterData, IList<Marker> markers, DateTime refTime, double sampleRate)
        {
            List<float> timeHistory = new List<float>();

            Marker? current = null;

            // A null parameterData is checked here first, because the later Contains calls would
            // throw on null.
            bool noOverload = parameterData != null && parameterData.Contains("NoOL");

            // A null or empty parameter means the Leq two-byte format. An unrecognised parameter
            // string gives an empty list.
            if(parameterData == "Leq" || parameterData == null || parameterData == "")
            {
                // Each sample is two bytes, so a trailing odd byte makes data[i + 1] throw
                // IndexOutOfRangeException, which the catch below records as one zero sample
                // marked as invalid data.
                for(int i = 0; i < data.Length; i+=2)
                {
                    try
                    {
                        float value = Converter.LeqToNumber(data[i], data[i + 1]);

                        // A decoded value of 1000 or more carries an overload flag in the
                        // thousands. The level is the remainder, so 1085.3 becomes 85.3 and opens
                        // an overload marker.
                        if (value >= Converter.OVERLOAD_INDICATOR_VALUE)
                        {
                            value %= Converter.OVERLOAD_INDICATOR_VALUE;

                            // After the flag is stripped, the level must still lie between 10 and
                            // 150. Throwing ConversionException here sends it down the same
                            // invalid-data path as a failed decode.
                            if (value > 150 || value < 10)
                            {
                                throw new ConversionException(string.Empty);
                            }

                            // An open marker is never replaced. A run that starts as overload and
                            // then turns invalid keeps its start time, and only the later branches
                            // rename it.
                            if (current == null)
                            {
                                current = new Marker();
                                // The marker start is the time of the sample about to be added. At
                                // 8 samples per second with 16 samples already stored, that is
                                // refTime plus 2 seconds.
                                current.Start = refTime.AddSeconds(timeHistory.Count / sampleRate);
                                current.Name = Language.Overload;
                                current.Colour = Color.FromArgb(140, Color.Red);
                            }

                            timeHistory.Add(value);
                        }
                        else if (value == 194.7f)
                        {
                            if (current == null)
                            {
                                current = new Marker();
                                current.Start = refTime.AddSeconds(timeHistory.Count / sampleRate);
                                current.Name = Language.ClockBack;
                            }
                            // Sentinel and invalid samples are stored as 0, so the output keeps
                            // one entry per sample and the timestamps stay aligned.
                            timeHistory.Add(0);
                        }
                        else if (value == 194.6f)
                        {
                            if (current == null)
                            {
                                current = new Marker();
                                current.Start = refTime.AddSeconds(timeHistory.Count / sampleRate);
                                current.Name = Language.ClockForward;
                            }
                            timeHistory.Add(0);
                        }
                        else if (value > 150 || value < 10)
                        {
                            if (current == null)
                            {
                                current = new Marker();
                                current.Start = refTime.AddSeconds(timeHistory.Count / sampleRate);
                            }

                            // Invalid data overwrites the name of any marker already open, so a
                            // mixed run is reported as invalid.
                            current.Name = Language.InvalidData;

                            timeHistory.Add(0);
                        }
                        else
                        {
                            // Only a value in range closes an open marker. Its end is set to the
                            // previous sample, Count - 1, because the current sample is valid.
                            if (current != null)
                            {
                                // The division is done in double. With Count 10 at 4 samples per
                                // second, the end is refTime plus 2.25 seconds.
                                current.End = refTime.AddSeconds((timeHistory.Count - 1) / sampleRate);
                                current.MarkerType = Marker.Type.Data;
                                markers.Add(current);
                                current = null;
                            }

                            timeHistory.Add(value);
                        }
                    }
                    catch (ConversionException)
                    {
                        if (current == null)
                        {
                            current = new Marker();
                            current.Start = refTime.AddSeconds(timeHistory.Count / sampleRate);
                        }

                        current.Name = Language.InvalidData;

                        timeHistory.Add(0);                        
                    }
                    catch (IndexOutOfRangeException)
                    {
                        if (current == null)
                        {
                            current = new Marker();
                            current.Start = refTime.AddSeconds(timeHistory.Count / sampleRate);
                        }

                        current.Name = Language.InvalidData;

                        timeHistory.Add(0);                        
                    }
                }
            }
            else if (parameterData.Contains("ushort[+50*100]"))
            {
                // BitConverter reads in machine byte order. An odd-length array throws
                // ArgumentException here, because this loop has no catch.
                for (int i = 0; i < data.Length; i += 2)
                {
                    //The srm stores a value +50, and must be converted differently
                    float value = BitConverter.ToUInt16(data, i) / 100f;
                    value -= 50;

                    value = (float)Math.Round(value, 2); //Round it off to 2 decimal places

                    timeHistory.Add(value);
                }
            }
            else if (parameterData.Contains("ushort*100"))
            {
                for (int i = 0; i < data.Length; i += 2)
                {
                    float value = BitConverter.ToUInt16(data, i) / 100f;
                    // The overload test may subtract 256 from value before it is rounded and
                    // stored, which is why value is passed by ref.
                    NewTHOverloadTest(timeHistory, markers, ref current, noOverload, ref value, refTime, sampleRate);
                    timeHistory.Add((float)Math.Round(value, 2));
                }
            }
            else if (parameterData.Contains("ushort*10"))
            {
                for (int i = 0; i < data.Length; i += 2)
                {
                    float value = BitConverter.ToUInt16(data, i) / 10f;
                    NewTHOverloadTest(timeHistory, markers, ref current, noOverload, ref value, refTime, sampleRate);
                    timeHistory.Add((float)Math.Round(value, 2));
                }
            }
            else if (parameterData.Contains("short*100"))
            {
                for (int i = 0; i < data.Length; i += 2)
                {
                    float value = BitConverter.ToInt16(data, i) / 100f;
                    NewTHOverloadTest(timeHistory, markers, ref current, noOverload, ref value, refTime, sampleRate);
                    timeHistory.Add((float)Math.Round(value, 2));
                }
            }

            // A marker still open when the data ends is closed at the last sample, so a run that
            // reaches the end is not lost.
            if (current != null)
            {
                // Set the end date for the current marker
                current.End = refTime.AddSeconds((timeHistory.Count - 1) / sampleRate);
                current.MarkerType = Marker.Type.Data;

                markers.Add(current);
            }

            return timeHistory;
        }
        //THResult is only used when measurement is non cont
        private static void NewTHOverloadTest(IList<float> flData, IList<Marker> markers, ref Marker? marker, bool noOverload, ref float fValue, DateTime refTime, double sampleRate)
        {
            // Values of 256 or more carry an overload offset. For example, 341.5 is stored as
            // 85.5. When the data is marked "NoOL", values are taken as they are.
            if (!noOverload && fValue >= 256)
            {
                fValue -= 256;
                // Consecutive overload samples extend a single marker. Only the first one sets the
                // start time.
                if (marker == null)
                {
                    marker = new Marker();
                    marker.Start = refTime.AddSeconds(flData.Count / sampleRate);
                    marker.Name = Language.Overload;
                    marker.Colour = Color.FromArgb(140, Color.Red);
                }
            }
            else if (marker != null)
            {
                // Set the end date for the current marker
                marker.End = refTime.AddSeconds((flData.Count - 1) / sampleRate);
                marker.MarkerType = Marker.Type.Data;

                markers.Add(marker);
                marker = null;
            }
        }

        /// <summary>
        /// An optional method to add this report to the list of recently imported
        /// </summary>
        /// <param name="programName">The name of the app that created the data</param>
        /// <param name="fileName">The file name</param>
        /// <param name="measurementIds">A list of measurement ids in the file</param>
        public virtual void AddRecentlyImported(string programName, string fileName, IList<long> measurementIds) 
        {}

        /// <summary>
        /// Updates the EarliestYear setting
        /// </summary>
        /// <param name="newDate">The new date</param>
        public virtual Task UpdateEarliestYear(DateTime newDate)
        { return Task.CompletedTask; }

        /// <summary>
        /// Gets a list of the available time history from the measurement
        /// </summary>
        /// <param name="measurement">The measurement</param>
        /// <returns>A list of names and time histories</returns>
        public abstract Task<(IList<(string displayName, double samplesPerSec)> availableTimeHistory, string neededTimeHistory, string alternativeTimeHistory)> GetAvailableTimeHistory(MeasurementBase measurement);

        /// <summary>
        /// Gets the octave time history from a measurement
        /// </summary>
        /// <param name="meas">The measurement</param>
        /// <param name="paramFilter">The parameter filter</param>
        /// <returns>The octave time history</returns>
        public abstract Task<(IList<Tuple<DateTime, byte[]>> data, double sampleRate, string unit)> GetOctaveTimeHistory(MeasurementBase meas, string paramFilter);

        /// <summary>
        /// Gets the octave time history from a measurement
        /// </summary>
        /// <param name="measurements">The measurements</param>
        /// <param name="paramFilter">The parameter filter</param>
        /// <returns>The octave time history, in the order of the measurements where the key is the measurement id</returns>
        public abstract Task<Dictionary<long, (IList<Tuple<DateTime, byte[]>> Data, double SampleRate, string TimeHistoryDescription)>> GetOctaveTimeHistory(IList<MeasurementBase> measurements, string paramFilter);

        /// <summary>
        /// Gets the time history from a measurement
        /// </summary>
        /// <param name="meas">The measurement</param>
        /// <param name="type">The time history type to retrieve</param>
        /// <param name="markers">The data markers</param>
        /// <returns>The time history in the order of the measurements</returns>
        public abstract Task<(IList<Tuple<DateTime, IList<float>>> data, double sampleRate, string unit)> GetTimeHistory(MeasurementBase meas, string type, IList<Marker> markers);

        /// <summary>
        /// Gets the time history from a measurement
        /// </summary>
        /// <param name="meas">The measurement</param>
        /// <param name="types">The time histories to retrieve</param>
        /// <param name="markers">The data markers</param>
        /// <returns>The time history in the order of the measurements</returns>
        public abstract Task<(IList<Tuple<string, DateTime, IList<float>>> data, double sampleRate, string unit)> GetTimeHistory(MeasurementBase meas, IList<string> types, IList<Marker> markers);

        /// <summary>
        /// Gets the time history from a measurement
        /// </summary>
        /// <param name="measurements">The measurements</param>
        /// <param name="type">The time history type to retrieve</param>
        /// <param name="markers">The data markers</param>
        /// <returns>The time history in the order of the measurements</returns>
        public abstract Task<Dictionary<long, (IList<Tuple<DateTime, IList<float>>> data, double sampleRate, string unit)>> GetTimeHistory(IList<MeasurementBase> measurements, string type, IList<Marker> markers);
    }

    /// <summary>
    /// CoreException Class
    /// </summary>
    public class CoreException : CRException
    {
        private const string LOGGER_CATEGORY_ERROR = "Error.CoreException";

        /// <summary>
        /// The stack Trace which may not be the full stack trace
        /// </summary>
        private string stackTrace;

        /// <summary>
        /// An exception thrown by the Core
        /// </summary>
        public CoreException()            
        {}

        /// <summary>
        /// An exception thrown by the Core
        /// </summary>
        /// <param name="message">The error message</param>
        public CoreException(string message)
            : base (message)
        {
            // The stack is captured when the exception is constructed, so StackTrace is available
            // before it is thrown. The parameterless constructor leaves it null and falls back to
            // the base trace.
            this.stackTrace = Environment.StackTrace;
            Logger.Exception(this, LOGGER_CATEGORY_ERROR);
        }

        public CoreException(string message, System.Exception inner) 
            : base(message, inner)
        {
            this.stackTrace = Environment.StackTrace;
            Logger.Exception(this, LOGGER_CATEGORY_ERROR);
        }

        /// <summary>
        /// The title of the exception
        /// </summary>
        public override string Title
        {
            get
            {
                return Language.CoreError;
            }
        }

        /// <summary>
        /// The description of the exception
        /// </summary>
        public override string Description
        {
            get
            {
				// The message is treated as a localisation key and translated for display.
				return StringManager.GetString(this.Message);
            }
        }

        public override string StackTrace
        {
            get
            {
                if (stackTrace == null)
                {
                    return base.StackTrace;
                }

                return stackTrace;
            }
        }

    }
}
