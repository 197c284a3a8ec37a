/*
 * Collects one day's activity in memory: schedule runs, downloads, storage items, per-instrument
 * alarms and calibrations, and system error strings. It writes that activity as XML to a per-day
 * file under the settings folder and reads it back. The Add methods fill the lists and tables,
 * Store stamps the end time and serializes the whole object, and Load copies fields from a freshly
 * deserialized instance into this one. Hashtables cannot go through XmlSerializer directly, so
 * alarms and calibrations travel as arrays of key/value helper objects. GenerateReport and the
 * instrument lookups turn ids into names using an Instrument array supplied through GenerateReport
 * or SetInstruments.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Xml.Serialization;
using System.IO;
using SolvoZo.Squid.Languages;
using System.Text;
using System.Collections.Generic;
using System.Globalization;


namespace SolvoZo.Betta.Data
{
	/// <summary>
	/// This class defines a 24 hour status report.
	/// Start and end times are stored as well as:
	/// - Alarms raised
	/// - Schedules ran
	/// - Downloads completed
	/// - Devices stored from
	/// - Unrecoverable system errors
	/// </summary>
	
	[Serializable]
	[XmlRoot("Status")]
	public class StatusReport
	{
		private DateTime startTime;
		private DateTime endTime;
		/// <summary>
		/// Maps an instrument id (int) to an ArrayList of alarm strings, each already prefixed with
		/// its time by AddAlarm.
		/// </summary>
		private Hashtable alarms;
		private ArrayList schedules;
		private ArrayList downloads;
		private ArrayList storage;
		private ArrayList systemErrors;
		/// <summary>
		/// Maps an instrument id to an ArrayList of calibration strings; like alarms, it is saved
		/// only through the helper-array property further down.
		/// </summary>
		private Hashtable calibrations;
		/// <summary>
		/// Lookup used to turn ids into names and groups; it has no public property, so
		/// XmlSerializer never saves it and a loaded report needs SetInstruments again.
		/// </summary>
		private Instrument[] instruments;

		/// <summary>
		/// Folder for the report files; each file is named as the day formatted with
		/// FILENAME_DATE_FORMAT plus ".xml".
		/// </summary>
		private static string STATUS_PATH = Core.SETTINGS_PATH + Path.DirectorySeparatorChar + "Status Reports" + Path.DirectorySeparatorChar;
		/// <summary>
		/// Fixed when the object is built: Store writes to this file and Load() reads this day,
		/// whenever they are called later.
		/// </summary>
		private string currentFile;
		private DateTime currentDate;
		/// <summary>
		/// List parses file names back with this same format, so files named any other way never
		/// appear in its results.
		/// </summary>
		internal const string FILENAME_DATE_FORMAT = "yyyyMMdd";
		
		
		/// <summary>
		/// Default Construct
		/// </summary>
		public StatusReport()
		{
			startTime = DateTime.Now;
			// Stays at DateTime's default value until Store sets it.
			endTime = new DateTime();
			alarms = new Hashtable();
			schedules = new ArrayList();
			downloads = new ArrayList();
			storage = new ArrayList();
			systemErrors = new ArrayList();
			calibrations = new Hashtable();
			// Empty rather than null so the id lookups can loop safely before any instruments are
			// supplied.
			instruments = new Instrument[0];

			// Default file path.
			currentDate = DateTime.Now;
			currentFile = STATUS_PATH + currentDate.ToString(FILENAME_DATE_FORMAT) + ".xml";
		}
		
		#region Data Serialisation Properties
		
		/// <summary>
		/// Schedule array (changed to array for serialisation).
		/// </summary>
		[XmlArray]
		public Schedule[] Schedules
		{
			// Each read copies the list into a new typed array; the setter, which XmlSerializer
			// uses on load, replaces the list with a copy of the given array.
			get { return (Schedule[])schedules.ToArray(typeof(Schedule)); }
			set { schedules = new ArrayList(value); }
		}
		
		/// <summary>
		/// Download array (changed to array serialisation).
		/// </summary>
		[XmlArray]
		public Download[] Downloads
		{
			get { return (Download[])downloads.ToArray(typeof(Download)); }
			set { downloads = new ArrayList(value); }
		}
		
		/// <summary>
		/// Store array (changed to array for serialisation).
		/// </summary>
		[XmlArray]
		public StoreItem[] Storage
		{
			get { return (StoreItem[])storage.ToArray(typeof(StoreItem)); }
			set { storage = new ArrayList(value); }
		}
		
		/// <summary>
		/// Alarm Hashtable (changed to helper class hashtable serialisation).
		/// </summary>
		[XmlIgnore]
		public Hashtable Alarms
		{
			// Returns the live table, so changes made by callers are what Store later saves.
			get { return alarms; }
		}
		
		/// <summary>
		/// Calibration Hashtable (changed to helper class hashtable serialisation).
		/// </summary>
		[XmlIgnore]
		public Hashtable Calibrations
		{
			get { return calibrations; }
		}
		
		/// <summary>
		/// System error array (changed to array for serialisation).
		/// </summary>
		[XmlArray]
		public String[] SystemErrors
		{
			get { return (String[])systemErrors.ToArray(typeof(String)); }
			set { systemErrors = new ArrayList(value); }
		}

		/// <summary>
		/// Alarm Hashtable (helper class).
		/// </summary>
		[XmlArray]
		public HashTableSerialisationHelper[] AlarmsSerialisation
		{
			// Flattens each table entry into one helper holding the int key and the entry's
			// strings as an array; for example, instrument 3 with two alarms becomes Key 3 with a
			// two-element Value.
			get
			{
				List<HashTableSerialisationHelper> result = new List<HashTableSerialisationHelper>();
				foreach(DictionaryEntry entry in alarms)
				{
					List<string> alarms = new List<string>();
					foreach(string alarm in (ArrayList)entry.Value)
					{
						alarms.Add(alarm);
					}
					result.Add(new HashTableSerialisationHelper((int)entry.Key, alarms.ToArray()));
				}
				return result.ToArray();
			}
			set
			{
				// Clears first so a load replaces the table rather than merging into it; a
				// repeated Key in the input makes Hashtable.Add throw ArgumentException.
				alarms.Clear();
				foreach(HashTableSerialisationHelper helper in value)
				{
					alarms.Add(helper.Key, new ArrayList(helper.Value));
				}
			}
		}

		/// <summary>
		/// Calibration Hashtable (helper class).
		/// </summary>
		[XmlArray]
		public HashTableSerialisationHelper[] CalibrationsSerialisation
		{
			// Same flattening as AlarmsSerialisation, applied to the calibrations table.
			get
			{
				List<HashTableSerialisationHelper> result = new List<HashTableSerialisationHelper>();
				foreach(DictionaryEntry entry in calibrations)
				{
					List<string> alarms = new List<string>();
					foreach(string alarm in (ArrayList)entry.Value)
					{
						alarms.Add(alarm);
					}
					result.Add(new HashTableSerialisationHelper((int)entry.Key, alarms.ToArray()));
				}
				return result.ToArray();
			}
			set
			{
				calibrations.Clear();
				foreach(HashTableSerialisationHelper helper in value)
				{
					calibrations.Add(helper.Key, new ArrayList(helper.Value));
				}
			}
		}
		
		#endregion
		#region Data Methods
		
		/// <summary>
		/// Start Time
		/// </summary>
		public DateTime StartTime
		{
			get { return startTime; }
			set { startTime = value; }
		}
		
		/// <summary>
		/// End Time.
		/// </summary>
		public DateTime EndTime
		{
			get { return endTime; }
			set { endTime = value; }
		}
		
		/// <summary>
		/// Add a schedule result
		/// </summary>
		public void AddScheduleResult(Schedule schedule)
		{
			schedules.Add(schedule);
		}
		
		/// <summary>
		/// Add a download result
		/// </summary>
		public void AddDownloadResult(Download download)
		{
			downloads.Add(download);
		}
		
		/// <summary>
		/// Add an item stored.
		/// </summary>
		public void AddStorageResult(StoreItem store)
		{
			storage.Add(store);
		}
		
		/// <summary>
		/// Add a system error string
		/// </summary>
		public void AddSystemError(String message)
		{
			systemErrors.Add(message);
		}
		
		/// <summary>
		/// Add an alarm.
		/// </summary>
		public void AddAlarm(int instrument, DateTime time, String[] alarms)
		{
			// The instrument's list is created on its first alarm, so later calls append to that
			// same list.
			if(!this.alarms.ContainsKey(instrument))
			{
				this.alarms.Add(instrument, new ArrayList());
			}
			
			ArrayList a = (ArrayList)this.alarms[instrument];
			foreach(String s in alarms)
			{
				// Each stored string is the time in the current culture's short time format, a
				// space, then the alarm text; for example, at 14:05 under a 24-hour culture
				// "Overload" is stored as "14:05 Overload".
				a.Add(time.ToShortTimeString() + " " + s);
			}
		}
		
		/// <summary>
		/// Add a Calibration Result.
		/// </summary>
		public void AddCalibration(int instrument, String calibration)
		{
			// Appends to the instrument's existing list or starts a one-item list; unlike alarms,
			// no time prefix is added.
			if(calibrations.ContainsKey(instrument))
			{
				ArrayList a = (ArrayList)calibrations[instrument];
				a.Add(calibration);
			}
			else
			{
				ArrayList a = new ArrayList();
				a.Add(calibration);
				calibrations.Add(instrument, a);
			}
		}
		
		/// <summary>
		/// Generate a text version of the report.
		/// </summary>
		public string GenerateReport(Instrument[] instruments)
		{
			// Keeps the passed array, so later GetInstrumentName and GetInstrumentGroup calls use
			// it too.
			this.instruments = instruments;
			
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(Language.NoiseHubStatusReport);
			// Before Store has run, EndTime is still DateTime's default and prints as that value.
			sb.AppendLine(StartTime.ToString() + " - " + EndTime.ToString());
			sb.AppendLine();
			sb.AppendLine(Language.Schedules);
			foreach(Schedule schedule in schedules)
			{
				sb.AppendLine(schedule.Type);
				sb.AppendLine(schedule.Time.ToString());
				foreach(ScheduleTask task in schedule.Tasks)
				{
					// Instrument 0 marks a task with no instrument (the description-based
					// ScheduleTask constructor leaves it at 0), so the description is printed in
					// place of a name.
					if(task.Instrument != 0)
					{
						sb.AppendLine(GetInstrumentName(task.Instrument) + " - " + task.Result);
					}
					else
					{
						sb.AppendLine(task.Description + " - " + task.Result);
					}
					
					// The reason line is written only when there is reason text.
					if(task.Reason != null && task.Reason.Length > 0)
					{
						sb.AppendLine("-" + task.Reason);
					}
				}
			}
			sb.AppendLine();
			sb.AppendLine(Language.Downloads);
			foreach(Download download in downloads)
			{
				sb.AppendLine(GetInstrumentName(download.Instrument) + " - " + download.Time.ToString());
				foreach(string summary in download.Summary)
				{
					sb.AppendLine("-" + summary);
				}
			}
			sb.AppendLine();
			// This heading's text comes from a different Language class than the other headings.
			sb.AppendLine(SolvoZo.Goldfish.Languages.Language.Storage);
			foreach(StoreItem store in storage)
			{
				sb.AppendLine(GetInstrumentName(store.Instrument) + " - " + store.Time.ToString());
				foreach(string summary in store.Summary)
				{
					sb.AppendLine("-" + summary);
				}
			}
			sb.AppendLine();
			sb.AppendLine(Language.Alarms);
			// The alarm and calibration sections follow Hashtable enumeration order, not the order
			// in which instruments were added.
			foreach(int key in alarms.Keys)
			{
				sb.AppendLine(GetInstrumentName(key));
				foreach(string a in ((ArrayList)alarms[key]))
				{
					sb.AppendLine("-" + a);
				}
			}
			sb.AppendLine();
			sb.AppendLine(Language.Calibrations);
			foreach(int key in calibrations.Keys)
			{
				sb.AppendLine(GetInstrumentName(key));
				foreach(string c in ((ArrayList)calibrations[key]))
				{
					sb.AppendLine("-" + c);
				}
			}
			sb.AppendLine();
			sb.AppendLine(Language.SystemErrors);
			foreach(string error in systemErrors)
			{
				sb.AppendLine(error);
			}
			
			sb.AppendLine();
			
			return sb.ToString();
		}
		
		/// <summary>
		/// Gets an Instrument name from the Id
		/// </summary>
		public String GetInstrumentName(int Id)
		{
			// Linear search by id in which the first match wins; with no match the id itself is
			// returned as text, so 7 gives "7".
			foreach(Instrument i in instruments)
			{
				if(i.Id == Id)
				{
					return i.Name;
				}
			}
			return Id.ToString();
		}
		
		/// <summary>
		/// Gets an Instrument group from the Id
		/// </summary>
		public String GetInstrumentGroup(int Id)
		{
			// Same search as GetInstrumentName, but it returns null when no instrument matches.
			foreach(Instrument i in instruments)
			{
				if(i.Id == Id)
				{
					return i.Group;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Sets the instruments array. This is needed when deserialised from the
		/// service and to populate the display.
		/// </summary>
		public void SetInstruments(Instrument[] instruments)
		{
			this.instruments = instruments;
		}
		
		/// <summary>
		/// Store the report.
		/// </summary>
		public void Store()
		{
			// Every save stamps the end time with the current moment, so the saved range ends at
			// the most recent Store.
			endTime = DateTime.Now;
			
			// I/O, bad-path and permission failures are swallowed, so a failed save gives the
			// caller no sign.
			try
			{
				// Creates the report folder when it is missing and does nothing when it already
				// exists.
				Directory.CreateDirectory(Path.GetDirectoryName(currentFile));
				XmlSerializer s = new XmlSerializer(typeof(StatusReport));
				// StreamWriter overwrites the day's file on each call, so the file holds only the
				// latest snapshot.
				using (StreamWriter writer = new StreamWriter(currentFile))
				{
					s.Serialize(writer, this);
				}
			}
			catch(IOException)
			{
			}
			catch(ArgumentException)
			{
			}
			catch(UnauthorizedAccessException)
			{
			}
		}
		
		/// <summary>
		/// Load today's report.
		/// </summary>
		public void Load()
		{
			// Does nothing when the construction day's file is absent, leaving the report as
			// constructed.
			if(File.Exists(currentFile))
			{
				Load(currentDate);
			}
		}
		
		/// <summary>
		/// Load a specific report.
		/// </summary>
		public void Load(DateTime date)
		{
			// A missing file, a bad path or malformed XML (InvalidOperationException from the
			// serializer) is ignored; every field assignment comes after deserialization, so the
			// report stays unchanged on failure.
			try
			{
				String file = STATUS_PATH + date.ToString(FILENAME_DATE_FORMAT) + ".xml";
				XmlSerializer s = new XmlSerializer(typeof(StatusReport));
				StatusReport r;
				using (StreamReader reader = new StreamReader(file))
				{
					// Deserializing runs the parameterless constructor, and the public setters
					// then fill the lists and tables.
					r = (StatusReport)s.Deserialize(reader);
				}
				// Copies the loaded data into this instance; instruments, currentFile and
				// currentDate keep their values, so a later Store still writes to the construction
				// day's file.
				alarms = r.alarms;
				calibrations = r.calibrations;
				downloads = r.downloads;
				endTime = r.endTime;
				schedules = r.schedules;
				startTime = r.startTime;
				storage = r.storage;
				systemErrors = r.systemErrors;
			}
			//Just failing if there are any errors
			catch(ArgumentException)
			{
			}
			catch(IOException)
			{
			}
			catch(InvalidOperationException)
			{
			}
		}
		
		/// <summary>
		/// List the reports availabkle on the system.
		/// </summary>
		public static IList<DateTime> List()
		{
			List<DateTime> dates = new List<DateTime>();
			
			try
			{
				// Looks only at .xml files directly in the folder; if the folder is missing, the
				// DirectoryNotFoundException (an IOException) is caught and an empty list is
				// returned.
				string[] files = Directory.GetFiles(STATUS_PATH, "*.xml", SearchOption.TopDirectoryOnly);
				for(int i = 0; i < files.Length; i++)
				{
					try
					{
						// Names that are not exactly an eight-digit date in FILENAME_DATE_FORMAT
						// raise FormatException and are skipped.
						DateTime d = DateTime.ParseExact(Path.GetFileNameWithoutExtension(files[i]), FILENAME_DATE_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
						dates.Add(d);
					}
					catch(FormatException)
					{
						// Just skip it
					}
					catch(ArgumentException)
					{
						// Just skip it
					}
				}
				// An ascending sort followed by a reverse puts the newest day first.
				dates.Sort();
				dates.Reverse();
			}
			catch(IOException)
			{
			}
			catch(UnauthorizedAccessException)
			{
			}
			catch(ArgumentException)
			{
			}
			
			return dates;
		}

		#endregion
		#region Data Classes
		
		/// <summary>
		/// Helper class to serialise a schedule.
		/// </summary>
		[Serializable]
		public class Schedule
		{
			private DateTime time;
			private ScheduleTask[] tasks;
			private String type;

			public DateTime Time
			{
				get { return time; }
				set { time = value; }
			}
			
			[XmlArray]
			public ScheduleTask[] Tasks
			{
				get { return tasks; }
				set { tasks = value; }
			}
			
			public String Type
			{
				get { return type; }
				set { type = value; }
			}
			
			/// <summary>
			/// The parameterless constructors in these helper classes let XmlSerializer create
			/// instances; their defaults are empty values rather than null.
			/// </summary>
			public Schedule()
			{
				time = new DateTime();
				type = "";
				tasks = new ScheduleTask[0];
			}
			
			public Schedule(DateTime time, ScheduleTask[] tasks, String type)
			{
				this.time = time;
				this.tasks = tasks;
				this.type = type;
			}
		}

		/// <summary>
		/// Helper class to serialise a schedule task.
		/// </summary>
		[Serializable]
		public class ScheduleTask
		{
			private int instrument;
			private String result;
			private String reason;
			private string description;

			public int Instrument
			{
				get { return instrument; }
				set { instrument = value; }
			}
			
			public String Result
			{
				get { return result; }
				set { result = value; }
			}
			
			public String Reason
			{
				get { return reason; }
				set { reason = value; }
			}

			public string Description
			{
				get { return description; }
				set { description = value; }
			}

			public ScheduleTask()
			{
				instrument = 0;
				result = "";
				reason = "";
				description = "";
			}
			
			/// <summary>
			/// Leaves description null; this constructor is for tasks tied to an instrument.
			/// </summary>
			public ScheduleTask(int instrument, string result, string reason)
			{
				this.instrument = instrument;
				this.result = result;
				this.reason = reason;
			}

			/// <summary>
			/// Leaves instrument at 0, which GenerateReport reads as a signal to print the
			/// description.
			/// </summary>
			public ScheduleTask(string description, string result, string reason)
			{
				this.description = description;
				this.result = result;
				this.reason = reason;
			}
		}
		
		/// <summary>
		/// Helper class to serialise downloads.
		/// </summary>
		[Serializable]
		public class Download
		{
			private DateTime time;
			private int instrument;
			private String[] summary;

			public DateTime Time
			{
				get { return time; }
				set { time = value; }
			}
			
			public int Instrument
			{
				get { return instrument; }
				set { instrument = value; }
			}
			
			public String[] Summary
			{
				get { return summary; }
				set { summary = value; }
			}
			
			public Download()
			{
				time = new DateTime();
				instrument = 0;
				summary = new String[0];
			}
			
			public Download(DateTime time, int instrument, String[] summary)
			{
				this.time = time;
				this.instrument = instrument;
				this.summary = summary;
			}
		}
		
		/// <summary>
		/// Helper class to serialise a store item.
		/// </summary>
		[Serializable]
		public class StoreItem
		{
			private DateTime time;
			private int instrument;
			private String[] summary;

			public DateTime Time
			{
				get { return time; }
				set { time = value; }
			}
			
			public int Instrument
			{
				get { return instrument; }
				set { instrument = value; }
			}
			
			public String[] Summary
			{
				get { return summary; }
				set { summary = value; }
			}

			public StoreItem()
			{
				time = new DateTime();
				instrument = 0;
				summary = new String[0];
			}
			
			public StoreItem(DateTime time, int instrument, String[] summary)
			{
				this.time = time;
				this.instrument = instrument;
				this.summary = summary;
			}
		}
		
		/// <summary>
		/// Serialisation helper class for hashtables.
		/// </summary>
		[Serializable]
		[XmlRoot("Data")]
		public class HashTableSerialisationHelper
		{
			/// <summary>
			/// Key holds the instrument id; Value holds that instrument's strings in the order they
			/// were added.
			/// </summary>
			private int key;
			private String[] value;

			public int Key
			{
				get { return key; }
				set { key = value; }
			}
			
			[XmlArray]
			public String[] Value
			{
				get { return value; }
				set { this.value = value; }
			}
			
			public HashTableSerialisationHelper()
			{
				this.key = 0;
				this.value = new String[0];
			}
			
			public HashTableSerialisationHelper(int key, String[] value)
			{
				this.key = key;
				this.value = value;
			}
		}
		
		#endregion
	}
}
