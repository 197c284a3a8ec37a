/*
 * Stores measurement objects as database rows and later links them to related rows. The batch
 * Store opens one connection and reads the rows already present in the batch's date range, turning
 * each into a text key. It then compares every measurement's key, built the same way by
 * MeasurementExists, and either skips it as a duplicate or hands it to the single-item Store. That
 * Store writes the main row, its acoustic value rows and an optional time-history segment inside
 * one transaction. QuickStore writes a basic measurement without a transaction on an already open
 * connection. LinkCalibrations and FindMeasurementNumbers resolve calibration and measurement IDs
 * by time, and GetTime extracts a measurement's start time.
 */
using SolvoZo.Betta.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SolvoZo.Betta.Extra;
using SolvoZo.Localisation;
using SolvoZo.SMS.Error;
using SolvoZo.Squid.Languages;

namespace SolvoZo.Betta.Database
{
    /// <summary>
    /// Being static lets GetTime below act as an extension method on Measurement.
    /// </summary>
    public static class MeasurementManager
    {
        /// <summary>
        /// Limits per table name for packing grouped acoustic values: Item1 caps the buffered name
        /// text and Item2 the buffered value text before a group is written as one row.
        /// </summary>
        private static readonly Dictionary<string, Tuple<int, int>> AcousticValueMaxLengths_NoiseHub = new Dictionary<string, Tuple<int, int>>()
        {
            { "Calibration",        new(50, 50) },
            { "Event",              new(200, 200) },
            { "Flight",             new(50, 50) },
            { "Measurement",        new(200, 200) },
            { "Weather",            new(50, 50) }
        };

        /// <summary>
        /// The limit table that Store selects; it has entries only for Calibration and Measurement,
        /// so a lookup by any other table name throws KeyNotFoundException. Example: a Measurement
        /// row accepts up to 130 characters of names and 100 of values.
        /// </summary>
        private static readonly Dictionary<string, Tuple<int, int>> AcousticValueMaxLengths_NoiseTools = new Dictionary<string, Tuple<int, int>>()
        {
            { "Calibration",        new(50, 50) },
            { "Measurement",        new(130, 100) }
        };

        /// <summary>
        /// Writes one measurement. alreadyOpen tells whether the caller owns an open connection;
        /// when it is false this method opens the connection and also closes and disposes it in
        /// finally. Returns false after rolling back when an insert reports other than one row, and
        /// true after commit; exceptions are logged with the failing command text, rolled back and
        /// rethrown.
        /// </summary>
        public static async Task<bool> Store(Measurement meas, DBConnection dbConn, bool alreadyOpen)
        {
            // TypeName is spliced into the SQL as the table name, and with "Value" appended as the
            // value table, so an empty one is refused up front.
            if (meas.TypeName.Length == 0)
            {
                throw new ArgumentException("TableName not set");
            }

            // Declared outside the try so that catch and finally can log command text, roll back
            // and dispose.
            DBTransaction dbTransact = null;
            DBCommand command = null;
            DBCommand command3 = null;
            try
            {
                if (!alreadyOpen)
                {
                    await dbConn.Open();
                }

                // Every insert below, including those made by DoValueQuery, runs in this
                // transaction, which is committed only at the very end.
                dbTransact = dbConn.BeginTransaction();

                // Insert new measurement
                command = new DBCommand();
                // Filled from a basic measurement's acoustic values whose keys start with
                // "TimeHistorySegment", and written as a separate row after the value rows.
                AcousticValue timeHistSegment = null;
                // sbName collects column names and sbValue the matching @placeholders, both
                // comma-terminated; the last comma is cut before the SQL is built.
                StringBuilder sbName = new StringBuilder();
                StringBuilder sbValue = new StringBuilder();

                if (meas is BasicMeasurement propMeas)
                {
                    foreach (var basicValue in propMeas.BasicValues)
                    {
                        // The Time column is written in brackets, the form the other queries here
                        // use for [Time], while its placeholder stays @Time.
                        if (basicValue.Value.Name == "Time")
                        {
                            sbName.Append("[Time],");
                        }
                        else
                        {
                            sbName.Append(basicValue.Value.Name);
                            sbName.Append(',');
                        }

                        sbValue.Append('@');
                        sbValue.Append(basicValue.Value.Name);
                        sbValue.Append(',');
                    }
                }
                else if (meas is TimeHistoryMeasurement)
                {
                    sbName.Append("StartTime,");
                    sbValue.Append("@StartTime,");

                    sbName.Append("EndTime,");
                    sbValue.Append("@EndTime,");

                    sbName.Append("Name,");
                    sbValue.Append("@Name,");

                    sbName.Append("Units,");
                    sbValue.Append("@Units,");

                    sbName.Append("Data,");
                    sbValue.Append("@Data,");

                    sbName.Append("Measurement,");
                    sbValue.Append("@Measurement,");

                    sbName.Append("StorageRate,");
                    sbValue.Append("@StorageRate,");
                }
                else if (meas is AudioMeasurement)
                {
                    sbName.Append("StartTime,");
                    sbValue.Append("@StartTime,");

                    sbName.Append("EndTime,");
                    sbValue.Append("@EndTime,");

                    sbName.Append("Filename,");
                    sbValue.Append("@Filename,");

                    sbName.Append("Measurement,");
                    sbValue.Append("@Measurement,");
                }

                // ParameterData becomes a column only when non-empty, yet its parameter is bound
                // either way.
                if (meas.ParameterData != null && meas.ParameterData.Length > 0)
                {
                    sbName.Append("ParameterData,");
                    sbValue.Append("@ParameterData,");
                }

                command.AddParameter("@ParameterData", meas.ParameterData);

                // Each basic value is bound under "@" plus its Name, matching the placeholders
                // built above.
                if (meas is BasicMeasurement measurement)
                {
                    foreach (var basicValue in measurement.BasicValues)
                    {
                        command.AddParameter("@" + basicValue.Value.Name, basicValue.Value.Value);
                    }
                }
                else if (meas is TimeHistoryMeasurement theMT)
                {
                    command.AddParameter("@StartTime", theMT.StartTime);
                    command.AddParameter("@EndTime", theMT.EndTime);
                    command.AddParameter("@Name", theMT.Name);
                    command.AddParameter("@Units", theMT.Units);
                    command.AddParameter("@Data", theMT.Data);
                    command.AddParameter("@Measurement", theMT.MeasurementID);
                    command.AddParameter("@Instrument", theMT.InstrumentID);
                    command.AddParameter("@StorageRate", theMT.SampleRate);
                }
                else if (meas is AudioMeasurement theMA)
                {
                    command.AddParameter("@StartTime", theMA.StartTime);
                    command.AddParameter("@EndTime", theMA.EndTime);
                    command.AddParameter("@Filename", theMA.WaveFileName);
                    command.AddParameter("@Measurement", theMA.MeasurementID);
                    command.AddParameter("@Instrument", theMA.InstrumentID);
                }

                // Cuts the trailing comma from both lists; this needs at least one column to have
                // been appended.
                sbName.Length -= 1;
                sbValue.Length -= 1;

                // Example: a basic measurement for table Calibration with values Time and
                // Instrument gives "INSERT INTO Calibration ([Time],Instrument) VALUES
                // (@Time,@Instrument)".
                command.CommandText = "INSERT INTO " + meas.TypeName + " (" + sbName + ")";
                command.CommandText += " VALUES (" + sbValue + ")";

                // Execute's result is compared with 1 as the count of rows written; any other
                // count rolls back and reports failure.
                if (await dbConn.Execute(command, dbTransact) != 1)
                {
                    dbTransact.Rollback();
                    return false;
                }

                // Insert acoustic values for this measurement
                if (meas is BasicMeasurement measurement3 && (measurement3.AcousticValues.Count > 0 || meas.TypeName == "Measurement" || meas.TypeName == "Calibration"))
                {
                    // Read within the same transaction, right after the insert, so it refers to
                    // this row.
                    meas.MeasurementID = await dbConn.GetLastIdentifierLong(dbTransact);

                    // First pass: values with GroupId 0 or below each become their own row holding
                    // one name and one value.
                    foreach (var av in measurement3.AcousticValues)
                    {
                        // Segment entries are kept aside rather than written as values; if several
                        // keys match, the last one enumerated wins.
                        if (av.Key.StartsWith("TimeHistorySegment"))
                        {
                            timeHistSegment = av.Value;
                            continue;
                        }

                        if (av.Value.GroupId > 0)
                        {
                            continue;
                        }

                        // The value column receives text formatted with
                        // Converter.INTERNAL_CULTURE, the same conversion the grouped pass uses.
                        string value = Convert.ToString(av.Value.Value, Converter.INTERNAL_CULTURE);
                        bool ok2 = await DoValueQuery(meas.TypeName, meas.MeasurementID, av.Value.Name, value, av.Value.Units, av.Value.ParameterData, dbTransact, dbConn);
                        // DoValueQuery has already rolled back on a false result, so this only
                        // returns; finally still disposes the transaction.
                        if (!ok2)
                        {
                            return false;
                        }
                    }

                    // Second pass: the names and values of one group are joined with ';' into a
                    // single row, which carries the units and ParameterData of the last value
                    // added.
                    sbName = new StringBuilder();
                    sbValue = new StringBuilder();

                    string sbUnits = "";
                    string sbParam = null;
                    int sbGroup = 0;

                    Dictionary<string, Tuple<int, int>> avMaxLengths = AcousticValueMaxLengths_NoiseTools;

                    // Ordering by GroupId puts each group's values next to each other, so one
                    // change of group id marks the end of a buffered group.
                    foreach (var aVal in measurement3.AcousticValues.OrderBy(av => av.Value.GroupId))
                    {
                        if (aVal.Key.StartsWith("TimeHistorySegment"))
                        {
                            timeHistSegment = aVal.Value;
                            continue;
                        }

                        if (aVal.Value.GroupId <= 0)
                        {
                            continue;
                        }

                        string value = Convert.ToString(aVal.Value.Value, Converter.INTERNAL_CULTURE);

                        // The buffer is flushed before appending when the group changes (sbGroup
                        // is 0 only before the first grouped value) or when this name or value
                        // would pass the table's limits, since && binds tighter than ||. The check
                        // counts the buffered text with its separators plus the new text, but not
                        // the ';' that will follow it.
                        if (sbGroup != 0 && sbGroup != aVal.Value.GroupId || sbName.Length + aVal.Value.Name.Length > avMaxLengths[meas.TypeName].Item1 || sbValue.Length + value.Length > avMaxLengths[meas.TypeName].Item2)
                        {
                            // Drops the trailing ';' so the stored lists end without an empty
                            // entry.
                            sbName.Length -= 1;
                            sbValue.Length -= 1;

                            string query = sbName.ToString();
                            string values = sbValue.ToString();
                            bool ok = await DoValueQuery(meas.TypeName, meas.MeasurementID, query, values, sbUnits, sbParam, dbTransact, dbConn);
                            if (!ok)
                            {
                                return false;
                            }

                            // sbGroup is left as it is, because the append below overwrites it.
                            sbName.Clear();
                            sbValue.Clear();
                            sbUnits = "";
                            sbParam = null;
                        }

                        // Example: values LAeq and LAFmax of group 3 with texts 55.3 and 70.1
                        // become "LAeq;LAFmax" and "55.3;70.1" in one row, because 5+6 and 5+4
                        // characters stay within the limits when the second value is checked.
                        sbName.Append(aVal.Value.Name);
                        sbName.Append(';');

                        sbValue.Append(value);
                        sbValue.Append(';');

                        sbUnits = aVal.Value.Units;
                        sbParam = aVal.Value.ParameterData;
                        sbGroup = aVal.Value.GroupId;
                    }

                    // Writes the last buffered group, which the loop leaves unwritten because no
                    // following group triggered it.
                    if (sbName.Length > 0 && sbValue.Length > 0)
                    {
                        sbName.Length -= 1;
                        sbValue.Length -= 1;

                        string query = sbName.ToString();
                        string values = sbValue.ToString();
                        bool ok = await DoValueQuery(meas.TypeName, meas.MeasurementID, query, values, sbUnits, sbParam, dbTransact, dbConn);
                        if (!ok)
                        {
                            return false;
                        }
                    }
                }

                // Write time history segment
                if (timeHistSegment != null)
                {
                    command3 = new DBCommand("INSERT INTO TimeHistorySegment (Name, Units, ParameterData, Data, Event) VALUES (@Name, @Units, @ParameterData, @Data, @Event)");
                    // The stored name defaults to Leq; a segment name containing ';' supplies the
                    // text after its first ';' instead, so "a;b;c" stores "b".
                    string type = "Leq";

                    if (timeHistSegment.Name.Contains(";"))
                    {
                        type = timeHistSegment.Name.Split(';')[1];
                    }

                    command3.AddParameter("@Name", type);
                    command3.AddParameter("@Units", timeHistSegment.Units);
                    command3.AddParameter("@ParameterData", timeHistSegment.ParameterData);
                    // The segment's value must be a string, or the cast throws;
                    // Converter.StringToBytes turns it into the Data bytes.
                    command3.AddParameter("@Data", Converter.StringToBytes((string)timeHistSegment.Value));
                    command3.AddParameter("@Event", meas.MeasurementID);

                    int res = await dbConn.Execute(command3, dbTransact);

                    if (res != 1)
                    {
                        dbTransact.Rollback();
                        return false;
                    }
                }

                // Reached only when every insert has written exactly one row.
                dbTransact.Commit();
                return true;
            }
            catch (Exception)
            {
                // Either command may still be null, depending on how far the method got before the
                // exception.
                if (command != null)
                {
                    Logger.Information("Failed Query", "Failed Query", command.ToString());
                }

                if (command3 != null)
                {
                    Logger.Information("Failed Query", "Failed Query", command3.ToString());
                }

                if (dbTransact != null)
                {
                    // A failing rollback is swallowed, so the exception rethrown below is the
                    // original one.
                    try
                    {
                        dbTransact.Rollback();
                    }
                    catch (Exception) { }
                }

                throw;
            }
            finally
            {
                // Closes and disposes the connection only when this method opened it; with
                // alreadyOpen true the caller keeps using it.
                if (dbConn != null && !alreadyOpen)
                {
                    dbConn.Close();
                    dbConn.Dispose();
                }

                // Disposed on every path, whether committed or not.
                if (dbTransact != null)
                {
                    dbTransact.Dispose();
                }
            }
        }

        /// <summary>
        /// Inserts one row into the measurement's value table (TypeName plus "Value"), linked by
        /// measId. When the row count is other than 1 it rolls back the shared transaction and
        /// returns false; exceptions are logged with the command text and rethrown to Store, which
        /// rolls back again.
        /// </summary>
        private static async Task<bool> DoValueQuery(string measType, long measId, string name, string value, string units, string paramData, DBTransaction? dbTransact, DBConnection? dbConn)
        {
            DBCommand? command2 = null;
            try
            {
                // name and value hold either single entries or the ';'-joined lists from the
                // grouped pass.
                command2 = new DBCommand("INSERT INTO " + measType + "Value (Name, Value, Units, ParameterData, Measurement) VALUES (@Name, @Value, @Units, @ParameterData, @Measurement)");
                command2.AddParameter("@Name", name);
                command2.AddParameter("@Value", value);
                command2.AddParameter("@Units", units);
                command2.AddParameter("@ParameterData", paramData);
                command2.AddParameter("@Measurement", measId);

                if (await dbConn.Execute(command2, dbTransact) != 1)
                {
                    dbTransact.Rollback();
                    return false;
                }
            }
            catch (Exception)
            {
                if (command2 != null)
                {
                    Logger.Information("Failed Query", "Failed Query", command2.ToString());
                }

                throw;
            }

            return true;
        }

        /// <summary>
        /// Outcome of a batch store: StoredCount counts inserted measurements, DuplicateCount
        /// counts those skipped as already present, and Ids maps each measurement's incoming ID (or
        /// batch index) to its new ID or -1.
        /// </summary>
        public class StoreResult
        {
            public int StoredCount { get; set; }
            public int DuplicateCount { get; set; }
            public Dictionary<long, long> Ids { get; set; }

            public StoreResult()
            {
                // Ids starts empty, so callers can read it even when nothing was stored.
                this.Ids = new Dictionary<long, long>();
            }
        }

        /// <summary>
        /// Stores a batch on a connection that it opens and always closes but does not dispose.
        /// Duplicates are detected by comparing text keys, and progress is reported through core,
        /// which may be null. An exception from any item ends the whole batch.
        /// </summary>
        public static async Task<StoreResult> Store(DBConnection connection, IList<Measurement> measurements, Core? core)
        {
            StoreResult ret = new StoreResult();

            // An empty list returns before the connection is opened.
            if (measurements.Count <= 0)
            {
                return ret;
            }

            try
            {
                await connection.Open();

                // The progress value -1 accompanies the duplicate-checking message, before any
                // percentage is known.
                core?.InvokeStorageStatusChanged(Language.CheckingForDuplicates, -1);

                bool ok = false;
                bool hasStartTime = false;
                bool hasEndTime = false;
                bool hasInstrumentSerial = false;
                bool hasMeasurement = false;
                bool hasTimeHistoryName = false;

                // The columns that form the duplicate key are chosen from the first measurement
                // only, so the batch is expected to hold measurements of one table and shape.
                FindParameters(measurements[0], ref hasStartTime, ref hasEndTime, ref hasInstrumentSerial, ref hasMeasurement, ref hasTimeHistoryName);
                string name = measurements[0].TypeName;
                List<string> existing = new List<string>();
                List<bool> deleted = new List<bool>();

                if (!ok)
                {
                    // minDate starts at the current time and maxDate at DateTime's default, and
                    // each widens as dates are seen. Example: start times 08:00 and 09:00 with end
                    // times 08:15 and 09:15 give a range from 08:00 to 09:15. If no date is found,
                    // start lies after end and BETWEEN matches no row.
                    DateTime minDate = DateTime.Now;
                    DateTime maxDate = new DateTime();

                    foreach (Measurement mc in measurements)
                    {
                        if (mc is BasicMeasurement bm)
                        {
                            foreach (var bv in bm.BasicValues)
                            {
                                // With an EndTime column, StartTime values set the lower bound and
                                // EndTime values the upper one; otherwise a single key column
                                // (StartTime, else Time) sets both.
                                if (hasEndTime)
                                {
                                    if (bv.Value.Name == "StartTime" && (DateTime)bv.Value.Value < minDate)
                                    {
                                        minDate = (DateTime)bv.Value.Value;
                                    }
                                    else if (bv.Value.Name == "EndTime" && (DateTime)bv.Value.Value > maxDate)
                                    {
                                        maxDate = (DateTime)bv.Value.Value;
                                    }
                                }
                                else
                                {
                                    string key = "Time";
                                    if (hasStartTime)
                                    {
                                        key = "StartTime";
                                    }

                                    if (bv.Value.Name == key && (DateTime)bv.Value.Value < minDate)
                                    {
                                        minDate = (DateTime)bv.Value.Value;
                                    }

                                    if (bv.Value.Name == key && (DateTime)bv.Value.Value > maxDate)
                                    {
                                        maxDate = (DateTime)bv.Value.Value;
                                    }
                                }
                            }
                        }
                        else if (mc is TimeHistoryMeasurement thm)
                        {
                            if (thm.StartTime < minDate)
                            {
                                minDate = thm.StartTime;
                            }

                            if (thm.EndTime > maxDate)
                            {
                                maxDate = thm.EndTime;
                            }
                        }
                        else if (mc is AudioMeasurement ama)
                        {
                            if (ama.StartTime < minDate)
                            {
                                minDate = ama.StartTime;
                            }

                            if (ama.EndTime > maxDate)
                            {
                                maxDate = ama.EndTime;
                            }
                        }
                    }

                    string fields;
                    string datePredicate;

                    // Rows count as candidates when either their start or their end falls inside
                    // the batch range.
                    if (hasStartTime && hasEndTime)
                    {
                        fields = "StartTime,EndTime";
                        datePredicate = "(StartTime BETWEEN @Start AND @End OR EndTime BETWEEN @Start AND @End)";
                    }
                    else if (hasStartTime)
                    {
                        fields = "StartTime";
                        datePredicate = "StartTime BETWEEN @Start AND @End";
                    }
                    else
                    {
                        fields = @"[Time]";
                        datePredicate = @"[Time] BETWEEN @Start AND @End";
                    }

                    // The column order matches the order in which MeasurementExists appends parts:
                    // Instrument, times, Name with ParameterData, then Measurement.
                    if (hasInstrumentSerial)
                    {
                        fields = "Instrument," + fields;
                    }

                    if (hasTimeHistoryName)
                    {
                        fields += ",Name,ParameterData";
                    }

                    if (hasMeasurement)
                    {
                        fields += ",Measurement";
                    }

                    // Only the Measurement table is queried for a Deleted flag, which is kept
                    // apart from the key.
                    if (name == "Measurement")
                    {
                        fields += ",Deleted";
                    }

                    // The table name comes from the first measurement's TypeName; only the date
                    // bounds are bound as parameters.
                    DBCommand existingCommand = new DBCommand("SELECT " + fields + " FROM " + name + " WHERE " + datePredicate);
                    existingCommand.AddParameter("@Start", minDate);
                    existingCommand.AddParameter("@End", maxDate);

                    using DBReader r1 = await connection.ExecuteReader(existingCommand);

                    // Each row becomes a key of column names followed by their values as text,
                    // such as "InstrumentX1StartTime<start>EndTime<end>", and deleted holds the
                    // row's Deleted flag at the same index.
                    while (r1.Read())
                    {
                        StringBuilder sb = new StringBuilder();
                        bool del = false;

                        for (int n = 0; n < r1.ColumnCount; n++)
                        {
                            // ParameterData adds only an octave or thirdoctave prefix, so rows
                            // that differ only in the rest of it give the same key; any other
                            // prefix adds nothing.
                            if (r1.GetName(n) == "ParameterData")
                            {
                                if (r1.GetString(n).StartsWith("thirdoctave"))
                                {
                                    sb.Append("thirdoctave");
                                }
                                else if (r1.GetString(n).StartsWith("octave"))
                                {
                                    sb.Append("octave");
                                }
                            }
                            else if (r1.GetName(n) == "Deleted")
                            {
                                del = r1.GetBool(n);
                            }
                            else
                            {
                                sb.Append(r1.GetName(n));
                                // A match depends on GetString producing the same text that
                                // MeasurementExists gets from its values, for example from
                                // DateTime.ToString().
                                sb.Append(r1.GetString(n));
                            }
                        }

                        existing.Add(sb.ToString());
                        deleted.Add(del);
                    }
                }

                // count is the index of the current measurement, used for progress and as a
                // fallback key in Ids.
                int count = 0;
                string component = name;

                // Rows of the Measurement table are announced under the component name Environment
                // in the progress text.
                if (name == "Measurement")
                {
                    component = "Environment";
                }

                foreach (Measurement mc2 in measurements)
                {
                    string s1 = Language.StoringMeasurements;
                    string s2 = StringManager.GetString(component);
                    // Example: with 1 of 3 measurements done, 1/3*100 is rounded to one decimal
                    // and shown as 33.3%.
                    string ss = String.Format(s1, s2, Math.Round((float)count / measurements.Count * 100f, 1) + "%");

                    core?.InvokeStorageStatusChanged(ss, (float)count / measurements.Count * 100f);

                    long rootNum = mc2.MeasurementID;

                    // A measurement without an ID (-1) is keyed in Ids by its batch index; Ids.Add
                    // throws if the same key occurs twice.
                    if (rootNum == -1)
                    {
                        rootNum = count;
                    }

                    // A duplicate is not inserted again; it is only counted and reported.
                    if (!ok && MeasurementExists(mc2, existing, deleted, out bool de))
                    {
                        // A duplicate that matches a deleted Measurement row has that row's
                        // Deleted flag cleared, with the row found by instrument, start time and
                        // end time. The update runs outside any transaction and its result is not
                        // checked.
                        if (de && mc2 is BasicMeasurement bm)
                        {
                            DBCommand command2 = new DBCommand("UPDATE Measurement SET Deleted = @Deleted WHERE Instrument = @Instrument AND StartTime = @StartTime AND EndTime = @EndTime");
                            command2.AddParameter("@Instrument", bm.GetValue<string>("Instrument"));
                            command2.AddParameter("@StartTime", bm.GetValue<DateTime>("StartTime"));
                            command2.AddParameter("@EndTime", bm.GetValue<DateTime>("EndTime"));
                            command2.AddParameter("@Deleted", false);
                            await connection.Execute(command2);
                        }

                        // Duplicates report -1 both on the object and in Ids.
                        mc2.MeasurementID = -1;
                        ret.Ids.Add(rootNum, -1);
                        ret.DuplicateCount++;
                        count++;

                        continue;
                    }

                    // Passing true keeps the connection open across items; each item gets its own
                    // transaction, so earlier items stay committed if a later one fails.
                    if (!await Store(mc2, connection, true))
                    {
                        mc2.MeasurementID = -1;
                        // A failed item is counted for progress but not in StoredCount, and only
                        // Measurement and Calibration basic measurements get a -1 entry.
                        if (mc2 is BasicMeasurement && (mc2.TypeName == "Measurement" || mc2.TypeName == "Calibration"))
                            ret.Ids.Add(rootNum, -1);
                        count++;
                        continue;
                    }

                    // Top-level Measurement and Calibration rows report their new ID. Other kinds are
                    // counted but not mapped.
                    if (mc2 is BasicMeasurement && (mc2.TypeName == "Measurement" || mc2.TypeName == "Calibration"))
                    {
                        ret.Ids.Add(rootNum, mc2.MeasurementID);
                    }

                    ret.StoredCount++;

                    count++;
                }

                // Clears the status text; this is skipped if an exception leaves the loop, in
                // which case finally only closes the connection.
                core?.InvokeStorageStatusChanged("", 0);
            }
            finally
            {
                connection.Close();
            }

            return ret;
        }

        /// <summary>
        /// Sets flags for the key columns a measurement has, and only ever sets them to true, so
        /// callers pass them in as false. For basic measurements the flags follow the keys present,
        /// and Name counts only on the TimeHistory table. Time-history and audio objects always
        /// carry start, end and measurement, and time histories also carry a name.
        /// </summary>
        private static void FindParameters(Measurement measurement, ref bool hasStartTime, ref bool hasEndTime, ref bool hasInstrumentSerial, ref bool hasMeasurement, ref bool hasTimeHistoryName)
        {
            if (measurement is BasicMeasurement pm)
            {
                foreach (var bv in pm.BasicValues)
                {
                    if (bv.Key == "StartTime")
                    {
                        hasStartTime = true;
                    }
                    else if (bv.Key == "EndTime")
                    {
                        hasEndTime = true;
                    }
                    else if (bv.Key == "Instrument")
                    {
                        hasInstrumentSerial = true;
                    }
                    else if (bv.Key == "Measurement")
                    {
                        hasMeasurement = true;
                    }
                    else if (bv.Key == "Name" && measurement.TypeName == "TimeHistory")
                    {
                        hasTimeHistoryName = true;
                    }
                }
            }
            else if (measurement is TimeHistoryMeasurement)
            {
                hasStartTime = true;
                hasEndTime = true;
                hasMeasurement = true;
                hasTimeHistoryName = true;
            }
            else if (measurement is AudioMeasurement)
            {
                hasStartTime = true;
                hasEndTime = true;
                hasMeasurement = true;
            }
        }

        /// <summary>
        /// Builds the same text key as the SELECT loop in the batch Store, in the same part order,
        /// and looks it up in existing by exact match. On a hit isDeleted is the Deleted flag
        /// stored at that index; otherwise both results are false. The lookup is linear, so a batch
        /// costs one comparison for each pair of existing row and measurement.
        /// </summary>
        private static bool MeasurementExists(Measurement item, List<string> existing, List<bool> deleted, out bool isDeleted)
        {
            bool hasStartTime = false;
            bool hasEndTime = false;
            bool hasInstrumentSerial = false;
            bool hasMeasurement = false;
            bool hasTimeHistoryName = false;

            // Flags are recomputed for each item, unlike the SELECT columns, which come from the
            // first item.
            FindParameters(item, ref hasStartTime, ref hasEndTime, ref hasInstrumentSerial, ref hasMeasurement, ref hasTimeHistoryName);

            StringBuilder sb = new StringBuilder();

            if (item is BasicMeasurement pm)
            {
                if (hasInstrumentSerial)
                {
                    sb.Append("Instrument");
                    sb.Append(pm.GetValue<string>("Instrument"));
                }

                if (hasStartTime)
                {
                    sb.Append("StartTime");
                    sb.Append(pm.GetValue<DateTime>("StartTime").ToString());

                    if (hasEndTime)
                    {
                        sb.Append("EndTime");
                        sb.Append(pm.GetValue<DateTime>("EndTime").ToString());
                    }
                }
                else
                {
                    // Basic measurements without StartTime use Time, matching the [Time] column
                    // chosen for the SELECT.
                    sb.Append("Time");
                    sb.Append(pm.GetValue<DateTime>("Time").ToString());
                }

                if (hasTimeHistoryName)
                {
                    sb.Append("Name");
                    sb.Append(pm.GetValue<string>("Name"));

                    // Only the prefix of ParameterData enters the key, just as in the row keys.
                    if (pm.ParameterData.StartsWith("thirdoctave"))
                    {
                        sb.Append("thirdoctave");
                    }
                    else if (pm.ParameterData.StartsWith("octave"))
                    {
                        sb.Append("octave");
                    }
                }

                if (hasMeasurement)
                {
                    sb.Append("Measurement");
                    // Append adds the value's text, so an ID of 42 adds "Measurement42".
                    sb.Append(pm.GetValue<long>("Measurement"));
                }
            }
            else if (item is TimeHistoryMeasurement thm)
            {
                if (hasStartTime)
                {
                    sb.Append("StartTime");
                    sb.Append(thm.StartTime.ToString());

                    if (hasEndTime)
                    {
                        sb.Append("EndTime");
                        sb.Append(thm.EndTime.ToString());
                    }
                }

                if (hasTimeHistoryName)
                {
                    sb.Append("Name");
                    sb.Append(thm.Name);

                    if (thm.ParameterData.StartsWith("thirdoctave"))
                    {
                        sb.Append("thirdoctave");
                    }
                    else if (thm.ParameterData.StartsWith("octave"))
                    {
                        sb.Append("octave");
                    }
                }

                if (hasMeasurement)
                {
                    sb.Append("Measurement");
                    sb.Append(thm.MeasurementID);
                }
            }
            else if (item is AudioMeasurement am)
            {
                if (hasStartTime)
                {
                    sb.Append("StartTime");
                    sb.Append(am.StartTime.ToString());

                    if (hasEndTime)
                    {
                        sb.Append("EndTime");
                        sb.Append(am.EndTime.ToString());
                    }
                }

                if (hasMeasurement)
                {
                    sb.Append("Measurement");
                    sb.Append(am.MeasurementID);
                }
            }

            // IndexOf finds the first equal key, so when keys repeat, the first row's Deleted flag
            // is used.
            int index = existing.IndexOf(sb.ToString());

            if (index >= 0)
            {
                isDeleted = deleted[index];
                return true;
            }

            isDeleted = false;
            return false;
        }

        /// <summary>
        /// Inserts one basic measurement and its acoustic values on a connection the caller has
        /// opened, without a transaction, so rows written before a failing insert stay in place.
        /// Returns false on the first insert that reports other than one row. Anything other than a
        /// BasicMeasurement is rejected.
        /// </summary>
        public static async Task<bool> QuickStore(Measurement meas, DBConnection dbConn, bool setMeasurementID)
        {
            if (meas.TypeName.Length == 0)
            {
                throw new ArgumentException("TableName not set");
            }

            if (meas is not BasicMeasurement prt)
            {
                throw new ArgumentException("Only supports BasicMeasurement", "meas");
            }

            // Insert new measurement
            DBCommand command = new DBCommand();
            StringBuilder sbName = new StringBuilder();
            StringBuilder sbValue = new StringBuilder();

            // Column names come from the dictionary keys, while the parameters below are named
            // from each value's Name, so the two must agree for every placeholder to be bound.
            foreach (var basicValue in prt.BasicValues)
            {
                if (basicValue.Key == "Time")
                {
                    sbName.Append("[Time],");
                }
                else
                {
                    sbName.Append(basicValue.Key);
                    sbName.Append(',');
                }

                sbValue.Append('@');
                sbValue.Append(basicValue.Key);
                sbValue.Append(',');
            }

            if (meas.ParameterData != null && meas.ParameterData.Length > 0)
            {
                sbName.Append("ParameterData,");
                sbValue.Append("@ParameterData,");
            }

            // With InstrumentID -1 the trailing comma is cut; otherwise it stays and separates the
            // extra Instrument column. Example: keys Time and X give "([Time],X, Instrument)" and
            // "(@Time,@X, @InstrumentID)".
            if (meas.InstrumentID == -1)
            {
                sbName.Length -= 1;
                sbValue.Length -= 1;

                command.CommandText = "INSERT INTO " + meas.TypeName + " (" + sbName + ")";
                command.CommandText += " VALUES (" + sbValue + ")";
            }
            else
            {
                command.CommandText = "INSERT INTO " + meas.TypeName + " (" + sbName + " Instrument)";
                command.CommandText += " VALUES (" + sbValue + " @InstrumentID)";

                command.AddParameter("@InstrumentID", meas.InstrumentID);
            }

            foreach (var basicValue in prt.BasicValues)
            {
                command.AddParameter("@" + basicValue.Value.Name, basicValue.Value.Value);
            }

            command.AddParameter("@ParameterData", meas.ParameterData);

            if (await dbConn.Execute(command) != 1)
            {
                return false;
            }

            // Insert acoustic values for this measurement
            if (prt.AcousticValues.Count > 0 | setMeasurementID)
            {
                meas.MeasurementID = await dbConn.GetLastIdentifierLong();
                foreach (var av in prt.AcousticValues)
                {
                    // Unlike Store, each acoustic value becomes its own row holding its raw Value,
                    // with no grouping, culture conversion or time-history segment handling.
                    DBCommand command2 = new DBCommand("INSERT INTO " + meas.TypeName + "Value (Name, Value, Units, ParameterData, Measurement) VALUES (@Name, @Value, @Units, @ParameterData, @Measurement)");
                    command2.AddParameter("@Name", av.Value.Name);
                    command2.AddParameter("@Value", av.Value.Value);
                    command2.AddParameter("@Units", av.Value.Units);
                    command2.AddParameter("@ParameterData", av.Value.ParameterData);
                    command2.AddParameter("@Measurement", meas.MeasurementID);
                    if (await dbConn.Execute(command2) != 1)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first Time, StartTime or Date entry that holds a DateTime, in the value
        /// dictionary's enumeration order; entries with one of these keys but another type are
        /// passed over. Returns DateTime.MinValue when none is found or the measurement is not one
        /// of the three handled kinds.
        /// </summary>
        public static DateTime GetTime(this Measurement meas)
        {
            if (meas is BasicMeasurement pm)
            {
                foreach (var bv in pm.BasicValues)
                {
                    if (bv.Key == "Time" || bv.Key == "StartTime" || bv.Key == "Date")
                    {
                        if (bv.Value.Value is DateTime time)
                        {
                            return time;
                        }
                    }
                }
            }
            else if (meas is TimeHistoryMeasurement thm)
            {
                return thm.StartTime;
            }
            else if (meas is AudioMeasurement am)
            {
                return am.StartTime;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Replaces each measurement's CalibrationBefore and CalibrationAfter values with IDs of
        /// Calibration rows for the given instrument. The connection is opened and closed here, and
        /// it is disposed unless disposeDB is false, even when the list is empty. Every measurement
        /// needs StartTime and EndTime values for the Min and Max below.
        /// </summary>
        public static async Task LinkCalibrations(DBConnection connection, string instrumentSerial, IList<BasicMeasurement> measurements, bool disposeDB = true)
        {
            if (measurements.Count == 0)
            {
                if (disposeDB)
                {
                    connection.Dispose();
                }

                return;
            }

            DateTime firstDate = measurements.Min(x => x.GetValue<DateTime>("StartTime"));
            DateTime lastDate = measurements.Max(x => x.GetValue<DateTime>("EndTime"));

            // The query window reaches 10 days beyond either end, wider than the 5-day search made
            // for each measurement.
            firstDate = firstDate.AddDays(-10);
            lastDate = lastDate.AddDays(10);

            Dictionary<DateTime, long> calibrations = new Dictionary<DateTime, long>();

            try
            {
                await connection.Open();

                DBCommand command = new DBCommand("SELECT [Time], ID FROM Calibration WHERE Instrument = @Instrument AND [Time] BETWEEN @Start AND @End ORDER BY [Time]");
                command.AddParameter("@Start", firstDate);
                command.AddParameter("@End", lastDate);
                command.AddParameter("@Instrument", instrumentSerial);

                using DBReader r = await connection.ExecuteReader(command);
                while (r.Read())
                {
                    // TryAdd keeps the first ID read for a time shared by several rows.
                    calibrations.TryAdd(r.GetDateTime(0), r.GetLong(1));
                }
            }
            catch (DBException) { }
            finally
            {
                connection.Close();

                if (disposeDB)
                {
                    connection.Dispose();
                }
            }

            // A database error leaves calibrations empty or partial, and linking goes on with
            // whatever was read.
            foreach (var m in measurements)
            {
                long? before = null;
                long? after = null;

                // A stored calibration time is first matched exactly against the calibration times
                // to get its ID.
                if (m.TryGetValue<DateTime>("CalibrationBefore", out DateTime prevCal))
                {
                    if (calibrations.TryGetValue(prevCal, out long bcal))
                    {
                        before = bcal;
                    }
                }

                if (m.TryGetValue<DateTime>("CalibrationAfter", out DateTime nextCal))
                {
                    if (calibrations.TryGetValue(nextCal, out long acal))
                    {
                        after = acal;
                    }
                }

                // Without an exact match, the latest calibration less than 5 days before the start
                // is taken. Example: a start on day D at 10:00 with calibrations at D-1 09:00 and
                // D-2 08:00 picks D-1 09:00, and one at D-6 lies outside the window.
                if (!before.HasValue && m.TryGetValue<DateTime>("StartTime", out DateTime measStartTime))
                {
                    before = calibrations.Where(x => x.Key < measStartTime && x.Key > measStartTime.AddDays(-5)).OrderBy(x => x.Key).LastOrDefault().Value;
                }

                if (!after.HasValue && m.TryGetValue<DateTime>("EndTime", out DateTime measEndTime))
                {
                    // In the same way, the earliest calibration less than 5 days after the end is
                    // taken.
                    after = calibrations.Where(x => x.Key > measEndTime && x.Key < measEndTime.AddDays(5)).OrderBy(x => x.Key).FirstOrDefault().Value;
                }

                // Both keys are removed and re-added only with a resolved ID, so values that held
                // times now hold IDs of type long.
                m.Remove("CalibrationBefore");
                m.Remove("CalibrationAfter");

                if (before.HasValue)
                {
                    m.Add(new BasicValue("CalibrationBefore", before.Value));
                }

                if (after.HasValue)
                {
                    m.Add(new BasicValue("CalibrationAfter", after.Value));
                }
            }
        }

        /// <summary>
        /// For each number in numbersToFind, takes the first measurement whose numberField value
        /// equals it and looks up the Measurement row with that number and the same start and end
        /// times, mapping the number to the row's ID. Numbers with no such measurement or row are
        /// left out. A DBException ends the search quietly and returns what was found so far; the
        /// connection is closed, and disposed unless disposeDB is false.
        /// </summary>
        public static async Task<Dictionary<long, long>> FindMeasurementNumbers(DBConnection connection,IList<Measurement> measurements, List<long> numbersToFind, string numberField, bool disposeDB = true)
        {
            Dictionary<long, long> list = new Dictionary<long, long>();

            try
            {
                await connection.Open();
                foreach (long number in numbersToFind)
                {
                    BasicMeasurement? meas = null;
                    // The loop variable's type casts every item to BasicMeasurement, so any other
                    // kind throws InvalidCastException.
                    foreach (BasicMeasurement measurement in measurements)
                    {
                        if (measurement.GetValue<long>(numberField) == number)
                        {
                            meas = measurement;
                            break;
                        }
                    }

                    if (meas != null)
                    {
                        // The field name is wrapped in brackets with any ']' doubled, so it stays
                        // a single identifier inside the SQL text.
                        string quotedField = "[" + numberField.Replace("]", "]]") + "]";
                        DBCommand command = new DBCommand("SELECT ID FROM Measurement WHERE " + quotedField + " = @Number AND StartTime = @Start AND EndTime = @End");
                        command.AddParameter("@Number", number);
                        command.AddParameter("@Start", meas.GetValue<DateTime>("StartTime"));
                        command.AddParameter("@End", meas.GetValue<DateTime>("EndTime"));

                        using DBReader r = await connection.ExecuteReader(command);
                        // Only the first matching row is used.
                        if (r.Read())
                        {
                            long env = r.GetLong(0);
                            // Add throws if numbersToFind holds the same number twice, and since
                            // that exception is not a DBException it propagates to the caller.
                            list.Add(number, env);
                        }
                    }
                }
            }
            catch (DBException) { }
            finally
            {
                connection.Close();

                if (disposeDB)
                {
                    connection.Dispose();
                }
            }

            return list;
        }
    }
}
