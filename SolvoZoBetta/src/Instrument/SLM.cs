using System;
using System.Collections.Generic;

using System.Diagnostics.Contracts;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

namespace SolvoZo.Betta.Instrument
{
    using Communication;

	/// <summary>
	/// Base class for sound level meter drivers.
	/// </summary>
	public abstract class SLM : InstrumentBase
	{
	#region Private Types

		/// <summary>
		/// Pack=1 sequential layout makes field order and size the byte layout, so fields must not
		/// be reordered, added or resized without matching the data it maps to.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		public class FirmwareUpdateLog
		{
			/// <summary>
			/// Seconds since 1970-01-01, held in 32 bits.
			/// </summary>
			private UInt32	wTime;

			// Version
			private Byte		bToVersion_Major;
			private Byte		bToVersion_Minor;
			/// <summary>
			/// The application, Sharc, backup and bootloader versions share the major and minor
			/// bytes and differ only in this 16-bit build field.
			/// </summary>
			private UInt16	wToVersion_Application;		// Time / Date Coded PSTAR
			private UInt16 	wToVersion_Sharc;			// Time / Date Coded PSTAR
			private UInt16	wToVersion_Backup;			// last 2-digits of year, month, day
			private UInt16	wToVersion_Bootloader;

            // Previous version
			private Byte		bFromVersion_Major;
			private Byte		bFromVersion_Minor;
			private UInt16	wFromVersion_Application;	// Time / Date Coded PSTAR
			private UInt16 	wFromVersion_Sharc;			// Time / Date Coded PSTAR
			private UInt16	wFromVersion_Backup;		// last 2-digits of year, month, day
			private UInt16	wFromVersion_Bootloader;

			/// <summary>
			/// Each count is stored in one byte, so values above 255 wrap.
			/// </summary>
			public Byte bCount_Application;
			public Byte bCount_Sharc;
			public Byte bCount_Backup;
            public Byte bCount_Bootloader;

			/// <summary>
			/// Both enums are byte-backed, so each takes one byte in the packed layout.
			/// </summary>
			public FirmwareUploader bUploader;
			public FirmwareUpdateStatus bStatus;

			public FirmwareUpdateLog(DateTime time, Version fromVersion, Version fromSharc, Int32 fromBackup, Int32 fromBootloader, Version toVersion, Version toSharc, Int32 toBackup, int toBootloader, Int32 countApplication, Int32 countSharc, Int32 countBackup, Int32 countBootloader, FirmwareUploader uploader, FirmwareUpdateStatus status)
			{
				// TotalSeconds is truncated to whole seconds; times before 1970 or past the 32-bit
				// range do not fit the unsigned cast.
				wTime = (UInt32)time.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
				
				// Casts keep only the low bits: a major of 300 becomes 44 and a build of 70000
				// becomes 4464.
				bToVersion_Major		= (Byte)toVersion.Major;
				bToVersion_Minor		= (Byte)toVersion.Minor;
				wToVersion_Application	= (UInt16)toVersion.Build;
				wToVersion_Sharc		= (UInt16)toSharc.Build;
				// Backup and bootloader versions come in as plain integers, not Version objects.
				wToVersion_Backup		= (UInt16)toBackup;
				wToVersion_Bootloader	= (UInt16)toBootloader;

				bFromVersion_Major		= (Byte)fromVersion.Major;
				bFromVersion_Minor		= (Byte)fromVersion.Minor;
				wFromVersion_Application	= (UInt16)fromVersion.Build;
				wFromVersion_Sharc		= (UInt16)fromSharc.Build;
				wFromVersion_Backup		= (UInt16)fromBackup;
				wFromVersion_Bootloader	= (UInt16)fromBootloader;

				bCount_Application = (Byte)countApplication;
				bCount_Sharc = (Byte)countSharc;
				bCount_Backup = (Byte)countBackup;
				bCount_Bootloader = (Byte)countBootloader;

				bUploader = uploader;
				bStatus = status;
			}


			public DateTime Time
			{
				get
				{
					// The stored seconds are rebuilt against the same 1970 origin used when
					// writing, with DateTimeKind left unspecified.
					return new DateTime(1970, 1, 1).AddSeconds((double)wTime);
				}
			}

			public System.Version ToVersion_Application
			{
				get
				{
					// For example major 5, minor 10 and build 1234 give 5.10.1234.
					return new System.Version(bToVersion_Major, bToVersion_Minor, wToVersion_Application);
				}
			}
			public System.Version ToVersion_Sharc
			{
				get
				{
					// The Sharc version reuses the application's major and minor; only the build
					// differs.
					return new System.Version(bToVersion_Major, bToVersion_Minor, wToVersion_Sharc);
				}
			}
			public System.Version ToVersion_Backup
			{
				get
				{
					return new System.Version(bToVersion_Major, bToVersion_Minor, wToVersion_Backup);
				}
			}
			public System.Version ToVersion_Bootloader
			{
				get
				{
					return new System.Version(bToVersion_Major, bToVersion_Minor, wToVersion_Bootloader);
				}
			}
			public System.Version FromVersion_Application
			{
				get
				{
					return new System.Version(bFromVersion_Major, bFromVersion_Minor, wFromVersion_Application);
				}
			}
			public System.Version FromVersion_Sharc
			{
				get
				{
					return new System.Version(bFromVersion_Major, bFromVersion_Minor, wFromVersion_Sharc);
				}
			}
			public System.Version FromVersion_Backup
			{
				get
				{
					return new System.Version(bFromVersion_Major, bFromVersion_Minor, wFromVersion_Backup);
				}
			}
			public System.Version FromVersion_Bootloader
			{
				get
				{
					return new System.Version(bFromVersion_Major, bFromVersion_Minor, wFromVersion_Bootloader);
				}
			}
		}

		/// <summary>
		/// Values are stored as one byte; keep the numbers fixed as they are part of the stored
		/// log.
		/// </summary>
		public enum FirmwareUpdateStatus : byte
		{
			Unknown = 0,
			Success = 1,
			Failure = 2
		}

		/// <summary>
		/// Numbers are part of the stored log and must stay as they are.
		/// </summary>
		public enum FirmwareUploader : byte
		{
			Unknown		= 0,
			OptimumSetup= 1,
			NoiseTools	= 2,
			NoiseHub	= 3
		}
		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="SLM"/> class.
		/// </summary>
		public SLM() : this(null, null) { }
		
		/// <summary>
		/// Initializes a new instance of the <see cref="SLM"/> class.
		/// </summary>
		/// <param name="conn"></param>
		/// <param name="core"></param>
		public SLM(Connection conn, Core core) : base(conn, core) { }

		/// <summary>
		/// Record details regarding last upload attempt on the SLM, to then be retrieved at next initialization
		/// </summary>
		/// <param name="time">Timestamp of the upload attempt in UTC</param>
		/// <param name="fromVersion"></param>
		/// <param name="toVersion"></param>
		/// <param name="countApplication"></param>
		/// <param name="countSharc"></param>
		/// <param name="countBackup"></param>
		/// <param name="countBootloader"></param>
		/// <param name="uploader"></param>
		/// <param name="status"></param>
		public virtual void LogFirmwareUpdate(DateTime time, Version fromVersion, Version fromSharc, Int32 fromBackup, Int32 fromBootloader,
					Version toVersion, Version toSharc, Int32 toBackup, int toBootloader, Int32 countApplication, Int32 countsSharc,
					Int32 countBackup, Int32 countBootloader, FirmwareUploader uploader, FirmwareUpdateStatus status) {}

		/// <summary>
		/// Gets the connection.
		/// </summary>
		/// <value>The connection.</value>
		public Connection Connection
		{
			get
			{
				// Returns whatever the base class holds, which is null after the parameterless
				// constructor.
				return connection;
			}
		}

#region Public Methods

        /// <summary>
		/// Lists the instruments.
		/// </summary>
		/// <param name="core">core instance</param>
		/// <param name="connectionPlugins">list of available connections plugins</param>
		/// <returns>List of instruments.</returns>
		public abstract IList<SLM> ListInstruments(Core core, IList<Connection> connectionPlugins);

        /// <summary>
        /// Lists the measurements.
        /// </summary>
        public abstract void ListMeasurements();

        /// <summary>
        /// Lists further measurements.
        /// </summary>
        public abstract void ListMoreMeasurements();

        /// <summary>
        /// Starts getting the measurements.
        /// </summary>
        /// <param name="measurementNumbers">The measurement numbers.</param>
		/// <param name="type"></param>
		public abstract void GetMeasurements( long[] measurementNumbers, string type );

        /// <summary>
        /// Starts getting the measurement series.
        /// </summary>
        /// <param name="measurementNumber">The measurement number.</param>
        /// <param name="subNumbers">The measurement sub-numbers.</param>
		/// <param name="type"></param>
		public abstract void GetMeasurements( long measurementNumber, int[] subNumbers, string type );

        /// <summary>
        /// Gets the measurement.
        /// </summary>
        /// <param name="measurementNumber">The measurement number.</param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="type"></param>
		public abstract bool GetMeasurement(long measurementNumber, DateTime startTime, DateTime endTime, string type );

        /// <summary>
        /// waiting for live results
        /// </summary>
        public abstract void GetCurrentMeasurement();

		/// <summary>
		/// Gets the firmware version.
		/// </summary>
		/// <value>The firmware version.</value>
		public abstract Version FirmwareVersion { get; }

		/// <summary>
		/// Gets whether this is the first run.
		/// </summary>
		public abstract bool FirstRun { get; }

		/// <summary>
		/// Check if software update is required
		/// </summary>
		public abstract bool SoftwareUpdateRequired { get; }

		/// <summary>
		/// Gets the number of seconds the device has been running.
		/// </summary>
		/// <value>The number of seconds the device has been running.</value>
		public abstract float RunDuration { get; }

#endregion

		/// <summary>
		/// Stops the communication.
		/// </summary>
		public virtual void StopCommunication() {}

		/// <summary>
		/// Starts the communication.
		/// </summary>
		public virtual void StartCommunication() {}

        /// <summary>
        /// Event raised when the instrument needs to onboard new firmware.
        /// </summary>
        public event EventHandler UpdateFirmware;

        /// <summary>
        /// Raises the UpdateFirmware event.
        /// </summary>
        public void InvokeFirmwareUpdate()
        {
            // Subscribers are invoked synchronously on the calling thread.
            if (UpdateFirmware != null) UpdateFirmware(this, EventArgs.Empty);
        }

		/// <summary>
		/// Called when the approval table is changed.
		/// </summary>
		/// <param name="approvalTable">The approval table.</param>
		public virtual void UpdateApprovalTable( object approvalTable ) { }

		/// <summary>
		/// Returns the list of approved measurement header values.  Derived classes should
		/// supply a more concrete type in the return value.
		/// </summary>
		/// <returns>List of approved measurements, or an empty list if the base class method is called (i.e.,
		/// the derived class does not provide approval table support).</returns>
		public virtual IList<String> GetApproval() {
			// Returns an empty array, which is a fixed-size list: adding to it throws
			// NotSupportedException.
			return new String[]{};
		}

		/// <summary>
		/// Pings instrument
		/// </summary>
		/// <returns>Ping duration in ms, or NaN if no answer</returns>
		public override double Ping() => base.Ping();
	}
}
