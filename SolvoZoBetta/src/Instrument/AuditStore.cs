/*
 * Parses a raw dump of an instrument's audit memory into fixed-layout records and copies them into
 * the audit database without duplicates, and answers static queries over that database. The dump
 * has a system area holding a header plus firmware-update and capability-change records, followed
 * by 64 KiB circular blocks of measurement, calibration, shutdown, abnormal-packet and exception
 * records. Read fills one in-memory list per record kind plus two header copies, and Store, which
 * does nothing until Read has completed, writes them out. Each ...Record struct is byte-mapped
 * through Marshal, while the matching AS... struct is the database-side row whose CheckEqual
 * matches a record by timestamp (and duration, for measurements) so stored rows are skipped.
 * Import fills the same tables from caller-supplied AS... lists, and the static Load and Check
 * methods read rows back by instrument serial, limited to that instrument's Start/End window.
 */
using System;
using SolvoZo;
using SolvoZo.Betta;
using SolvoZo.Betta.GFData;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using SolvoZo.Betta.Database;

namespace SolvoZo.Betta.Instrument
{
	/// <summary>
	/// Instance state covers one dump file: the constructor sizes it, Read parses it into the
	/// fields declared further down, and Store pushes those fields to core.AuditStoreDatabase. The
	/// database helpers are static, take an explicit DBConnection and mostly open and close it
	/// themselves.
	/// </summary>
	public class AuditStore
	{
		/// <summary>
		/// Structure of the instrument security system '.xxx' header
		/// containing configuration and calibration data.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct AuditStoreHeader
		{
			// InstrumentSecurity Header data
			uint creationDate;
			/// <summary>
			/// Sixteen raw chip-ID bytes. CpuId renders them as hex text, and StoreInstrument uses
			/// that text as the key that finds an instrument row in the database.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			byte[] sChipID;

			// InstrumentSecurity.wserial data
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string instType;
			/// <summary>
			/// Fixed 16-character text slot under the default ANSI struct marshalling; marshalling
			/// stops at the first null character, so a shorter serial arrives without padding.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string serial;
			/// <summary>
			/// Eight-character slot read the same way; it is only written to the BoardRevision
			/// column when a new instrument row is inserted.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
			public string boardRev;
			/// <summary>
			/// In updatedHeader this is replaced by the newest capability-change record during
			/// Read; originalHeader keeps the value read here, and StructToBytes serializes it for
			/// the first insert.
			/// </summary>
			public CapAChunk capabilities;


			// FirmwareVersion data
			ushort wMajor;
			ushort wMinor;
			ushort wBuild;

			public DateTime CreationDate
			{
				get
				{
					// Counts seconds from the Unix epoch base; the result has Kind Unspecified,
					// and a stored 3600 gives one hour past the base.
					return new DateTime(1970, 1, 1).AddSeconds(creationDate);
				}
			}

			public string CpuId
			{
				get
				{
					StringBuilder hex = new StringBuilder();
					// Each byte becomes two uppercase hex digits, so bytes 0x0A, 0xFF produce
					// "0AFF"; after marshalling the array holds 16 bytes, giving 32 characters.
					foreach (byte b in sChipID)
						hex.Append(b.ToString("X2"));
					return hex.ToString();
				}
			}

			public Version FirmwareVersion
			{
				get
				{
					// Widens each stored 16-bit part into Version's int fields, so stored parts 2,
					// 5 and 130 give "2.5.130".
					return new Version((int)wMajor, (int)wMinor, (int)wBuild);
				}
			}

			/// <summary>
			/// Only Major, Minor and Build are kept; the layout has no slot for Revision, so it is
			/// dropped.
			/// </summary>
			internal void SetFirmwareVersion(Version v)
			{
				wMajor = (ushort)v.Major;
				wMinor = (ushort)v.Minor;
				wBuild = (ushort)v.Build;
			}
		}

		/// <summary>
		/// Structure of the instrument security system for logging measurement data.
		/// </summary>
		/// <remarks>
		/// PackAttribute sets value according the microchip C18 structure alignment.
		/// </remarks>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ASMeasurementRecord
		{
			// InstrumentSecurity Header data

			/// <summary>
			/// Date and time when measurement was stored in UTC time
			/// </summary>
			uint dwTime;

			/// <summary>
			/// Contains this level due to *Bit fields are NOT SUPPORTED* by CLR
			/// </summary>
			///	<remarks>
			/// lint will scream acces to public memebers should only be via property!
			///	</remarks>
			[StructLayout(LayoutKind.Explicit)]
			public struct DurationStruct
			{
				/// <summary>
				/// Overlays the four bytes of dwDuration so the byte at offset 3, the most
				/// significant byte on a little-endian host, can be read as bFlags; the three
				/// filler bytes only push bFlags to that position.
				/// </summary>
				[StructLayout(LayoutKind.Explicit)]
				public struct FlagsStruct
				{
					[FieldOffset(0)]
					byte bStuffAlign1;
					[FieldOffset(1)]
					byte bStuffAlign2;
					[FieldOffset(2)]
					byte bStuffAlign3;

					[FieldOffset(3)]
					public byte bFlags;
				}
				/// <summary>
				/// Both members start at offset 0, so flags and dwDuration share the same four
				/// bytes: the low 24 bits carry the duration in seconds and the top byte carries
				/// the flag byte.
				/// </summary>
				[FieldOffset(0)]
				public FlagsStruct flags;
				[FieldOffset(0)]
				public uint dwDuration;
			}

			/// <summary>
			/// Duration of measurement
			/// </summary>
			/// <remarks>
			/// Note socio.Duration is really versatile:
			/// 
			/// 1) Display 'h:mm' + ' ' + 'ss.f'
			///		=Duration.ToString("h\\:mm")+" "+Duration.ToString("ss\\.f")
			///		=Duration.ToString(@"hh\:mm\ ss\.f")
			///	...Also displays hours, but 00:00 becomes 12:00 when set for US Culture!
			///	
			/// 2)	http://stackoverflow.com/questions/1508203/best-way-to-truncate-milliseconds-from-a-timespan
			/// 
			/// It says:
			/// Note that Date.ToString always rounds results, but TimeSpan.ToString always truncates.)
			///	
			/// 3) Stop Watch 	
			/// 
			///		The csDuration that is returned if the -x is specified will always print at least 8 digits. 
			///		It is the number of seconds (to 3 decimal places) and then times 1000 for milliseconds 
			///		and then times 10 (or 10,000?) to get a csDuration that should be accurate to a few hundred nanoseconds.
			/// 
			/// 4)	http://stackoverflow.com/questions/2731253/the-easiest-way-to-format-a-duration-in-milliseconds-to-hhmmss-sss
			/// </remarks>
			internal DurationStruct duration;

			// <summary>
			/// L Aeq level
			/// </summary>
			ushort wLAeq;
			// <summary>
			/// L Cpeak level
			/// </summary>
			ushort wLCPeak;
			// <summary>
			/// L AFMax level
			/// </summary>
			ushort wLAFMax;
			// <summary>
			/// L 10 level
			/// </summary>
			ushort wL10;
			// <summary>
			/// L 90 level
			/// </summary>
			ushort wL90;

			/// <summary>
			/// Same epoch conversion as the header; the value keeps Kind Unspecified until TimeUtc
			/// relabels it without shifting the clock.
			/// </summary>
			public DateTime Time
			{
				get { return new DateTime(1970, 1, 1).AddSeconds(dwTime); }
			}

			public DateTime TimeUtc
			{
				// Stored as UTC, so the value is only marked as UTC; Store writes this value and
				// CheckEqual compares against it, so both must change together.
				get { return DateTime.SpecifyKind(Time, DateTimeKind.Utc); }
			}

			public TimeSpan Duration
			{
				// 16777215u is 0xFFFFFF, so the mask keeps the low 24 bits and drops the flag
				// byte. A raw 0x80000E10 on a little-endian host gives 0xE10 = 3600 seconds, one
				// hour, while bFlags reads 0x80 and Overload is true.
				get { return TimeSpan.FromSeconds((long)(duration.dwDuration & 16777215u)); }
			}

			/// <summary>
			/// All five levels go through DecodeLevel, so a raw 0 reads as NaN rather than -10.
			/// </summary>
			public float LAeq
			{
				get { return DecodeLevel(wLAeq); }
			}

			public float LCPeak
			{
				get { return DecodeLevel(wLCPeak); }
			}

			public float LAFMax
			{
				get { return DecodeLevel(wLAFMax); }
			}

			public float L10
			{
				get { return DecodeLevel(wL10); }
			}

			public float L90
			{
				get { return DecodeLevel(wL90); }
			}

			public bool Overload
			{
				// Any non-zero flag byte counts as overload; Store copies the raw byte into the
				// Flags column, and ASMeasurement treats any non-zero byte the same way.
				get { return (duration.flags.bFlags != 0); }
			}
		}


		/// <summary>
		/// Structure of the instrument security system for logging calibration data.
		/// </summary>
		/// <remarks>
		/// PackAttribute sets value according the microchip C18 structure alignment.
		/// </remarks>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ASCalibrationRecord
		{
			/// <summary>
			/// Date and time when calibration was stored in UTC time
			/// </summary>
			uint dwTime;

			// <summary>
			/// Calibration level
			/// </summary>
			ushort wLevel;
			/// <summary>
			/// Calibration offset
			/// </summary>
			ushort wOffset;

			/// <summary>
			/// Instrument temperature
			/// </summary>
			byte wTemperature;

			public DateTime Time
			{
				get { return new DateTime(1970, 1, 1).AddSeconds(dwTime); }
			}

			/// <summary>
			/// Relabels the decoded time as UTC without changing its ticks; Store writes this value
			/// and ASCalibration.CheckEqual compares against it.
			/// </summary>
			public DateTime TimeUtc
			{
				get { return DateTime.SpecifyKind(Time, DateTimeKind.Utc); }
			}

			public float Level
			{
				// Uses the same decoding as the measurement levels, so a raw 9400 gives 84.0 and a
				// raw 0 gives NaN.
				get { return DecodeLevel(wLevel); }
			}

			public float Offset
			{
				// Thousandths with an offset of 20: raw 20500 gives 20.5 - 20 = 0.5, and raw 0
				// gives -20.
				get { return wOffset / 1000f - 20f; }
			}

			public float Temperature
			{
				// The byte is shifted by 200 - 273 = -73 in integer arithmetic, so raw 100 gives
				// 27 and the byte range maps onto -73 through 182.
				get { return wTemperature + 200 - 273; }
			}
		}

		/// <summary>
		/// Cast straight from the record's 16-bit shutdown word and written back to the database as
		/// that same number.
		/// </summary>
		[Flags]
		public enum ShutdownReason : ushort
		{
			Nothing = 0,
			FSVerifyFailed = 0x8001,
			UserShutdown = 0x8002,
			BatteryFlat = 0x8003,
			AutoSwitchOff = 0x8004,
			NoiseNuisanceConnected = 0x8005,
			NoiseNuisanceDisconnected = 0x8006,
			LanguageChanged = 0x8007,
			DelayShutdown = 0x8008,
			UserRestart = 0x8009
		}

		/// <summary>
		/// Each member is one bit of the record's 16-bit menu-usage word; all 16 bits have a
		/// member, and MenuUsageBooleanString emits one column per member.
		/// </summary>
		[Flags]
		public enum GUI_MenuTYPE : ushort
		{
			TimeWeighting = 0x8000,
			Brightness = 0x4000,
			Integrator = 0x2000,
			VoiceTag = 0x1000,
			StorageRate = 0x0800,
			Language = 0x0400,
			LevelColours = 0x0200,
			SetClock = 0x0100,
			ClearMemory = 0x0080,
			DateTimeFormat = 0x0040,
			FactoryReset = 0x0020,
			TriggerTemplate = 0x0010,
			TriggerDetail = 0x0008,
			Audio = 0x0004,
			RepeatTimer = 0x0002,
			SingleTimer = 0x0001
		}

		/// <summary>
		/// Each member is one bit of the 32-bit view-usage word. There are 31 members and the
		/// 0x00000100 bit has none, so that bit never appears in ViewUsageBooleanString;
		/// declaration order differs from numeric order, as Ln_Page1 shows.
		/// </summary>
		[Flags]
		public enum GUI_ViewTYPE : uint
		{
			General_Page1 = 0x80000000,
			General_Page2 = 0x40000000,
			General_Page3 = 0x20000000,
			General_Page4 = 0x10000000,
			SPL_Page1 = 0x08000000,
			SPL_Page2 = 0x04000000,
			SPL_Page3 = 0x02000000,
			LEQ_Page1 = 0x00800000,
			LEQ_Page2 = 0x00400000,
			LEQ_Page3 = 0x00200000,
			LEQ_Page4 = 0x00100000,
			Octave_Page1 = 0x00080000,
			Octave_Page2 = 0x00040000,
			Octave_Page3 = 0x00020000,
			Octave_Page4 = 0x00010000,
			ThirdOctave_Page1 = 0x00008000,
			ThirdOctave_Page2 = 0x00004000,
			ThirdOctave_Page3 = 0x00002000,
			ThirdOctave_Page4 = 0x00001000,
			ThirdOctave_Page5 = 0x00000800,
			ThirdOctave_Page6 = 0x00000400,
			ThirdOctave_Page7 = 0x00000200,
			Ln_Page1 = 0x01000000,
			Ln_Page2 = 0x00000010,
			Dose_Page1 = 0x00000080,
			Dose_Page2 = 0x00000040,
			Dose_Page3 = 0x00000020,
			NoiseNuisance_Page1 = 0x00000008,
			NoiseNuisance_Page2 = 0x00000004,
			NoiseNuisance_Page3 = 0x00000002,
			NoiseNuisance_Page4 = 0x00000001
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ASShutdownRecord
		{
			/// <summary>
			/// Date and time when shutdown was stored in UTC time
			/// </summary>
			uint dwTime;
			ushort wUptime;
			ushort wShutdown;
			byte wMinTemp;
			byte wMaxTemp;
			ushort wMenuUsage;
			uint dwViewUsage;

			public DateTime Time
			{
				get { return new DateTime(1970, 1, 1).AddSeconds(dwTime); }
			}

			public TimeSpan UpTime
			{
				get
				{
					// The top bit selects the unit: 0x8005 has it set and gives 5 minutes from the
					// low 15 bits, while 90 gives 90 seconds. Either unit therefore tops out at
					// 32767.
					if ((wUptime & 0x8000) == 0x8000)
						return TimeSpan.FromMinutes(wUptime & 0x7fff);
					else
						return TimeSpan.FromSeconds(wUptime);
				}
			}

			public ShutdownReason Reason
			{
				get { return (ShutdownReason)wShutdown; }
			}

			public GUI_MenuTYPE GuiMenuUsage
			{
				get { return (GUI_MenuTYPE)wMenuUsage; }
			}

			public GUI_ViewTYPE GuiViewUsage
			{
				get { return (GUI_ViewTYPE)dwViewUsage; }
			}

			public float MinTemperature
			{
				// Same byte mapping as the calibration temperature: raw 100 gives 27;
				// MaxTemperature below uses it too.
				get { return wMinTemp + 200 - 273; }
			}

			public float MaxTemperature
			{
				get { return wMaxTemp + 200 - 273; }
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ASCapabilitiesChangeRecord
		{
			/// <summary>
			/// Date and time when capabilities was stored in UTC time
			/// </summary>
			uint dwTime;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string instType;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string serial;
			public CapAChunk capabilities;

			public DateTime Time
			{
				get { return new DateTime(1970, 1, 1).AddSeconds(dwTime); }
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ASExceptionRecord
		{
			/// <summary>
			/// Date and time when exception was stored in UTC time
			/// </summary>
			uint dwTime;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
			string message;
			uint address;

			public DateTime Time
			{
				get { return new DateTime(1970, 1, 1).AddSeconds(dwTime); }
			}

			public string Message
			{
				// The 40-character slot is cut at the first null by marshalling; Trim then removes
				// surrounding whitespace before Store writes the text.
				get { return message.Trim(); }
			}

			public string Address
			{
				// Eight uppercase hex digits, so 0x1A2B gives "00001A2B"; Store writes this text,
				// not the number.
				get { return address.ToString("X8"); }
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ASDebugAbnormalPacketRecord
		{
			/// <summary>
			/// Date and time when event was stored in UTC time
			/// </summary>
			uint dwTime;
			ushort wAbnormalCount;

			public DateTime Time
			{
				get { return new DateTime(1970, 1, 1).AddSeconds(dwTime); }
			}

			public int AbnormalPacketCount
			{
				get { return wAbnormalCount; }
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ASFirmwareUpdateRecord
		{
			/// <summary>
			/// Read takes ToVersion_Application from this log entry for updatedHeader, and Store
			/// writes its Time and that version as text.
			/// </summary>
			public SLM.FirmwareUpdateLog update;
		}

		/// <summary>
		/// Database-side measurement row. Identity is Time plus Duration: Equals, GetHashCode and
		/// the duplicate filtering in LoadMeasurements ignore the levels, and CheckEqual matches a
		/// raw record on those same two values.
		/// </summary>
		public struct ASMeasurement
		{
			/// <summary>
			/// Raw flag byte from the database or the record; it is only exposed as zero or
			/// non-zero, through Overload.
			/// </summary>
			byte flags;

			/// <summary>
			/// Key-only form used by the quick load: levels stay 0 and flags clear, which is all a
			/// duplicate check needs.
			/// </summary>
			public ASMeasurement(DateTime time, int duration)
			{
				Time = time;
				Duration = TimeSpan.FromSeconds(duration);
				LAeq = 0;
				LCPeak = 0;
				LAFMax = 0;
				L10 = 0;
				L90 = 0;
				flags = 0;
			}

			/// <summary>
			/// Levels are rounded to two decimals, so 84.567 becomes 84.57; duration is taken as
			/// whole seconds.
			/// </summary>
			public ASMeasurement(DateTime time, int duration, float laeq, float lcpeak, float lafmax, float l10, float l90, byte flags)
			{
				Time = time;
				Duration = TimeSpan.FromSeconds(duration);
				LAeq = (float)Math.Round(laeq, 2);
				LCPeak = (float)Math.Round(lcpeak, 2);
				LAFMax = (float)Math.Round(lafmax, 2);
				L10 = (float)Math.Round(l10, 2);
				L90 = (float)Math.Round(l90, 2);
				this.flags = flags;
			}

			public DateTime Time
			{
				get;
				set;
			}

			public TimeSpan Duration
			{
				get;
				set;
			}

			public float LAeq
			{
				get;
				set;
			}

			public float LCPeak
			{
				get;
				set;
			}

			public float LAFMax
			{
				get;
				set;
			}

			public float L10
			{
				get;
				set;
			}

			public float L90
			{
				get;
				set;
			}

			public bool Overload
			{
				get { return flags != 0; }
				// Setting true stores 128, while setting false leaves an existing non-zero byte as
				// it is, so Overload cannot be cleared through this setter.
				set { if (value) flags = 128; }
			}

			public DateTime TimeLocal
			{
				// ToLocalTime converts a Utc or Unspecified time as if it were UTC, and returns a
				// Local time unchanged.
				get { return Time.ToLocalTime(); }
			}

			public bool CheckEqual(ASMeasurementRecord meas)
			{
				// DateTime equality compares ticks only, so the Utc label from TimeUtc does not
				// affect the match; the stored start time and the decoded record time must hold
				// the same clock value, and the duration the same whole seconds.
				return Time == meas.TimeUtc && Duration == meas.Duration;
			}

			/// <summary>
			/// Matches on Time and Duration only, in step with GetHashCode, so List.Contains and
			/// FindIndex treat rows with equal keys as the same measurement.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj == null || !(obj is ASMeasurement))
					return false;
				else
					return (Time.Equals(((ASMeasurement)obj).Time) && Duration.Equals(((ASMeasurement)obj).Duration));
			}

			public override int GetHashCode()
			{
				// unchecked lets the multiply-add wrap on overflow instead of throwing.
				unchecked
				{
					//http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-an-overridden-system-object-gethashcode
					int hash = 17;
					hash = hash * 23 + Time.GetHashCode();
					hash = hash * 23 + Duration.GetHashCode();
					return hash;
				}
			}
		}

		/// <summary>
		/// Database-side calibration row with Time as its only identity; the full constructor
		/// rounds Level to one decimal and Offset to two, so 94.04 gives 94.0.
		/// </summary>
		public struct ASCalibration
		{
			public ASCalibration(DateTime time)
			{
				Time = time;
				Level = 0;
				Offset = 0;
			}

			public ASCalibration(DateTime time, float level, float offset)
			{
				Time = time;
				Level = (float)Math.Round(level, 1);
				Offset = (float)Math.Round(offset, 2);
			}

			public DateTime Time
			{
				get;
				set;
			}

			public float Level
			{
				get;
				set;
			}

			public float Offset
			{
				get;
				set;
			}

			public DateTime TimeLocal
			{
				get { return Time.ToLocalTime(); }
			}

			public bool CheckEqual(ASCalibrationRecord cal)
			{
				// Compares against the relabelled record time; as with measurements, only the tick
				// value matters.
				return Time == cal.TimeUtc;
			}

			public override bool Equals(object obj)
			{
				if (obj == null || !(obj is ASCalibration))
					return false;
				else
					return (Time.Equals(((ASCalibration)obj).Time));
			}

			public override int GetHashCode()
			{
				unchecked
				{
					//http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-an-overridden-system-object-gethashcode
					int hash = 17;
					hash = hash * 23 + Time.GetHashCode();
					return hash;
				}
			}
		}

		/// <summary>
		/// Database-side shutdown row keyed by Time alone; the full constructor takes UpTime in
		/// seconds, which is how Store writes it.
		/// </summary>
		public struct ASShutdown
		{
			public DateTime Time
			{
				get;
				set;
			}

			public TimeSpan UpTime
			{
				get;
				set;
			}

			public ShutdownReason Reason
			{
				get;
				set;
			}

			public GUI_MenuTYPE MenuUsage
			{
				get;
				set;
			}

			public GUI_ViewTYPE ViewUsage
			{
				get;
				set;
			}

			public float MinTemp
			{
				get;
				set;
			}

			public float MaxTemp
			{
				get;
				set;
			}

			public ASShutdown(DateTime time)
			{
				Time = time;
				UpTime = TimeSpan.Zero;
				Reason = ShutdownReason.Nothing;
				MenuUsage = 0;
				ViewUsage = 0;
				MinTemp = 0;
				MaxTemp = 0;
			}

			/// <summary>
			/// upTime is whole seconds, so a record that stored 5 minutes comes back as 300
			/// seconds; reason, menu and view are cast back to their enums.
			/// </summary>
			public ASShutdown(DateTime time, int upTime, int reason, float minTemp, float maxTemp, int menu, int view)
			{
				Time = time;
				UpTime = TimeSpan.FromSeconds(upTime);
				Reason = (ShutdownReason)reason;
				MinTemp = (float)Math.Round(minTemp, 1);
				MaxTemp = (float)Math.Round(maxTemp, 1);
				MenuUsage = (GUI_MenuTYPE)menu;
				ViewUsage = (GUI_ViewTYPE)view;
			}

			public bool CheckEqual(ASShutdownRecord shut)
			{
				// Compares with the record's Unspecified time; shutdown rows have no UsesUtc
				// column, so no relabelling takes place.
				return Time == shut.Time;
			}

			public override bool Equals(object obj)
			{
				if (obj == null || !(obj is ASShutdown))
					return false;
				else
					return (Time.Equals(((ASShutdown)obj).Time));
			}

			public override int GetHashCode()
			{
				unchecked
				{
					//http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-an-overridden-system-object-gethashcode
					int hash = 17;
					hash = hash * 23 + Time.GetHashCode();
					return hash;
				}
			}

			/// <summary>
			/// Builds a 0/1 list with a comma after each entry, one entry per GUI_MenuTYPE member
			/// in Enum.GetValues order, which is ascending by value: SingleTimer first,
			/// TimeWeighting last. A MenuUsage of 0x0005 gives "1,0,1," followed by thirteen "0,"
			/// entries.
			/// </summary>
			internal string MenuUsageBooleanString()
			{
				StringBuilder sb = new StringBuilder();

				foreach (GUI_MenuTYPE v in Enum.GetValues(typeof(GUI_MenuTYPE)))
					TestUsageValue(sb, v);

				return sb.ToString();
			}

			private void TestUsageValue(StringBuilder sb, GUI_MenuTYPE value)
			{
				// Each member holds a single bit, so this mask test is a plain check of that bit.
				if ((MenuUsage & value) == value)
					sb.Append("1,");
				else
					sb.Append("0,");
			}

			private void TestUsageValue(StringBuilder sb, GUI_ViewTYPE value)
			{
				if ((ViewUsage & value) == value)
					sb.Append("1,");
				else
					sb.Append("0,");
			}

			/// <summary>
			/// Same format over the 31 view members, from NoiseNuisance_Page4 at bit 0 up to
			/// General_Page1 at bit 31, so the unnamed 0x100 bit is never reported.
			/// </summary>
			internal string ViewUsageBooleanString()
			{
				StringBuilder sb = new StringBuilder();

				foreach (GUI_ViewTYPE v in Enum.GetValues(typeof(GUI_ViewTYPE)))
					TestUsageValue(sb, v);

				return sb.ToString();
			}
		}

		/// <summary>
		/// Holds the capabilities either as a marshalled CapAChunk, from a full database load, or
		/// as raw bytes, for Import; no constructor fills both. JSON serialization skips the struct
		/// form, so serialized data carries only CapabilitiesBytes.
		/// </summary>
		public struct ASCapabilitiesChange
		{
			public DateTime Time
			{
				get;
				set;
			}

			public string Serial
			{
				get;
				set;
			}

			public string Type
			{
				get;
				set;
			}

			[Newtonsoft.Json.JsonIgnore]
			public CapAChunk Capabilities
			{
				get;
				set;
			}

			public byte[] CapabilitiesBytes
			{
				get;
				set;
			}

			public ASCapabilitiesChange(DateTime time)
			{
				Time = time;
				Serial = null;
				Type = null;
				Capabilities = null;
				CapabilitiesBytes = null;
			}

			public ASCapabilitiesChange(DateTime time, string serial, string type, CapAChunk capa)
			{
				Time = time;
				Serial = serial;
				Type = type;
				Capabilities = capa;
				CapabilitiesBytes = null;
			}

			public ASCapabilitiesChange(DateTime time, string serial, string type, byte[] capa)
			{
				Time = time;
				Serial = serial;
				Type = type;
				Capabilities = null;
				CapabilitiesBytes = capa;
			}

			/// <summary>
			/// Time alone decides the match; serial, type and capabilities are not compared.
			/// </summary>
			public bool CheckEqual(ASCapabilitiesChangeRecord capa)
			{
				return Time == capa.Time;
			}

			public override bool Equals(object obj)
			{
				if (obj == null || !(obj is ASCapabilitiesChange))
					return false;
				else
					return (Time.Equals(((ASCapabilitiesChange)obj).Time));
			}

			public override int GetHashCode()
			{
				unchecked
				{
					//http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-an-overridden-system-object-gethashcode
					int hash = 17;
					hash = hash * 23 + Time.GetHashCode();
					return hash;
				}
			}


		}

		/// <summary>
		/// Read-only row keyed by time. The key-only constructor uses version 0.0, and the string
		/// constructor throws if the text is not a valid version.
		/// </summary>
		public struct ASFirmwareUpdate
		{
			DateTime time;
			Version version;

			public ASFirmwareUpdate(DateTime time)
			{
				this.time = time;
				this.version = new Version();
			}

			public ASFirmwareUpdate(DateTime time, string version)
			{
				this.time = time;
				this.version = new Version(version);
			}

			public DateTime Time
			{
				get { return time; }
			}

			public Version Version
			{
				get { return version; }
			}

			public bool CheckEqual(ASFirmwareUpdateRecord fw)
			{
				return Time == fw.update.Time;
			}

			public override bool Equals(object obj)
			{
				if (obj == null || !(obj is ASFirmwareUpdate))
					return false;
				else
					return (Time.Equals(((ASFirmwareUpdate)obj).Time));
			}

			public override int GetHashCode()
			{
				unchecked
				{
					//http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-an-overridden-system-object-gethashcode
					int hash = 17;
					hash = hash * 23 + time.GetHashCode();
					return hash;
				}
			}
		}

		/// <summary>
		/// Read-only row keyed by time; the key-only constructor sets the count to 0.
		/// </summary>
		public struct ASDebugAbnormalPacket
		{
			DateTime time;
			int abnormalCount;

			public ASDebugAbnormalPacket(DateTime time)
			{
				this.time = time;
				this.abnormalCount = 0;
			}

			public ASDebugAbnormalPacket(DateTime time, int abnormalCount)
			{
				this.time = time;
				this.abnormalCount = abnormalCount;
			}

			public DateTime Time
			{
				get { return time; }
			}

			public int Count
			{
				get { return abnormalCount; }
			}

			public bool CheckEqual(ASDebugAbnormalPacketRecord fw)
			{
				return Time == fw.Time;
			}

			public override bool Equals(object obj)
			{
				if (obj == null || !(obj is ASDebugAbnormalPacket))
					return false;
				else
					return (Time.Equals(((ASDebugAbnormalPacket)obj).Time));
			}

			public override int GetHashCode()
			{
				unchecked
				{
					//http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-an-overridden-system-object-gethashcode
					int hash = 17;
					hash = hash * 23 + time.GetHashCode();
					return hash;
				}
			}
		}

		/// <summary>
		/// Address and Message hold the text forms produced by ASExceptionRecord; the key-only
		/// constructor leaves both empty.
		/// </summary>
		public struct ASException
		{
			public DateTime Time
			{
				get;
				set;
			}

			public string Address
			{
				get;
				set;
			}

			public string Message
			{
				get;
				set;
			}

			public ASException(DateTime time)
			{
				Time = time;
				Address = "";
				Message = "";
			}

			public ASException(DateTime time, string message, string address)
			{
				Time = time;
				Message = message;
				Address = address;
			}

			public bool CheckEqual(ASExceptionRecord fw)
			{
				return Time == fw.Time;
			}

			public override bool Equals(object obj)
			{
				if (obj == null || !(obj is ASException))
					return false;
				else
					return (Time.Equals(((ASException)obj).Time));
			}

			public override int GetHashCode()
			{
				unchecked
				{
					//http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-an-overridden-system-object-gethashcode
					int hash = 17;
					hash = hash * 23 + Time.GetHashCode();
					return hash;
				}
			}
		}

		/// <summary>
		/// Plain carrier for Import: each property goes unchecked into a new Instrument row, and
		/// CpuId is the key that decides whether a row already exists.
		/// </summary>
		public struct ASInstrument
		{
			public int Id
			{
				get;
				set;
			}

			public string Serial
			{
				get;
				set;
			}

			public string Type
			{
				get;
				set;
			}

			public string CpuId
			{
				get;
				set;
			}

			public string OriginalSerial
			{
				get;
				set;
			}

			public string OriginalType
			{
				get;
				set;
			}

			public DateTime CreationDate
			{
				get;
				set;
			}

			public string BoardRevision
			{
				get;
				set;
			}

			public string Version
			{
				get;
				set;
			}

			public byte[] Capabilities
			{
				get;
				set;
			}

			public DateTime Start
			{
				get;
				set;
			}

			public DateTime End
			{
				get;
				set;
			}
		}

		Core core;
		string fileName;
		/// <summary>
		/// Whole dump copied into memory by Read; all parsing then seeks within this array instead
		/// of the file.
		/// </summary>
		byte[] buffer;
		/// <summary>
		/// originalHeader keeps the header as read and supplies the CPU key and the Original*
		/// columns. updatedHeader starts as a copy and then takes the newest serial, type,
		/// capabilities and firmware version from the change records in the system area.
		/// </summary>
		AuditStoreHeader originalHeader;
		AuditStoreHeader updatedHeader;
		List<ASMeasurementRecord> measurements;
		List<ASCalibrationRecord> calibrations;
		List<ASShutdownRecord> shutdowns;
		List<ASCapabilitiesChangeRecord> capabilitiesChange;
		List<ASFirmwareUpdateRecord> firmwareUpdate;
		List<ASDebugAbnormalPacketRecord> abnormalPackets;
		List<ASExceptionRecord> exceptions;

		/// <summary>
		/// Set only after Read finishes parsing; it makes a second Read return at once and lets
		/// Store proceed.
		/// </summary>
		bool dataLoaded;
		long fileSize;
		/// <summary>
		/// Number of circular blocks after the system area, and also the modulus that maps a
		/// block's sequence number to its physical slot.
		/// </summary>
		int mainBlockCount;
		/// <summary>
		/// Type byte in front of each record. The system area accepts only 0xf0, 0xf4 and 0xf5, and
		/// the circular blocks accept only 0xf1 to 0xf3, 0xf6 and 0xf7.
		/// </summary>
		const int AUDITSTORE_HEADER = 0xf0;
		const int AUDITSTORE_MEASUREMENT = 0xf1;
		const int AUDITSTORE_CALIBRATION = 0xf2;
		const int AUDITSTORE_SHUTDOWN = 0xf3;
		const int AUDITSTORE_CAPACHANGE = 0xf4;
		const int AUDITSTORE_FIRMWAREUPDATE = 0xf5;
		const int AUDITSTORE_DEBUG_ABNORMAL = 0xf6;
		const int AUDITSTORE_EXCEPTION = 0xf7;
		const int AUDITSTORE_BLOCKSIZE = 0x10000;
		/// <summary>
		/// Start of a block's second half: an end marker found in the first half makes Read
		/// continue from this offset.
		/// </summary>
		const int AUDITSTORE_LOGICAL_BLOCKSIZE = 0x8000;
		const int AUDITSTORE_SYSTEM_SIZE = 0x10000;
		/// <summary>
		/// Passed as raw FileOptions bits to open the file without OS caching; such reads have to
		/// come in sector-sized pieces, which is why Read steps by 512 bytes.
		/// </summary>
		const FileOptions FILE_FLAG_NO_BUFFERING = (FileOptions)0x20000000;

		/// <summary>
		/// Only records the path and works out the block count; no data is read until Read. A
		/// missing file throws IOException before any field is set.
		/// </summary>
		public AuditStore(string fileName, Core core)
		{
			FileInfo fileInfo = new FileInfo(fileName);
			if (!fileInfo.Exists)
				throw new IOException();

			this.core = core;
			this.fileName = fileName;

			measurements = new List<ASMeasurementRecord>();
			calibrations = new List<ASCalibrationRecord>();
			shutdowns = new List<ASShutdownRecord>();
			capabilitiesChange = new List<ASCapabilitiesChangeRecord>();
			firmwareUpdate = new List<ASFirmwareUpdateRecord>();
			abnormalPackets = new List<ASDebugAbnormalPacketRecord>();
			exceptions = new List<ASExceptionRecord>();
			dataLoaded = false;

			fileSize = fileInfo.Length;
			// The first 0x10000 bytes are the system area. A 0x50000-byte file gives (0x50000 -
			// 0x10000) / 0x10000 = 4 blocks, and a file no larger than the system area gives 0 or
			// less, so Read parses no blocks.
			mainBlockCount = (int)((fileSize - AUDITSTORE_SYSTEM_SIZE) / AUDITSTORE_BLOCKSIZE);
		}

		/// <summary>
		/// Reads out configuration and measurements in the instrument security system.
		/// </summary>
		public async Task Read()
		{
			// A completed Read is cached, so the order of calls is constructor, Read, then Store.
			if (dataLoaded)
				return;

			originalHeader = new AuditStoreHeader();
			updatedHeader = new AuditStoreHeader();

			measurements.Clear();
			calibrations.Clear();
			shutdowns.Clear();
			capabilitiesChange.Clear();
			firmwareUpdate.Clear();
			abnormalPackets.Clear();

			dataLoaded = false;

			using FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 512, FILE_FLAG_NO_BUFFERING);
			// Each call asks for exactly 512 bytes, so fileSize has to be a multiple of 512. The
			// 10 ms pause after each chunk means a 0x50000 file takes 640 chunks and at least 6.4
			// s.
			buffer = new byte[fileSize];
			for (int i = 0; i < fileSize; i += 512)
			{
				await fs.ReadExactlyAsync(buffer, i, 512);
				await Task.Delay(10);
			}

			using BinaryReader reader = new BinaryReader(new MemoryStream(buffer));
			// Read header
			byte recordType = 0;
			// Records in the system area are packed back to back, each a type byte followed by its
			// marshalled struct, and base_pos moves past both. Parsing stops at a 0xff byte, at
			// any type not allowed here, or at the 0x10000 boundary.
			for (uint base_pos = 0; base_pos < AUDITSTORE_SYSTEM_SIZE; )
			{
				reader.BaseStream.Seek(base_pos, SeekOrigin.Begin);
				recordType = reader.ReadByte();

				base_pos++;
				if (recordType == 0xff)
					break;
				if (recordType != AUDITSTORE_HEADER && recordType != AUDITSTORE_FIRMWAREUPDATE && recordType != AUDITSTORE_CAPACHANGE)
					break;

				switch (recordType)
				{
					case AUDITSTORE_HEADER:
						{
							// A later header record replaces an earlier one, so the last header in
							// the area sets both copies.
							AuditStoreHeader hdr = (AuditStoreHeader)ReadStruct(reader, typeof(AuditStoreHeader));
							base_pos += (uint)Marshal.SizeOf(hdr);

							originalHeader = hdr;
							updatedHeader = hdr;
						}
						break;

					case AUDITSTORE_FIRMWAREUPDATE:
						{
							ASFirmwareUpdateRecord fw = (ASFirmwareUpdateRecord)ReadStruct(reader, typeof(ASFirmwareUpdateRecord));
							base_pos += (uint)Marshal.SizeOf(fw);

							firmwareUpdate.Add(fw);
						}
						break;

					case AUDITSTORE_CAPACHANGE:
						{
							ASCapabilitiesChangeRecord capa = (ASCapabilitiesChangeRecord)ReadStruct(reader, typeof(ASCapabilitiesChangeRecord));
							base_pos += (uint)Marshal.SizeOf(capa);

							capabilitiesChange.Add(capa);
						}
						break;
				}
			}

			// The newest capability change, the last in file order, overrides serial, type and
			// capabilities in updatedHeader only; originalHeader keeps the header values.
			if (capabilitiesChange.Count > 0)
			{
				ASCapabilitiesChangeRecord capa = capabilitiesChange[capabilitiesChange.Count - 1];
				updatedHeader.serial = capa.serial;
				updatedHeader.instType = capa.instType;
				updatedHeader.capabilities = capa.capabilities;
			}

			if (firmwareUpdate.Count > 0)
			{
				// The newest firmware update sets the version in the same way; both overrides run
				// only after the whole system area has been parsed.
				ASFirmwareUpdateRecord fw = firmwareUpdate[(firmwareUpdate.Count - 1)];
				updatedHeader.SetFirmwareVersion(fw.update.ToVersion_Application);
			}

			// Get all used circular buffers indices
			List<ushort> blockIndices = new List<ushort>();
			ushort value = 0;
			// Each circular block begins with a 16-bit sequence number. 0xffff ends the scan at
			// the first such block, so blocks after it are not read.
			for (ushort i = 0; i < mainBlockCount; i++)
			{
				reader.BaseStream.Seek((i + 1) * AUDITSTORE_BLOCKSIZE, SeekOrigin.Begin);
				value = reader.ReadUInt16();
				if (value == 0xffff)
					break;

				blockIndices.Add(value);
			}

			// Read logs from oldest to newest
			blockIndices.Sort();
			foreach (ushort blockIndex in blockIndices)
			{
				recordType = 0;
				for (uint base_pos = 2; base_pos < AUDITSTORE_BLOCKSIZE; )
				{
					// The physical slot comes from the sequence number: with 4 blocks, number 6
					// maps to slot 6 % 4 + 1 = 3, offset 0x30000. base_pos starts at 2 to skip the
					// sequence word.
					reader.BaseStream.Seek((((blockIndex % mainBlockCount) + 1) * AUDITSTORE_BLOCKSIZE) + base_pos, SeekOrigin.Begin);
					recordType = reader.ReadByte();

					base_pos++;
					// 0xff or 0xee ends the current half of the block. base_pos has already been
					// incremented, so a marker at 0x0100 moves reading to 0x8000, while a marker
					// at 0x7fff or later ends the block.
					if (recordType == 0xff || recordType == 0xee)
					{
						if (base_pos >= AUDITSTORE_LOGICAL_BLOCKSIZE)
							break;
						else
							base_pos = AUDITSTORE_LOGICAL_BLOCKSIZE;
					}
					else
						if (recordType == AUDITSTORE_MEASUREMENT ||
							recordType == AUDITSTORE_CALIBRATION ||
							recordType == AUDITSTORE_SHUTDOWN ||
							recordType == AUDITSTORE_DEBUG_ABNORMAL ||
							recordType == AUDITSTORE_EXCEPTION)
					{
						// Any type byte outside this set ends the current block without an error,
						// and parsing moves on to the next block.
						switch (recordType)
						{
							case AUDITSTORE_MEASUREMENT:
								{
									ASMeasurementRecord meas = (ASMeasurementRecord)ReadStruct(reader, typeof(ASMeasurementRecord));
									// Each case advances by the struct's marshalled size; that
									// size has to match the packed layout in the dump, or every
									// following record in the block is read from the wrong offset.
									base_pos += (uint)Marshal.SizeOf(meas);

									measurements.Add(meas);
								}
								break;

							case AUDITSTORE_CALIBRATION:
								{
									ASCalibrationRecord calibration = (ASCalibrationRecord)ReadStruct(reader, typeof(ASCalibrationRecord));
									base_pos += (uint)Marshal.SizeOf(calibration);

									calibrations.Add(calibration);
								}
								break;

							case AUDITSTORE_SHUTDOWN:
								{
									ASShutdownRecord shut = (ASShutdownRecord)ReadStruct(reader, typeof(ASShutdownRecord));
									base_pos += (uint)Marshal.SizeOf(shut);

									shutdowns.Add(shut);
								}
								break;

							case AUDITSTORE_DEBUG_ABNORMAL:
								{
									ASDebugAbnormalPacketRecord ab = (ASDebugAbnormalPacketRecord)ReadStruct(reader, typeof(ASDebugAbnormalPacketRecord));
									base_pos += (uint)Marshal.SizeOf(ab);

									abnormalPackets.Add(ab);
								}
								break;

							case AUDITSTORE_EXCEPTION:
								{
									ASExceptionRecord exc = (ASExceptionRecord)ReadStruct(reader, typeof(ASExceptionRecord));
									base_pos += (uint)Marshal.SizeOf(exc);

									exceptions.Add(exc);
								}
								break;
						}
					}
					else
						break;
				}
			}

			// Reached only when the whole dump has been parsed; an exception before this point
			// leaves dataLoaded false, so Read can be called again.
			dataLoaded = true;
		}

		/// <summary>
		/// Reads exactly the marshalled size of the type from the current position; the caller has
		/// already consumed the type byte.
		/// </summary>
		private static object ReadStruct(BinaryReader reader, Type structType)
		{
			int readBytes = Marshal.SizeOf(structType);
			return BytesToStruct(reader.ReadBytes(readBytes), structType);
		}

		/// <summary>
		/// Copies the bytes into unmanaged memory and lets Marshal.PtrToStructure build the struct
		/// from there, applying the Pack and MarshalAs attributes; the memory is released before
		/// returning.
		/// </summary>
		private static object BytesToStruct(byte[] data, Type structType)
		{
			// allocate unmanaged memory to hold our struct
			IntPtr p = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, p, data.Length);

			// create struct object and replace the allocated bytes
			object structObj = Marshal.PtrToStructure(p, structType);

			// free the allocated memory
			Marshal.FreeHGlobal(p);
			return structObj;
		}

		/// <summary>
		/// Reverse of BytesToStruct; used to write CapAChunk values into the Capabilities columns.
		/// </summary>
		protected static byte[] StructToBytes(object structObj)
		{
			int size = Marshal.SizeOf(structObj);

			IntPtr p = Marshal.AllocHGlobal(size);
			Marshal.StructureToPtr(structObj, p, true);

			byte[] bytes = new byte[size];
			Marshal.Copy(p, bytes, 0, size);
			Marshal.FreeHGlobal(p);

			return bytes;
		}

		/// <summary>
		/// Decodes array value to level.
		/// </summary>
		/// <param name="value">Raw value.</param>
		/// <returns>Level in dBA, or <c>float.NaN</c> when <paramref name="value"/> is 0.</returns>
		internal static float DecodeLevel(ushort value)
		{
			// Raw units are hundredths with an offset of 10: 9400 gives 94 - 10 = 84.0, 1 gives
			// -9.99, and 0 gives NaN.
			if (value == 0)
				return float.NaN;

			return ((value / 100f) - 10f);
		}

		/// <summary>
		/// Places all measurements, calibrations data into the secure data storage.
		/// </summary>
		/// <remarks>
		/// Skips records already stored.
		/// </remarks>
		public async Task Store(DateTime? start, DateTime? end, CancellationToken cancellationToken)
		{
			// Store disposes this connection when it finishes.
			DBConnection connection = core.AuditStoreDatabase;

			if (!dataLoaded)
				return;

			// Runs before any record insert because every row needs the instrument ID; a database
			// error here throws instead of being swallowed.
			int instrumentId = await StoreInstrument(connection, start, end);

			// Key-only loads of the rows already stored for this instrument, each deduplicated by
			// its identity and kept in the order the database returns them.
			var existingMeasurements = await LoadMeasurements(connection, instrumentId, true, null, null);
			var existingCalibrations = await LoadCalibrations(connection, instrumentId, true, null, null);
			var existingShutdowns = await LoadShutdowns(connection, instrumentId, true);
			var existingCapaChange = await LoadCapabilitiesChange(connection, instrumentId, true);
			var existingFirmwareUpd = await LoadFirmwareUpdates(connection, instrumentId, true);
			var existingAbPkt = await LoadAbnormalPackets(connection, instrumentId, true);
			var existingException = await LoadExceptions(connection, instrumentId, true);

			// Process measurements storage
			int offset = 0;
			// Each record kind has its own try block: a DBException ends only that kind's inserts,
			// the connection is closed, and the next kind still runs.
			try
			{
				await connection.Open();

				for (int i = 0; i < measurements.Count; i++)
				{
					ASMeasurementRecord meas = measurements[i];

					// Cancellation stops this loop; each later section checks the same token, so
					// it stops at its first record as well.
					if (cancellationToken.IsCancellationRequested)
						break;

					int index = existingMeasurements.FindIndex(offset, (_) => { return _.CheckEqual(meas); });
					if (index < 0)
					{
						// UsesUtc True makes the loaders label StartTime as UTC; the Flags column
						// gets the raw flag byte, not only 0 or 128.
						DBCommand cmd = new DBCommand("INSERT INTO Measurement (Instrument, StartTime, Duration, LAeq, LCPeak, LAFMax, L10, L90, Flags, UsesUtc) VALUES (@Instrument, @StartTime, @Duration, @LAeq, @LCPeak, @LAFMax, @L10, @L90, @Flags, True)");
						cmd.AddParameter("@Instrument", instrumentId);
						cmd.AddParameter("@StartTime", meas.TimeUtc);
						cmd.AddParameter("@Duration", (int)meas.Duration.TotalSeconds);
						cmd.AddParameter("@LAeq", meas.LAeq);
						cmd.AddParameter("@LCPeak", meas.LCPeak);
						cmd.AddParameter("@LAFMax", meas.LAFMax);
						cmd.AddParameter("@L10", meas.L10);
						cmd.AddParameter("@L90", meas.L90);
						cmd.AddParameter("@Flags", meas.duration.flags.bFlags);

						await connection.Execute(cmd, null);
					}
					else
						offset = index;
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }

			// Process calibration storage
			offset = 0;
			try
			{
				await connection.Open();

				for (int i = 0; i < calibrations.Count; i++)
				{
					ASCalibrationRecord cal = calibrations[i];

					if (cancellationToken.IsCancellationRequested)
						break;

					int index = existingCalibrations.FindIndex(offset, (_) => { return _.CheckEqual(cal); });
					if (index < 0)
					{
						DBCommand cmd = new DBCommand("INSERT INTO Calibration (Instrument, [Time], Level, Offset, Temperature, UsesUtc) VALUES (@Instrument, @Time, @Level, @Offset, @Temp, True)");
						cmd.AddParameter("@Instrument", instrumentId);
						cmd.AddParameter("@Time", cal.TimeUtc);
						cmd.AddParameter("@Level", cal.Level);
						cmd.AddParameter("@Offset", cal.Offset);
						cmd.AddParameter("@Temp", cal.Temperature);

						await connection.Execute(cmd, null);
					}
					else
						offset = index;
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }

			// Shutdowns and the later kinds are written with their Unspecified decoded time and no
			// UsesUtc column.
			offset = 0;
			try
			{
				await connection.Open();

				for (int i = 0; i < shutdowns.Count; i++)
				{
					ASShutdownRecord sd = shutdowns[i];

					if (cancellationToken.IsCancellationRequested)
						break;

					int index = existingShutdowns.FindIndex(offset, (_) => { return _.CheckEqual(sd); });
					if (index < 0)
					{
						DBCommand cmd = new DBCommand("INSERT INTO [Shutdown] (Instrument, [Time], UpTime, Reason, MinTemp, MaxTemp, MenuUsage, ViewUsage) VALUES (@Instrument, @Time, @UpTime, @Reason, @MinTemp, @MaxTemp, @MenuUsage, @ViewUsage)");
						cmd.AddParameter("@Instrument", instrumentId);
						cmd.AddParameter("@Time", sd.Time);
						cmd.AddParameter("@UpTime", (int)sd.UpTime.TotalSeconds);
						// Stores the raw 16-bit shutdown code; LoadShutdowns casts it back to
						// ShutdownReason.
						cmd.AddParameter("@Reason", (ushort)sd.Reason);
						cmd.AddParameter("@MinTemp", sd.MinTemperature);
						cmd.AddParameter("@MaxTemp", sd.MaxTemperature);
						cmd.AddParameter("@MenuUsage", (ushort)sd.GuiMenuUsage);
						cmd.AddParameter("@ViewUsage", (uint)sd.GuiViewUsage);

						await connection.Execute(cmd, null);
					}
					else
						offset = index;
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }

			offset = 0;
			try
			{
				await connection.Open();

				for (int i = 0; i < capabilitiesChange.Count; i++)
				{
					ASCapabilitiesChangeRecord capa = capabilitiesChange[i];

					if (cancellationToken.IsCancellationRequested)
						break;

					int index = existingCapaChange.FindIndex(offset, (_) => { return _.CheckEqual(capa); });
					if (index < 0)
					{
						DBCommand cmd = new DBCommand("INSERT INTO CapabilitiesChange (Instrument, [Time], Serial, Type, Capabilities) VALUES (@Instrument, @Time, @Serial, @Type, @Capabilities)");
						cmd.AddParameter("@Instrument", instrumentId);
						cmd.AddParameter("@Time", capa.Time);
						cmd.AddParameter("@Serial", capa.serial);
						cmd.AddParameter("@Type", capa.instType);
						// Capabilities go in as the marshalled bytes of the record's CapAChunk,
						// the same form LoadCapabilitiesChange turns back into the struct.
						cmd.AddParameter("@Capabilities", StructToBytes(capa.capabilities));

						await connection.Execute(cmd, null);
					}
					else
						offset = index;
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }

			offset = 0;
			try
			{
				await connection.Open();

				for (int i = 0; i < firmwareUpdate.Count; i++)
				{
					ASFirmwareUpdateRecord fw = firmwareUpdate[i];

					if (cancellationToken.IsCancellationRequested)
						break;

					int index = existingFirmwareUpd.FindIndex(offset, (_) => { return _.CheckEqual(fw); });
					if (index < 0)
					{
						DBCommand cmd = new DBCommand("INSERT INTO FirmwareUpdate (Instrument, [Time], Version) VALUES (@Instrument, @Time, @Version)");
						cmd.AddParameter("@Instrument", instrumentId);
						cmd.AddParameter("@Time", fw.update.Time);
						// The application version is stored as text, which ASFirmwareUpdate parses
						// back with new Version.
						cmd.AddParameter("@Version", fw.update.ToVersion_Application.ToString());

						await connection.Execute(cmd, null);
					}
					else
						offset = index;
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }

			offset = 0;
			try
			{
				await connection.Open();

				for (int i = 0; i < abnormalPackets.Count; i++)
				{
					ASDebugAbnormalPacketRecord ab = abnormalPackets[i];

					if (cancellationToken.IsCancellationRequested)
						break;

					int index = existingAbPkt.FindIndex(offset, (_) => { return _.CheckEqual(ab); });
					if (index < 0)
					{
						DBCommand cmd = new DBCommand("INSERT INTO DebugAbnormalPacket (Instrument, [Time], Count) VALUES (@Instrument, @Time, @Count)");
						cmd.AddParameter("@Instrument", instrumentId);
						cmd.AddParameter("@Time", ab.Time);
						// Count is passed as text, so the conversion to the column's type is left
						// to the database.
						cmd.AddParameter("@Count", ab.AbnormalPacketCount.ToString());

						await connection.Execute(cmd, null);
					}
					else
						offset = index;
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }

			offset = 0;
			try
			{
				await connection.Open();

				for (int i = 0; i < exceptions.Count; i++)
				{
					ASExceptionRecord ex = exceptions[i];

					if (cancellationToken.IsCancellationRequested)
						break;

					int index = existingException.FindIndex(offset, (_) => { return _.CheckEqual(ex); });
					if (index < 0)
					{
						DBCommand cmd = new DBCommand("INSERT INTO Exception (Instrument, [Time], Address, Message) VALUES (@Instrument, @Time, @Address, @Message)");
						cmd.AddParameter("@Instrument", instrumentId);
						cmd.AddParameter("@Time", ex.Time);
						cmd.AddParameter("@Address", ex.Address);
						cmd.AddParameter("@Message", ex.Message);

						await connection.Execute(cmd, null);
					}
					else
						offset = index;
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }

			// The connection is disposed only here, after all sections have run or been cancelled.
			connection.Dispose();
		}

		/// <summary>
		/// Loads measurements and calibration records from external instrument.
		/// </summary>
		public static async Task Import(DBConnection connection, ASInstrument instrument, IList<ASCapabilitiesChange> capabilities, IList<ASMeasurement> measurements, IList<ASCalibration> calibrations)
		{
			// Static counterpart of Store for data already converted to AS... values. An existing
			// instrument row is reused unchanged, and capability changes are inserted only
			// together with a new instrument.
			int instrumentId = await StoreInstrument(connection, instrument, capabilities);

			var existingMeasurements = await LoadMeasurements(connection, instrumentId, true, null, null);
			var existingCalibrations = await LoadCalibrations(connection, instrumentId, true, null, null);

			// Process measurements storage
			int offset = 0;
			try
			{
				await connection.Open();

				for (int i = 0; i < measurements.Count; i++)
				{
					ASMeasurement meas = measurements[i];

					// Matches with Equals, which is time and duration for measurements and time
					// alone for calibrations. There is no cancellation token, so every input is
					// processed.
					int index = existingMeasurements.FindIndex(offset, (_) => { return _.Equals(meas); });
					if (index < 0)
					{
						// Unlike Store, the insert leaves out the UsesUtc column.
						DBCommand cmd = new DBCommand("INSERT INTO Measurement (Instrument, StartTime, Duration, LAeq, LCPeak, LAFMax, L10, L90, Flags) VALUES (@Instrument, @StartTime, @Duration, @LAeq, @LCPeak, @LAFMax, @L10, @L90, @Flags)");
						cmd.AddParameter("@Instrument", instrumentId);
						cmd.AddParameter("@StartTime", meas.Time);
						cmd.AddParameter("@Duration", (int)meas.Duration.TotalSeconds);
						cmd.AddParameter("@LAeq", meas.LAeq);
						cmd.AddParameter("@LCPeak", meas.LCPeak);
						cmd.AddParameter("@LAFMax", meas.LAFMax);
						cmd.AddParameter("@L10", meas.L10);
						cmd.AddParameter("@L90", meas.L90);
						// Overload reduces the flag byte to 128 or 0.
						cmd.AddParameter("@Flags", meas.Overload ? 128 : 0);

						await connection.Execute(cmd, null);
					}
					else
						offset = index;
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }

			// Process calibration storage
			offset = 0;
			try
			{
				await connection.Open();

				for (int i = 0; i < calibrations.Count; i++)
				{
					ASCalibration cal = calibrations[i];

					int index = existingCalibrations.FindIndex(offset, (_) => { return _.Equals(cal); });
					if (index < 0)
					{
						// Temperature is written as 0 because ASCalibration carries no
						// temperature.
						DBCommand cmd = new DBCommand("INSERT INTO Calibration (Instrument, [Time], Level, Offset, Temperature) VALUES (@Instrument, @Time, @Level, @Offset, 0)");
						cmd.AddParameter("@Instrument", instrumentId);
						cmd.AddParameter("@Time", cal.Time);
						cmd.AddParameter("@Level", cal.Level);
						cmd.AddParameter("@Offset", cal.Offset);

						await connection.Execute(cmd, null);
					}
					else
						offset = index;
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }
		}

		/// <summary>
		/// Opens and closes the connection itself. quick selects only the key columns and ignores
		/// start and end; the full form adds the BETWEEN range, inclusive at both ends, only when
		/// both bounds are given.
		/// </summary>
		private static async Task<List<ASMeasurement>> LoadMeasurements(DBConnection connection, int instrumentId, bool quick, DateTime? start, DateTime? end)
		{
			List<ASMeasurement> results = new List<ASMeasurement>();

			// On a DBException the rows read so far are returned, so an empty list can mean either
			// no rows or a failed query.
			try
			{
				await connection.Open();

				DBCommand cmd = new DBCommand();
				if (quick == true)
					cmd.CommandText = "SELECT StartTime, Duration, UsesUtc FROM Measurement WHERE Instrument = @Instrument";
				else
				{
					cmd.CommandText = "SELECT StartTime, Duration, LAeq, LCPeak, LAFMax, L10, L90, Flags, UsesUtc FROM Measurement WHERE Instrument = @Instrument";

					if (start.HasValue && end.HasValue)
					{
						cmd.CommandText += " AND [StartTime] BETWEEN @Start AND @End";
						cmd.AddParameter("@Start", start.Value);
						cmd.AddParameter("@End", end.Value);
					}
				}
				cmd.AddParameter("@Instrument", instrumentId);

				using DBReader r = await connection.ExecuteReader(cmd);
				while (r.Read() == true)
				{
					ASMeasurement meas;

					if (quick == true)
					{
						DateTime dt = r.GetDateTime(0);
						bool bUtc = r.GetBool(2);
						// UsesUtc decides the Kind: rows written by Store come back as Utc and all
						// others as Local; SpecifyKind only relabels and does not shift the clock
						// value.
						dt = DateTime.SpecifyKind(dt, bUtc ? DateTimeKind.Utc : DateTimeKind.Local);
						meas = new ASMeasurement(dt, r.GetInt(1));
					}
					else
					{
						DateTime dt = r.GetDateTime(0);
						bool bUtc = r.GetBool(8);
						dt = DateTime.SpecifyKind(dt, bUtc ? DateTimeKind.Utc : DateTimeKind.Local);
						meas = new ASMeasurement(dt, r.GetInt(1), r.GetFloat(2), r.GetFloat(3), r.GetFloat(4), r.GetFloat(5), r.GetFloat(6), r.GetByte(7));
					}

					// Rows with the same time and duration are kept once; Contains scans the whole
					// list, so the cost grows with the square of the row count.
					if (results.Contains(meas) == false)
						results.Add(meas);
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }

			return results;
		}

		/// <summary>
		/// Same pattern as LoadMeasurements, with Time as the only identity, so two rows at the
		/// same time count as one.
		/// </summary>
		private static async Task<List<ASCalibration>> LoadCalibrations(DBConnection connection, int instrumentId, bool quick, DateTime? start, DateTime? end)
		{
			List<ASCalibration> results = new List<ASCalibration>();

			try
			{
				await connection.Open();

				DBCommand cmd = new DBCommand();
				if (quick == true)
					cmd.CommandText = "SELECT [Time], UsesUtc FROM Calibration WHERE Instrument = @Instrument";
				else
				{
					cmd.CommandText = "SELECT [Time], Level, Offset, UsesUtc FROM Calibration WHERE Instrument = @Instrument";

					if (start.HasValue && end.HasValue)
					{
						cmd.CommandText += " AND [Time] BETWEEN @Start AND @End";
						cmd.AddParameter("@Start", start.Value);
						cmd.AddParameter("@End", end.Value);
					}
				}
				cmd.AddParameter("@Instrument", instrumentId);
				using DBReader r = await connection.ExecuteReader(cmd);
				while (r.Read() == true)
				{
					ASCalibration meas;

					if (quick == true)
					{
						DateTime dt = r.GetDateTime(0);
						bool bUtc = r.GetBool(1);
						dt = DateTime.SpecifyKind(dt, bUtc ? DateTimeKind.Utc : DateTimeKind.Local);
						meas = new ASCalibration(dt);
					}
					else
					{
						DateTime dt = r.GetDateTime(0);
						bool bUtc = r.GetBool(3);
						dt = DateTime.SpecifyKind(dt, bUtc ? DateTimeKind.Utc : DateTimeKind.Local);
						meas = new ASCalibration(dt, r.GetFloat(1), r.GetFloat(2));
					}

					if (results.Contains(meas) == false)
						results.Add(meas);
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }

			return results;
		}

		/// <summary>
		/// Shutdown rows have no UsesUtc column, so each time keeps the Kind the reader returns.
		/// </summary>
		private static async Task<List<ASShutdown>> LoadShutdowns(DBConnection connection, int instrumentId, bool quick)
		{
			List<ASShutdown> results = new List<ASShutdown>();

			try
			{
				await connection.Open();

				DBCommand cmd = new DBCommand();
				if (quick == true)
					cmd.CommandText = "SELECT [Time] FROM [Shutdown] WHERE Instrument = @Instrument";
				else
					cmd.CommandText = "SELECT [Time], UpTime, Reason, MinTemp, MaxTemp, MenuUsage, ViewUsage FROM [Shutdown] WHERE Instrument = @Instrument";

				cmd.AddParameter("@Instrument", instrumentId);

				using DBReader r = await connection.ExecuteReader(cmd);
				while (r.Read() == true)
				{
					ASShutdown meas;

					if (quick == true)
						meas = new ASShutdown(r.GetDateTime(0));
					else
						meas = new ASShutdown(r.GetDateTime(0), r.GetInt(1), r.GetInt(2), r.GetFloat(3), r.GetFloat(4), r.GetInt(5), r.GetInt(6));

					if (results.Contains(meas) == false)
						results.Add(meas);
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }

			return results;
		}

		/// <summary>
		/// The full form expects column 3 to hold a byte array, which BytesToStruct turns back into
		/// CapAChunk.
		/// </summary>
		private static async Task<List<ASCapabilitiesChange>> LoadCapabilitiesChange(DBConnection connection, int instrumentId, bool quick)
		{
			List<ASCapabilitiesChange> results = new List<ASCapabilitiesChange>();

			try
			{
				await connection.Open();

				DBCommand cmd = new DBCommand();
				if (quick == true)
					cmd.CommandText = "SELECT [Time] FROM CapabilitiesChange WHERE Instrument = @Instrument";
				else
					cmd.CommandText = "SELECT [Time], Serial, Type, Capabilities FROM CapabilitiesChange WHERE Instrument = @Instrument";

				cmd.AddParameter("@Instrument", instrumentId);

				using DBReader r = await connection.ExecuteReader(cmd);
				while (r.Read() == true)
				{
					ASCapabilitiesChange meas;

					if (quick == true)
						meas = new ASCapabilitiesChange(r.GetDateTime(0));
					else
						meas = new ASCapabilitiesChange(r.GetDateTime(0), r.GetString(1), r.GetString(2), (CapAChunk)BytesToStruct((byte[])r[3], typeof(CapAChunk)));

					if (results.Contains(meas) == false)
						results.Add(meas);
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }

			return results;
		}

		/// <summary>
		/// Keyed by time; the full form parses the stored version text with new Version.
		/// </summary>
		private static async Task<List<ASFirmwareUpdate>> LoadFirmwareUpdates(DBConnection connection, int instrumentId, bool quick)
		{
			List<ASFirmwareUpdate> results = new List<ASFirmwareUpdate>();

			try
			{
				await connection.Open();

				DBCommand cmd = new DBCommand();
				if (quick == true)
					cmd.CommandText = "SELECT [Time] FROM FirmwareUpdate WHERE Instrument = @Instrument";
				else
					cmd.CommandText = "SELECT [Time], Version FROM FirmwareUpdate WHERE Instrument = @Instrument";

				cmd.AddParameter("@Instrument", instrumentId);

				using DBReader r = await connection.ExecuteReader(cmd);
				while (r.Read() == true)
				{
					ASFirmwareUpdate meas;

					if (quick == true)
						meas = new ASFirmwareUpdate(r.GetDateTime(0));
					else
						meas = new ASFirmwareUpdate(r.GetDateTime(0), r.GetString(1));

					if (results.Contains(meas) == false)
						results.Add(meas);
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }

			return results;
		}

		/// <summary>
		/// Keyed by time; the full form reads the stored count as an int.
		/// </summary>
		private static async Task<List<ASDebugAbnormalPacket>> LoadAbnormalPackets(DBConnection connection, int instrumentId, bool quick)
		{
			List<ASDebugAbnormalPacket> results = new List<ASDebugAbnormalPacket>();

			try
			{
				await connection.Open();

				DBCommand cmd = new DBCommand();
				if (quick == true)
					cmd.CommandText = "SELECT [Time] FROM DebugAbnormalPacket WHERE Instrument = @Instrument";
				else
					cmd.CommandText = "SELECT [Time], [Count] FROM DebugAbnormalPacket WHERE Instrument = @Instrument";

				cmd.AddParameter("@Instrument", instrumentId);

				using DBReader r = await connection.ExecuteReader(cmd);
				while (r.Read() == true)
				{
					ASDebugAbnormalPacket meas;

					if (quick == true)
						meas = new ASDebugAbnormalPacket(r.GetDateTime(0));
					else
						meas = new ASDebugAbnormalPacket(r.GetDateTime(0), r.GetInt(1));

					if (results.Contains(meas) == false)
						results.Add(meas);
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }

			return results;
		}

		/// <summary>
		/// Keyed by time; the full form reads Message before Address, matching the constructor's
		/// parameter order.
		/// </summary>
		private static async Task<List<ASException>> LoadExceptions(DBConnection connection, int instrumentId, bool quick)
		{
			List<ASException> results = new List<ASException>();

			try
			{
				await connection.Open();

				DBCommand cmd = new DBCommand();
				if (quick == true)
					cmd.CommandText = "SELECT [Time] FROM Exception WHERE Instrument = @Instrument";
				else
					cmd.CommandText = "SELECT [Time], Message, Address FROM Exception WHERE Instrument = @Instrument";

				cmd.AddParameter("@Instrument", instrumentId);

				using DBReader r = await connection.ExecuteReader(cmd);
				while (r.Read() == true)
				{
					ASException meas;

					if (quick == true)
						meas = new ASException(r.GetDateTime(0));
					else
						meas = new ASException(r.GetDateTime(0), r.GetString(1), r.GetString(2));

					if (results.Contains(meas) == false)
						results.Add(meas);
				}
			}
			catch (DBException) { }
			finally { connection.Close(); }

			return results;
		}

		/// <summary>
		/// Resolves the serial, clamps the range to the instrument's window and returns full rows.
		/// An unknown serial gives ID 0 and no window, so the query runs for instrument 0. The
		/// connection is disposed afterwards.
		/// </summary>
		public static async Task<List<ASMeasurement>> LoadMeasurements(Core core, string serial, DateTime start, DateTime end)
		{
			DBConnection connection = core.AuditStoreDatabase;

			try
			{
				await connection.Open();

				int instrumentId;
				DateTime? limitsStart;
				DateTime? limitsEnd;
				(instrumentId, limitsStart, limitsEnd) = await FindInstrument(serial, connection);
				LimitDates(limitsStart, limitsEnd, ref start, ref end);

				return await LoadMeasurements(connection, instrumentId, false, start, end);
			}
			catch (DBException) { }
			finally
			{
				connection.Close();
				connection.Dispose();
			}

			// Reached only when a DBException was caught.
			return new List<ASMeasurement>();
		}

		/// <summary>
		/// Narrows the caller's range only when both limits exist: with a window of 10:00 to 18:00,
		/// a request of 08:00 to 12:00 becomes 10:00 to 12:00. A request wholly outside the window
		/// can end up with start after end.
		/// </summary>
		private static void LimitDates(DateTime? limitStart, DateTime? limitEnd, ref DateTime start, ref DateTime end)
		{
			if (limitStart.HasValue && limitEnd.HasValue)
			{
				if (start < limitStart.Value)
					start = limitStart.Value;
				if (end > limitEnd.Value)
					end = limitEnd.Value;
			}
		}

		public static async Task<List<ASCalibration>> LoadCalibrations(Core core, string serial, DateTime start, DateTime end)
		{
			DBConnection connection = core.AuditStoreDatabase;

			try
			{
				await connection.Open();

				int instrumentId;
				DateTime? limitsStart;
				DateTime? limitsEnd;
				(instrumentId, limitsStart, limitsEnd) = await FindInstrument(serial, connection);
				LimitDates(limitsStart, limitsEnd, ref start, ref end);

				return await LoadCalibrations(connection, instrumentId, false, start, end);
			}
			catch (DBException) { }
			finally
			{
				connection.Close();
				connection.Dispose();
			}

			return new List<ASCalibration>();
		}

		/// <summary>
		/// Expects an already open connection and reads only the first matching row. With no match
		/// it returns ID 0 and null limits, and a NULL Start or End stays null.
		/// </summary>
		private static async Task<(int, DateTime?, DateTime?)> FindInstrument(string instrument, DBConnection connection)
		{
			int instrumentId = 0;
			DateTime? start = null;
			DateTime? end = null;
			DBCommand cmd = new DBCommand("SELECT ID, Start, [End] FROM Instrument WHERE Serial = @Serial");
			cmd.AddParameter("@Serial", instrument);
			using (DBReader reader = await connection.ExecuteReader(cmd))
			{
				if (reader.Read() == true)
				{
					instrumentId = reader.GetInt(0);
					if (reader.IsNull(1) == false)
						start = reader.GetDateTime(1);
					if (reader.IsNull(2) == false)
						end = reader.GetDateTime(2);
				}
			}

			return (instrumentId, start, end);
		}

		/// <summary>
		/// Lists every stored serial in database order, duplicates included; after a DBException it
		/// returns the serials read so far.
		/// </summary>
		public static async Task<List<string>> LoadInstruments(Core core)
		{
			List<string> instruments = new List<string>();

			DBConnection connection = core.AuditStoreDatabase;

			try
			{
				await connection.Open();

				DBCommand cmd = new DBCommand("SELECT Serial FROM Instrument");
				using (DBReader r = await connection.ExecuteReader(cmd))
				{
					while (r.Read() == true)
					{
						instruments.Add(r.GetString(0));
					}
				}
			}
			catch (DBException) { }
			finally
			{
				connection.Close();
				connection.Dispose();
			}

			return instruments;
		}

		/// <summary>
		/// Finds the instrument by the original header's CPU ID. An existing row gets the current
		/// serial, type and window; a new row also records the original type and serial, creation
		/// date, board revision, firmware version and capabilities.
		/// </summary>
		private async Task<int> StoreInstrument(DBConnection connection, DateTime? start, DateTime? end)
		{
			int instrumentId = 0;

			try
			{
				await connection.Open();

				DBCommand cmd = new DBCommand("SELECT ID FROM Instrument WHERE CPU = @CPU");
				cmd.AddParameter("@CPU", originalHeader.CpuId);
				using (DBReader reader = await connection.ExecuteReader(cmd))
				{
					if (reader.Read() == true)
					{
						instrumentId = reader.GetInt(0);

						cmd = new DBCommand("UPDATE Instrument SET Serial = @Serial, Type = @Type, Start = @Start, [End] = @End WHERE ID = @ID");

						// A missing bound is stored as DateTime.MinValue or MaxValue, so the
						// window always has both ends, and LimitDates and the Check methods then
						// place no limit on that side.
						if (start != null && start.HasValue == true)
							cmd.AddParameter("@Start", start.Value);
						else
							cmd.AddParameter("@Start", DateTime.MinValue);
						if (end != null && end.HasValue == true)
							cmd.AddParameter("@End", end.Value);
						else
							cmd.AddParameter("@End", DateTime.MaxValue);

						cmd.AddParameter("@Serial", updatedHeader.serial);
						cmd.AddParameter("@Type", updatedHeader.instType);
						cmd.AddParameter("@ID", instrumentId);

						await connection.Execute(cmd, null);
					}
					else
					{
						cmd = new DBCommand("INSERT INTO Instrument (Serial, Type, CPU, OriginalType, OriginalSerial, CreationDate, BoardRevision, Version, Capabilities, Start, [End]) VALUES (@Serial, @Type, @CPU, @OriginalType, @OriginalSerial, @CreationDate, @BoardRevision, @Version, @Capabilities, @Start, @End)");

						cmd.AddParameter("@OriginalType", originalHeader.instType);
						cmd.AddParameter("@OriginalSerial", originalHeader.serial);
						cmd.AddParameter("@CPU", originalHeader.CpuId);
						cmd.AddParameter("@CreationDate", originalHeader.CreationDate);
						cmd.AddParameter("@BoardRevision", originalHeader.boardRev);
						// Version comes from the original header, not from the newest
						// firmware-update record.
						cmd.AddParameter("@Version", originalHeader.FirmwareVersion.ToString());
						cmd.AddParameter("@Capabilities", StructToBytes(originalHeader.capabilities));

						if (start != null && start.HasValue)
							cmd.AddParameter("@Start", start.Value);
						else
							cmd.AddParameter("@Start", DateTime.MinValue);
						if (end != null && end.HasValue)
							cmd.AddParameter("@End", end.Value);
						else
							cmd.AddParameter("@End", DateTime.MaxValue);

						cmd.AddParameter("@Serial", updatedHeader.serial);
						cmd.AddParameter("@Type", updatedHeader.instType);

						// If the insert does not report exactly one row, instrumentId stays 0.
						if (await connection.Execute(cmd, null) == 1)
							instrumentId = await connection.GetLastIdentifier(null);
					}
				}
			}
			catch (DBException e)
			{
				// Errors are wrapped and rethrown rather than swallowed, so a failed instrument
				// step stops Store or Import before any record is written.
				throw new Exception("Cannot store instrument", e);
			}
			finally { connection.Close(); }

			return instrumentId;
		}

		/// <summary>
		/// An existing instrument row is left untouched and the capabilities list is ignored; only
		/// a newly inserted instrument gets its capability changes.
		/// </summary>
		private static async Task<int> StoreInstrument(DBConnection connection, ASInstrument instrument, IList<ASCapabilitiesChange> capabilities)
		{
			int instrumentId = 0;

			try
			{
				await connection.Open();

				DBCommand cmd = new DBCommand("SELECT ID FROM Instrument WHERE CPU = @CPU");
				cmd.AddParameter("@CPU", instrument.CpuId);
				using (DBReader reader = await connection.ExecuteReader(cmd))
				{
					if (reader.Read() == true)
					{
						instrumentId = reader.GetInt(0);
					}
					else
					{
						cmd = new DBCommand("INSERT INTO Instrument (Serial, Type, CPU, OriginalType, OriginalSerial, CreationDate, BoardRevision, Version, Capabilities, Start, [End]) VALUES (@Serial, @Type, @CPU, @OriginalType, @OriginalSerial, @CreationDate, @BoardRevision, @Version, @Capabilities, @Start, @End)");

						cmd.AddParameter("@Serial", instrument.Serial);
						cmd.AddParameter("@Type", instrument.Type);
						cmd.AddParameter("@OriginalType", instrument.OriginalType);
						cmd.AddParameter("@OriginalSerial", instrument.OriginalSerial);
						cmd.AddParameter("@CPU", instrument.CpuId);
						cmd.AddParameter("@CreationDate", instrument.CreationDate);
						cmd.AddParameter("@BoardRevision", instrument.BoardRevision);
						cmd.AddParameter("@Version", instrument.Version);
						cmd.AddParameter("@Capabilities", instrument.Capabilities);
						cmd.AddParameter("@Start", instrument.Start);
						cmd.AddParameter("@End", instrument.End);

						if (await connection.Execute(cmd, null) == 1)
							instrumentId = await connection.GetLastIdentifier(null);

						//
						// Add any missing capability changes
						//
						var existingCapaChange = await LoadCapabilitiesChange(connection, instrumentId, true);
						// LoadCapabilitiesChange closes the connection in its finally block, so it
						// has to be opened again before the inserts.
						await connection.Open();

						int offset = 0;
						for (int i = 0; i < capabilities.Count; i++)
						{
							ASCapabilitiesChange capa = capabilities[i];

							// Same forward-only duplicate search as Store, matching capability
							// changes by time through Equals.
							int index = existingCapaChange.FindIndex(offset, (_) => { return _.Equals(capa); });
							if (index < 0)
							{
								DBCommand cmd2 = new DBCommand("INSERT INTO CapabilitiesChange (Instrument, [Time], Serial, Type, Capabilities) VALUES (@Instrument, @Time, @Serial, @Type, @Capabilities)");
								cmd2.AddParameter("@Instrument", instrumentId);
								cmd2.AddParameter("@Time", capa.Time);
								cmd2.AddParameter("@Serial", capa.Serial);
								cmd2.AddParameter("@Type", capa.Type);
								cmd2.AddParameter("@Capabilities", capa.CapabilitiesBytes);

								await connection.Execute(cmd2, null);
							}
							else
								offset = index;
						}
					}
				}
			}
			catch (DBException e)
			{
				throw new Exception("Cannot store instrument", e);
			}
			finally { connection.Close(); }

			return instrumentId;
		}

		/// <summary>
		/// Returns null for an unknown serial, for an instrument without both window bounds, or for
		/// a time outside that window, before any measurement is queried.
		/// </summary>
		public static async Task<ASMeasurement?> CheckMeasurement(Core core, string serial, DateTime time, TimeSpan duration)
		{
			DBConnection connection = core.AuditStoreDatabase;

			try
			{
				await connection.Open();

				int instrumentId;
				DateTime? limitsStart;
				DateTime? limitsEnd;
				(instrumentId, limitsStart, limitsEnd) = await FindInstrument(serial, connection);

				if (instrumentId == 0)
					return null;
				if (limitsStart.HasValue && limitsEnd.HasValue)
				{
					if (time < limitsStart || time > limitsEnd)
						return null;
				}
				else
					return null;

				List<ASMeasurement> measurements = new List<ASMeasurement>();

				// Looks up rows by exact start time; the duration argument only chooses among
				// several rows with that time.
				DBCommand cmd = new DBCommand("SELECT StartTime, Duration, LAeq, LCPeak, LAFMax, L10, L90, Flags, UsesUtc FROM Measurement WHERE Instrument = @Instrument AND StartTime = @StartTime");
				cmd.AddParameter("@Instrument", instrumentId);
				cmd.AddParameter("@StartTime", time);
				using (DBReader r = await connection.ExecuteReader(cmd))
				{
					while (r.Read() == true)
					{
						DateTime dt = r.GetDateTime(0);
						bool bUtc = r.GetBool(8);
						dt = DateTime.SpecifyKind(dt, bUtc ? DateTimeKind.Utc : DateTimeKind.Local);

						measurements.Add(new ASMeasurement(dt, r.GetInt(1), r.GetFloat(2), r.GetFloat(3), r.GetFloat(4), r.GetFloat(5), r.GetFloat(6), r.GetByte(7)));
					}
					if (measurements.Count == 1)
						return measurements[0];
					else
						if (measurements.Count > 1)
					{
						// With several rows, the first row from the second onward whose
						// whole-second duration matches is returned; if none of those match, the
						// first row is returned.
						ASMeasurement? meas = measurements[0];
						for (int i = 1; i < measurements.Count; i++)
						{
							if ((int)measurements[i].Duration.TotalSeconds == (int)duration.TotalSeconds)
							{
								meas = measurements[i];
								break;
							}
						}
						return meas;
					}
					else
						return null;
				}
			}
			catch (DBException) { }
			finally
			{
				connection.Close();
				connection.Dispose();
			}

			// Reached only after a caught DBException.
			return null;
		}

		/// <summary>
		/// Same window rules as CheckMeasurement; when several rows share the time, the first row
		/// read is returned.
		/// </summary>
		public static async Task<ASCalibration?> CheckCalibration(Core core, string serial, DateTime time)
		{
			DBConnection connection = core.AuditStoreDatabase;

			try
			{
				await connection.Open();

				int instrumentId;
				DateTime? limitsStart;
				DateTime? limitsEnd;
				(instrumentId, limitsStart, limitsEnd) = await FindInstrument(serial, connection);

				if (instrumentId == 0)
					return null;
				if (limitsStart.HasValue && limitsEnd.HasValue)
				{
					if (time < limitsStart || time > limitsEnd)
						return null;
				}
				else
					return null;

				List<ASCalibration> calibrations = new List<ASCalibration>();

				DBCommand cmd = new DBCommand("SELECT [Time], Level, Offset, UsesUtc FROM Calibration WHERE Instrument = @Instrument AND [Time] = @Time");
				cmd.AddParameter("@Instrument", instrumentId);
				cmd.AddParameter("@Time", time);
				using (DBReader r = await connection.ExecuteReader(cmd))
				{
					while (r.Read() == true)
					{
						DateTime dt = r.GetDateTime(0);
						bool bUtc = r.GetBool(3);
						dt = DateTime.SpecifyKind(dt, bUtc ? DateTimeKind.Utc : DateTimeKind.Local);
						calibrations.Add(new ASCalibration(dt, r.GetFloat(1), r.GetFloat(2)));
					}
					if (calibrations.Count == 1)
						return calibrations[0];
					else
						if (calibrations.Count > 1)
					{
						return calibrations[0];
					}
					else
						return null;
				}
			}
			catch (DBException) { }
			finally
			{
				connection.Close();
				connection.Dispose();
			}

			return null;
		}

		/// <summary>
		/// Two NaN values count as equal, while a NaN paired with a number does not, because the
		/// difference is NaN. Otherwise values within 0.015 match: 84.01 and 84.02 do, while 84.00
		/// and 84.02 do not.
		/// </summary>
		public static bool AlmostEqual(float a, float b)
		{
			if (float.IsNaN(a) && float.IsNaN(b))
				return true;

			return (Math.Abs(a - b) <= 0.015);
		}
	}
}
