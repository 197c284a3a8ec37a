using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Xml;

using SolvoZo.Betta.Database;
using SolvoZo.Squid.Languages;

using System.Threading;

namespace SolvoZo.Betta.Data.ImportExport
{
    /// <summary>
    /// A MTP (Measurement Transfer Package) can be exchanged between two Noise-Hub (or Betta) systems.
    /// This class contains the import and export for MTPs.
    /// </summary>
    public class MTPFile : IDataImport, IDataExport
    {
        /// <summary>
        /// Specifies which instrument to export.
        /// </summary>
        private int instrument;
        /// <summary>
        /// The output or input filename.
        /// </summary>
        protected string fileName;
        /// <summary>
        /// The database.
        /// </summary>
        protected DBConnection connection;
        /// <summary>
        /// The start date of the export.
        /// </summary>
        private DateTime start;
        /// <summary>
        /// The end date of the export.
        /// </summary>
        private DateTime end;
        /// <summary>
        /// The progress of the export.
        /// </summary>
        protected int progress;
        /// <summary>
        /// Whether the export has completed.
        /// </summary>
        private bool complete;
        /// <summary>
        /// The status of the export.
        /// </summary>
        protected string status;

        /// <summary>
        /// A list of files contained in MTP V2 we are going to import.
        /// </summary>
        protected List<string> audioFiles;
        /// <summary>
        /// A list of file sizes contained in MTP V2 we are going to import.
        /// </summary>
        protected Dictionary<string, long> audioFileSizes;
        /// <summary>
        /// The path where to extract the audio to.
        /// </summary>
        protected string audioPath;

        /// <summary>
        /// Initialises a new instance of the <see cref="MTPFile"/> class.
        /// </summary>
        public MTPFile()
        {
            audioFiles = new List<string>();
            audioFileSizes = new Dictionary<string, long>();
        }

        #region IDataImport & IDataExport
        /// <summary>
        /// Gets the name of the file reader.
        /// </summary>
        public string Name
        {
            get { return "Measurement Transfer Package (MTP)"; }
        }
        /// <summary>
        /// Gets the extension of the file this reader accepts.
        /// </summary>
        public string FileExtension
        {
            get { return "mtp"; }
        }

        /// <summary>
        /// Gets the amount of progress that has been made on the export.
        /// </summary>
        /// <value>The progress.</value>
        public int Progress
        {
            get { return progress; }
        }
        /// <summary>
        /// Gets the status of the exporting.
        /// </summary>
        /// <value>The status.</value>
        public string Status
        {
            get { return status; }
        }
        /// <summary>
        /// Gets a value indicating whether the export has completed.
        /// </summary>
        /// <value><c>true</c> if complete; otherwise, <c>false</c>.</value>
        public bool Complete
        {
            get { return complete; }
        }
        #endregion

        /// <summary>
        /// The maximum amount of command line parameter properties this export accepts.
        /// </summary>
        public int CmdLineImportMaxArguments
        {
            get { return 4; }
        }

        /// <summary>
        /// Gets the properties needed to do the import.
        /// </summary>
        public virtual string[] ImportProperties
        {
            get { return new[] { "FileName", "Database", "AudioPath" }; }
        }

        /// <summary>
        /// Sets the properties needed to do the import.
        /// </summary>
        /// <param name="properties">The properties.</param>
        public virtual void SetupImport(IDictionary properties)
        {
            try
            {
                if (properties["FileName"] is string)
                {
                    fileName = (string)properties["FileName"];
                }

                if (properties["Database"] is DBConnection)
                {
                    connection = (DBConnection)properties["Database"];
                }

                if (properties["AudioPath"] is string)
                {
                    audioPath = (string)properties["AudioPath"];
                }

                if (fileName != null && connection != null && audioPath != null)
                {
                    return;
                }
            }
            catch (InvalidCastException) { }

            throw new ArgumentNullException("required parameter not set");
        }

        /// <summary>
        /// Does the data import asynchronously.
        /// </summary>
        /// <param name="callback">Function to call once the export has completed.</param>
        public virtual void DoImport(Action callback)
        {
            Format format = Detect(fileName);
            if (format != Format.NoiseHub_MTP1 && format != Format.NoiseHub_MTP2)
            {
                throw new FormatException("Not a valid Noise-Hub MTP file.");
            }

            ThreadPool.QueueUserWorkItem(a =>
            {
                try
                {
                    GZipStream gz;
                    XmlTextReader xml;

                    string tempFile = null;
                    // for MTP v2 the gzip stream holds the xml length, the xml and then the audio files.
                    if (format == Format.NoiseHub_MTP2)
                    {
                        tempFile = Path.GetTempFileName();
                        // the main compressed stream
                        gz = new GZipStream(File.OpenRead(fileName), CompressionMode.Decompress, false);
                        // the length of the xml
                        byte[] length = new byte[8];
                        gz.Read(length, 0, length.Length);
                        long lengthOfXml = BitConverter.ToInt64(length, 0);

                        // copy the xml content to a temp file (so we don't have to do special cases)
                        FileStream stream = File.Create(tempFile);
                        CopyFromGZip(gz, lengthOfXml, stream);
                        stream.Close();
                        stream.Dispose();

                        // open the xml for reading
                        xml = new XmlTextReader(File.OpenRead(tempFile));
                    }
                    else // v1
                    {
                        // just the xml inside the gzip stream
                        gz = new GZipStream(File.OpenRead(fileName), CompressionMode.Decompress, false);
                        xml = new XmlTextReader(gz);
                    }
                    xml.XmlResolver = null;

                    // create lookup tables to match ids
                    var calibrationInstrumentIdLookup = new Dictionary<int, int>();
                    var eventInstrumentIdLookup = new Dictionary<int, int>();
                    var measurementInstrumentIdLookup = new Dictionary<int, int>();
                    var flightInstrumentIdLookup = new Dictionary<int, int>();
                    var weatherInstrumentIdLookup = new Dictionary<int, int>();

                    // move to the root element
                    xml.Read();
                    xml.Read();
                    try
                    {
                        connection.Open();

                        var endOfReading = false;

                        // read through the XML file (a bit of a long switch in a loop)
                        while (xml.Read())
                        {
                            switch (xml.NodeType)
                            {
                                case XmlNodeType.Element:
                                    switch (xml.Name)
                                    {
                                        // the instrument table ############################################################
                                        case "Instrument":
                                            ReadInstrument(xml.ReadSubtree());
                                            break;

                                        // a simple table with instrument references ######################################

                                        case "Alarm":
                                        case "Alert":
                                        case "Command":
                                        case "TimeHistory":
                                        case "TimeHistoryMarker":
                                            ReadTable(xml.ReadSubtree(), null);
                                            break;

                                        // measurement type assocated ####################################################

                                        case "Calibration":
                                            ReadTable(xml.ReadSubtree(), calibrationInstrumentIdLookup);
                                            break;

                                        case "Event":
                                            ReadTable(xml.ReadSubtree(), eventInstrumentIdLookup, flightInstrumentIdLookup);
                                            break;

                                        case "Flight":
                                            ReadTable(xml.ReadSubtree(), flightInstrumentIdLookup);
                                            break;

                                        case "Measurement":
                                            ReadTable(xml.ReadSubtree(), measurementInstrumentIdLookup);
                                            break;

                                        case "Weather":
                                            ReadTable(xml.ReadSubtree(), weatherInstrumentIdLookup);
                                            break;

                                        // the value tables ###############################################################

                                        case "CalibrationValue":
                                            ReadValueTable(xml.ReadSubtree(), calibrationInstrumentIdLookup, 
                                                new Filter { Ignore = { "ID" } }, "Measurement");
                                            break;

                                        case "EventValue":
                                            ReadValueTable(xml.ReadSubtree(), eventInstrumentIdLookup, 
                                                new Filter { Ignore = { "ID" } }, "Measurement");
                                            break;

                                        case "MeasurementValue":
                                            ReadValueTable(xml.ReadSubtree(), measurementInstrumentIdLookup, 
                                                new Filter { Ignore = { "ID" } }, "Measurement");
                                            break;

                                        case "FlightValue":
                                            ReadValueTable(xml.ReadSubtree(), flightInstrumentIdLookup, 
                                                new Filter { Ignore = { "ID" } }, "Measurement");
                                            break;

                                        case "WeatherValue":
                                            ReadValueTable(xml.ReadSubtree(), weatherInstrumentIdLookup, 
                                                new Filter { Ignore = { "ID" } }, "Measurement");
                                            break;

                                        // extra stuff ####################################################################

                                        case "TimeHistorySegment":
                                            ReadValueTable(xml.ReadSubtree(), eventInstrumentIdLookup, 
                                                new Filter { Ignore = { "ID" }, Binary = { "Data" } }, "Event");
                                            break;

                                        // the extra tables

                                        case "CalibrationExtra":
                                            ReadValueTable(xml.ReadSubtree(), calibrationInstrumentIdLookup, 
                                                new Filter { Ignore = { "ID" }, Binary = { "Value" } }, "Measurement");
                                            break;

                                        case "MeasurementExtra":
                                            ReadValueTable(xml.ReadSubtree(), measurementInstrumentIdLookup, 
                                                new Filter { Ignore = { "ID" }, Binary = { "Value" } }, "Measurement");
                                            break;

                                        // just for MTP v2
                                        case "Audio":
                                            ReadValueTable(xml.ReadSubtree(), measurementInstrumentIdLookup, Filter.NONE, "Measurement");
                                            break;
                                    }
                                    break;
                                case XmlNodeType.EndElement:
                                    if (xml.Name == "NoiseHubMTP")
                                    {
                                        endOfReading = true; // end of xml.
                                    }
                                    break;
                            }

                            if (endOfReading) // we need to read down further passed the end of our xml to start reading the gzip again
                            {
                                break;
                            }
                        }
                    }
                    catch (DBException) { }
                    finally // clean up
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                    xml.Close();

                    // v2 read audio
                    if (format == Format.NoiseHub_MTP2 && audioFileSizes.Count > 0)
                    {
                        foreach (KeyValuePair<string, long> audio in audioFileSizes)
                        {
                            long fileLength = audio.Value;
                            if (!IsSafeRelativePath(audio.Key))
                            {
                                // skip over the data of a file that would land outside the audio path
                                CopyFromGZip(gz, fileLength, Stream.Null);
                                continue;
                            }
                            using (FileStream fs2 = new FileStream(audioPath + audio.Key, FileMode.Create, FileAccess.Write))
                            {
                                // copy the contents of the gzip to the file stream, and read a maximum of fileLength
                                CopyFromGZip(gz, fileLength, fs2);
                            }
                        }
                    }
                    gz.Close();
                    gz.Dispose();

                    // v2 cleanup temp
                    if (format == Format.NoiseHub_MTP2)
                    {
                        try
                        {
                            File.Delete(tempFile);
                        }
                        catch (ArgumentException) { /* path error */ }
                        catch (IOException) { /* directory could not be deleted */ }
                    }
                }
                catch (InvalidDataException) { /* file larger than supported */ }
                catch (XmlException) { /* invalid xml */ }
                catch (IOException) { /* could not open file for reading */ }
                catch (UnauthorizedAccessException) { /* could not open file for reading */ }

                // call the callback function to say we are done importing
                callback();
            });
        }

        /// <summary>
        /// Reads the instrument details and loads or creates an appropriate instrument in the connected database.
        /// </summary>
        /// <param name="xml">The reading of the XML.</param>
        private void ReadInstrument(XmlReader xml)
        {
            // move to the instrument element
            xml.Read();

            // properties
            var name = (string)null;
            var longitude = 0.0M;
            var latitude = 0.0M;
            var serial = (string)null;
            var iType = (string)null;
            var idChar = (string)null;
            var extra = (string)null;

            var group = "";
            var connectionType = (string)null;
            var comPort = "";
            var baudRate = 0;
            var parity = "";
            var dataBits = 0;
            var stopBits = "";
            var handshake = "";
            var telephoneNumber = "";
            var ipAddress = "";
            var macAddress = "";
            var portNumber = 0;
            var deviceName = "";
            var autoReconnect = false;
            var idleDisconnect = false;

            var xmlName = "";

            while (xml.Read())
            {
                switch (xml.NodeType)
                {
                    case XmlNodeType.Element:
                        xmlName = xml.Name; // we store the element name so we can match with the text next round
                        break;
                    case XmlNodeType.Text:
                        switch (xmlName)
                        {
                            case "Name":
                                name = xml.ReadContentAsString();
                                break;
                            case "Longitude":
                                longitude = xml.ReadContentAsDecimal();
                                break;
                            case "Latitude":
                                latitude = xml.ReadContentAsDecimal();
                                break;
                            case "IType":
                                iType = xml.ReadContentAsString();
                                break;
                            case "Serial":
                                serial = xml.ReadContentAsString();
                                break;
                            case "IDChar":
                                idChar = xml.ReadContentAsString();
                                break;
                            case "Extra":
                                extra = xml.ReadContentAsString();
                                break;
                            case "Group":
                                group = xml.ReadContentAsString();
                                break;

                            case "Type":
                                connectionType = xml.ReadContentAsString();
                                break;
                            case "COMPort":
                                comPort = xml.ReadContentAsString();
                                break;
                            case "BaudRate":
                                baudRate = xml.ReadContentAsInt();
                                break;
                            case "Parity":
                                parity = xml.ReadContentAsString();
                                break;
                            case "DataBits":
                                dataBits = xml.ReadContentAsInt();
                                break;
                            case "StopBits":
                                stopBits = xml.ReadContentAsString();
                                break;
                            case "Handshake":
                                handshake = xml.ReadContentAsString();
                                break;
                            case "TelephoneNumber":
                                telephoneNumber = xml.ReadContentAsString();
                                break;
                            case "IPAddress":
                                ipAddress = xml.ReadContentAsString();
                                break;
                            case "MACAddress":
                                macAddress = xml.ReadContentAsString();
                                break;
                            case "PortNumber":
                                portNumber = xml.ReadContentAsInt();
                                break;
                            case "DeviceName":
                                deviceName = xml.ReadContentAsString();
                                break;
                            case "AutoReconnect":
                                autoReconnect = xml.ReadContentAsBoolean();
                                break;
                            case "IdleDisconnect":
                                idleDisconnect = xml.ReadContentAsBoolean();
                                break;
                        }
                        break;
                }
            }
            xml.Close();

            // do we need to insert?
            try
            {
                var cmd = new DBCommand();
                cmd.CommandText = "SELECT ID FROM Instrument WHERE Serial = @Serial";
                cmd.AddParameter("@Serial", serial);

                // do we have such an instrument?
                var reader = connection.ExecuteReader(cmd);
                if (reader.HasRows())
                {
                    reader.Read();
                    instrument = reader.GetInt(0); // store the id in our global instrument field
                    reader.Close();
                    reader.Dispose();
                }
                else // insert
                {
                    reader.Close();
                    reader.Dispose();

                    // insert the instrument
                    cmd = new DBCommand();
                    cmd.CommandText = "INSERT INTO Instrument (IDChar, Name, Type, Serial, Latitude, Longitude, Extra, [Group])";
                    cmd.CommandText += " VALUES (@IDChar, @Name, @Type, @Serial, @Latitude, @Longitude, @Extra, @Group)";
                    cmd.AddParameter("@IDChar", idChar);
                    cmd.AddParameter("@Name", name);
                    cmd.AddParameter("@Type", iType);
                    cmd.AddParameter("@Serial", serial);
                    cmd.AddParameter("@Latitude", latitude);
                    cmd.AddParameter("@Longitude", longitude);
                    cmd.AddParameter("@Extra", extra);
                    cmd.AddParameter("@Group", group);
                    connection.Execute(cmd);

                    instrument = connection.GetLastIdentifier();

                    // insert the connection details
                    cmd = new DBCommand();
                    cmd.CommandText = "INSERT INTO IConnection (Type, COMPort, BaudRate, Parity, DataBits, StopBits, Handshake, TelephoneNumber, IPAddress, MACAddress, PortNumber, DeviceName, Instrument, AutoReconnect, IdleDisconnect) VALUES (@Type, @COMPort, @BaudRate, @Parity, @DataBits, @StopBits, @Handshake, @TelephoneNumber, @IPAddress, @MACAddress, @PortNumber, @DeviceName, @Instrument, @AutoReconnect, @IdleDisconnect);";
                    cmd.AddParameter("@Type", connectionType);
                    cmd.AddParameter("@COMPort", comPort);
                    cmd.AddParameter("@BaudRate", baudRate);
                    cmd.AddParameter("@Parity", parity);
                    cmd.AddParameter("@DataBits", dataBits);
                    cmd.AddParameter("@StopBits", stopBits);
                    cmd.AddParameter("@Handshake", handshake);
                    cmd.AddParameter("@TelephoneNumber", telephoneNumber);
                    cmd.AddParameter("@IPAddress", ipAddress);
                    cmd.AddParameter("@MACAddress", macAddress);
                    cmd.AddParameter("@PortNumber", portNumber);
                    cmd.AddParameter("@DeviceName", deviceName);
                    cmd.AddParameter("@Instrument", instrument);
                    cmd.AddParameter("@AutoReconnect", autoReconnect);
                    cmd.AddParameter("@IdleDisconnect", idleDisconnect);
                    connection.Execute(cmd);
                }

                
            }
            catch (DBException) { }
        }

        /// <summary>
        /// Reads a simple table with instrument associations (e.g. alarm, time history) into the database.
        /// Need to know mapping of instrument IDs between the two systems.
        /// </summary>
        /// <param name="xml">The reading of the XML.</param>
        /// <param name="idLookup">Dictionary of mapping ids (in = export id, out = import id).</param>
        /// <param name="idLookup2">The id lookup2.</param>
        private void ReadTable(XmlReader xml, Dictionary<int, int> idLookup, Dictionary<int, int> idLookup2 = null)
        {
            // read to the table element
            xml.Read();
            var tableName = xml.Name;

            var fieldNames = "";
            var paramNames = "";
            var cmd = new DBCommand();

            // read through each element inside
            var name = "";
            var oldId = 0;
            var flightOldId = 0;
            while (xml.Read())
            {
                switch (xml.NodeType)
                {
                    case XmlNodeType.Element:
                        name = xml.Name; // store for the text element
                        if (name != "ID" && !xml.IsEmptyElement && IsPlainIdentifier(name)) // don't add ids
                        {
                            fieldNames = fieldNames + name + ","; // add this to the query
                            paramNames = paramNames + "@" + name + ",";
                        }
                        break;
                    case XmlNodeType.Text: // store the parameter value
                        if (name == "ID")
                        {
                            oldId = xml.ReadContentAsInt();
                        }
                        else if (name == "Flight")
                        {
                            flightOldId = xml.ReadContentAsInt();
                        }
                        else if (name == "Time" || name == "StartTime" || name == "EndTime")
                        {
                            cmd.AddParameter("@" + name, xml.ReadContentAsDateTime());
                        }
                        else if (name == "Data")
                        {
                            ReadBinary(xml, cmd, name);
                        }
                        else if (name == "Exclude" || name == "Generated")
                        {
                            cmd.AddParameter("@" + name, xml.ReadContentAsBoolean());
                        }
                        else
                        {
                            cmd.AddParameter("@" + name, xml.ReadContentAsObject());
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (!cmd.Parameters.Contains("@" + name))
                        {
                            cmd.AddParameter("@" + name, "");
                        }
                        break;
                }
            }
            xml.Close();

            // write the query
            cmd.CommandText = "INSERT INTO " + tableName + " (" + fieldNames + " Instrument)";
            cmd.CommandText = cmd.CommandText + " VALUES (" + paramNames + " @InstrumentID)";

            if (tableName == "Flight")
            {
                cmd.CommandText = cmd.CommandText.Replace(", Instrument", "");
                cmd.CommandText = cmd.CommandText.Replace(", @InstrumentID", "");
            }

            cmd.AddParameter("@InstrumentID", instrument);

            if (idLookup2 != null && flightOldId != 0 && idLookup2.ContainsKey(flightOldId))
            {
                cmd.AddParameter("@Flight", idLookup2[flightOldId]);
            }

            try
            {
                // execute on the database
                connection.Execute(cmd);
            }
            catch (DBException) { }

            // add to the ID lookup if we need it
            if (idLookup != null && oldId != 0)
            {
                try
                {
                    var newId = connection.GetLastIdentifier();
                    idLookup.Add(oldId, newId);
                }
                catch (DBException) { }
                catch (ArgumentException) { }
            }
        }

        /// <summary>
        /// Reads a table with values (corresponds to measurement) into the database.
        /// </summary>
        /// <param name="xml">The reading of the XML.</param>
        /// <param name="idLookup">A dictionary of mapping ids for the associated table.</param>
        /// <param name="filter">The filter used for defining what the tables hold.</param>
        /// <param name="idField">The ID field name for the associated table.</param>
        protected void ReadValueTable(XmlReader xml, Dictionary<int, int> idLookup, Filter filter, string idField = "Measurement")
        {
            // read to the table element
            xml.Read();
            var tableName = xml.Name;

            var fieldNames = "";
            var paramNames = "";
            var cmd = new DBCommand();

            // read through each element inside
            var name = "";
            var oldId = 0;
            var audioSize = 0L;
            while (xml.Read())
            {
                switch (xml.NodeType)
                {
                    case XmlNodeType.Element:
                        name = xml.Name; // store for the text element
                        if (name != idField && !filter.Ignore.Contains(name))
                        {
                            // v2 only
                            if (tableName == "Audio" && name == "Filename" && xml.AttributeCount == 1)
                            {
                                // move to the first attribute
                                xml.MoveToFirstAttribute();
                                if (xml.Name == "Length")
                                {
                                    // store the file length in bytes
                                    // we need this for reading the data
                                    audioSize = long.Parse(xml.Value);
                                }
                                // get the element back
                                xml.MoveToElement();
                            }

                            if (!xml.IsEmptyElement && IsPlainIdentifier(name))
                            {
                                fieldNames = fieldNames + name + ","; // add this to the query
                                paramNames = paramNames + "@" + name + ",";
                            }
                        }
                        break;
                    case XmlNodeType.Text: // store the parameter value
                        if (name == idField) // measurement id
                        {
                            oldId = xml.ReadContentAsInt();
                        }
                        else if (!filter.Ignore.Contains(name))
                        {
                            if (filter.Time.Contains(name))
                            {
                                cmd.AddParameter("@" + name, xml.ReadContentAsDateTime());
                            }
                            else if (filter.Binary.Contains(name))
                            {
                                ReadBinary(xml, cmd, name);
                            }
                            else if (filter.Boolean.Contains(name))
                            {
                                cmd.AddParameter("@" + name, xml.ReadContentAsBoolean());
                            }
                            else if (tableName == "Audio" && name == "Filename") // v2 specific
                            {
                                // store the filename and size of the file
                                var filename = xml.ReadContentAsString();
                                cmd.AddParameter("@" + name, filename);
                                audioFileSizes.TryAdd(filename, audioSize);
                            }
                            else
                            {
                                cmd.AddParameter("@" + name, xml.ReadContentAsObject());
                            }
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (name != idField && !filter.Ignore.Contains(name) && !cmd.Parameters.Contains("@" + name))
                        {
                            cmd.AddParameter("@" + name, "");
                        }
                        break;
                }
            }
            xml.Close();

            // write the query
            cmd.CommandText = "INSERT INTO " + tableName + " (" + fieldNames + " " + idField + ")";
            cmd.CommandText = cmd.CommandText + " VALUES (" + paramNames + " @ID)";
            int newParentId;
            if (!idLookup.TryGetValue(oldId, out newParentId))
            {
                return;
            }
            cmd.AddParameter("@ID", newParentId);

            //  execute on the database
            try
            {
                connection.Execute(cmd);
            }
            catch (DBException) { }
        }

        /// <summary>
        /// Checks that a name read from the file only holds letters, digits or underscores.
        /// </summary>
        /// <param name="name">The name to check.</param>
        /// <returns><c>true</c> if the name can be used as a column name; otherwise, <c>false</c>.</returns>
        private static bool IsPlainIdentifier(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            foreach (var ch in name)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '_')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks that a file name read from the file stays below the folder it is joined to.
        /// </summary>
        /// <param name="name">The file name to check.</param>
        /// <returns><c>true</c> if the name is relative and has no parent-directory parts; otherwise, <c>false</c>.</returns>
        private static bool IsSafeRelativePath(string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || Path.IsPathRooted(name))
            {
                return false;
            }

            foreach (var part in name.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            {
                if (part == "..")
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The maximum amount of command line parameter properties this export accepts.
        /// </summary>
        public int CmdLineExportMaxArguments
        {
            get { return 10; }
        }

        /// <summary>
        /// Gets the properties needed to do the export.
        /// </summary>
        public virtual string[] ExportProperties
        {
            get { return new[] { "Instrument", "FileName", "Database", "Start", "End", "AudioPath" }; }
        }
        /// <summary>
        /// Sets the properties needed to do the export.
        /// </summary>
        /// <param name="properties">The properties.</param>
        public virtual void SetupExport(IDictionary properties)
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

                if (properties["Start"] is DateTime)
                {
                    start = (DateTime)properties["Start"];
                }
                else if (properties["Start"] is string)
                {
                    start = DateTime.Parse((string)properties["Start"]);
                }

                if (properties["End"] is DateTime)
                {
                    end = (DateTime)properties["End"];
                }
                else if (properties["End"] is string)
                {
                    end = DateTime.Parse((string)properties["End"]);
                }

                if (properties["Database"] is DBConnection)
                {
                    connection = (DBConnection)properties["Database"];
                }

                if (properties["AudioPath"] is string)
                {
                    audioPath = (string)properties["AudioPath"];
                }

                if (instrument != 0 && fileName != null && start != DateTime.MinValue
                    && end != DateTime.MinValue && connection != null && audioPath != null)
                {
                    return;
                }
            }
            catch (FormatException) { }
            catch (OverflowException) { }

            throw new ArgumentNullException("required parameter not set");
        }
        /// <summary>
        /// Exports the database to a file.
        /// </summary>
        /// <param name="callback">Function to call once the export has completed.</param>
        public virtual void DoExport(Action callback)
        {
            // run the export on a seperate thread
            ThreadPool.QueueUserWorkItem(a =>
            {
                // create an xml file in a temp file
                var tempFile = Path.GetTempFileName();
                var xml = XmlWriter.Create(tempFile);
                xml.WriteStartDocument();
                xml.WriteStartElement("NoiseHubMTP");

                // export out the rows
                try
                {
                    connection.Open();

                    // instrument
                    WriteInstrument(xml);

                    // export simple tables with FK instruments
                    progress = 0;
                    WriteTable("Alarm", "[Time]", xml);
                    WriteTable("Alert", "[Time]", xml);
                    WriteTableWithValues("Calibration", "[Time]", xml);
                    WriteTable("Command", "[Time]", xml);
                    WriteTableWithValues("Measurement", "StartTime", xml);
                    WriteTableWithValues("Flight", "[Time]", xml);
                    WriteTableWithValues("Event", "StartTime", xml);
                    WriteTableWithValues("Weather", "StartTime", xml);
                    WriteTable("TimeHistory", "StartTime", xml);
                    WriteTable("TimeHistoryMarker", "StartTime", xml);
                    WriteTable("Audio", "StartTime", xml);
                }
                catch (DBException)
                {
                }
                finally // clean up
                {
                    connection.Close();
                    connection.Dispose();
                }

                // tidy up the file and copy it to an MTP
                xml.WriteEndElement();
                xml.WriteEndDocument();
                xml.Flush();
                xml.Close();
                try
                {
                    var gz = new GZipStream(File.Create(fileName), CompressionMode.Compress, false);
                    var fs1 = File.OpenRead(tempFile);
                    var length = BitConverter.GetBytes(fs1.Length);
                    gz.Write(length, 0, length.Length);

                    CopyToGZip(fs1, gz);
                    fs1.Close();
                    fs1.Dispose();
                    gz.Flush();

                    // write v2 (1.3 and above) audio files / clips
                    if (audioFiles.Count > 0)
                    {
                        foreach (string audioFile in audioFiles)
                        {
                            using (FileStream fs = new FileStream(audioFile, FileMode.Open, FileAccess.Read))
                            {
                                CopyToGZip(fs, gz);
                            }
                        }
                    }
                    gz.Flush();
                    gz.Close();
                    gz.Dispose();

                    progress = 100;
                    status = Language.Complete;
                    complete = true;
                }
                catch (InvalidDataException)
                {
                    // Occurs when the file is larger than 2GB limit
                    progress = 0;
                    status = "Error: File too large, export aborted.";
                    Thread.Sleep(10000);
                }

                // cleanup
                try
                {
                    File.Delete(tempFile);
                }
                catch (ArgumentException) { /* path error */ }
                catch (IOException) { /* directory could not be deleted */ }

                // call the callback function to say we are done exporting
                callback();
            });
        }

        /// <summary>
        /// Exports the instrument of interest.
        /// </summary>
        /// <param name="xml">The writing of the XML.</param>
        private void WriteInstrument(XmlWriter xml)
        {
            try
            {
                var cmd = new DBCommand();
                cmd.CommandText = "SELECT Name, Longitude, Latitude, IConnection.Type, COMPort, BaudRate, Parity, DataBits, StopBits, Handshake, TelephoneNumber, IPAddress, MACAddress, PortNumber, DeviceName, Instrument.Type as IType, Serial, IDChar, Extra, AutoReconnect, IdleDisconnect, [Group] FROM Instrument, IConnection WHERE Instrument.ID = IConnection.Instrument AND Instrument.ID = @Instrument";
                cmd.AddParameter("@Instrument", instrument);

                var reader = connection.ExecuteReader(cmd);
                if (reader.Read())
                {
                    // start the instrument element
                    xml.WriteStartElement("Instrument");

                    // write each table element with content
                    for (var i = 0; i < reader.ColumnCount; i++)
                    {
                        xml.WriteStartElement(reader.GetName(i));
                        var value = reader[i];
                        if (value != null && !DBNull.Value.Equals(value)) // ignore nulls
                        {
                            xml.WriteValue(value);
                        }
                        xml.WriteEndElement();
                    }

                    // end
                    xml.WriteEndElement();
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException) { }
        }

        /// <summary>
        /// Writes a table row to the XML.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="time">The time field name.</param>
        /// <param name="xml">The writing of the XML.</param>
        private void WriteTable(string tableName, string time, XmlWriter xml)
        {
            var ids = new List<int>();

            try
            {
                var cmd = new DBCommand();
                cmd.CommandText = "SELECT ID FROM " + tableName + " WHERE (" + time + " BETWEEN @Start AND @End)";
                cmd.CommandText += " AND Instrument = @Instrument";
                cmd.AddParameter("@Start", start);
                cmd.AddParameter("@End", end);
                cmd.AddParameter("@Instrument", instrument);

                var reader = connection.ExecuteReader(cmd);
                while (reader.Read())
                {
                    ids.Add(reader.GetInt(0));
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException) { }
            
            // write each row
            foreach (var id in ids)
            {
                WriteRow(tableName, id, new Filter() { Binary = { "Data" }, Ignore = { "Instrument", "ID", "Thumbnail" } }, xml);
            }
            progress++;
        }
        /// <summary>
        /// Writes a table with values (like measurement) to the XML.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="time">The time field name.</param>
        /// <param name="xml">The writing of the XML.</param>
        private void WriteTableWithValues(string tableName, string time, XmlWriter xml)
        {
            var ids = new List<int>();

            try
            {
                var cmd = new DBCommand();
                cmd.CommandText = "SELECT ID FROM " + tableName + " WHERE (" + time + " BETWEEN @Start AND @End)";
                cmd.AddParameter("@Start", start);
                cmd.AddParameter("@End", end);

                if (tableName != "Flight")
                {
                    cmd.CommandText += " AND Instrument = @Instrument";
                    cmd.AddParameter("@Instrument", instrument);
                }

                var reader = connection.ExecuteReader(cmd);
                while (reader.Read())
                {
                    ids.Add(reader.GetInt(0));
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException) { }

            // write everything
            foreach (var id in ids)
            {
                WriteRow(tableName, id, new Filter() { Binary = { "Data" }, Ignore = { "Instrument" } }, xml);
            }

            foreach (var id in ids)
            {
                WriteValueRows(tableName + "Value", id, new Filter() { Ignore = { "ID" } }, xml);
            }

            // event specific as time history live seperate to events
            if (tableName == "Event")
            {
                foreach (var id in ids)
                {
                    WriteValueRows("TimeHistorySegment", id, new Filter() { Ignore = { "ID" }, Binary = { "Data" } }, xml, "Event");
                }
            }
            else if (tableName == "Measurement")
            {
                foreach (var id in ids)
                {
                    WriteValueRows("MeasurementExtra", id, new Filter() { Ignore = { "ID" }, Binary = { "Value" } }, xml);
                }
            }
            else if (tableName == "Calibration")
            {
                foreach (var id in ids)
                {
                    WriteValueRows("CalibrationExtra", id, new Filter() { Ignore = { "ID" }, Binary = { "Value" } }, xml);
                }
            }

            progress++;
        }

        /// <summary>
        /// Writes a single row, identified by its ID, to the XML file.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="id">The identifier.</param>
        /// <param name="filter">The filter used for defining what the tables hold.</param>
        /// <param name="xml">The writing of the XML.</param>
        /// <param name="idField">The id field.</param>
        protected void WriteRow(string tableName, int id, Filter filter, XmlWriter xml, string idField = "ID")
        {
            try
            {
                // select the row
                var cmd = new DBCommand();
                cmd.CommandText = "SELECT * FROM " + tableName + " WHERE " + idField + " = @ID";
                cmd.AddParameter("@ID", id);
                DBReader reader = connection.ExecuteReader(cmd);

                if (reader.Read())
                {
                    // start the row element
                    xml.WriteStartElement(tableName);

                    // write each column as an element (with non null data)
                    for (var i = 0; i < reader.ColumnCount; i++)
                    {
                        var name = reader.GetName(i);
                        if (!filter.Ignore.Contains(name))
                        {
                            xml.WriteStartElement(name);
                            if (filter.Binary.Contains(name))
                            {
                                WriteBinary(reader, i, xml);
                            }
                            else if (tableName == "Audio" && name == "Filename")
                            {
                                var filename = audioPath + reader.GetString(i);
                                if (File.Exists(filename))
                                {
                                    // add the file to list of audio files
                                    FileInfo file = new FileInfo(filename);
                                    xml.WriteAttributeString("Length", file.Length.ToString());
                                    xml.WriteValue(reader.GetString(i));
                                    if (!audioFiles.Contains(filename))
                                    {
                                        audioFiles.Add(filename);
                                    }
                                }
                                else
                                {
                                    xml.WriteAttributeString("Length", "0");
                                    xml.WriteValue(reader.GetString(i));
                                }
                            }
                            else
                            {
                                var value = reader[i];
                                if (value != null && !DBNull.Value.Equals(value))
                                {
                                    xml.WriteValue(value);
                                }
                            }
                            xml.WriteEndElement();
                        }
                    }

                    // end
                    xml.WriteEndElement();
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException) { }
        }

        /// <summary>
        /// Writes the associated value tables for a single row to the XML file.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="id">The identifier.</param>
        /// <param name="filter">The filter used for defining what the tables hold.</param>
        /// <param name="xml">The writing of the XML</param>
        /// <param name="idField">The id field.</param>
        protected void WriteValueRows(string tableName, int id, Filter filter, XmlWriter xml, string idField = "Measurement")
        {
            try
            {
                // select the row
                var cmd = new DBCommand();
                cmd.CommandText = "SELECT * FROM " + tableName + " WHERE " + idField + " = @ID";
                cmd.AddParameter("@ID", id);
                DBReader reader = connection.ExecuteReader(cmd);

                while (reader.Read())
                {
                    // start the row element
                    xml.WriteStartElement(tableName);

                    // write each column as an element (with non null data)
                    for (var i = 0; i < reader.ColumnCount; i++)
                    {
                        var name = reader.GetName(i);
                        if (!filter.Ignore.Contains(name))
                        {
                            xml.WriteStartElement(name);
                            if (filter.Binary.Contains(name))
                            {
                                WriteBinary(reader, i, xml);
                            }
                            else if (tableName == "Audio" && name == "Filename")
                            {
                                var filename = audioPath + reader.GetString(i);
                                if (File.Exists(filename))
                                {
                                    // add the file to list of audio files
                                    FileInfo file = new FileInfo(filename);
                                    xml.WriteAttributeString("Length", file.Length.ToString());
                                    xml.WriteValue(reader.GetString(i));
                                    if (!audioFiles.Contains(filename))
                                    {
                                        audioFiles.Add(filename);
                                    }
                                }
                                else
                                {
                                    xml.WriteAttributeString("Length", "0");
                                    xml.WriteValue(reader.GetString(i));
                                }
                            }
                            else
                            {
                                var value = reader[i];
                                if (value != null && !DBNull.Value.Equals(value))
                                {
                                    xml.WriteValue(value);
                                }
                            }
                            xml.WriteEndElement();
                        }
                    }

                    // end
                    xml.WriteEndElement();
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException) { }
        }

        /// <summary>
        /// Writes the Binary data to the XML.
        /// </summary>
        /// <param name="reader">The database command reader.</param>
        /// <param name="column">The column number to read.</param>
        /// <param name="xml">The writing of the XML.</param>
        public static void WriteBinary(DBReader reader, int column, XmlWriter xml)
        {
            var data = new byte[1024 * 1024];
            var length = 0;
            var start = 0L;

            do
            {
                length = (int)reader.GetBytes(column, start, data, 0, data.Length);
                if (length == 0)
                {
                    break;
                }
                xml.WriteBase64(data, 0, length);
                start += length;
            }
            while (length > 0);
        }
        /// <summary>
        /// Reads Base64 Binary data from XML into a database value.
        /// </summary>
        /// <param name="xml">The reading of the XML.</param>
        /// <param name="command">The database command to add parameter to.</param>
        /// <param name="name">The parameter name.</param>
        public static void ReadBinary(XmlReader xml, DBCommand command, string name)
        {
            using (var ms = new MemoryStream())
            {
                var data = new byte[1024 * 1024]; // 1 MB chunks
                var read = 0;

                do
                {
                    read = xml.ReadContentAsBase64(data, 0, data.Length);
                    ms.Write(data, 0, read);
                }
                while (read == data.Length);

                command.AddParameter("@" + name, ms.ToArray());
            }
        }

        /// <summary>
        /// Attempts to detect the MTP format of the file.
        /// </summary>
        /// <param name="fileName">Filename of the file to check.</param>
        /// <returns>The detected format.</returns>
        public static Format Detect(string fileName)
        {
            // check to see if it's a NH MTP V1
            try
            {
                using (var gz = new GZipStream(File.OpenRead(fileName), CompressionMode.Decompress, false))
                {
                    var xml = new XmlTextReader(gz);
                    xml.XmlResolver = null;
                    xml.Read();
                    xml.MoveToContent();
                    if (xml.Name == "NoiseHubMTP")
                    {
                        return Format.NoiseHub_MTP1;
                    }
                }
            }
            catch (XmlException) { /* invalid xml */ }
            catch (InvalidDataException) { /* not gzip */ }

            // and check to see if it's a NH MTP V2
            try
            {
                using (var gz = new GZipStream(File.OpenRead(fileName), CompressionMode.Decompress, false))
                {
                    // skip the total length of xml file
                    byte[] buffer = new byte[8];
                    gz.Read(buffer, 0, buffer.Length);

                    // open the main xml file
                    var xml = new XmlTextReader(gz);
                    xml.XmlResolver = null;
                    xml.Read();
                    xml.MoveToContent();
                    if (xml.Name == "NoiseHubMTP")
                    {
                        return Format.NoiseHub_MTP2;
                    }
                    if (xml.Name == "NoiseToolsMTP")
                    {
                        return Format.NoiseTools_MTP2;
                    }
                }
            }
            catch (XmlException) { /* invalid xml */ }
            catch (InvalidDataException) { /* not gzip */ }

            // unknown
            return Format.Unknown;
        }

        /// <summary>
        /// Copy the contents of a temp file into a gzip stream.
        /// </summary>
        /// <param name="temp">The source stream to copy from.</param>
        /// <param name="gz">The destination stream to copy to.</param>
        public static void CopyToGZip(Stream temp, GZipStream gz)
        {
            byte[] buffer = new byte[1024 * 1024];
            int num = 0;
            do
            {
                num = temp.Read(buffer, 0, buffer.Length);
                if (num == 0)
                {
                    break;
                }
                gz.Write(buffer, 0, num);
            }
            while (num > 0);
        }

        /// <summary>
        /// Copy the contents of a gzip stream into a temp file. A total length is expected 
        /// as it will stop reading at some point after the end of stream is reached .
        /// </summary>
        /// <param name="gz">The source GZip stream.</param>
        /// <param name="totalLength">The total length we expect to read.</param>
        /// <param name="fs2">The temp file stream to write to.</param>
        public static void CopyFromGZip(GZipStream gz, long totalLength, Stream fs2)
        {
            var buffer = new byte[1024 * 1024];
            var num = 0;
            var processed = 0L;
            int toProcess;
            do
            {
                toProcess = (int)Math.Min(buffer.Length, totalLength - processed);
                if (toProcess == 0)
                {
                    break;
                }
                num = gz.Read(buffer, 0, toProcess);
                if (num == 0)
                {
                    break;
                }
                fs2.Write(buffer, 0, num);
                processed += num;
            }
            while (num > 0 && toProcess > 0);
        }

        /// <summary>
        /// A filter for defining what values in a table mean.
        /// </summary>
        public class Filter
        {
            /// <summary>
            /// Represents columns that are not to be imported or exported.
            /// </summary>
            public IList<string> Ignore { get; set; }
            /// <summary>
            /// Represents columns containing Binary data.
            /// </summary>
            public IList<string> Binary { get; set; }
            /// <summary>
            /// Represents columns containing Bool data.
            /// </summary>
            public IList<string> Boolean { get; set; }
            /// <summary>
            /// Represents columns containing DateTime data.
            /// </summary>
            public IList<string> Time { get; set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="Filter"/> class.
            /// </summary>
            public Filter()
            {
                Ignore = new List<string>();
                Binary = new List<string>();
                Boolean = new List<string>();
                Time = new List<string>();
            }

            /// <summary>
            /// An empty filter, just using the default values (i.e. NO binary, NO time fields).
            /// </summary>
            public static readonly Filter NONE = new Filter();
        }

        /// <summary>
        /// Possible MTP formats.
        /// </summary>
        public enum Format
        {
            Unknown,
            NoiseHub_MTP1,
            NoiseHub_MTP2,
            NoiseTools_MTP2,
        }
    }
}
