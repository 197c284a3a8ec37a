/*
 * Moves measurement data between a database connection and an MtpXFile, in both directions. On
 * import, SendToDatabase sorts the file's records by TypeName and stores them in a fixed order:
 * instruments and organisation rows first, then calibrations, then main measurements, then the
 * records that depend on them, and groups last. Along the way, dictionaries map file ids to new
 * database IDs so that later stages can rewrite their references. On export, GetFromDatabase reads
 * each requested measurement with its values, time histories, markers and optional audio, and
 * collects the instruments, organisation objects and calibration ids they refer to so it can fetch
 * those afterwards. Each helper method opens and closes the shared connection itself.
 */
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Languages;
using SolvoZo.SMS.Error;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static SolvoZo.Betta.Data.ImportExport.MtpInfo;

namespace SolvoZo.Betta.Data.ImportExport
{
    /// <summary>
    /// Holds the state for a single import or export run. Both constructors are private, so
    /// instances come only from the two static entry points, each of which creates a fresh helper.
    /// </summary>
    public class MtpDatabaseHelper
    {
        /// <summary>
        /// The only Type values IsSafeOrganisationObject accepts. Because an object's Type is
        /// spliced into SQL text as a table name, any other value is rejected before a query is
        /// built.
        /// </summary>
        static readonly string[] organisationTypes = { "Place", "Person", "Project" };

        DBConnection connection;
        Core core;
        string audioPath;
        /// <summary>
        /// On import, this holds a copy of the file's instruments, and instruments[0].Serial is
        /// used for time-based calibration linking. On export, it collects each distinct serial
        /// seen in Instrument or Instrument2 columns.
        /// </summary>
        List<MtpInfo.Instrument> instruments;
        /// <summary>
        /// On export, this collects each distinct (Type, Id) pair referenced by measurements, and
        /// GetOrganisation later fills in their fields. On import, it holds a copy of the file's
        /// objects.
        /// </summary>
        List<OrganisationObject> organisationObjects;
        List<Group> groups;
        /// <summary>
        /// Export only. GetMeasurement collects the positive CalibrationBefore/CalibrationAfter ids
        /// here without duplicates, and GetFromDatabase reads each of them as a Calibration row
        /// after the measurement loop.
        /// </summary>
        List<long> calibrationIds;

        /// <summary>
        /// Import only. Maps a file measurement number to its database ID. It is filled by the
        /// "Measurement" stage and read by the time history, marker, audio and group stages, so
        /// those must run after that stage.
        /// </summary>
        Dictionary<long, long> measurementIdList;
        /// <summary>
        /// Import only. Maps the key reported for each stored calibration to its database ID.
        /// StoreCalibrations fills it, and LinkCalibration looks it up with a measurement's
        /// CalibrationBefore/CalibrationAfter value.
        /// </summary>
        Dictionary<long, long> calibrationIdList;
        /// <summary>
        /// Import only. Maps (organisation Type, file Id) to the database ID that StoreOrganisation
        /// found or inserted.
        /// </summary>
        Dictionary<Tuple<string, int>, int> organisationIdList;
        /// <summary>
        /// Export constructor. It creates only the lists that export fills, and the three
        /// dictionaries stay null.
        /// </summary>
        private MtpDatabaseHelper(DBConnection connection, string audioPath)
        {
            this.connection = connection;
            this.audioPath = audioPath;
            instruments = new List<MtpInfo.Instrument>();
            organisationObjects = new List<OrganisationObject>();
            groups = new List<Group>();
            calibrationIds = new List<long>();
        }
        /// <summary>
        /// Import constructor. It creates only the id dictionaries; the import methods assign
        /// copies of the file's lists to instruments, organisationObjects and groups before using
        /// them.
        /// </summary>
        private MtpDatabaseHelper(DBConnection connection, Core core, string audioPath)
        {
            this.connection = connection;
            this.core = core;
            this.audioPath = audioPath;
            measurementIdList = new Dictionary<long, long>();
            calibrationIdList = new Dictionary<long, long>();
            organisationIdList = new Dictionary<Tuple<string, int>, int>();
        }

        /// <summary>
        /// Returns without touching the database when the file has no instruments or no
        /// measurements. Progress is reported as a fraction from 0 to 1.
        /// </summary>
        public static async Task SendToDatabase(MtpXFile mtpxImport, DBConnection connection, Core core, string audioPath, string fileName, Action<double> progress = null)
        {
            if (mtpxImport.Instruments == null || mtpxImport.Instruments.Count == 0 || mtpxImport.Measurements == null || mtpxImport.Measurements.Count == 0)
                return;

            // One bucket per recognised TypeName. Records whose TypeName matches none of the six
            // strings are not stored.
            List<Measurement> measurement = new List<Measurement>();
            List<Measurement> calibration = new List<Measurement>();
            List<Measurement> timeHistory = new List<Measurement>();
            List<Measurement> markers = new List<Measurement>();
            List<Measurement> audio = new List<Measurement>();
            List<Measurement> voiceTags = new List<Measurement>();

            foreach (Measurement meas in mtpxImport.Measurements)
            {
                if (meas.TypeName == "Measurement")
                    measurement.Add(meas);
                else if (meas.TypeName == "Calibration")
                    calibration.Add(meas);
                else if (meas.TypeName == "TimeHistory")
                    timeHistory.Add(meas);
                else if (meas.TypeName == "THAudioMarker")
                    markers.Add(meas);
                else if (meas.TypeName == "Audio")
                    audio.Add(meas);
                else if (meas.TypeName == "VoiceTag")
                    voiceTags.Add(meas);
            }

            MtpDatabaseHelper helper = new MtpDatabaseHelper(connection, core, audioPath);

            // Instruments and organisation objects are stored before any measurement, because
            // StoreMeasurements reads instruments[0] and organisationIdList.
            await helper.StoreInstruments_NoiseTools(mtpxImport.Instruments);
            if (mtpxImport.OrganisationObjects != null && mtpxImport.OrganisationObjects.Count > 0)
                await helper.StoreOrganisation(mtpxImport.OrganisationObjects);

            int count = 0;
            int currentCount = 0, total = calibration.Count + measurement.Count + timeHistory.Count + markers.Count + audio.Count + voiceTags.Count;
            // Reports progress inside the current stage. The lambda captures count and
            // currentCount, so it sees their values as they are updated. Example: with 10 records
            // already done, a 20-record stage at p = 50 and a total of 40, it reports (10 + 20 ×
            // 0.5) / 40 = 0.5.
            Core.StorageStatusChangedHandler storageStatusChanged = new Core.StorageStatusChangedHandler((s, p) => progress?.Invoke((count + (currentCount * (p / 100d))) / (double)total));

            // The handler is attached only while the storage stages run and is detached again
            // after the last one.
            core.StorageStatusChanged += storageStatusChanged;

            // Calibrations go first so that calibrationIdList is filled before the measurements
            // link to it.
            if (calibration.Count > 0)
            {
                currentCount = calibration.Count;
                await helper.StoreCalibrations(calibration);
                count += calibration.Count;
                progress?.Invoke(count / (double)total);
            }

            // This stage fills measurementIdList, which the time history, marker, audio and group
            // stages that follow all depend on.
            if (measurement.Count > 0)
            {
                currentCount = measurement.Count;
                await helper.StoreMeasurements(measurement);
                // Passes the new database IDs of this file's measurements, not the file's own
                // numbers.
                core?.AddRecentlyImported(Language.NoiseTools, fileName, helper.measurementIdList.Values.ToArray());
                count += measurement.Count;
                progress?.Invoke(count / (double)total);
            }

            if (timeHistory.Count > 0)
            {
                currentCount = timeHistory.Count;
                await helper.StoreMeasurements(timeHistory);
                count += timeHistory.Count;
                progress?.Invoke(count / (double)total);
            }

            if (markers.Count > 0)
            {
                currentCount = markers.Count;
                await helper.StoreMeasurements(markers);
                count += markers.Count;
                progress?.Invoke(count / (double)total);
            }

            if (audio.Count > 0)
            {
                currentCount = audio.Count;
                await helper.StoreMeasurements(audio);
                count += audio.Count;
                progress?.Invoke(count / (double)total);
            }

            if (voiceTags.Count > 0)
            {
                currentCount = voiceTags.Count;
                await helper.StoreMeasurements(voiceTags);
                count += voiceTags.Count;
                progress?.Invoke(count / (double)total);
            }

            // Detached before groups are stored, so progress reaches 1 before StoreGroups runs.
            core.StorageStatusChanged -= storageStatusChanged;
            progress?.Invoke(1);

            // Groups come after all measurements because their links are translated through
            // measurementIdList.
            if (mtpxImport.Groups != null && mtpxImport.Groups.Count > 0)
                await helper.StoreGroups(mtpxImport.Groups);

           

            if (connection.DatabaseFile == core.MainDatabase.DatabaseFile && connection.IsNetwork && measurement.Count > 0)
            {
                // Each Measurement record is cast to BasicMeasurement to read its StartTime, and
                // the earliest value is kept.
                DateTime minDate = measurement.Min(x => ((BasicMeasurement)x).GetValue<DateTime>("StartTime"));
                // Only runs when the import targets the main database over a network connection,
                // and only when the file held "Measurement" records.
                await core.UpdateEarliestYear(minDate);
            }
        }

        /// <summary>
        /// Inserts an Instrument row for each serial not already in the table; existing rows are
        /// left as they are, including their Type. A DBException for one instrument is swallowed so
        /// the rest are still processed, and the connection is closed in finally.
        /// </summary>
        async Task StoreInstruments_NoiseTools(IList<MtpInfo.Instrument> instruments)
        {
            // Keeps a copy because StoreMeasurements later takes instruments[0].Serial for
            // time-based calibration linking.
            this.instruments = instruments.ToList();
            try
            {
                await connection.Open();

                foreach (MtpInfo.Instrument instrument in instruments)
                {
                    try
                    {
                        DBCommand command = new DBCommand("SELECT * FROM Instrument WHERE Serial = @Serial");
                        command.AddParameter("@Serial", instrument.Serial);
                        using (DBReader reader = await connection.ExecuteReader(command))
                        {
                            // A row for this serial already exists, so nothing is inserted and the
                            // database's Type is kept.
                            if (!reader.HasRows())
                            {
                                command = new DBCommand("INSERT INTO Instrument (Serial, Type) VALUES (@Serial, @Type)");
                                command.AddParameter("@Serial", instrument.Serial);
                                command.AddParameter("@Type", instrument.Type);
                                await connection.Execute(command);
                            }
                        }
                    }
                    catch (DBException)
                    {
                        //silent
                    }
                }
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Finds each group by UniqueId, reusing its ID or inserting a new GroupTab row. It then
        /// links the group to those of its measurements that were imported in this run.
        /// </summary>
        async Task StoreGroups(IList<Group> groups)
        {
            this.groups = groups.ToList();
            try
            {
                await connection.Open();

                foreach(Group g in groups)
                {
                    // Zero means "no group ID yet", so this relies on GroupTab IDs being positive.
                    int groupId = 0;
                    try
                    {
                        DBCommand findCommand = new DBCommand("SELECT ID FROM GroupTab WHERE UniqueId = @UID");
                        findCommand.AddParameter("@UID", g.UniqueId);
                        using (DBReader reader = await connection.ExecuteReader(findCommand))
                        {
                            if (reader.Read())
                                groupId = reader.GetInt(0);
                        }
                    }
                    catch (DBException)
                    {
                        //silent
                    }
                    if(groupId == 0)
                    {
                        try
                        {
                            DBCommand insertCommand = new DBCommand("INSERT INTO GroupTab (Name, Notes, Favourite, UniqueId) VALUES (@Name, @Notes, @Favourite, @UID)");
                            insertCommand.AddParameter("@Name", g.Name);
                            insertCommand.AddParameter("@Notes", g.Notes);
                            insertCommand.AddParameter("@Favourite", g.Favourite);
                            insertCommand.AddParameter("@UID", g.UniqueId);
                            await connection.Execute(insertCommand);
                            // If the insert fails, groupId stays 0 and the group gets no links.
                            groupId = await connection.GetLastIdentifier();
                        }
                        catch(DBException)
                        {
                            //silent
                        }
                    }
                    if(groupId > 0)
                    {
                        // g.Measurements holds file measurement numbers. Each is translated
                        // through measurementIdList, and numbers with no entry are skipped.
                        foreach (long m in g.Measurements)
                        {
                            if (measurementIdList.ContainsKey(m))
                            {
                                try
                                {
                                    DBCommand insertCommand = new DBCommand("INSERT INTO GroupLink (GroupID, Measurement) VALUES (@GroupID, @Measurement)");
                                    insertCommand.AddParameter("@GroupID", groupId);
                                    insertCommand.AddParameter("@Measurement", measurementIdList[m]);
                                    await connection.Execute(insertCommand);
                                }
                                catch (DBException)
                                {
                                    //silent
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                connection.Close();
            }
        }
        /// <summary>
        /// For each organisation object, looks for an existing row whose columns equal all the
        /// object's fields except ParentProject. It reuses that row's ID or inserts a new row, then
        /// records (Type, file Id) to database ID in organisationIdList. A DBException skips only
        /// that object.
        /// </summary>
        async Task StoreOrganisation(IList<OrganisationObject> orgObjects)
        {
            this.organisationObjects = orgObjects.ToList();
            try
            {
                await connection.Open();

                foreach (OrganisationObject orgObject in organisationObjects)
                {
                    try
                    {
                        // Objects that fail the check get no entry in organisationIdList.
                        if (!IsSafeOrganisationObject(orgObject))
                            continue;
                        // Field names go into the SQL text and values are bound as parameters.
                        // Example: fields (Name, "North") and (Town, "X") on a Place give "SELECT
                        // ID FROM Place WHERE Name = @Name AND Town = @Town".
                        DBCommand command = new DBCommand("SELECT ID FROM " + orgObject.Type + " WHERE ");
                        bool first = true;
                        foreach(Tuple<string, string> field in orgObject.Fields)
                        {
                            // ParentProject is left out of both the match and the insert, so
                            // imported projects are stored without the file's parent value.
                            if (field.Item1 == "ParentProject")
                                continue;
                            if (!first)
                                command.CommandText += " AND ";
                            command.CommandText += field.Item1 + " = @" + field.Item1;
                            command.AddParameter("@" + field.Item1, field.Item2);
                            first = false;
                        }
                        using (DBReader reader = await connection.ExecuteReader(command))
                        {
                            // A matching row exists, so its first ID is reused and no duplicate is
                            // inserted.
                            if (reader.HasRows() && reader.Read())
                            {
                                organisationIdList.Add(new Tuple<string, int>(orgObject.Type, orgObject.Id), reader.GetInt(0));
                            }
                            else
                            {
                                //insert new
                                command = new DBCommand();

                                // Each name and parameter is followed by a comma, and the fixed
                                // Notes and Picture columns close both lists. Example: "INSERT
                                // INTO Place (Name,Town,Notes,Picture) VALUES
                                // (@Name,@Town,@Notes,@Picture)".
                                StringBuilder fieldNames = new StringBuilder();
                                StringBuilder fieldParams = new StringBuilder();
                                foreach (Tuple<string, string> field in orgObject.Fields)
                                {
                                    if (field.Item1 == "ParentProject")
                                        continue;
                                    fieldNames.Append(field.Item1);
                                    fieldNames.Append(',');
                                    fieldParams.Append('@');
                                    fieldParams.Append(field.Item1);
                                    fieldParams.Append(',');
                                    command.AddParameter("@" + field.Item1, field.Item2);                                    
                                }

                                if (orgObject.Type == "Person")
                                {
                                    // Identifier is missing in file format V3.0.2 so add it anyway if it's needed
                                    if (!orgObject.Fields.Any(x => x.Item1 == "Identifier"))
                                    {
                                        // The Identifier column is filled with an empty string
                                        // when the object has no Identifier field.
                                        fieldNames.Append("Identifier,");
                                        fieldParams.Append("@Identifier,");
                                        command.AddParameter("@Identifier", "");
                                    }
                                }


                                command.CommandText = "INSERT INTO " + orgObject.Type + " (" + fieldNames.ToString() + "Notes,Picture)";
                                command.CommandText += " VALUES (" + fieldParams.ToString() + "@Notes,@Picture)";
                                command.AddParameter("@Notes", orgObject.Notes);
                                command.AddParameter("@Picture", orgObject.Picture);
                                await connection.Execute(command);
                                // The new row's ID is read immediately after the insert, on the
                                // same open connection.
                                organisationIdList.Add(new Tuple<string, int>(orgObject.Type, orgObject.Id), await connection.GetLastIdentifier());
                            }
                        }
                    }
                    catch (DBException)
                    {
                        //silent
                    }
                }
            }
            finally
            {
                connection.Close();
            }
        }
        /// <summary>
        /// Accepts only objects whose Type is one of organisationTypes and whose every field name
        /// is non-empty and made only of letters or digits. Those names end up in SQL text.
        /// </summary>
        static bool IsSafeOrganisationObject(OrganisationObject orgObject)
        {
            if (!organisationTypes.Contains(orgObject.Type))
                return false;
            // A name such as "First_Name" fails on the underscore. An object with no fields
            // passes, because All is true for an empty sequence.
            return orgObject.Fields.All(x => !String.IsNullOrEmpty(x.Item1) && x.Item1.All(char.IsLetterOrDigit));
        }
        /// <summary>
        /// Stores the calibrations through MeasurementManager and then builds calibrationIdList. An
        /// entry with a positive Value is mapped directly. Otherwise the existing Calibration row
        /// with the same Instrument and Time is looked up, and if none is found the entry gets no
        /// mapping.
        /// </summary>
        async Task StoreCalibrations(IList<Measurement> calibrations)
        {
           
            var result = await MeasurementManager.Store(connection, calibrations, core);
            try
            {
                await connection.Open();
                // The map is rebuilt for this batch.
                calibrationIdList.Clear();

                // idx follows the enumeration of result.Ids and indexes calibrations with it, so
                // those pairs are read as being in input order.
                int idx = 0;
                foreach (KeyValuePair<long, long> id in result.Ids)
                {
                    // A positive Value is the stored row's database ID. Zero or a negative value
                    // leads to the lookup of an existing row.
                    if (id.Value > 0)
                    {
                        calibrationIdList.Add(id.Key, id.Value);
                    }
                    else
                    {
                        BasicMeasurement m = (BasicMeasurement)calibrations[idx];
                        try
                        {
                            // An existing calibration is identified by its instrument serial and
                            // time. Time is bracketed in the SQL.
                            DBCommand command = new DBCommand("SELECT ID FROM Calibration WHERE Instrument = @Instrument AND [Time] = @Time");
                            command.AddParameter("@Time", m.GetValue<DateTime>("Time"));
                            command.AddParameter("@Instrument", m.GetValue<string>("Instrument"));
                            using (DBReader reader = await connection.ExecuteReader(command))
                            {
                                if (reader.Read())
                                {
                                    long calibrationId = reader.GetLong(0);
                                    // If no row matches, this key gets no entry, and
                                    // LinkCalibration will then drop the reference on measurements
                                    // that use it.
                                    calibrationIdList.Add(id.Key, calibrationId);
                                }
                            }
                        }
                        catch (DBException)
                        {
                            //silent
                        }
                    }
                    idx++;

                    
                }
            }
            finally
            {
                connection.Close();
            }
        }
        /// <summary>
        /// Dispatches on the first record's TypeName. SendToDatabase passes only non-empty lists
        /// whose records all share one TypeName, so measurements[0] always exists here.
        /// </summary>
        async Task StoreMeasurements(IList<Measurement> measurements)
        {
            string typeName = measurements[0].TypeName;
            switch (typeName)
            {
                case "Measurement":
                    // For each input position, the file's number for that measurement:
                    // MeasurementID if positive, otherwise SequenceNum. These numbers become the
                    // keys of measurementIdList, which later stages match against their own parent
                    // numbers.
                    List<long> measNumList = new List<long>(measurements.Count);
                    foreach (BasicMeasurement m in measurements)
                    {
                        if (m.MeasurementID > 0)
                            measNumList.Add(m.MeasurementID);
                        else
                            measNumList.Add(m.GetValue<long>("SequenceNum"));
                    }

                    
                    List<BasicMeasurement> calibrationTimes = new List<BasicMeasurement>();

                    foreach (BasicMeasurement m in measurements)
                    {
                        // A numeric CalibrationBefore or CalibrationAfter is a calibration id from
                        // the file and is remapped. A DateTime value is instead linked by time
                        // against the first imported instrument's serial.
                        if (m.TryGetValue("CalibrationBefore", out long cb) || m.TryGetValue("CalibrationAfter", out long ca))
                        {
                            LinkCalibration(m);
                        }
                        else
                        {
                            if (m.TryGetValue("CalibrationBefore", out DateTime dt))
                            {
                                calibrationTimes.Add(m);
                            }
                        }
                    }

                    // Time-based linking uses the first imported instrument's serial.
                    // SendToDatabase returns early when the file has no instruments, so
                    // instruments[0] exists.
                    if (calibrationTimes.Count > 0)
                    {
                        await MeasurementManager.LinkCalibrations(connection, instruments[0].Serial, calibrationTimes, false);
                    }

                    //fix org object ids
                    var typeNames = organisationIdList.Select(x => x.Key.Item1).Distinct().ToList();
                    // Only types that have at least one mapped object are rewritten. A file id is
                    // replaced by its database ID, and an unmapped id leaves the record without
                    // that field. Example: Place 3 mapped to 17 becomes Place 17; an unmapped
                    // Place 5 is removed.
                    foreach (BasicMeasurement m in measurements)
                    {
                        foreach (string orgTypeName in typeNames)
                        {
                            if (m.TryGetValue(orgTypeName, out int oid))
                            {
                                m.Remove(orgTypeName);
                                Tuple<string, int> key = new Tuple<string, int>(orgTypeName, oid);
                                if (organisationIdList.TryGetValue(key, out int id))
                                {
                                    m.Add(new BasicValue(orgTypeName, id));
                                }
                            }
                        }
                    }

                    MeasurementManager.StoreResult result = await MeasurementManager.Store(connection, measurements, core);
                    
                    // Rebuilt from this batch only. Every later stage reads this map.
                    measurementIdList.Clear();
                    List<long> goFind = new List<long>();
                    int i = 0;
                    // i walks result.Ids in step with the positions in measNumList. A positive
                    // Value maps that file number to the new ID. Otherwise, when the Key equals
                    // the position, the number is queued in goFind. Example: the third record (i =
                    // 2) with Value 0 and Key 2 queues measNumList[2].
                    foreach (KeyValuePair<long, long> id in result.Ids)
                    {
                        if (id.Value > 0)
                        {
                            measurementIdList.Add(measNumList[i], id.Value);
                        }
                        else if(id.Key == i)
                        {
                            goFind.Add(measNumList[i]);
                        }
                        i++;
                    }

                    if(goFind.Count > 0)
                    {
                        // Resolves the queued numbers to existing database IDs through the
                        // SequenceNum column and adds them to the map, so records already in the
                        // database can still take children and groups.
                        var extraIds = await MeasurementManager.FindMeasurementNumbers(connection, measurements, goFind, "SequenceNum", false);
                        foreach(var kvp in extraIds)
                        {
                            measurementIdList.Add(kvp.Key, kvp.Value);
                        }
                    }

                    
                    break;
                // Markers need their parent's new ID. When MeasurementID is positive, it is the
                // parent's file number; otherwise the record's Measurement value is. A marker
                // whose parent has no entry, or one that is not a BasicMeasurement, is not stored.
                case "THAudioMarker":
                case "TimeHistoryMarker":
                    List<Measurement> goodMeasures = new List<Measurement>();
                    foreach (Measurement measure in measurements)
                    {
                        if(measure is BasicMeasurement bMeasure)
                        {
                            if(bMeasure.MeasurementID > 0)
                            {
                                if(measurementIdList.TryGetValue(bMeasure.MeasurementID, out long newId))
                                {
                                    //update to parent id
                                    bMeasure.Add(new BasicValue("Measurement", newId));
                                    // Cleared so the record carries its parent only through the
                                    // Measurement value.
                                    bMeasure.MeasurementID = 0;
                                    goodMeasures.Add(bMeasure);
                                }
                            }
                            else
                            {
                                //fallback when the extended header doesnt contain data
                                //link to parent measurement
                                long measId = bMeasure.GetValue<long>("Measurement");
                                if(measurementIdList.TryGetValue(measId, out long newId))
                                {
                                    bMeasure.Remove("Measurement");
                                    bMeasure.Add(new BasicValue("Measurement", newId));
                                    goodMeasures.Add(bMeasure);
                                }
                            }
                        }
                    }
                    await MeasurementManager.Store(connection, goodMeasures, core);
                    break;


                // A time history's MeasurementID is its parent's file number. It is replaced with
                // the parent's database ID, and records whose parent was not imported are dropped.
                case "TimeHistory":
                    List<Measurement> goodTimeHistories = new List<Measurement>();
                    foreach (Measurement measure in measurements)
                    {
                        if(measurementIdList.TryGetValue(measure.MeasurementID, out long newId))
                        {
                            measure.MeasurementID = newId;
                            goodTimeHistories.Add(measure);
                        }
                    }
                    await MeasurementManager.Store(connection, goodTimeHistories, core);
                    break;
                // The audio manager is opened with true here, unlike export. Each wave file is
                // added before the records are stored. A file that fails with an IO, access or
                // argument error is skipped, but its record is still stored. The manager is closed
                // in finally.
                case "Audio":
                    AudioManager audioManager = new AudioManager();
                    await audioManager.Initialise(audioPath, connection);
                    audioManager.Open(true);
                    try
                    {
                        List<Measurement> goodAudios = new List<Measurement>();
                        foreach (Measurement measure in measurements)
                        {
                            if (measurementIdList.TryGetValue(measure.MeasurementID, out long newId))
                            {
                                measure.MeasurementID = newId;
                                goodAudios.Add(measure);
                            }
                        }
                        foreach (Measurement measure in goodAudios)
                        {
                            if (measure is AudioMeasurement audio)
                            {
                                try
                                {
                                    await audioManager.Add(audio.WaveFileName);
                                }
                                catch (IOException)
                                {
                                    //silent
                                }
                                catch (UnauthorizedAccessException)
                                {
                                    //silent
                                }
                                catch (ArgumentException)
                                {
                                    //silent
                                }
                            }
                        }
                        await MeasurementManager.Store(connection, goodAudios, core);
                    }
                    finally
                    {
                        audioManager.Close();
                    }
                    break;
                // VoiceTag and any other type are stored as they are, with no id remapping.
                default:
                    await MeasurementManager.Store(connection, measurements, core);
                    break;
            }
        }
        /// <summary>
        /// For each requested ID, reads the Measurement row and its values, time histories, markers
        /// and optionally audio. IDs with no row are skipped but still counted for progress. After
        /// the loop, the referenced calibrations, instrument types and, when requested, groups and
        /// organisation objects are read, and all results overwrite the matching properties of
        /// mtpxExport.
        /// </summary>
        public static async Task GetFromDatabase(IList<long> measIds, MtpXFile mtpxExport, DBConnection connection,
            bool includeAudio, bool includeGroups, bool includePPP, string audioPath, Action<double> progress = null)
        {
            List<Measurement> measurements = new List<Measurement>();
            MtpDatabaseHelper helper = new MtpDatabaseHelper(connection, audioPath);

            AudioManager audioManager = null;
            if (includeAudio)
            {
                audioManager = new AudioManager();
                await audioManager.Initialise(audioPath, connection);
                audioManager.Open(false); //open db file even if settings are wrong
            }
            try
            {
                int count = 0;
                foreach (long id in measIds)
                {
                    Filter test;
                    // Preview is always ignored, and the listed columns are read as byte arrays.
                    // Without includePPP, the Place/Person/Project columns are ignored, so no
                    // organisation objects are collected.
                    if (includePPP)
                        test = new Filter()
                        {
                            Ignore = new List<string>() { "Preview" },
                            Binary = new string[] { "Picture", "VoiceTag", "AttachedFileData" }
                        };
                    else
                        test = new Filter()
                        {
                            Ignore = new List<string>() { "Place", "Person", "Project", "Preview" },
                            Binary = new string[] { "Picture", "VoiceTag", "AttachedFileData" }
                        };
                    // Besides building the record, GetMeasurement adds to instruments,
                    // organisationObjects and calibrationIds, which the later steps read.
                    BasicMeasurement meas = await helper.GetMeasurement("Measurement", id, test);
                    if (meas != null)
                    {
                        // The record and its children all carry this database ID as MeasurementID.
                        // On re-import, that is the number measurementIdList is keyed on and the
                        // children look up.
                        meas.MeasurementID = id;
                        await helper.GetMeasurementValues("MeasurementValue", id, meas);
                        measurements.Add(meas);

                        measurements.AddRange(await helper.GetTimeHistory(id));
                        measurements.AddRange(await helper.GetMarkers("THAudioMarker", id));
                        if (includeAudio)
                            measurements.AddRange(await helper.GetAudio(id, audioManager));
                    }
                    count++;
                    // Progress counts requested IDs, including those with no row.
                    progress?.Invoke(count / (double)measIds.Count);
                }
            }
            finally
            {
                if (includeAudio)
                    audioManager.Close();
            }

            foreach (long id in helper.calibrationIds)
            {
                // This collection initializer adds "Place" to the Ignore list that Filter itself
                // creates; it does not assign a new list.
                Filter test = new Filter()
                {
                    Ignore = { "Place" }
                };
                // Calibration rows can name an instrument too, which adds to instruments before
                // GetInstruments runs.
                BasicMeasurement meas = await helper.GetMeasurement("Calibration", id, test);
                if (meas != null)
                {
                    meas.MeasurementID = id;
                    await helper.GetMeasurementValues("CalibrationValue", id, meas);
                    measurements.Add(meas);
                }
            }

            // Runs after both loops, so every serial collected from measurements and calibrations
            // gets its Type.
            await helper.GetInstruments();

            if (includeGroups)
            {
                // Collects only groups linked to the exported IDs.
                await helper.GetGroups(measIds);
                mtpxExport.Groups = helper.groups;
            }
            else
            {
                mtpxExport.Groups = null;
            }

            if (includePPP)
            {
                // Fetches fields for the objects collected in GetMeasurement, plus their parent
                // projects.
                await helper.GetOrganisation();
                mtpxExport.OrganisationObjects = helper.organisationObjects;
            }
            else
            {
                mtpxExport.OrganisationObjects = null;
            }

            mtpxExport.Instruments = helper.instruments;
            mtpxExport.Measurements = measurements;
        }

        /// <summary>
        /// Reads the first row whose idField equals id into a BasicMeasurement named after the
        /// table. Returns null when there is no row or a DBException is raised, and logs the error
        /// in the latter case. The table and field names are spliced into the SQL text.
        /// </summary>
        async Task<BasicMeasurement> GetMeasurement(string tableName, long id, Filter filter, string idField = "ID")
        {
            BasicMeasurement meas = null;
            try
            {
                await connection.Open();

                DBCommand command = new DBCommand("SELECT * FROM " + tableName + " WHERE " + idField + " = @ID");
                command.AddParameter("@ID", id);
                DBReader reader = await connection.ExecuteReader(command);

                if (reader.Read())
                {
                    meas = new BasicMeasurement() { TypeName = tableName };
                    for (int i = 0; i < reader.ColumnCount; i++)
                    {
                        string name = reader.GetName(i);
                        switch (name)
                        {
                            // The database ID is not exported as a value; the caller sets
                            // MeasurementID instead.
                            case "ID":
                                break;
                            default:
                                if (!filter.Ignore.Contains(name))
                                {
                                    // ParameterData goes into the record's property, not its value
                                    // list.
                                    if (name == "ParameterData")
                                    {
                                        if (reader.GetString(i) != null)
                                            meas.ParameterData = reader.GetString(i);
                                    }
                                    else if (name == "Instrument" || name == "Instrument2")
                                    {
                                        // Instrument serials are kept as values and also recorded
                                        // once each in instruments.
                                        string inst = reader.GetString(i);
                                        if (inst != null)
                                        {
                                            meas.Add(new BasicValue(name, inst));
                                            if (!instruments.Any(x => x.Serial == inst))
                                                instruments.Add(new MtpInfo.Instrument() { Serial = inst });
                                        }
                                    }
                                    else if (name == "Place" || name == "Person" || name == "Project")
                                    {
                                        // An id of 0 or less means no link, and such a value is
                                        // not exported.
                                        int orgId = reader.GetInt(i);
                                        if (orgId > 0)
                                        {
                                            meas.Add(new BasicValue(name, orgId));
                                            if (!organisationObjects.Any(x => x.Type == name && x.Id == orgId))
                                                organisationObjects.Add(new OrganisationObject() { Type = name, Id = orgId });
                                        }
                                    }
                                    else if (name == "CalibrationBefore" || name == "CalibrationAfter")
                                    {
                                        // Positive calibration ids are kept as values and queued
                                        // once each for export.
                                        long calId = reader.GetLong(i);
                                        if (calId > 0)
                                        {
                                            meas.Add(new BasicValue(name, calId));
                                            if (!calibrationIds.Any(x => x == calId))
                                                calibrationIds.Add(calId);
                                        }
                                    }
                                    else if (filter.Binary.Contains(name))
                                    {
                                        // Binary columns are read whole, and null or empty arrays
                                        // are dropped.
                                        byte[] data = reader.GetAllBytes(i);
                                        if (data != null && data.Length > 0)
                                            meas.Add(new BasicValue(name, data));
                                    }
                                    else
                                    {
                                        // Any other column is copied as read, and null or DBNull
                                        // values are dropped.
                                        object obj = reader[i];
                                        if (obj != null && !DBNull.Value.Equals(obj))
                                            meas.Add(new BasicValue(name, obj));
                                    }
                                }
                                break;
                        }
                    }
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException ex)
            {
                Logger.Error(ex, "MtpDatabaseHelper", "Error retrieving measurements from database");
            }
            finally
            {
                connection.Close();
            }
            return meas;
        }

        /// <summary>
        /// Turns each row of the value table into AcousticValue entries on meas. Names and values
        /// are stored as text and converted by ParseValue, using the row's units.
        /// </summary>
        async Task GetMeasurementValues(string tableName, long id, BasicMeasurement meas)
        {
            try
            {
                await connection.Open();

                DBCommand command = new DBCommand("SELECT Name, Value, Units, ParameterData FROM " + tableName + " WHERE Measurement = @ID");
                command.AddParameter("@ID", id);
                using (DBReader reader = await connection.ExecuteReader(command))
                {
                    // Numbers each multi-valued row's group, starting at 1 and increasing by one
                    // for each such row.
                    int counter = 1;
                    while (reader.Read())
                    {
                        string name = reader.GetString(0);
                        string value = reader.GetString(1);
                        string units = reader.GetString(2);
                        string paramData = reader.GetString(3);

                        // A row whose name has ';' holds several values. Example: name "A;B",
                        // value "1;2", units "dB" yields floats 1 and 2 created together under the
                        // current counter. When the item counts differ, a warning is logged and
                        // the row is skipped.
                        if (name.Contains(';'))
                        {
                            string[] names = name.Split(';');
                            string[] values = value.Split(';');
                            if (names.Length!=values.Length)
                            {
                                Logger.Warning("MTPXExport", "Name and Value contain different items!", name);
                                continue;
                            }

                            object[] objects = new object[names.Length];
                            for (int i = 0; i < names.Length; i++)
                            {
                                objects[i] = ParseValue(names[i], values[i], units);
                            }


                            if (!String.IsNullOrEmpty(paramData))
                                meas.AddRange(AcousticValue.CreateMultiple(names, objects, units, paramData, counter++), true);
                            else
                                meas.AddRange(AcousticValue.CreateMultiple(names, objects, units, counter++), true);
                        }
                        else
                        {
                            // A single value is parsed the same way and added as one
                            // AcousticValue.
                            object objValue = ParseValue(name, value, units);

                            if (!String.IsNullOrEmpty(paramData))
                                meas.Add(new AcousticValue(name, objValue, units, paramData));
                            else
                                meas.Add(new AcousticValue(name, objValue, units));
                        }
                    }
                }
            }
            catch (DBException ex)
            {
                Logger.Error(ex, "MtpDatabaseHelper", "Error retrieving measurements from database");
            }
            finally
            {
                connection.Close();
            }
        }
        /// <summary>
        /// Picks a value's type from its name and units, parsing with Converter.INTERNAL_CULTURE.
        /// "Range" stays text. dB, °C and s give float; % and Pa2h give double; Time units,
        /// ResetTime and ReaderLastFactoryCal give DateTime. Anything else stays text. Example:
        /// "65.3" with units "dB" gives 65.3f.
        /// </summary>
        private static object ParseValue(string name, string value, string units)
        {
            if (name == "Range")
                return value;
            if (units == "dB" || units == "°C" || units == "s")
            {
                if (float.TryParse(value, Converter.INTERNAL_CULTURE, out float objValue))
                {
                    return objValue;
                }
                // An unparsable number becomes 0 rather than failing the row.
                return 0f;
            }
            if (units == "%" || units == "Pa2h")
            {
                if (double.TryParse(value, Converter.INTERNAL_CULTURE, out double objValue))
                {
                    return objValue;
                }
                return 0D;
            }
            if (units == "Time" || name == "ResetTime" || name == "ReaderLastFactoryCal")
            {
                if (DateTime.TryParse(value, Converter.INTERNAL_CULTURE, out DateTime objValue))
                {
                    return objValue;
                }
                // An unparsable date becomes a fixed default DateTime.
                return new DateTime(2000, 1, 1, 0, 0, 0);
            }
            return value;
        }

        /// <summary>
        /// Reads the time history rows of one measurement. Rows with null or empty Data are
        /// skipped. Each kept entry carries the parent's database ID as MeasurementID, which import
        /// later resolves through measurementIdList.
        /// </summary>
        async Task<IList<TimeHistoryMeasurement>> GetTimeHistory(long id)
        {
            List<TimeHistoryMeasurement> list = new List<TimeHistoryMeasurement>();
            try
            {
                await connection.Open();

                DBCommand command = new DBCommand("SELECT StartTime, EndTime, Name, Units, ParameterData, Data, StorageRate FROM TimeHistory WHERE Measurement = @ID");
                command.AddParameter("@ID", id);
                using (DBReader reader = await connection.ExecuteReader(command))
                {
                    while (reader.Read())
                    {
                        DateTime start = reader.GetDateTime(0);
                        DateTime end = reader.GetDateTime(1);
                        string name = reader.GetString(2);
                        string units = reader.GetString(3);
                        string paramData = reader.GetString(4);
                        byte[] data = (byte[])reader[5];
                        float rate = reader.GetFloat(6);
                        if (data != null && data.Length > 0)
                        {
                            TimeHistoryMeasurement measure = new TimeHistoryMeasurement(name, units, start, end, data, rate);
                            if (paramData != null)
                                measure.ParameterData = paramData;
                            measure.MeasurementID = id;
                            list.Add(measure);
                        }
                    }
                }
            }
            catch (DBException ex)
            {
                Logger.Error(ex, "MtpDatabaseHelper", "Error retrieving time history from database");
            }
            finally
            {
                connection.Close();
            }
            return list;
        }

        /// <summary>
        /// Reads each row of the marker table for one measurement and copies every column except ID
        /// and Measurement, dropping nulls. MeasurementID is set to the parent ID, so on import the
        /// markers take the MeasurementID branch of StoreMeasurements.
        /// </summary>
        async Task<IList<BasicMeasurement>> GetMarkers(string tableName, long id)
        {
            List<BasicMeasurement> list = new List<BasicMeasurement>();
            try
            {
                await connection.Open();

                DBCommand command = new DBCommand("SELECT * FROM " + tableName + " WHERE Measurement = @ID");
                command.AddParameter("@ID", id);
                using (DBReader reader = await connection.ExecuteReader(command))
                {
                    while (reader.Read())
                    {
                        BasicMeasurement marker = new BasicMeasurement() { TypeName = tableName, MeasurementID = id };
                        for (int i = 0; i < reader.ColumnCount; i++)
                        {
                            string name = reader.GetName(i);
                            switch (name)
                            {
                                case "ID":
                                case "Measurement":
                                    break;
                                default:
                                    object value = reader[i];
                                    if (value != null && !DBNull.Value.Equals(value))
                                        marker.Add(new BasicValue(name, value));
                                    break;
                            }
                        }
                        list.Add(marker);
                    }
                }
            }
            catch (DBException ex)
            {
                Logger.Error(ex, "MtpDatabaseHelper", "Error retrieving markers from database");
            }
            finally
            {
                connection.Close();
            }
            return list;
        }

        /// <summary>
        /// Exports only the audio snippets that the audio manager reports as existing. In Data
        /// mode, the path is built under audioPath; otherwise the snippet is exported to a file in
        /// the temp folder. If that step throws, a warning is logged and the entry is still added,
        /// with the bare file name.
        /// </summary>
        async Task<IList<AudioMeasurement>> GetAudio(long id, AudioManager audioManager)
        {
            List<AudioMeasurement> list = new List<AudioMeasurement>();
            try
            {
                await connection.Open();

                DBCommand command = new DBCommand("SELECT StartTime, EndTime, Filename, ParameterData, Id FROM Audio WHERE Measurement = @ID");
                command.AddParameter("@ID", id);
                using (DBReader reader = await connection.ExecuteReader(command))
                {
                    while (reader.Read())
                    {
                        DateTime start = reader.GetDateTime(0);
                        DateTime end = reader.GetDateTime(1);
                        // Only the file name is kept, and the folder is chosen below.
                        string filename = Path.GetFileName(reader.GetString(2));
                        string paramData = reader.GetString(3);
                        long audio_id = reader.GetLong(4);
                        AudioSnippet ss= new AudioSnippet() { StartTime = start, EndTime = end, FileName = filename, Id = audio_id };
                        if (audioManager.Exists(ss))
                        {
                            try
                            {
                                if (audioManager.Settings.Mode == AudioSettings.AudioStorageMode.Data)
                                {
                                    // The two strings are concatenated directly, so audioPath has
                                    // to end with a directory separator.
                                    filename = audioPath + filename;
                                }
                                else
                                {
                                    string tmp_file = Path.GetTempPath() + filename;
                                    audioManager.Export(ss, tmp_file);
                                    filename = tmp_file;
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Warning(e, "MtpDatabaseHelper", "Error in GetAudio, skipping this item");
                            }

                            AudioMeasurement meas = new AudioMeasurement(start, end, filename);
                            if (paramData != null)
                                meas.ParameterData = paramData;
                            meas.MeasurementID = id;
                            list.Add(meas);
                        }
                    }
                }
            }
            catch (DBException ex)
            {
                Logger.Error(ex, "MtpDatabaseHelper", "Error retrieving audio from database");
            }
            finally
            {
                connection.Close();
            }
            return list;
        }

        /// <summary>
        /// Fills in Type for each collected serial. A serial with no Instrument row keeps its Type
        /// unset, and a DBException on one serial is logged and the rest continue.
        /// </summary>
        async Task GetInstruments()
        {
            try
            {
                await connection.Open();
                foreach (MtpInfo.Instrument inst in instruments)
                {
                    try
                    {
                        DBCommand command = new DBCommand("SELECT Type FROM Instrument WHERE Serial = @Serial");
                        command.AddParameter("@Serial", inst.Serial);
                        using (DBReader reader = await connection.ExecuteReader(command))
                        {
                            if (reader.Read())
                            {
                                inst.Type = reader.GetString(0);
                            }
                        }
                    }
                    catch (DBException ex)
                    {
                        Logger.Error(ex, "MtpDatabaseHelper", "Error retrieving instruments from database");
                    }
                }
            }
            catch (DBException)
            {
                //silent
            }
            finally
            {
                connection.Close();
            }
        }

        async Task GetOrganisation()
        {
            try
            {
                await connection.Open();
                // Iterates over a copy because FindParentProjects appends to organisationObjects.
                // Changing a list while enumerating it directly would throw
                // InvalidOperationException.
                foreach (OrganisationObject org in organisationObjects.ToList())
                {
                    //add project's parent
                    if (org.Type == "Project")
                    {
                        try
                        {
                            await FindParentProjects(org.Id);
                        }
                        catch (DBException)
                        {
                            //silent
                        }
                    }
                }
                // This pass also covers the parent projects appended above. Any earlier Fields are
                // replaced.
                foreach (OrganisationObject org in organisationObjects)
                {
                    org.Fields = new List<Tuple<string, string>>();
                    try
                    {
                        DBCommand command = new DBCommand("SELECT * FROM " + org.Type + " WHERE ID = @ID");
                        command.AddParameter("@ID", org.Id);
                        using (DBReader reader = await connection.ExecuteReader(command))
                        {
                            if (reader.Read())
                            {
                                for (int i = 0; i < reader.ColumnCount; i++)
                                {
                                    string name = reader.GetName(i);
                                    switch (name)
                                    {
                                        case "ID":
                                            break;
                                        // Notes and Picture go to their own properties. Every
                                        // other non-empty column, ParentProject included, becomes
                                        // a text field, and import skips ParentProject.
                                        case "Notes":
                                            org.Notes = reader.GetString(i);
                                            break;
                                        case "Picture":
                                            org.Picture = reader.GetAllBytes(i);
                                            break;
                                        default:
                                            string value = reader.GetString(i);
                                            if (!String.IsNullOrEmpty(value))
                                                org.Fields.Add(new Tuple<string, string>(name, value));
                                            break;
                                    }
                                }
                            }
                        }
                    }
                    catch (DBException ex)
                    {
                        Logger.Error(ex, "MtpDatabaseHelper", "Error retrieving org objects from database");
                    }
                }
            }
            catch (DBException)
            {
                //silent
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Walks up the ParentProject chain and adds each parent not yet listed. It stops at 0 or
        /// at a project already in the list, which also ends any cycle. Example: project 7 with
        /// parent 4, whose parent is 0, adds 4 and then stops.
        /// </summary>
        async Task FindParentProjects(int id)
        {
            DBCommand command = new DBCommand("SELECT ParentProject FROM Project WHERE ID = @ID");
            command.AddParameter("@ID", id);
            using (DBReader reader = await connection.ExecuteReader(command))
            {
                int parentID = 0;
                bool recursive = false;
                if (reader.Read())
                {
                    parentID = reader.GetInt(0);
                    if (parentID > 0 && !organisationObjects.Any(x => x.Type == "Project" && x.Id == parentID))
                    {
                        organisationObjects.Add(new OrganisationObject() { Type = "Project", Id = parentID });
                        recursive = true;
                    }
                }
                if(recursive)
                {
                    await FindParentProjects(parentID);
                }
            }
        }

        /// <summary>
        /// Groups the exported measurement IDs by the GroupID values in GroupLink, then reads each
        /// group's details. A group's Measurements hold database IDs, which match the MeasurementID
        /// values written on export. One try covers the whole method, so a DBException stops all
        /// remaining groups.
        /// </summary>
        async Task GetGroups(IList<long> measIds)
        {
            try
            {
                await connection.Open();
                Dictionary<int, List<long>> groupDict = new Dictionary<int, List<long>>();
                foreach (long id in measIds)
                {
                    DBCommand command = new DBCommand("SELECT GroupID FROM GroupLink WHERE Measurement = @ID");
                    command.AddParameter("@ID", id);
                    using (DBReader reader = await connection.ExecuteReader(command))
                    {
                        while (reader.Read())
                        {
                            int groupId = reader.GetInt(0);
                            // Creates the list only the first time a group is seen.
                            groupDict.TryAdd(groupId, new List<long>());
                            groupDict[groupId].Add(id);
                        }
                    }
                }

                foreach(var kvp in groupDict)
                {
                    Group g = new Group() { Id = kvp.Key, Measurements = kvp.Value };

                    DBCommand command = new DBCommand("SELECT Name, Notes, Favourite, UniqueId FROM GroupTab WHERE ID = @ID");
                    command.AddParameter("@ID", kvp.Key);
                    using (DBReader reader = await connection.ExecuteReader(command))
                    {
                        // With no GroupTab row, the group is still added with its ID and links but
                        // default details.
                        if (reader.Read())
                        {
                            g.Name = reader.GetString(0);
                            g.Notes = reader.GetString(1);
                            g.Favourite = reader.GetBool(2);
                            g.UniqueId = reader.GetGuid(3);
                        }
                    }
                    groups.Add(g);
                }
            }
            catch (DBException)
            {
                //silent
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Rewrites CalibrationBefore and CalibrationAfter from file ids to database IDs. A
        /// positive id is removed and re-added only if calibrationIdList maps it; otherwise the
        /// field is removed. Example: CalibrationBefore 12 with a map entry 12 → 305 becomes 305;
        /// an unmapped 13 is removed.
        /// </summary>
        void LinkCalibration(BasicMeasurement item)
        {
            if (item.TryGetValue("CalibrationBefore", out long before) && before > 0)
            {
                item.Remove("CalibrationBefore");
                if (calibrationIdList.TryGetValue(before, out long calId))
                {
                    item.Add(new BasicValue("CalibrationBefore", calId));
                }
            }
            else
            {
                item.Remove("CalibrationBefore");
            }
            if (item.TryGetValue("CalibrationAfter", out long after) && after > 0)
            {
                item.Remove("CalibrationAfter");
                if (calibrationIdList.TryGetValue(after, out long calId))
                {
                    item.Add(new BasicValue("CalibrationAfter", calId));
                }
            }
            else
            {
                item.Remove("CalibrationAfter");
            }
        }
    }
}
