namespace SolvoZo.Betta.Instrument
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows.Controls;

    using SolvoZo.Betta.Communication;
    using SolvoZo.Betta.Data;
    using SolvoZo.Betta.Database;
    using SolvoZo.Betta.Extra;
    using SolvoZo.Ics.Data;

    /// <summary>
    /// Shared state and behaviour for all instruments: connection, busy tracking, events, database
    /// swapping and level history.
    /// </summary>
    public abstract class InstrumentBase
    {
        /// <summary>
        /// Describes one fixed-width field in an instrument's info string and how to scale it.
        /// </summary>
        protected struct InformationElement
        {
            public int index;     // Index of element in info string
            public int length;     // Length of info string element
            /// <summary>
            /// A zero multiplier is skipped rather than applied, so 0 means that no scaling is
            /// done.
            /// </summary>
            public float multiply;       // Multiply value until "add" is applied
            public float add;            // Add value after "multiplation"
            public Type type;

            public InformationElement(int index, int length, float multiply, float add, Type type)
            {
                this.index = index;
                this.length = length;
                this.multiply = multiply;
                this.add = add;
                this.type = type;
            }

            public enum Type
            {
                L = 0, // Leq; L instead
                H = 1, // Hex; H instead
                S = 2, // String
                /// <summary>
                /// For example, a value of 0x1A is returned by ExtractValue as "FFFF1A".
                /// </summary>
                P = 3, // As Hex but should be padded to 6 characters, padded with 'F's
                I = 4, // Int
                F = 5, // Single
            }
        }

        public delegate void LevelChangedEventHandler(InstrumentBase sender);

        public delegate void StatusChangedEventHandler(InstrumentBase sender);

        // Event called when an instrument's status field has changed.
        public event StatusChangedEventHandler StatusChanged;

        public delegate void AlarmEventHandler(InstrumentBase sender);

        // Event called when an instrument reports a user alarm.
        public event AlarmEventHandler Alarm;

        public delegate void ErrorEventHandler(InstrumentBase sender, string message);

        // Event called when the instrument an error has been detected on the instrument.
        public event ErrorEventHandler Error;

        public delegate void CalibrationCompleteEventHandler(InstrumentBase sender, bool success, string status, float correction);

        public event CalibrationCompleteEventHandler CalibrationComplete;

        // Event called when a new live data value has been received.
        public event EventHandler<LiveDataEventArgs> LiveDataReceived;

        // Event called when a measurement is being downloaded from the device.
        public event EventHandler<DownloadProgressEventArgs> DownloadProgressChanged;

        // Event called when all measurements have completed downloading from the device.
        public event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;

        // Event called when an instrument becomes disconnected
        public event EventHandler Disconnected;

        public delegate void MeasurementStatusChangedEventHandler(InstrumentBase sender, string error);

        public event MeasurementStatusChangedEventHandler MeasurementStatusChanged;

        protected string type;
        protected IList<string> supportedMeasurementTypes;
        /// <summary>
        /// Derived instruments must fill both supported-type lists; the getters return them as they
        /// are, which can be null.
        /// </summary>
        protected IList<string> supportedConnectionTypes;

        // All SolvoZoInstruments will use one master connection to the instrument. This allows
        // standard commands that fit to the Q10 SE type instruments. Non Q10 type instruments
        // should use their own derived connection instance to communcate with the instrument.
        protected Connection connection;

        // Instruments will use the main DBConnection created at startup as the database connection for saving measurements.
        protected DBConnection dbConnection;

        // Temporary database for holding instrument data between calls.
        private DBConnection tempDb;

        // All Betta instruments will use the same timeout.
        protected int connectionTimeout;

        // The maximum number of command attempts before the connection is marked as disconnected.
        private int maxReconnectionAttempts;

        // Busy counter; greater than zero while the instrument is busy.
        protected int busy;

        // Timer used to keep track of busy state
        protected System.Timers.Timer busyTimer;

        // Cache of last status message
        string lastStatusMessage;

        // Flag indicating whether or not the instrument is calibrating
        protected bool calibrating;

        protected Core core;

        /// <summary>
        /// Holds one fixed-length queue per level name, with the oldest value at the front.
        /// </summary>
        private Dictionary<string, Queue<float>> recentTimeHistory = new Dictionary<string, Queue<float>>();
        private const int TIMEHISTORY_LENGTH = 600;

        protected const int DEFAULT_TIMEOUT = 4000;
        protected const int DEFAULT_WAIT_TIME = 100;
        /// <summary>
        /// At one decrement per second, 30 gives a busy window of about 30 seconds, longer than the
        /// 4000 ms timeout.
        /// </summary>
        protected const int BUSY_COUNTER_VALUE = 30; // magic number: ensure always more than DEFAULT_TIMEOUT!

        /// <summary>
        /// Constructor requires instrument's connection information.
        /// </summary>
        /// <param name="conn">Instrument's connection information.</param>
        protected InstrumentBase(Connection conn, Core core)
        {
            this.core = core;
            this.connection = conn;
            // This is 20, not DEFAULT_TIMEOUT; derived instruments are expected to set their own.
            this.connectionTimeout = 20;
            this.maxReconnectionAttempts = 5;
            this.busy = 0;
            this.type = "";
        }

        /// <summary>
        /// Creates the new Instrument which matches this type.
        /// </summary>
        public abstract InstrumentBase Create(Connection conn, Core core);

        /// <summary>
        /// Takes the main database when a core is present. If there is none, dbConnection stays
        /// null, and Disconnect and SwapDatabase will then fail on it.
        /// </summary>
        public virtual void Connect()
        {
            if (this.core != null)
            {
                this.dbConnection = this.core.MainDatabase;
            }

            // An already open connection is reused; each call creates a new busy timer and does
            // not stop one that already exists.
            if (!this.connection.IsConnected)
            {
                this.connection.Connect();
            }

            // Ticks every second to count the busy counter down toward zero.
            this.busyTimer = new System.Timers.Timer(1000);
            this.busyTimer.Elapsed += this.busyTimer_Elapsed;
            this.busyTimer.Start();
        }

        public virtual void Disconnect()
        {
            this.connection?.Disconnect();

            // Connect must have run first; with no busy timer this block is skipped.
            if (this.busyTimer != null)
            {
                this.busyTimer?.Stop();
                this.busyTimer?.Dispose();
                this.busyTimer.Elapsed -= this.busyTimer_Elapsed;
                this.busyTimer = null;
            }

            // dbConnection is the instrument's own copy of the main database (null without a core).
            this.dbConnection?.Dispose();
            // Raised last, after the connection, the timer and the database have all been
            // released.
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Skips the event when the status message has not changed. The cache is updated only while
        /// a handler is attached.
        /// </summary>
        protected void InvokeStatusChanged(InstrumentBase sender)
        {
            if (this.StatusChanged != null && this.lastStatusMessage != sender.StatusMessage)
            {
                this.lastStatusMessage = sender.StatusMessage;
                this.StatusChanged(sender);
            }
        }

        protected void InvokeAlarm(InstrumentBase sender)
        {
            if (this.Alarm != null)
            {
                this.Alarm(sender);
            }
        }

        protected void InvokeError(InstrumentBase sender, string message)
        {
            if (this.Error != null)
            {
                this.Error(sender, message);
            }
        }

        protected void InvokeCalibrationComplete(InstrumentBase sender, bool success, string status, float correction)
        {
            if (this.CalibrationComplete != null)
            {
                this.CalibrationComplete(sender, success, status, correction);
            }
        }

        /// <summary>
        /// Handlers receive a copy of the values, so they never see the list change afterwards.
        /// </summary>
        protected void InvokeLiveDataReceived(DateTime time, IList<AcousticValue> values)
        {
            if (this.LiveDataReceived != null)
            {
                var copy = new AcousticValue[values.Count];
                values.CopyTo(copy, 0);
                this.LiveDataReceived(this, new LiveDataEventArgs(time, copy));
            }
        }

        protected void InvokeDownloadProgress(string measurementType, DownloadStatus status)
        {
            if (this.DownloadProgressChanged != null)
            {
                this.DownloadProgressChanged(this, new DownloadProgressEventArgs(measurementType, status));
            }
        }

        protected void InvokeDownloadProgress(string measurementType, DownloadStatus status, float progress)
        {
            if (this.DownloadProgressChanged != null)
            {
                this.DownloadProgressChanged(this, new DownloadProgressEventArgs(measurementType, status, progress));
            }
        }

        protected void InvokeDownloadProgress(string measurementType, DownloadStatus status, float progress, TimeSpan remaining)
        {
            if (this.DownloadProgressChanged != null)
            {
                this.DownloadProgressChanged(this, new DownloadProgressEventArgs(measurementType, status, progress, remaining));
            }
        }

        protected virtual void InvokeDownloadCompleted(string measurementType, bool successful, IList<Measurement> measurements)
        {
            if (this.DownloadCompleted != null)
            {
                this.DownloadCompleted(this, new DownloadCompletedEventArgs(measurementType, successful, measurements));
            }
        }

        protected void InvokeMeasurementStatusChanged(string error = null)
        {
            this.MeasurementStatusChanged?.Invoke(this, error);
        }

        /// <summary>
        /// Swaps the current database with a temporary one - this is to allow data to be
        /// transfered from different instruments without leaving the transfered measurements
        /// in the real database.
        /// </summary>
        /// <param name="db">Temporary database to store transfered measurements.</param>
        /// <returns>True if the database was swapped successfully.</returns>
        public bool SwapDatabase(DBConnection db)
        {
            // Refuses to swap while the current database is open, returning false and leaving the
            // state unchanged.
            if (this.dbConnection.IsOpen)
            {
                // Ensure that the database being swapped is not open.
                return false;
            }

            // Swapping twice overwrites the saved database, so ResetDatabase would restore the
            // first swapped-in database, not the main one.
            this.tempDb = this.dbConnection;
            this.dbConnection = db;
            return true;
        }

        /// <summary>
        /// After a database swap or a series of swaps has been completed this is used to reset
        /// the database connection back to the original connection created at startup.
        /// </summary>
        public void ResetDatabase()
        {
            // Call only after a successful swap; otherwise dbConnection becomes null.
            this.dbConnection = this.tempDb;
            this.tempDb = null;
        }

        public virtual Task<IList<DownloadJobResult>> GetRecentDownloads()
        {
            throw new NotSupportedException();
        }

        public virtual void ListMeasurements(IList<DownloadJob> jobs)
        {
            throw new NotSupportedException();
        }

        public virtual string ReadMemory(int startAddress, int length)
        {
            throw new NotSupportedException();
        }

        public virtual bool WriteMemory(int startAddress, string data)
        {
            throw new NotSupportedException();
        }

        public virtual void Identify()
        {
            throw new NotSupportedException();
        }

        public virtual bool IsIdentifySupported
        {
            get
            {
                return false;
            }
        }

        public string SerialNumberAndModelNumber
        {
            get
            {
                return this.SerialNumber + ", " + this.ModelNumber;
            }
        }

        public bool AutoLocation { get; set; }

        /// <summary>
        /// Gets the instrument's name.
        /// </summary>
        public string InstrumentTypeName
        {
            get { return this.type; }
        }

        public string ConnectionTypeName
        {
            get { return this.connection.Type; }
        }

        /// <summary>
        /// Gets the list of the supported measurement types, i.e. LAeq, Leq etc.
        /// </summary>
        public IList<string> SupportedMeasurementTypes
        {
            get { return this.supportedMeasurementTypes; }
        }

        /// <summary>
        /// Gets the list of the supported measurement types, i.e. USB, Bluetooth, Modem, etc.
        /// </summary>
        public IList<string> SupportedConnectionTypes
        {
            get { return this.supportedConnectionTypes; }
        }

        /// <summary>
        /// Gets or sets the number of milliseconds before the instrument aborts waiting for
        /// completion of a command. Applies only to time waiting for responses. If a transmission
        /// is in progress, the instrument waits until it has completed sending prior to waiting
        /// for the Timeout period to receive a response.
        /// </summary>
        public int Timeout
        {
            get { return this.connectionTimeout; }
            set { this.connectionTimeout = value; }
        }

        /// <summary>
        /// Gets or sets the number of times to attempt to reconnect before giving up.
        /// </summary>
        public int ReconnectionAttempts
        {
            get { return this.maxReconnectionAttempts; }
            set { this.maxReconnectionAttempts = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is busy completing a command.
        /// </summary>
        public virtual bool IsBusy
        {
            // Never busy while disconnected, whatever the counter holds.
            get { return this.IsConnected && this.busy > 0; }
        }

        /// <summary>
        /// Gets the instruments serial number.
        /// </summary>
        public abstract string SerialNumber { get; }

        /// <summary>
        /// Gets the instruments model number.
        /// </summary>
        public abstract string ModelNumber { get; }

        /// <summary>
        /// Gets a value indicating the hardware address of the instrument
        /// </summary>
        public string HardwareAddress
        {
            get
            {
                // An empty address is reported as null.
                if (!String.IsNullOrEmpty(this.connection.ConnectionInfo.MacAddress))
                {
                    return this.connection.ConnectionInfo.MacAddress;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the instrument's recently recorded maximum level at one second intervals.
        /// </summary>
        public float RecentMax
        {
            get
            {
                // 1 minute in seconds. (Should match recent graph display, hence why its hardcoded)
                float ret = float.MinValue;
                // Reads the last 60 one-second samples of the "DEFAULT" history.
                foreach (float val in GetRecentTimeHistory("DEFAULT", 60))
                {
                    if (val > ret)
                    {
                        ret = val;
                    }
                }

                // With no samples this returns float.MinValue. Unfilled slots count as 0, so for a
                // new history the result is at least 0.
                return ret;
            }
        }

        /// <summary>
        /// Gets the instrument's recently recorded minimum level at one second intervals.
        /// </summary>
        public float RecentMin
        {
            get
            {
                // 1 minute in seconds. (Should match recent graph display, hence why its hardcoded)
                float ret = float.MaxValue;
                foreach (float val in GetRecentTimeHistory("DEFAULT", 60))
                {
                    if (val < ret)
                    {
                        ret = val;
                    }
                }

                // With no samples this returns float.MaxValue. Unfilled slots hold 0, so until 600
                // samples are in, the minimum is at most 0.
                return ret;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is calibrating.
        /// </summary>
        public bool IsCalibrating
        {
            get { return this.calibrating; }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is connected.
        /// </summary>
        public bool IsConnected
        {
            get { return this.connection != null && this.connection.IsConnected; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the instrument is recording ordinary data - true when recording.
        /// </summary>
        public abstract bool IsRecordingData { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the instrument is paused during the measurement - true when paused.
        /// </summary>
        public abstract bool IsMeasurementPaused { get; set; }

        /// <summary>
        /// Starts measurements on an instrument - SE USBi is allways recordign data so disable
        /// this functionality.
        /// </summary>
        public abstract void StartMeasurement();

        /// <summary>
        /// Stops measurments on an instrument - SE USBi is allways recordign data so disable
        /// this functionality.
        /// </summary>
        public abstract void StopMeasurement();

        /// <summary>
        /// Gets or sets a value indicating whether the instrument is recording audio.
        /// </summary>
        public abstract bool IsRecordingAudio { get; set; }

        /// <summary>
        /// Gets a value indicating whether the instrument can be calibrated.
        /// </summary>
        public abstract bool IsCalibrationSupported { get; }

        /// <summary>
        /// Gets or sets the cache path used by the instrument.
        /// </summary>
        public abstract string CachePath { get; set; }

        /// <summary>
        /// Gets the status of the instrument's peripherals.
        /// </summary>
        /// <returns>The peripheral status.</returns>
        public abstract PeripheralStatus GetPeripheralStatus();

        /// <summary>
        /// Gets or sets the last used user calibration - SE/USBi instruments only.
        /// </summary>
        public abstract Tuple<string, string> LastUserCalibration { get; }

        /// <summary>
        /// Gets the current details about the instrument's preamplifier - SE/USBi instruments only.
        /// </summary>
        public abstract Tuple<string, string> PreamplifierDetails { get; }

        /// <summary>
        /// Gets the current details about the instrument's microphone - SE/USBi instruments only.
        /// </summary>
        public abstract Tuple<string, string> MicrophoneDetails { get; }

        /// <summary>
        /// Gets or sets the current instrument settings name.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the instrument can control its own measurements.
        /// </summary>
        public virtual bool CanControlMeasurement
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the name of the default live data type for this instrument.
        /// </summary>
        public virtual string DefaultLiveDataType
        {
            get { return "LAeq"; }
        }

        /// <summary>
        /// Gets the supported live data types for this instrument.
        /// </summary>
        public virtual IList<string> SupportedLiveDataTypes
        {
            // A new array is returned on each call.
            get { return new string[] { "LAeq" }; }
        }

        /// <summary>
        /// Gets the location of the instrument if supported.
        /// </summary>
        public virtual GpsPosition Location
        {
            get
            {
                // The base instrument has no GPS, so it returns an empty position once connected.
                if (!this.IsConnected)
                {
                    throw new CommunicationException("Instrument not connected.");
                }

                return new GpsPosition();
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is using an ICS connection or not.
        /// </summary>
        public bool IsUsingIcs
        {
            get
            {
                return this.connection.ConnectionMode == Connection.ConnectionModeEnum.IcsFull;
            }
        }

        /// <summary>
        /// Gets the current ICS server being used for this instrument, or null if is not an ICS
        /// connection.
        /// </summary>
        public string CurrentIcsServer
        {
            get
            {
                // Returns null whenever the connection is not in full ICS mode.
                return this.IsUsingIcs ? IcsHelper.GetServer(this.connection.ConnectionInfo.IPAddress) : null;
            }
        }

        /// <summary>
        /// Performs a settings save, possibly as well as SMART/Q* specific tasks such as updating
        /// outer measurement periods for older timers if the instrument has an "include overload"
        /// flag within the settings.
        ///
        /// After a call to CommitSettings, LoadSettings should be called and used to update the
        /// instrument's name and other relevant fields.
        /// </summary>
        /// <param name="name">Settings name to save to instrument.</param>
        /// <param name="settings">Settings string to save under name field.</param>
        public abstract void SetSettings(string name, string settings);

        /// <summary>
        /// Retrieves the settings from the current instrument information provider field.
        /// </summary>
        /// <returns>Current instrument's settings string.</returns>
        public abstract string GetSettings(string name);

        /// <summary>
        /// Returns a control which may be used to inspect/modify the current instrument's settings.
        /// </summary>
        /// <returns>Control to manage the instrument's settings, or null when it has none.</returns>
        public virtual UserControl GetSettingsControl() => null;

        /// <summary>
        /// Retrieves the list of currently recorded alarms, and breaks them down into strings.
        /// </summary>
        /// <returns>Array of recorded alarms, one per string.</returns>
        public abstract string[] GetCurrentAlarms();

        /// <summary>
        /// Calculates the current instrument's clock, to be forwarded to SetClock method.
        /// </summary>
        /// <returns>Current instrument clock.</returns>
        public abstract DateTime GetClock();

        /// <summary>
        /// Retrives the list of downloaded measurements from an instrument, appending them to the
        /// current list of measurements held.
        /// </summary>
        /// <param name="from">Date and time of earliest measurement to be found.</param>
        /// <param name="to">Date and time of latest measurement to be found.</param>
        /// <param name="type">Type of measurement desired.</param>
        public abstract void GetMeasurements(DateTime from, DateTime to, string type);

        /// <summary>
        /// Requests that the instrument transfer all measurement's of the specified type, uses the extra parameter to set specific download type.
        /// </summary>
        /// <param name="type">Type of measurements to download.</param>
        /// <returns>True if download was successful.</returns>
        public virtual bool GetMeasurements(string type, string extra)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Get the previous measurements.
        /// </summary>
        /// <param name="MeasurementValues">Array of measurements values.</param>
        public abstract void GetPreviousMeasurement(string[] MeasurementValues);

        /// <summary>
        /// Starts a type 0 calibration on the instrument.
        /// </summary>
        /// <param name="type">Type of calibration to perform.</param>
        /// <param name="correctionType">The correction type to use.</param>
        public abstract void StartCalibration(CalibrationType type, CalibrationCorrectionType correctionType);

        /// <summary>
        /// Sets the instrument's clock
        /// </summary>
        /// <param name="time">Desired time for instrument's clock.</param>
        /// <returns>The current time of the instrument after it was set.</returns>
        public abstract DateTime SetClock(DateTime time);

        /// <summary>
        /// Connects and enables live data streaming from device (not D7/D9 which can't do this)
        /// </summary>
        /// <param name="types">The types.</param>
        public abstract void StartLiveData(IList<string> types);

        /// <summary>
        /// Connects and enables live data data streaming at a fast sample rate from the
        /// instrument.
        /// </summary>
        /// <param name="types">The types.</param>
        public abstract void StartFastLiveData(IList<string> types);

        /// <summary>
        /// Non threaded function to get all measurements available from the instrument as fast as possible.
        /// </summary>
        /// <param name="types">The types.</param>
        public abstract void GetLiveDataNow(IList<string> types);

        /// <summary>
        /// Stops live data from the device (not D7/D9).
        /// </summary>
        public abstract void StopLiveData();

        /// <summary>
        /// Stops live data streaming when in fast mode.
        /// </summary>
        public abstract void StopFastLiveData();

        /// <summary>
        /// Reset the instrument.
        /// </summary>
        public abstract void Reset();

        /// <summary>
        /// Restart the instrument - unlike "reset" this function will power cycle the instrument.
        /// </summary>
        public abstract void Restart();

        /// <summary>
        /// Clear all recordings, alarms, user calibrations and memory function records (DL7 all in
        /// 'clr allmem') - cannot be undone.
        /// </summary>
        public abstract bool ClearMemory();

        /// <summary>
        /// Virtual function which tests the current instrument's firmware type against the string
        /// which is returned from a get_sys_name or get_type command typically.
        /// </summary>
        /// <param name="response">Response from get_sys_name command typically.</param>
        /// <returns>True if the instrument's type struct matches the expected response.</returns>
        public abstract bool Compatible(string response);

        public abstract object CustomCommand(string name, params object[] arg);

        protected abstract void CleanUp();

        public abstract ConnectionInfo CustomiseConnectionInfo(ConnectionInfo info);

        /// <summary>
        /// The live data.
        /// </summary>
        public abstract IList<AcousticValue> LiveData { get; }

        /// <summary>
        /// The live data at fast live data resolution.
        /// </summary>
        public abstract IList<AcousticValue> FastLiveData { get; }

        /// <summary>
        /// Gets the current instrument's status message, used in SMS.
        /// </summary>
        public abstract string StatusMessage { get; }

        /// <summary>
        /// Gets a reasonably unique identifier. This is used in SMS during an audible event or internet
        /// connection if the module is unable to talk to the instrument to get the serial number and
        /// model number.
        /// </summary>
        public abstract int UniqueIdentifier { get; set; }

        public abstract void CancelCommand();

        public abstract void ForceReset();

        public abstract void EnableLiveAudio(bool enabled);

        public abstract byte[] GetLiveAudio();

        /// <summary>
        /// The timer is stopped during the tick so that ticks cannot overlap, then restarted at the
        /// end.
        /// </summary>
        private void busyTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.busyTimer.Stop();

            if (this.busy > 0)
            {
                --this.busy;

                // When busy has finished then run clean up
                if (this.busy == 0)
                {
                    // CleanUp runs exactly once each time the counter reaches zero.
                    this.CleanUp();
                }
            }

            this.busyTimer.Start();
        }

        /// <summary>
        /// The first sample for a name creates a queue of 600 zeros; each new level pushes out the
        /// oldest, so the length stays 600.
        /// </summary>
        protected void AddTimeHistory(string name, float level)
        {
            if (!this.recentTimeHistory.ContainsKey(name))
            {
                this.recentTimeHistory.Add(name, new Queue<float>(new float[TIMEHISTORY_LENGTH]));
            }

            this.recentTimeHistory[name].Enqueue(level);
            this.recentTimeHistory[name].Dequeue();
        }

        protected void ClearTimeHistory()
        {
            this.recentTimeHistory.Clear();
        }

        /// <summary>
        /// An unknown name gives zeros of the requested length. A known name gives at most 600 of
        /// the newest values, oldest first; for example, asking for 60 returns items 540 to 599.
        /// </summary>
        public virtual float[] GetRecentTimeHistory(string name, int length)
        {
            if (!this.recentTimeHistory.ContainsKey(name))
            {
                return new float[length];
            }

            var queue = this.recentTimeHistory[name].ToArray();
            length = Math.Min(length, queue.Length);

            var ret = new float[length];
            Array.Copy(queue, queue.Length - length, ret, 0, length);
            return ret;
        }

        public byte[] Picture { get; set; }

        /// <summary>
        /// Combines the serial and model numbers. If reading them throws CommunicationException,
        /// the unique identifier is mixed in instead, so a hash taken while offline can differ from
        /// one taken while online.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            try
            {
                if (this.SerialNumber != null)
                {
                    hash = hash * 23 + this.SerialNumber.GetHashCode();
                }

                if (this.ModelNumber != null)
                {
                    hash = hash * 23 + this.ModelNumber.GetHashCode();
                }
            }
            catch (CommunicationException)
            {
                hash = hash * 23 + this.UniqueIdentifier.GetHashCode();
            }

            return hash;
        }

        /// <summary>
        /// Tests if this instance is equal to another instance of the same instrument.
        /// </summary>
        /// <param name="inst">The inst.</param>
        /// <returns>True if instruments are the same</returns>
        public bool Equals(InstrumentBase inst)
        {
            if (inst == null)
            {
                return false;
            }

            if (Object.ReferenceEquals(this, inst))
            {
                return true;
            }

            try
            {
                // Instruments match on serial and model numbers, or on the unique identifier when
                // either instrument cannot be queried.
                return Object.Equals(this.SerialNumber, inst.SerialNumber) &&
                    Object.Equals(this.ModelNumber, inst.ModelNumber);
            }
            catch (CommunicationException)
            {
                return Object.Equals(this.UniqueIdentifier, inst.UniqueIdentifier);
            }
        }

        public override bool Equals(object obj)
        {
            InstrumentBase inst = obj as InstrumentBase;
            if (inst == null)
            {
                return false;
            }
            else
            {
                return this.Equals(inst);
            }
        }

        /// <summary>
        /// Determines whether an instrument matching the one specified has already been connected.
        /// </summary>
        /// <typeparam name="T">The type of instrument to find.</typeparam>
        /// <param name="instrument">The element.</param>
        /// <param name="connectedInstruments">The collection.</param>
        /// <returns>True if the instrument is found</returns>
        public static bool AlreadyConnected<T>(T instrument, IList<T> connectedInstruments) where T : InstrumentBase
        {
            // Matches on connection info, not on instrument identity, so two instruments on the
            // same connection are treated as one.
            foreach (T inst in connectedInstruments)
            {
                if (inst.connection.ConnectionInfo.Equals(instrument.connection.ConnectionInfo))
                {
                    return true;
                }
            }

            return false;
        }

        #region Helpers

        /// <summary>
        /// Waits till busy flag is cleared, or maxWaitTime elapsed
        /// i.e. commands have completed.
        /// </summary>
        public void BusyWait(int maxWaitTime)
        {
            // Polls every 100 ms until the instrument is idle or the limit is reached.
            int waitTime = 0;

            while (this.IsBusy && waitTime < maxWaitTime)
            {
                waitTime += DEFAULT_WAIT_TIME;
                Thread.Sleep(DEFAULT_WAIT_TIME);
            }

            // Throws even when the instrument went idle on the last poll, and a limit of 0 or less
            // always throws.
            if (waitTime >= maxWaitTime)
            {
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// Extracts a specific value from the current data length based on an array of data
        /// segments with just one measurement.
        /// </summary>
        /// <param name="infoStructure">Structure of information in data.</param>
        /// <param name="id">Index of value to retrieve from the data array, valid only within structure array indexing.</param>
        /// <param name="data">Actual response to search in for the desired value.</param>
        /// <returns>Floating point value of desired information from data.</returns>
        protected object ExtractValue(InformationElement[] infoStructure, int id, string data)
        {
            if (infoStructure == null || data == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                // A field that runs past the end of the data throws ArgumentOutOfRangeException,
                // which is not wrapped here.
                string insert = data.Substring(infoStructure[id].index, infoStructure[id].length);

                float ret = 0;
                switch (infoStructure[id].type)
                {
                    case InformationElement.Type.L: ret = Converter.LeqToNumber(insert); break;
                    case InformationElement.Type.H: ret = Converter.HexToNumber(insert); break;
                    case InformationElement.Type.S: return insert.Trim();
                    case InformationElement.Type.P: ret = Converter.HexToNumber(insert); break;
                    case InformationElement.Type.I: ret = Converter.StringToInt(insert); break;
                    case InformationElement.Type.F: ret = Converter.StringToFloat(insert); break;
                }

                // Existence test before operation takes hit of about 1 CPU tick, comparing
                // to the additional time calculation would be negligable, i.e. might as well let
                // the application attempt the multiply.
                if (infoStructure[id].multiply != 0)
                {
                    ret = ret * infoStructure[id].multiply;
                }

                if (infoStructure[id].add != 0)
                {
                    ret = ret + infoStructure[id].add;
                }

                if (infoStructure[id].type == InformationElement.Type.P)
                {
                    // For example, 0xFF12 gives "FF12"; trimming the F digits leaves "12", and
                    // padding gives "FFFF12".
                    return Convert.ToInt32(ret).ToString("X").TrimStart('F').PadLeft(6, 'F');
                }
                else if (infoStructure[id].type == InformationElement.Type.I)
                {
                    // Truncates toward zero after scaling.
                    return (int)ret;
                }
                else
                {
                    return ret;
                }
            }
            catch (IndexOutOfRangeException ex)
            {
                throw new ArgumentException("id out of range", ex);
            }
            catch (OverflowException ex)
            {
                throw new ArgumentException("incorrect id selected", ex);
            }
        }

        /// <summary>
        /// Determines the latency of the connection.
        /// </summary>
        /// <returns>
        /// The rough average latency of the connection measured over five attempts.
        /// </returns>
        public virtual double Ping()
        {
            // Returns -1 when latency cannot be measured.
            return -1;
        }
        #endregion Helpers
    }
}
