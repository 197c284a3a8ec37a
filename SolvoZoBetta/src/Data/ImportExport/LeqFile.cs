/*
 * Imports a binary LEQ noise file for one instrument. SetupImport stores the instrument number,
 * file path and database connection. DoImport then reads a packed global header and one channel
 * header, and decodes the 16-bit readings that follow into levels and event codes. It stores one
 * time-history measurement plus one marker per coded span. SetupImport must run first, since
 * DoImportInternal uses the fields it fills, and Complete turns true only after every store has
 * finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using SolvoZo.Betta.Database;

namespace SolvoZo.Betta.Data.ImportExport
{
	public class LeqFile : IDataImport
	{
		const string LOGGER_CATEGORY_ERROR = "Error.LeqFile";

		int instrument;
		string fileName;

		public LeqFile()
		{
			// blank constructor
		}

		#region Properties

		public string Name
		{
			get
			{
				return "LEQ";
			}
		}

		public string FileExtension
		{
			get
			{
				return "leq";
			}
		}

		/// <summary>
		/// Always throws NotSupportedException, so callers cannot poll progress for this importer.
		/// </summary>
		public int Progress
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public string Status
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public string[] ImportProperties
		{
			get
			{
				return new string[] { "Instrument", "FileName", "Database" };
			}
		}

		public int CmdLineImportMaxArguments
		{
			get
			{
				// One command-line argument per import property, which makes three.
				return ImportProperties.Length;
			}
		}

		/// <summary>
		/// Set once the file has been read and stored.
		/// </summary>
		public bool Complete { get; private set; }

		#endregion

		/// <summary>
		/// Pack = 1 with sequential layout makes the struct mirror the file's bytes with no
		/// padding, so Marshal.SizeOf gives exactly how many bytes to read for the header.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		private struct GlobalHeader
		{
			public ushort fileId;
			public ushort channelCount;
			public int headerLength;
			public int channelLength;
			public double leqDuration;
			public int leqCount;
			public double time;
			public ushort codesCount;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public ushort[] codeNumbers;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public ushort[] codeTypes;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public CodeNameStruct[] codeNames;
			public ushort groupCodesCount;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public ushort[] groupCodes1;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public ushort[] groupCodes2;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public ushort[] groupCodes3;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 60)]
			public string groupCodesNames;

			/// <summary>
			/// The header time is a count of seconds after 1899-12-30; for example, 86400 gives
			/// 1899-12-31 00:00.
			/// </summary>
			public DateTime Time
			{
				get
				{
					DateTime d = new DateTime(1899, 12, 30);
					return d.AddSeconds(time);
				}
			}
		};

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		private struct ChannelHeader
		{
			public ushort channelId;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
			public string instrumentName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
			public string weighting;
			public short offset;
			public short minLeq;
			public short maxLeq;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			private int[] not_used;
		};

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		private struct CodeNameStruct
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
			public string name;
		};

		#region Methods

		/// <summary>
		/// Instrument may come as an int or a numeric string. A missing or zero instrument, a
		/// missing file name, or a string that does not parse or does not fit an int all end in
		/// ArgumentNullException. Database is not checked here, yet SaveToDatabase opens it, so it
		/// must be supplied before DoImport.
		/// </summary>
		public virtual void SetupImport(IDictionary properties)
		{
			try
			{
				if (properties["Instrument"] is int)
				{
					instrument = (int)properties["Instrument"];
				}
				else if (properties["Instrument"] is string)
				{
					instrument = int.Parse((string)properties["Instrument"]);
				}

				if (properties["FileName"] is string)
				{
					fileName = (string)properties["FileName"];
				}
				if (properties["Database"] is DBConnection)
				{
					connection = (DBConnection)properties["Database"];
				}

				if (instrument == 0 || fileName == null)
				{
					throw new ArgumentNullException("required parameter not set");
				}
			}
			catch (FormatException)
			{
				throw new ArgumentNullException("required parameter not set");
			}
			catch (OverflowException)
			{
				throw new ArgumentNullException("required parameter not set");
			}
		}

		public virtual Task DoImport()
		{
			// Runs the whole read and store on a thread-pool task; the returned task faults if
			// reading or storing throws.
			return Task.Run(DoImportInternal);
		}

		public virtual async Task DoImportInternal()
		{
			BinaryReader reader = new BinaryReader(File.OpenRead(fileName));

			// Reading File Header
			GlobalHeader Header = new GlobalHeader();
			// Each header is read as exactly Marshal.SizeOf bytes, global header first and then
			// channel header, because the readings start right after them.
			byte[] data = reader.ReadBytes(Marshal.SizeOf(Header));
			Header = (GlobalHeader)ReadStruct(data, Header.GetType());
			ChannelHeader channel = new ChannelHeader();
			data = reader.ReadBytes(Marshal.SizeOf(channel));
			channel = (ChannelHeader)ReadStruct(data, channel.GetType());

			// Reading Timehistory
			if (Header.leqCount < 0)
			{
				reader.Close();
				throw new InvalidDataException("invalid Leq count in file header");
			}
			// Caps the reading count at what the rest of the stream can hold. For example, a
			// leqCount of 3600 with 2000 bytes left gives 1000 readings, so a short file does not
			// overrun the array.
			long available = (reader.BaseStream.Length - reader.BaseStream.Position) / sizeof(ushort);
			int count = (int)Math.Min((long)Header.leqCount, Math.Max(0L, available));
			ushort[] measurements = new ushort[count];
			byte currentCode = 0;
			List<Measurement> markers = new List<Measurement>();
			BasicMeasurement marker = new BasicMeasurement();

			// The header time is taken as local time and converted to UTC before any timestamps
			// are built from it.
			DateTime time = DateTime.SpecifyKind(Header.Time, DateTimeKind.Local).ToUniversalTime();

			for (int i = 0; i < count; i++)
			{
				ushort value;
				try
				{
					value = reader.ReadUInt16();
				}
				catch (EndOfStreamException)
				{
					//reached end of the file
					break;
				}

				// The low 11 bits hold the level and bits 11 to 14 hold a code from 0 to 15; bit
				// 15 is dropped. For 0x1A3C the level is 572 and the code is 3.
				ushort leq = (ushort)(value & 0x7FF);
				byte code = (byte)((value & 0x7800) >> 11);

				ushort curr = 0;
				try
				{
					// The channel offset is added to the level and the sum is truncated to 16
					// bits.
					curr = (ushort)(leq + channel.offset);
				}
				catch (OverflowException)
				{
				}

				// A level of 1946 or 1947 is replaced by the previous stored reading. At the first
				// reading there is no previous one, so it becomes 0.
				if (curr == 1947 || curr == 1946)
				{
					try
					{
						curr = measurements[i - 1];
					}
					catch (IndexOutOfRangeException)
					{
						curr = 0;
					}
				}

				measurements[i] = curr;

				// Codes 0 and 0x0F mean no marker is open, and codes 1 to 14 open one. A change
				// from one open code to another, such as 3 to 5, matches neither branch, so the
				// marker keeps running under its first code until a 0 or 0x0F arrives.
				if (code != currentCode)
				{
					// if we are dealing with a start or background code
					if (currentCode == 0 || currentCode == 0x0F)
					{
						// and new code is a measurement or overload
						if (code > 0 && code < 0x0F)
						{
							// start a new marker
							marker.TypeName = "TimeHistoryMarker";
							marker.InstrumentID = instrument;
							// Marker times use the reading index as seconds from the start,
							// whatever leqDuration is.
							marker.Add(new BasicValue("StartTime", time.AddSeconds(i)));
							marker.Add(new BasicValue("Type", "LeqFile"));

							currentCode = code;

							// and don't rest the marker yet
							continue;
						} // else no change
					} // else, we should already have an active marker

					// if the current marker is open
					if (currentCode > 0 && currentCode < 0x0F)
					{
						// and the new code is not a measurement or overloadg
						if (code == 0 || code == 0x0F)
						{
							marker.Add(new BasicValue("EndTime", time.AddSeconds(i)));
							marker.Add(new BasicValue("Name", GetLabel(Header, currentCode)));

							// save, reset
							markers.Add(marker);
							marker = new BasicMeasurement();

							currentCode = code;
						}
					}
				}
			}

			// finish any hanging markers
			if (currentCode > 0 && currentCode < 0x0F)
			{
				// A marker still open at the end closes at leqCount seconds, not at the number of
				// readings actually read.
				marker.Add(new BasicValue("EndTime", time.AddSeconds(Header.leqCount)));
				marker.Add(new BasicValue("Name", GetLabel(Header, currentCode)));

				markers.Add(marker);
			}

			reader.Close();

			// An empty weighting defaults to A, so the time history is then named LAeq.
			if (channel.weighting == "")
			{
				channel.weighting = "A";
			}

			// The end is leqCount * leqDuration seconds after the start, e.g. 3600 readings at 1.0
			// gives one hour; a leqDuration of zero gives an end equal to the start.
			await SaveToDatabase(time, time.AddSeconds(Header.leqCount * Header.leqDuration), channel.weighting, markers, measurements);
			Complete = true;
		}

		#endregion

		#region Database

		protected DBConnection connection;

		/// <summary>
		/// BitConverter packs each reading as two bytes in the machine's byte order, giving an
		/// array twice the reading count. The time history is stored first, then each marker in
		/// list order. A DBException is logged and rethrown, and the connection is closed in every
		/// case.
		/// </summary>
		protected virtual async Task SaveToDatabase(DateTime time, DateTime end, string channelWeighting, List<Measurement> markers, ushort[] timeHistory)
		{
			byte[] thBytes = new byte[timeHistory.Length * 2];
			for (int i = 0; i < timeHistory.Length; i++)
			{
				byte[] b2 = BitConverter.GetBytes(timeHistory[i]);
				thBytes[i * 2] = b2[0];
				thBytes[i * 2 + 1] = b2[1];
			}

			try
			{
				await connection.Open();

				BasicMeasurement th = new BasicMeasurement();
				th.TypeName = "TimeHistory";
				th.InstrumentID = instrument;
				th.Add(new BasicValue("StartTime", time));
				th.Add(new BasicValue("EndTime", end));
				th.Add(new BasicValue("Data", thBytes));
				th.Add(new BasicValue("Name", "L" + channelWeighting + "eq"));
				th.Add(new BasicValue("Units", "dB"));
				th.Add(new BasicValue("StorageRate", 1000));
				th.ParameterData = "ushort*10";

				await MeasurementManager.QuickStore(th, connection, false);
				
				foreach (Measurement marker in markers)
				{
					await MeasurementManager.QuickStore(marker, connection, false);
				}
			}
			catch (DBException exception)
			{
				SolvoZo.SMS.Error.Logger.Exception(exception, LOGGER_CATEGORY_ERROR);
				throw;
			}
			finally
			{
				connection.Close();
			}
		}

		#endregion

		#region Helper Functions

		private static string GetLabel(GlobalHeader header, byte currentCode)
		{
			// The code indexes the 16-entry name table directly, so any 4-bit code fits. An empty
			// or missing name falls back to a fixed label; for example, code 7 becomes "Code 7".
			string tmp = header.codeNames[currentCode].name;
			if (tmp == null || tmp.Length == 0)
			{
				switch (currentCode)
				{
					case 0x00:
						tmp = "No Measurement";
						break;
					case 0x01:
						tmp = SolvoZo.Squid.Languages.Language.ClockBack;
						break;
					case 0x02:
						tmp = SolvoZo.Squid.Languages.Language.Overload;
						break;
					case 0x0F:
						tmp = "Background";
						break;
					default:
						tmp = "Code " + currentCode;
						break;
				}
			}
			return tmp;
		}

		private static string GetInstrumentName(string fileName)
		{
			// Reads the two headers the same way as DoImportInternal and returns only the
			// channel's fixed-width instrument name.
			BinaryReader reader = new BinaryReader(File.OpenRead(fileName));

			GlobalHeader header = new GlobalHeader();
			byte[] data = reader.ReadBytes(Marshal.SizeOf(header));
			header = (GlobalHeader)ReadStruct(data, header.GetType());
			ChannelHeader channel = new ChannelHeader();
			data = reader.ReadBytes(Marshal.SizeOf(channel));
			channel = (ChannelHeader)ReadStruct(data, channel.GetType());

			reader.Close();
			return channel.instrumentName;
		}

		/// <summary>
		/// Copies the bytes into unmanaged memory and marshals them into the given struct type. The
		/// data must hold at least Marshal.SizeOf(structType) bytes, so a file shorter than a
		/// header makes the copy throw.
		/// </summary>
		private static object ReadStruct(Byte[] data, Type structType)
		{
			// Allocate a new block of memory and copy the bytes to it
			IntPtr intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(structType));
			Marshal.Copy(data, 0, intPtr, Marshal.SizeOf(structType));
			// copy the block of memory to a propperly constructed object
			object obj = Marshal.PtrToStructure(intPtr, structType);
			// relase the free the memory block
			Marshal.FreeHGlobal(intPtr);
			return obj;
		}

		#endregion Helper Functions
	}
}
