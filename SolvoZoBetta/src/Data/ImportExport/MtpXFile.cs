/*
 * Reads and writes a measurement package stored as a zip archive. The outer zip always holds
 * info.xml metadata and preview.json. It then holds either the content entries directly or, when
 * encrypted, key entries plus one AES-encrypted "content.mtp" entry that is itself a zip. Import
 * checks the format with Detect, reads the metadata to learn the content format and encryption
 * type, and decrypts the content into a temp stream if needed. It then walks every entry and sends
 * it by path prefix to a reader that fills the public lists. The readers share three dictionaries
 * keyed by the number in the entry name, so a binary entry can attach to the JSON entry read
 * before it. Export reverses this: it counts records, writes the content zip, and for encryption
 * wraps it in a second outer zip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using SolvoZo.Betta.Data.ImportExport.Zip;
using SolvoZo.SMS.Error;
using SolvoZo.Squid.Languages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;

namespace SolvoZo.Betta.Data.ImportExport;

public class MtpXFile
{
    /// <summary>
    /// Reflection handles to AcousticValue's non-public fields parameterData and groupId.
    /// ReadBasicMeasurement sets both through these after construction, because the constructor
    /// takes only name, value and units. The "!" suppresses the null warning only; if a field name
    /// matched nothing, the first SetValue call on it would throw NullReferenceException.
    /// </summary>
    private static readonly System.Reflection.FieldInfo AVParamData = typeof(AcousticValue).GetField("parameterData", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
    private static readonly System.Reflection.FieldInfo AVGroupId = typeof(AcousticValue).GetField("groupId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
    public const string FILE_NAME = "Measurement Transfer Package (MTP)";
    public const string FILE_EXT = "mtp";

    /// <summary>
    /// Raised by ReadEncryptionKey only when Password, or PrivateKey for the other event, is null
    /// or empty during import. A handler must assign the property before returning, because the
    /// code tests it again straight after the event and throws CryptographicException if it is
    /// still empty.
    /// </summary>
    public event EventHandler? RequestPassword;
    public event EventHandler? RequestPrivateKey;

    /// <summary>
    /// Prefix joined by plain string concatenation with a file name in ReadAudio, so it must end in
    /// a directory separator, as Path.GetTempPath does. WriteAudioMeasurement also deletes exported
    /// source files whose path contains this string.
    /// </summary>
    public static string TempPath { get; set; } = Path.GetTempPath();

    private string ApplicationName { get; set; }
    private ZipFactoryBase ZipFactory { get; set; }
    /// <summary>
    /// Import replaces these lists with new ones; for Export the caller assigns them. Export throws
    /// InvalidOperationException when Instruments or Measurements is null or empty.
    /// </summary>
    public IList<MtpInfo.Instrument> Instruments { get; set; } = null!;
    public IList<MtpInfo.Group> Groups { get; set; } = null!;
    public IList<MtpInfo.OrganisationObject> OrganisationObjects { get; set; } = null!;
    public IList<Measurement> Measurements { get; set; } = null!;
    /// <summary>
    /// Set from info.xml by ReadMetaData during import. During export it decides whether the
    /// content zip is encrypted and wrapped in an outer zip.
    /// </summary>
    public MtpInfo.EncryptionType EncryptionType { get; set; }
    /// <summary>
    /// Read from the Version attribute of the EncryptionType element. "2" selects PBKDF2 with
    /// SHA-512 and 100000 iterations; any other value, including empty, selects SHA-1 with 1000
    /// iterations. WriteMetaData always writes "2".
    /// </summary>
    public string EncryptionVersion { get; set; }
    public string Password { get; set; }
    public string PrivateKey { get; set; }
    /// <summary>
    /// When true, export writes each audio measurement's JSON with a ".flac" file name and no wave
    /// data entry.
    /// </summary>
    public bool ExternalAudio { get; set; }
    /// <summary>
    /// Set to -1 at the start of Import and Export and to 100 at the end; no value in between is
    /// set here.
    /// </summary>
    public int Progress { get; private set; }
    public string Status { get; private set; }
    /// <summary>
    /// Taken from the ContentFormat attribute of info.xml. Every reader acts only on "JSON", and
    /// Import throws FormatException for any other value.
    /// </summary>
    private string ContentFormat { get; set; }
    /// <summary>
    /// On import, filled from the attributes of the RecordCount element. On export, rebuilt from
    /// Measurements before WriteMetaData writes it into info.xml.
    /// </summary>
    public Dictionary<string, int> RecordCount { get; private set; }
    /// <summary>
    /// Keyed by the number parsed from an entry name, so "measurements/7.json" is stored under 7
    /// and "measurements/7_Spectrum.bin" can find it later. TimeHistoryDict and AudioDict work the
    /// same way for ".th" and ".wav" entries. Import clears all three.
    /// </summary>
    private Dictionary<int, BasicMeasurement> MeasurementDict { get; set; }
    private Dictionary<int, TimeHistoryMeasurement> TimeHistoryDict { get; set; }
    private Dictionary<int, AudioMeasurement> AudioDict { get; set; }

    public MtpXFile(string applicationName, ZipFactoryBase zipFactory)
    {
        ApplicationName = applicationName;
        ZipFactory = zipFactory;

        // -1 marks work not yet finished; Import and Export set 100 on completion.
        Progress = -1;
        Status = "";
        Status = string.Format(Language.Loading, "");

        EncryptionType = MtpInfo.EncryptionType.None;

        RecordCount = new Dictionary<string, int>();

        MeasurementDict = new Dictionary<int, BasicMeasurement>();
        TimeHistoryDict = new Dictionary<int, TimeHistoryMeasurement>();
        AudioDict = new Dictionary<int, AudioMeasurement>();
    }

    /// <summary>
    /// The input stream must allow setting Position, because Detect rewinds it and the archive is
    /// then opened again from the start. The mode flags choose which entry kinds are read;
    /// instruments and groups are read whatever the mode. Throws FormatException unless Detect
    /// reports MTPX version 1.
    /// </summary>
    public void Import(Stream stream, MtpInfo.ImportMode mode = MtpInfo.ImportMode.Full)
    {
        if (Detect(stream, ZipFactory) != MtpInfo.Format.MtpX_Version1)
        {
            throw new FormatException("Not a valid NoiseTools MTPX file.");
        }

        // New lists on each call stop a second Import from appending to the previous result.
        // RecordCount is cleared because ReadMetaData uses Add, which throws on a key that is
        // already present.
        Instruments = new List<MtpInfo.Instrument>();
        Measurements = new List<Measurement>();
        Groups = new List<MtpInfo.Group>();
        OrganisationObjects = new List<MtpInfo.OrganisationObject>();
        RecordCount.Clear();

        MeasurementDict.Clear();
        TimeHistoryDict.Clear();
        AudioDict.Clear();

        Progress = -1;
        Status = string.Format(SolvoZo.Goldfish.Languages.Language.Importing_, "");

        // Unencrypted content lives in the same zip as info.xml, so the second pass below reopens
        // the caller's stream. Only encryption swaps this for a decrypted temp stream.
        Stream dataStream = stream;

        // The first pass reads the metadata and, when the package is encrypted, extracts and
        // decrypts content.mtp.
        using (ZipInputStreamBase zipStream = ZipFactory.CreateInputStream(stream, true)) //metadata zip
        {
            // ReadMetaData reads whatever entry the zip stream is on, so the entry must be located
            // first.
            zipStream.FindEntry("info.xml");
            ReadMetaData(zipStream);

            // EncryptionType was just set by ReadMetaData, so this test depends on the call above.
            if (EncryptionType != MtpInfo.EncryptionType.None)
            {
                Aes cryptoProvider = Aes.Create();
                // The Key and IV must be filled before CreateDecryptor is called below. The
                // decryptor uses the key material present at creation time.
                ReadEncryptionKey(zipStream, cryptoProvider);

                zipStream.FindEntry("content.mtp");
                Stream entryStream = zipStream.ReadEntry_Direct();

                // The decrypted bytes are copied whole into a temp stream and rewound, so the
                // second pass can open the content as a zip from its first byte.
                var decryptedStream = new CryptoStream(entryStream, cryptoProvider.CreateDecryptor(), CryptoStreamMode.Read);

                dataStream = ZipFactory.CreateTempStream();
                decryptedStream.CopyTo(dataStream);
                dataStream.Position = 0;

                // The entry stream from ReadEntry_Direct is handed back through zipStream.Dispose
                // rather than closed by a using block.
                zipStream.Dispose(entryStream);
            }
        }

        // Opens the content zip: either the caller's original stream or the decrypted temp stream.
        using (ZipInputStreamBase zipStream = ZipFactory.CreateInputStream(dataStream, true)) //content zip (could be encrypted)
        {
            // Instruments are found by name before the scan, then Reset lets the loop below see
            // every entry from the start of the archive.
            if (ContentFormat == "JSON")
            {
                zipStream.FindEntry("instruments.json");
                ReadInstruments(zipStream);
            }
            else
            {
                throw new FormatException($"Content Format ({ContentFormat}) Not Supported.");
            }

            zipStream.Reset();

            // Each flag enables its own prefixes. Markers are read when either the TimeHistory or
            // the Audio flag is set.
            bool readBasic = mode.HasFlag(MtpInfo.ImportMode.Basic);
            bool readTimeHistory = mode.HasFlag(MtpInfo.ImportMode.TimeHistory);
            bool readAudio = mode.HasFlag(MtpInfo.ImportMode.Audio);

            // Archive order matters. Each binary entry (".bin", ".th", ".wav", ".img") is attached
            // only if its JSON entry came earlier, otherwise a warning is logged. Export writes
            // JSON first for this reason. Entries matching no branch are skipped.
            string? entry = zipStream.GetNextEntry();
            while (entry != null)
            {
                if (entry.StartsWith("groups."))
                {
                    ReadGroups(entry, zipStream);
                }
                else if (entry.StartsWith("organisation/") & readBasic)
                {
                    ReadOrganisationObject(entry, zipStream);
                }
                else if (entry.StartsWith("calibrations/") & readBasic)
                {
                    ReadCalibration(entry, zipStream);
                }
                else if (entry.StartsWith("measurements/") & readBasic)
                {
                    ReadMeasurement(entry, zipStream);
                }
                else if (entry.StartsWith("timehistory/") & readTimeHistory)
                {
                    ReadTimeHistory(entry, zipStream);
                }
                else if (entry.StartsWith("markers/") && (readTimeHistory | readAudio))
                {
                    ReadMarker(entry, zipStream);
                }
                else if (entry.StartsWith("audio/") & readAudio)
                {
                    ReadAudio(entry, zipStream);
                }

                entry = zipStream.GetNextEntry();
            }
        }

        // A temp stream exists only in the encrypted case, so only then is it destroyed. The
        // caller's stream is left open.
        if (EncryptionType != MtpInfo.EncryptionType.None)
        {
            ZipFactory.DestroyTempStream(dataStream);
        }

        Progress = 100;
        Status = Language.Complete;
    }

    /// <summary>
    /// Reads only info.xml and preview.json from the outer zip. Both are written there even for
    /// encrypted packages, so a preview needs no password. Throws FormatException for anything
    /// Detect does not report as MTPX version 1.
    /// </summary>
    public IList<MeasurementPreview> ReadPreview(Stream stream)
    {
        if (Detect(stream, ZipFactory) != MtpInfo.Format.MtpX_Version1)
        {
            throw new FormatException("Not a valid NoiseTools MTPX file.");
        }

        using (ZipInputStreamBase zipStream = ZipFactory.CreateInputStream(stream, true)) //metadata zip
        {
            zipStream.FindEntry("info.xml");
            ReadMetaData(zipStream);

            zipStream.FindEntry("preview.json");
            return ReadPreview(zipStream);
        }
    }

    /// <summary>
    /// Loads info.xml and stores ContentFormat, RecordCount, EncryptionVersion and EncryptionType
    /// on the instance. The elements CreationTime, CreatedBy, RecordCount and EncryptionType are
    /// dereferenced with "!", so a file lacking any of them throws NullReferenceException here.
    /// </summary>
    private void ReadMetaData(ZipInputStreamBase zipStream)
    {
        using (Stream entryStream = zipStream.ReadEntry())
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.Load(entryStream);

            var root = xmlDocument["Info"]!;

            var format = root.GetAttribute("Format");
            var version = root.GetAttribute("Version");
            ContentFormat = root.GetAttribute("ContentFormat");

            // The text must be in the round-trip "O" form that WriteMetaData produces; any other
            // form throws FormatException.
            var creationTime = DateTime.ParseExact(root["CreationTime"]!.InnerText, "O", System.Globalization.CultureInfo.InvariantCulture);
            var createdBy = root["CreatedBy"]!.InnerText;

            foreach (XmlAttribute attrib in root["RecordCount"]!.Attributes)
            {
                // Each attribute becomes one count; for example Measurement="12" gives
                // RecordCount["Measurement"] = 12. int.Parse throws on non-numeric text, and Add
                // throws when the key already exists in the dictionary.
                RecordCount.Add(attrib.Name, int.Parse(attrib.Value));
            }

            var encryptionTypeElement = root["EncryptionType"]!;
            EncryptionVersion = encryptionTypeElement.GetAttribute("Version");
            // Parses the enum member name as written by EncryptionType.ToString() in
            // WriteMetaData; an unknown name throws ArgumentException.
            EncryptionType = Enum.Parse<MtpInfo.EncryptionType>(encryptionTypeElement.InnerText);
        }
    }

    /// <summary>
    /// Uses a two-level scheme for password packages. A key derived from the password and a stored
    /// salt decrypts the stored content key and content IV. These are then placed into
    /// cryptoProvider for Import to decrypt content.mtp.
    /// </summary>
    private void ReadEncryptionKey(ZipInputStreamBase zipStream, Aes cryptoProvider)
    {
        if (EncryptionType == MtpInfo.EncryptionType.Password)
        {
            if (string.IsNullOrEmpty(Password))
            {
                RequestPassword?.Invoke(this, EventArgs.Empty);
            }

            if (String.IsNullOrEmpty(Password))
            {
                throw new CryptographicException("Cannot read encrypted data without password.");
            }

            // Second cipher used only to unwrap the stored key and IV. Both sides use the
            // Aes.Create defaults, CBC with PKCS7 padding, so they must stay the same on read and
            // write.
            Aes cryptoProvider2 = Aes.Create();

            //read initialisation vector
            zipStream.FindEntry("encryption.siv");

            byte[] salt;
            using (Stream entryStream = zipStream.ReadEntry())
            {
                using (var reader = new BinaryReader(entryStream))
                {
                    // Layout of encryption.siv is 32 salt bytes followed by the IV in the
                    // remaining bytes. WriteEncryptionKey writes a 32-byte salt and a 16-byte AES
                    // IV, so the entry is 48 bytes. Reading the tail depends on the entry stream
                    // reporting Length.
                    salt = reader.ReadBytes(32);
                    cryptoProvider2.IV = reader.ReadBytes((int)(entryStream.Length - entryStream.Position));
                }
            }

            // Both branches produce a 32-byte key, which is AES-256. The branch must match how the
            // key was made when writing, or decryption of the key entries fails with a padding
            // error.
            if (EncryptionVersion == "2")
            {
                cryptoProvider2.Key = Rfc2898DeriveBytes.Pbkdf2(Password,
                    salt,
                    iterations: 100000,
                    hashAlgorithm: HashAlgorithmName.SHA512,
                    outputLength: 32);
            }
            else
            {
                cryptoProvider2.Key = Rfc2898DeriveBytes.Pbkdf2(Password,
                    salt,
                    iterations: 1000,
                    hashAlgorithm: HashAlgorithmName.SHA1,
                    outputLength: 32);
            }

            // Each wrapped entry is decrypted with the password-derived key. With PKCS7 padding a
            // 32-byte content key is stored as 48 bytes (two blocks plus one full padding block),
            // and a 16-byte IV as 32 bytes.
            zipStream.FindEntry("encryption.key");
            using (var cryptoStream = new CryptoStream(zipStream.ReadEntry(),
                       cryptoProvider2.CreateDecryptor(),
                       CryptoStreamMode.Read))
            {
                // ReadAllBytes disposes the stream it is given, so the crypto stream is closed
                // there as well as by this using block.
                cryptoProvider.Key = ReadAllBytes(cryptoStream);
            }

            zipStream.FindEntry("encryption.iv");
            using (var cryptoStream = new CryptoStream(zipStream.ReadEntry(),
                       cryptoProvider2.CreateDecryptor(),
                       CryptoStreamMode.Read))
            {
                cryptoProvider.IV = ReadAllBytes(cryptoStream);
            }
        }
        else if (EncryptionType == MtpInfo.EncryptionType.PublicKey)
        {
            if (string.IsNullOrEmpty(PrivateKey))
            {
                RequestPrivateKey?.Invoke(this, EventArgs.Empty);
            }

            if (string.IsNullOrEmpty(PrivateKey))
            {
                throw new CryptographicException("Cannot read encrpted data without private key.");
            }
        }
    }

    /// <summary>
    /// Reads instruments.json, a JSON array of objects with Serial and Type, and appends one
    /// Instrument per element. A missing property gives null for that field.
    /// </summary>
    private void ReadInstruments(ZipInputStreamBase zipStream)
    {
        JArray jsonArray;
        using (Stream entryStream = zipStream.ReadEntry())
        using (var jTextW = new JsonTextReader(new StreamReader(entryStream, System.Text.Encoding.UTF8)))
        {
            jsonArray = JArray.Load(jTextW);
        }

        foreach (var item in jsonArray)
        {
            var serial = item.Value<string>("Serial");
            var type = item.Value<string>("Type");

            Instruments.Add(new MtpInfo.Instrument {Serial = serial, Type = type});
        }
    }

    /// <summary>
    /// Builds a preview per element of preview.json. Name is written only when the measurement has
    /// one, so it can be null here despite the "!".
    /// </summary>
    private List<MeasurementPreview> ReadPreview(ZipInputStreamBase zipStream)
    {
        JArray jsonArray;
        using (Stream entryStream = zipStream.ReadEntry())
        using (var jTextW = new JsonTextReader(new StreamReader(entryStream, System.Text.Encoding.UTF8)))
        {
            jsonArray = JArray.Load(jTextW);
        }

        var previews = new List<MeasurementPreview>();

        foreach (var item in jsonArray)
        {
            var name = item.Value<string?>("Name");
            var start = item.Value<DateTime>("Start");
            var end = item.Value<DateTime>("End");
            var instrument = item.Value<string>("Instrument");

            previews.Add(new MeasurementPreview {Name = name!, Start = start, End = end, Instrument = instrument!});
        }

        return previews;
    }

    /// <summary>
    /// Reads group entries only under JSON content and only when the entry name ends in "json".
    /// Each array element becomes a Group appended to Groups, so several group entries would all
    /// add to the same list.
    /// </summary>
    private void ReadGroups(string entry, ZipInputStreamBase zipStream)
    {
        if (ContentFormat == "JSON" && entry.EndsWith("json"))
        {
            JArray jsonArray;
            using (Stream entryStream = zipStream.ReadEntry())
            using (var jTextW = new JsonTextReader(new StreamReader(entryStream, System.Text.Encoding.UTF8)))
            {
                jsonArray = JArray.Load(jTextW);
            }

            foreach (var item in jsonArray)
            {
                var group = new MtpInfo.Group
                {
                    Id = item.Value<int>("ID"),
                    Name = item.Value<string>("Name")!,
                    Notes = item.Value<string>("Notes")!,
                    Favourite = item.Value<bool>("Favourite")
                };

                // A missing or malformed UniqueId gets a fresh random Guid, so importing the same
                // file twice gives such groups different ids.
                if (Guid.TryParse(item.Value<string>("UniqueId"), out var uniqueId))
                {
                    group.UniqueId = uniqueId;
                }
                else
                {
                    group.UniqueId = Guid.NewGuid();
                }

                // The list is replaced only when the Measurements property is present. Otherwise
                // group.Measurements keeps the value the Group type starts with.
                var measurements = item.SelectToken("Measurements");
                if (measurements != null)
                {
                    group.Measurements = new List<long>();
                    foreach (var measurement in measurements.Children())
                    {
                        group.Measurements.Add(measurement.Value<long>());
                    }
                }

                Groups.Add(group);
            }
        }
    }

    /// <summary>
    /// Handles two entry shapes: "organisation/{type}/objects.json" with the objects of one type,
    /// and "organisation/{type}/{id}.img" with one object's picture. The type is recovered by
    /// stripping the fixed parts; for example "organisation/Site/objects.json" gives "Site".
    /// </summary>
    private void ReadOrganisationObject(string entry, ZipInputStreamBase zipStream)
    {
        if (ContentFormat == "JSON")
        {
            if (entry.EndsWith("objects.json"))
            {
                var type = entry.Replace("organisation/", "").Replace("/objects.json", "");

                JArray jsonArray;
                using (Stream entryStream = zipStream.ReadEntry())
                using (var jTextW = new JsonTextReader(new StreamReader(entryStream, System.Text.Encoding.UTF8)))
                {
                    jsonArray = JArray.Load(jTextW);
                }

                foreach (var item in jsonArray)
                {
                    var orgObject = new MtpInfo.OrganisationObject
                    {
                        Type = type,
                        Id = item.Value<int>("ID"),
                        Notes = item.Value<string>("Notes")!,
                        Fields = new List<Tuple<string, string>>()
                    };

                    // Every property other than ID and Notes becomes a name/value field in
                    // document order. The cast holds because the children of a JSON object are its
                    // properties. Value<string> turns numbers and booleans into their text form.
                    foreach (var obj in item.Children())
                    {
                        var prop = (JProperty)obj;

                        if (prop.Name is "ID" or "Notes")
                        {
                            continue;
                        }

                        orgObject.Fields.Add(new Tuple<string, string>(prop.Name, prop.Value.Value<string>()!));
                    }

                    OrganisationObjects.Add(orgObject);
                }
            }
            else if (entry.EndsWith("img"))
            {
                // For "organisation/Site/4.img" the number is 4, and removing "/4.img" leaves type
                // "Site". The picture is attached only if an object with that type and id was read
                // earlier from objects.json.
                var id = GetMeasurementNumber(entry);
                var type = entry.Replace("organisation/", "").Replace("/" + id + ".img", "");
                var orgObject = OrganisationObjects.FirstOrDefault(x => x.Type == type && x.Id == id);
                if (orgObject != null)
                {
                    orgObject.Picture = ReadAllBytes(zipStream.ReadEntry());
                }
                else
                {
                    Logger.Warning("MTPX", "Found binary entry before reading measurement!", entry);
                }
            }
        }
    }

    /// <summary>
    /// Handles two entry shapes. "measurements/3.json" becomes a BasicMeasurement typed
    /// "Measurement" and stored under 3. "measurements/3_Spectrum.bin" becomes a raw byte[]
    /// BasicValue named "Spectrum" on measurement 3.
    /// </summary>
    private void ReadMeasurement(string entry, ZipInputStreamBase zipStream)
    {
        if (ContentFormat == "JSON")
        {
            if (entry.EndsWith("json"))
            {
                var number = GetMeasurementNumber(entry);

                ReadBasicMeasurement(number, zipStream, "Measurement");
            }
            else if (entry.EndsWith("bin"))
            {
                var number = GetMeasurementNumber(entry);
                var valueName = GetValueName(entry);

                if (MeasurementDict.TryGetValue(number, out var measurement))
                {
                    var value = ReadAllBytes(zipStream.ReadEntry());
                    measurement.BasicValues.Add(valueName, new BasicValue(valueName, value));
                }
                else
                {
                    Logger.Warning("MTPX", "Found binary entry before reading measurement!", entry);
                }
            }
        }
    }

    /// <summary>
    /// Calibrations pass -1, so they go into Measurements but never into MeasurementDict. Only JSON
    /// entries are read under this prefix.
    /// </summary>
    private void ReadCalibration(string entry, ZipInputStreamBase zipStream)
    {
        if (ContentFormat == "JSON")
        {
            if (entry.EndsWith("json"))
            {
                ReadBasicMeasurement(-1, zipStream, "Calibration");
            }
        }
    }

    /// <summary>
    /// Markers are read like calibrations: typed "THAudioMarker", number -1, so they are kept out
    /// of MeasurementDict. Only JSON entries are read.
    /// </summary>
    private void ReadMarker(string entry, ZipInputStreamBase zipStream)
    {
        if (ContentFormat == "JSON")
        {
            if (entry.EndsWith("json"))
            {
                ReadBasicMeasurement(-1, zipStream, "THAudioMarker");
            }
        }
    }

    /// <summary>
    /// "timehistory/2.json" creates time history 2, and "timehistory/2.th" supplies its raw data
    /// through SetData. The ".th" entry must come after its JSON entry.
    /// </summary>
    private void ReadTimeHistory(string entry, ZipInputStreamBase zipStream)
    {
        if (ContentFormat == "JSON")
        {
            if (entry.EndsWith("json"))
            {
                var number = GetMeasurementNumber(entry);

                ReadTimeHistoryMeasurement(number, zipStream);
            }
            else if (entry.EndsWith("th"))
            {
                var number = GetMeasurementNumber(entry);

                if (TimeHistoryDict.TryGetValue(number, out var timeHistoryMeasurement))
                {
                    timeHistoryMeasurement.SetData(ReadAllBytes(zipStream.ReadEntry()));
                }
                else
                {
                    Logger.Warning("MTPX", "Found time history data before reading info!", entry);
                }
            }
        }
    }

    /// <summary>
    /// "audio/1.json" creates audio measurement 1. "audio/1.wav" is then written to a file under
    /// TempPath and the measurement is pointed at it. For example, WaveFileName "rec1.wav" with
    /// TempPath "/tmp/" gives "/tmp/rec1.wav".
    /// </summary>
    private void ReadAudio(string entry, ZipInputStreamBase zipStream)
    {
        if (ContentFormat == "JSON")
        {
            if (entry.EndsWith("json"))
            {
                var number = GetMeasurementNumber(entry);

                ReadAudioMeasurement(number, zipStream);
            }
            else if (entry.EndsWith("wav"))
            {
                var number = GetMeasurementNumber(entry);

                if (AudioDict.TryGetValue(number, out var audioMeasurement))
                {
                    // Path.GetFileName keeps only the final name from the stored WaveFileName, so
                    // directory parts in the JSON value do not reach the temp path.
                    string tempWaveFile = TempPath + Path.GetFileName(audioMeasurement.WaveFileName);

                    audioMeasurement.SetWaveFileName(tempWaveFile);

                    using (var outputStream = File.OpenWrite(tempWaveFile))
                    {
                        Stream entryStream = zipStream.ReadEntry_Direct();

                        entryStream.CopyTo(outputStream);

                        zipStream.Dispose(entryStream);
                    }
                }
                else
                {
                    Logger.Warning("MTPX", "Found audio data before reading info!", entry);
                }
            }
        }
    }

    /// <summary>
    /// Builds one BasicMeasurement of the given type name from a JSON entry. Inline basic values
    /// get their CLR type back through GetJTokenValue. Acoustic values get ParameterData and
    /// GroupId through the reflection handles when present. The measurement is always appended to
    /// Measurements, and registered for later ".bin" entries only when number is 0 or more.
    /// </summary>
    private void ReadBasicMeasurement(int number, ZipInputStreamBase zipStream, string type)
    {
        JObject json;
        using (Stream entryStream = zipStream.ReadEntry())
        using (var jTextW = new JsonTextReader(new StreamReader(entryStream, System.Text.Encoding.UTF8)))
        {
            json = JObject.Load(jTextW);
        }

        var measurement = new BasicMeasurement {TypeName = type};
        ReadOptionalMeasurementFields(measurement, json);

        var basicValues = json.Property("BasicValues");
        if (basicValues != null)
        {
            foreach (var item in basicValues.Value.Children())
            {
                var name = item.Value<string>("Name")!;
                // The value is typed from the JSON token: 5 becomes int 5, 3000000000 becomes
                // long, 1.5 becomes double, and a date token becomes DateTime.
                var value = GetJTokenValue(item, "Value");

                measurement.BasicValues.Add(name, new BasicValue(name, value));
            }
        }

        var acousticValues = json.Property("AcousticValues");
        if (acousticValues != null)
        {
            foreach (var item in acousticValues.Value.Children())
            {
                var name = item.Value<string>("Name")!;
                var value = GetJTokenValue(item, "Value");
                var units = item.Value<string>("Units")!;

                var av = new AcousticValue(name, value, units);

                var paramData = item.SelectToken("ParameterData");
                if (paramData != null)
                {
                    AVParamData.SetValue(av, paramData.Value<string>());
                }

                var groupId = item.SelectToken("GroupId");
                if (groupId != null)
                {
                    AVGroupId.SetValue(av, groupId.Value<int>());
                }

                measurement.AcousticValues.Add(name, av);
            }
        }

        Measurements.Add(measurement);

        // -1 from calibration and marker callers keeps them out of the dictionary. On a repeated
        // number the first measurement stays registered, so later ".bin" entries attach to it.
        if (number >= 0 && !MeasurementDict.ContainsKey(number))
        {
            MeasurementDict.Add(number, measurement);
        }
    }

    /// <summary>
    /// Name, Units, StartTime, EndTime and SampleRate are read from the JSON entry. The raw data
    /// arrives separately from the matching ".th" entry. TryAdd keeps the first measurement when a
    /// number repeats.
    /// </summary>
    private void ReadTimeHistoryMeasurement(int number, ZipInputStreamBase zipStream)
    {
        JObject json;
        using (Stream entryStream = zipStream.ReadEntry())
        using (var jTextW = new JsonTextReader(new StreamReader(entryStream, System.Text.Encoding.UTF8)))
        {
            json = JObject.Load(jTextW);
        }

        var name = json.Value<string>("Name")!;
        var units = json.Value<string>("Units")!;
        var startTime = json.Value<DateTime>("StartTime");
        var endTime = json.Value<DateTime>("EndTime");
        var sampleRate = json.Value<float>("SampleRate");

        var measurement = new TimeHistoryMeasurement(name, units, startTime, endTime, sampleRate);

        ReadOptionalMeasurementFields(measurement, json);

        Measurements.Add(measurement);

        if (number >= 0)
        {
            TimeHistoryDict.TryAdd(number, measurement);
        }
    }

    /// <summary>
    /// The wave data is not in this entry. ReadAudio later swaps the stored WaveFileName for the
    /// temp file it extracts from the matching ".wav" entry.
    /// </summary>
    private void ReadAudioMeasurement(int number, ZipInputStreamBase zipStream)
    {
        JObject json;
        using (Stream entryStream = zipStream.ReadEntry())
        using (var jTextW = new JsonTextReader(new StreamReader(entryStream, System.Text.Encoding.UTF8)))
        {
            json = JObject.Load(jTextW);
        }

        var startTime = json.Value<DateTime>("StartTime");
        var endTime = json.Value<DateTime>("EndTime");
        var waveFileName = json.Value<string>("WaveFileName")!;

        var measurement = new AudioMeasurement(startTime, endTime, waveFileName);

        ReadOptionalMeasurementFields(measurement, json);

        Measurements.Add(measurement);

        if (number >= 0)
        {
            AudioDict.TryAdd(number, measurement);
        }
    }

    /// <summary>
    /// Both fields are optional, and an absent field leaves the measurement's own value. This
    /// mirrors WriteOptionalMeasurementFields, which omits empty ParameterData and any
    /// MeasurementID that is 0 or below.
    /// </summary>
    private static void ReadOptionalMeasurementFields(Measurement measurement, JObject json)
    {
        var parameterData = json.SelectToken("ParameterData");
        if (parameterData != null)
        {
            measurement.ParameterData = parameterData.Value<string>()!;
        }

        var measurementId = json.SelectToken("MeasurementID");
        if (measurementId != null)
        {
            measurement.MeasurementID = measurementId.Value<long>();
        }
    }

    /// <summary>
    /// Maps a sequence number to a stored MeasurementID. It finds the first BasicMeasurement typed
    /// "Measurement" whose MeasurementID is not -1 and whose "SequenceNum" value equals the
    /// argument. For example, SequenceNum 12 on a measurement with MeasurementID 4501 returns 4501.
    /// With no match the argument itself is returned, so 12 stays 12.
    /// </summary>
    public long GetMeasurementId(long sequenceNum)
    {
        long measId = sequenceNum;

        var m = Measurements.FirstOrDefault(x =>
        {
            if (x.MeasurementID != -1)
            {
                if (x is BasicMeasurement basic)
                {
                    return basic.TypeName == "Measurement" && basic.GetValue<long>("SequenceNum") == measId;
                }
            }

            return false;
        });

        if (m != null)
        {
            measId = m.MeasurementID;
        }

        return measId;
    }

    /// <summary>
    /// Writes the lists to the stream as a package. Instruments and Measurements must be non-empty.
    /// Encryption, password and ExternalAudio are taken from the properties at call time.
    /// </summary>
    public void Export(Stream stream, bool excludeUtcFlag = false)
    {
        if (Instruments == null || Instruments.Count == 0)
        {
            throw new InvalidOperationException("Instruments not set.");
        }

        if (Measurements == null || Measurements.Count == 0)
        {
            throw new InvalidOperationException("Measurements not set.");
        }

        Progress = -1;
        Status = string.Format(Goldfish.Languages.Language.Exporting_, "");

        if (excludeUtcFlag)
        {
            // Removes "UsesUtc" from the caller's own BasicMeasurement objects. The change stays
            // after Export returns.
            var measurementList = Measurements.Where(x => x is BasicMeasurement);
            foreach (var measurement in measurementList.Cast<BasicMeasurement>())
            {
                measurement.BasicValues.Remove("UsesUtc");
            }
        }

        // Each count is stored under a fixed key. A measurement is counted and written only when
        // both its runtime type and its TypeName match a query, so other type names never reach
        // the package. The queries are lazy and run again when each write pass enumerates them.
        RecordCount.Clear();
        RecordCount.Add("Instrument", Instruments.Count);
        var calibrations = Measurements.Where(x => x is BasicMeasurement &&
                                                   x.TypeName == "Calibration");
        RecordCount.Add("Calibration", calibrations.Count());

        var basicMeasurements = Measurements.Where(x => x is BasicMeasurement &&
                                                        x.TypeName == "Measurement").Cast<BasicMeasurement>();
        RecordCount.Add("Measurement", basicMeasurements.Count());

        var timeHistories = Measurements.Where(x => x is TimeHistoryMeasurement && x.TypeName == "TimeHistory");
        RecordCount.Add("TimeHistory", timeHistories.Count());

        var markers = Measurements.Where(x => x is BasicMeasurement && x.TypeName == "THAudioMarker");
        RecordCount.Add("Marker", markers.Count());

        var audioMeasurements = Measurements.Where(x => x is AudioMeasurement && x.TypeName == "Audio");
        RecordCount.Add("Audio", audioMeasurements.Count());
        var alarms = Measurements.Where(x => x is BasicMeasurement && x.TypeName == "Alarm");
        RecordCount.Add("Alarm", alarms.Count());
        var events = Measurements.Where(x => x is BasicMeasurement && x.TypeName == "Event");
        RecordCount.Add("Event", events.Count());


        // Unencrypted output goes straight into the caller's stream, so metadata and content share
        // one archive. Encrypted output first builds the content zip in a temp stream.
        Stream outputStream = stream;
        if (EncryptionType != MtpInfo.EncryptionType.None)
        {
            outputStream = ZipFactory.CreateTempStream();
        }

        // Write order matters to Import: instruments, then organisation objects with each type's
        // JSON before its pictures, then groups and each measurement kind. Every measurement's
        // JSON precedes its binary entries.
        using (ZipOutputStreamBase zipStream = ZipFactory.CreateOutputStream(outputStream, true))
        {
            WriteMetaData(zipStream);

            WritePreview(zipStream, basicMeasurements);

            WriteInstruments(zipStream);

            WriteOrganisationObjects(zipStream);

            WriteGroups(zipStream);

            WriteBasicMeasurements(zipStream, "calibrations/", calibrations);
            WriteBasicMeasurements(zipStream, "measurements/", basicMeasurements);
            WriteBasicMeasurements(zipStream, "alarms/", alarms);
            WriteBasicMeasurements(zipStream, "events/", events);
            WriteTimeHistory(zipStream, timeHistories);
            WriteBasicMeasurements(zipStream, "markers/", markers);
            WriteAudio(zipStream, audioMeasurements);
        }

        if (EncryptionType != MtpInfo.EncryptionType.None)
        {
            // Aes.Create supplies a random content key and IV. WriteEncryptionKey stores both,
            // wrapped under the password-derived key.
            Aes cryptoProvider = Aes.Create();

            using (ZipOutputStreamBase zipStream = ZipFactory.CreateOutputStream(stream, true))
            {
                // The outer zip repeats info.xml and preview.json, so Detect and ReadPreview work
                // without decrypting. ReadMetaData learns the encryption type from this copy.
                WriteMetaData(zipStream);

                WritePreview(zipStream, basicMeasurements);

                WriteEncryptionKey(zipStream, cryptoProvider);

                Stream encryptedStream = ZipFactory.CreateTempStream();

                using (var cryptoStream = new CryptoStream(encryptedStream, cryptoProvider.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    // The content temp stream is rewound before being encrypted into a second temp
                    // stream, and destroyed once copied. FlushFinalBlock writes the last padded
                    // block; without it the stored ciphertext would lack that block and fail to
                    // decrypt.
                    outputStream.Position = 0;
                    outputStream.CopyTo(cryptoStream);
                    ZipFactory.DestroyTempStream(outputStream);

                    cryptoStream.FlushFinalBlock();
                    encryptedStream.Position = 0;

                    zipStream.PutNextEntry("content.mtp", false);
                    zipStream.WriteEntry(encryptedStream);
                }

                ZipFactory.DestroyTempStream(encryptedStream);
            }
        }

        Progress = 100;
        Status = Language.Complete;
    }

    /// <summary>
    /// Writes info.xml: Format "MTPX", Version "1" and ContentFormat "JSON", which Detect and
    /// Import require, and the creation time in UTC round-trip form. It also writes the current
    /// RecordCount, which Export fills beforehand, and the encryption type with Version "2".
    /// </summary>
    private void WriteMetaData(ZipOutputStreamBase zipStream)
    {
        using (var memoryStream = new MemoryStream())
        using (var writer = new XmlTextWriter(memoryStream, System.Text.Encoding.UTF8))
        {
            writer.WriteStartDocument();
            writer.WriteStartElement("Info");
            writer.WriteAttributeString("Format", "MTPX");
            writer.WriteAttributeString("Version", "1");
            writer.WriteAttributeString("ContentFormat", "JSON");

            writer.WriteElementString("CreationTime", DateTime.UtcNow.ToString("O"));
            writer.WriteElementString("CreatedBy", ApplicationName);

            writer.WriteStartElement("RecordCount");
            foreach (var record in RecordCount)
            {
                writer.WriteAttributeString(record.Key, record.Value.ToString());
            }

            writer.WriteEndElement();

            writer.WriteStartElement("EncryptionType");
            writer.WriteAttributeString("Version", "2");
            writer.WriteString(EncryptionType.ToString());
            writer.WriteEndElement();
            if (EncryptionType == MtpInfo.EncryptionType.PublicKey)
            {
                writer.WriteElementString("EncryptionKey", "<KEY>");
            }

            writer.WriteEndElement();
            writer.WriteEndDocument();
            // Flushing before the rewind puts all buffered XML into memoryStream before it is
            // copied into the zip entry.
            writer.Flush();

            memoryStream.Position = 0;

            zipStream.PutNextEntry("info.xml", true);
            zipStream.WriteEntry(memoryStream);
        }
    }

    /// <summary>
    /// Only password encryption writes anything here. It creates a random 32-byte salt, derives a
    /// 32-byte key with PBKDF2 SHA-512 and 100000 iterations, and stores salt plus the second
    /// cipher's IV in encryption.siv (48 bytes). It then stores the content key and IV, each
    /// encrypted under the derived key. This is the exact inverse of the version "2" branch of
    /// ReadEncryptionKey.
    /// </summary>
    private void WriteEncryptionKey(ZipOutputStreamBase zipStream, Aes cryptoProvider)
    {
        if (EncryptionType == MtpInfo.EncryptionType.Password)
        {
            Aes cryptoProvider2 = Aes.Create();

            var salt = new byte[32];
            RandomNumberGenerator.Fill(salt);

            cryptoProvider2.Key = Rfc2898DeriveBytes.Pbkdf2(Password,
                salt,
                iterations: 100000,
                hashAlgorithm: HashAlgorithmName.SHA512,
                outputLength: 32);

            //write initialisation vector
            zipStream.PutNextEntry("encryption.siv", false);
            using (var memoryStream = new MemoryStream())
            using (var sivWriter = new BinaryWriter(memoryStream))
            {
                sivWriter.Write(salt);
                sivWriter.Write(cryptoProvider2.IV);
                sivWriter.Flush();

                memoryStream.Position = 0;
                zipStream.WriteEntry(memoryStream);
            }

            zipStream.PutNextEntry("encryption.key", false);
            using (var memoryStream = new MemoryStream())
            using (var cryptoStream = new CryptoStream(memoryStream, cryptoProvider2.CreateEncryptor(), CryptoStreamMode.Write))
            {
                cryptoStream.Write(cryptoProvider.Key, 0, cryptoProvider.Key.Length);
                cryptoStream.Flush();
                // FlushFinalBlock adds the PKCS7 padding block; a 32-byte key becomes 48 bytes.
                // Only after that is memoryStream complete and ready to rewind and store.
                cryptoStream.FlushFinalBlock();

                memoryStream.Position = 0;
                zipStream.WriteEntry(memoryStream);
            }

            zipStream.PutNextEntry("encryption.iv", false);
            using (var memoryStream = new MemoryStream())
            using (var cryptoStream = new CryptoStream(memoryStream, cryptoProvider2.CreateEncryptor(), CryptoStreamMode.Write))
            {
                cryptoStream.Write(cryptoProvider.IV, 0, cryptoProvider.IV.Length);
                cryptoStream.Flush();
                cryptoStream.FlushFinalBlock();

                memoryStream.Position = 0;
                zipStream.WriteEntry(memoryStream);
            }
        }
    }

    /// <summary>
    /// Writes preview.json with one object per exported "Measurement", holding Name only when it
    /// exists, plus Start, End and Instrument from the measurement's basic values.
    /// </summary>
    private void WritePreview(ZipOutputStreamBase zipStream, IEnumerable<BasicMeasurement> measurements)
    {
        using (var memoryStream = new MemoryStream())
        using (var jTextW = new JsonTextWriter(new StreamWriter(memoryStream, System.Text.Encoding.UTF8)))
        {
            jTextW.WriteStartArray();
            foreach (var measurement in measurements)
            {
                jTextW.WriteStartObject();
                if (measurement.TryGetValue("Name", out string name))
                {
                    jTextW.WritePropertyName("Name");
                    jTextW.WriteValue(name);
                }

                jTextW.WritePropertyName("Start");
                jTextW.WriteValue(measurement.GetValue<DateTime>("StartTime"));

                jTextW.WritePropertyName("End");
                jTextW.WriteValue(measurement.GetValue<DateTime>("EndTime"));

                jTextW.WritePropertyName("Instrument");
                jTextW.WriteValue(measurement.GetValue<string>("Instrument"));

                jTextW.WriteEndObject();
            }

            jTextW.WriteEndArray();
            // JsonTextWriter.Flush also flushes its StreamWriter, which moves the JSON into
            // memoryStream before it is rewound and stored.
            jTextW.Flush();

            memoryStream.Position = 0;

            zipStream.PutNextEntry("preview.json", true);
            zipStream.WriteEntry(memoryStream);
        }
    }

    /// <summary>
    /// Writes instruments.json as an array of Serial/Type objects, read back by ReadInstruments.
    /// </summary>
    private void WriteInstruments(ZipOutputStreamBase zipStream)
    {
        using (var memoryStream = new MemoryStream())
        using (var jTextW = new JsonTextWriter(new StreamWriter(memoryStream, System.Text.Encoding.UTF8)))
        {
            jTextW.WriteStartArray();

            foreach (var instrument in Instruments)
            {
                jTextW.WriteStartObject();

                jTextW.WritePropertyName("Serial");
                jTextW.WriteValue(instrument.Serial);

                jTextW.WritePropertyName("Type");
                jTextW.WriteValue(instrument.Type);

                jTextW.WriteEndObject();
            }

            jTextW.WriteEndArray();
            jTextW.Flush();

            memoryStream.Position = 0;

            zipStream.PutNextEntry("instruments.json", true);
            zipStream.WriteEntry(memoryStream);
        }
    }

    /// <summary>
    /// Groups the objects by Type and writes one "organisation/{type}/objects.json" per type. ID
    /// and Notes come first, then each field as its own property. Pictures follow as
    /// "organisation/{type}/{id}.img", which puts them after their JSON as ReadOrganisationObject
    /// needs. Null or empty pictures are not written.
    /// </summary>
    private void WriteOrganisationObjects(ZipOutputStreamBase zipStream)
    {
        if (OrganisationObjects == null || OrganisationObjects.Count == 0)
        {
            return;
        }

        var objectGroups = OrganisationObjects.GroupBy(x => x.Type);
        foreach (var objectGroup in objectGroups)
        {
            using (var memoryStream = new MemoryStream())
            using (var jTextW = new JsonTextWriter(new StreamWriter(memoryStream, System.Text.Encoding.UTF8)))
            {
                jTextW.WriteStartArray();

                foreach (var item in objectGroup)
                {
                    jTextW.WriteStartObject();
                    jTextW.WritePropertyName("ID");
                    jTextW.WriteValue(item.Id);
                    jTextW.WritePropertyName("Notes");
                    jTextW.WriteValue(item.Notes);

                    foreach (var field in item.Fields)
                    {
                        jTextW.WritePropertyName(field.Item1);
                        jTextW.WriteValue(field.Item2);
                    }

                    jTextW.WriteEndObject();
                }

                jTextW.WriteEndArray();
                jTextW.Flush();

                memoryStream.Position = 0;

                zipStream.PutNextEntry($"organisation/{objectGroup.Key}/objects.json", true);
                zipStream.WriteEntry(memoryStream);
            }

            foreach (var item in objectGroup)
            {
                if (item.Picture != null && item.Picture.Length > 0)
                {
                    zipStream.PutNextEntry($"organisation/{objectGroup.Key}/{item.Id}.img", true);
                    zipStream.WriteEntry(item.Picture);
                }
            }
        }
    }

    /// <summary>
    /// Writes all groups into a single groups.json. UniqueId is stored as text, which ReadGroups
    /// parses back with Guid.TryParse.
    /// </summary>
    private void WriteGroups(ZipOutputStreamBase zipStream)
    {
        if (Groups == null || Groups.Count == 0)
        {
            return;
        }

        using (var memoryStream = new MemoryStream())
        using (var jTextW = new JsonTextWriter(new StreamWriter(memoryStream, System.Text.Encoding.UTF8)))
        {
            jTextW.WriteStartArray();

            foreach (var group in Groups)
            {
                jTextW.WriteStartObject();

                jTextW.WritePropertyName("ID");
                jTextW.WriteValue(group.Id);

                jTextW.WritePropertyName("Name");
                jTextW.WriteValue(group.Name);

                jTextW.WritePropertyName("Notes");
                jTextW.WriteValue(group.Notes);

                jTextW.WritePropertyName("Favourite");
                jTextW.WriteValue(group.Favourite);

                jTextW.WritePropertyName("UniqueId");
                jTextW.WriteValue(group.UniqueId.ToString());

                jTextW.WritePropertyName("Measurements");
                jTextW.WriteStartArray();
                foreach (var measId in group.Measurements)
                {
                    jTextW.WriteValue(measId);
                }

                jTextW.WriteEndArray();

                jTextW.WriteEndObject();
            }

            jTextW.WriteEndArray();
            jTextW.Flush();

            memoryStream.Position = 0;

            zipStream.PutNextEntry("groups.json", true);
            zipStream.WriteEntry(memoryStream);
        }
    }

    /// <summary>
    /// Numbers restart at 1 for each category and follow list order, so entry numbers are
    /// positions, not ids; the third calibration becomes "calibrations/3.json". The cast holds
    /// because Export's queries select only BasicMeasurement.
    /// </summary>
    private void WriteBasicMeasurements(ZipOutputStreamBase zipStream, string path, IEnumerable<Measurement> list)
    {
        var number = 1;
        foreach (var measurement in list)
        {
            WriteBasicMeasurement(zipStream, path, number, (BasicMeasurement)measurement);
            number++;
        }
    }

    private void WriteTimeHistory(ZipOutputStreamBase zipStream, IEnumerable<Measurement> list)
    {
        var number = 1;
        foreach (var measurement in list)
        {
            WriteTimeHistoryMeasurement(zipStream, "timehistory/", number, (TimeHistoryMeasurement)measurement);
            number++;
        }
    }

    private void WriteAudio(ZipOutputStreamBase zipStream, IEnumerable<Measurement> list)
    {
        var number = 1;
        foreach (var measurement in list)
        {
            WriteAudioMeasurement(zipStream, "audio/", number, (AudioMeasurement)measurement);
            number++;
        }
    }

    /// <summary>
    /// Writes a measurement as "{path}{number}.json". byte[] basic values are moved out to
    /// "{path}{number}_{name}.bin" entries written after the JSON. Other basic values and all
    /// acoustic values go inline.
    /// </summary>
    private void WriteBasicMeasurement(ZipOutputStreamBase zipStream, string path, int number, BasicMeasurement measurement)
    {
        var largeValues = new List<BasicValue>();

        using (var memoryStream = new MemoryStream())
        using (var jTextW = new JsonTextWriter(new StreamWriter(memoryStream, System.Text.Encoding.UTF8)))
        {
            jTextW.WriteStartObject();
            WriteOptionalMeasurementFields(measurement, jTextW);

            if (measurement.BasicValues.Count > 0)
            {
                jTextW.WritePropertyName("BasicValues");
                jTextW.WriteStartArray();

                foreach (var value in measurement.BasicValues)
                {
                    // A byte[] value is never written inline, and an empty one gets no ".bin"
                    // entry either, so after a round trip that value is absent.
                    if (value.Value.Value != null && value.Value.Value is byte[])
                    {
                        largeValues.Add(value.Value);
                    }
                    else
                    {
                        jTextW.WriteStartObject();

                        jTextW.WritePropertyName("Name");
                        jTextW.WriteValue(value.Value.Name);

                        jTextW.WritePropertyName("Value");
                        jTextW.WriteValue(value.Value.Value);

                        jTextW.WriteEndObject();
                    }
                }

                jTextW.WriteEndArray();
            }

            if (measurement.AcousticValues.Count > 0)
            {
                jTextW.WritePropertyName("AcousticValues");
                jTextW.WriteStartArray();

                foreach (var value in measurement.AcousticValues)
                {
                    jTextW.WriteStartObject();

                    jTextW.WritePropertyName("Name");
                    jTextW.WriteValue(value.Value.Name);

                    jTextW.WritePropertyName("Value");
                    jTextW.WriteValue(value.Value.Value);

                    jTextW.WritePropertyName("Units");
                    jTextW.WriteValue(value.Value.Units);

                    // ParameterData and GroupId are written only when set. On import an absent
                    // token leaves the AcousticValue field at its default.
                    if (!string.IsNullOrEmpty(value.Value.ParameterData))
                    {
                        jTextW.WritePropertyName("ParameterData");
                        jTextW.WriteValue(value.Value.ParameterData);
                    }

                    if (value.Value.GroupId > 0)
                    {
                        jTextW.WritePropertyName("GroupId");
                        jTextW.WriteValue(value.Value.GroupId);
                    }

                    jTextW.WriteEndObject();
                }

                jTextW.WriteEndArray();
            }

            jTextW.WriteEndObject();
            jTextW.Flush();

            memoryStream.Position = 0;

            zipStream.PutNextEntry($"{path}{number}.json", true);
            zipStream.WriteEntry(memoryStream);
        }

        foreach (var value in largeValues)
        {
            var data = (byte[])value.Value;
            if (data.Length > 0)
            {
                zipStream.PutNextEntry($"{path}{number}_{value.Name}.bin", true);
                zipStream.WriteEntry(data);
            }
        }
    }

    /// <summary>
    /// Writes "{path}{number}.json" with the descriptive fields, then the raw data as
    /// "{path}{number}.th". The data entry is written only when it holds any bytes.
    /// </summary>
    private void WriteTimeHistoryMeasurement(ZipOutputStreamBase zipStream, string path, int number, TimeHistoryMeasurement measurement)
    {
        using (var memoryStream = new MemoryStream())
        using (var jTextW = new JsonTextWriter(new StreamWriter(memoryStream, System.Text.Encoding.UTF8)))
        {
            jTextW.WriteStartObject();
            WriteOptionalMeasurementFields(measurement, jTextW);

            jTextW.WritePropertyName("Name");
            jTextW.WriteValue(measurement.Name);

            jTextW.WritePropertyName("Units");
            jTextW.WriteValue(measurement.Units);

            jTextW.WritePropertyName("StartTime");
            jTextW.WriteValue(measurement.StartTime);

            jTextW.WritePropertyName("EndTime");
            jTextW.WriteValue(measurement.EndTime);

            jTextW.WritePropertyName("SampleRate");
            jTextW.WriteValue(measurement.SampleRate);

            jTextW.WriteEndObject();
            jTextW.Flush();

            memoryStream.Position = 0;

            zipStream.PutNextEntry($"{path}{number}.json", true);
            zipStream.WriteEntry(memoryStream);
        }

        var data = measurement.Data;
        if (data.Length > 0)
        {
            zipStream.PutNextEntry($"{path}{number}.th", true);
            zipStream.WriteEntry(data);
        }
    }

    /// <summary>
    /// Finds the audio source first. If the data is not in memory, audio is not external, and the
    /// wave file is missing, the same path with a ".flac" extension is tried. If neither exists,
    /// nothing at all is written for this measurement. WriteAudio still advances the number, so
    /// such a skip leaves a gap such as audio/1 and audio/3 with no audio/2.
    /// </summary>
    private void WriteAudioMeasurement(ZipOutputStreamBase zipStream, string path, int number, AudioMeasurement measurement)
    {
        var waveFileName = measurement.WaveFileName;
        if (!measurement.HasDataInMemory && !ExternalAudio && !File.Exists(waveFileName))
        {
            waveFileName = Path.ChangeExtension(waveFileName, ".flac");
            if (!File.Exists(waveFileName))
            {
                return; //no audio
            }
        }

        using (var memoryStream = new MemoryStream())
        using (var jTextW = new JsonTextWriter(new StreamWriter(memoryStream, System.Text.Encoding.UTF8)))
        {
            jTextW.WriteStartObject();
            WriteOptionalMeasurementFields(measurement, jTextW);

            jTextW.WritePropertyName("StartTime");
            jTextW.WriteValue(measurement.StartTime);

            jTextW.WritePropertyName("EndTime");
            jTextW.WriteValue(measurement.EndTime);

            jTextW.WritePropertyName("WaveFileName");
            if (ExternalAudio)
            {
                // External audio stores the base name with ".flac"; for example "rec/a.wav" is
                // stored as "a.flac".
                jTextW.WriteValue(Path.GetFileNameWithoutExtension(waveFileName) + ".flac");
            }
            else
            {
                // The stored name keeps the source extension, which is ".flac" when the fallback
                // was used. The data entry below is still named "{number}.wav", the extension
                // ReadAudio matches.
                jTextW.WriteValue(Path.GetFileName(waveFileName));
            }

            jTextW.WriteEndObject();
            jTextW.Flush();

            memoryStream.Position = 0;

            zipStream.PutNextEntry($"{path}{number}.json", true);
            zipStream.WriteEntry(memoryStream);
        }

        // External audio gets JSON only; no data entry is written.
        if (ExternalAudio)
        {
            return;
        }

        if (measurement.HasDataInMemory)
        {
            var data = measurement.GetWaveFileData();
            if (data.Length > 0)
            {
                zipStream.PutNextEntry($"{path}{number}.wav", true);
                zipStream.WriteEntry(data);
            }
        }
        else
        {
            // A zero-length source file produces no data entry.
            using (var reader = File.OpenRead(waveFileName))
            {
                if (reader.Length > 0)
                {
                    zipStream.PutNextEntry($"{path}{number}.wav", true);
                    zipStream.WriteEntry(reader);
                }
            }
        }

        // Source files under TempPath, such as those ReadAudio extracted on import, are deleted
        // once copied in. A second export of the same measurement therefore no longer finds that
        // file.
        try
        {
            if (!measurement.HasDataInMemory && waveFileName.Contains(TempPath))
            {
                File.Delete(waveFileName);
            }
        }
        catch (Exception)
        {
            //likely due to a network problem, can safely leave temp files or let OS clean up
        }
    }

    /// <summary>
    /// Omits ParameterData when null or empty and MeasurementID when 0 or below.
    /// ReadOptionalMeasurementFields treats absence as "keep the default".
    /// </summary>
    private static void WriteOptionalMeasurementFields(Measurement measurement, JsonWriter json)
    {
        if (!string.IsNullOrEmpty(measurement.ParameterData))
        {
            json.WritePropertyName("ParameterData");
            json.WriteValue(measurement.ParameterData);
        }

        if (measurement.MeasurementID > 0)
        {
            json.WritePropertyName("MeasurementID");
            json.WriteValue(measurement.MeasurementID);
        }
    }

    /// <summary>
    /// Takes ownership of the stream and disposes it. A MemoryStream is copied with ToArray, which
    /// returns its whole contents whatever its Position. Any other stream is copied from its
    /// current position to the end.
    /// </summary>
    private byte[] ReadAllBytes(Stream stream)
    {
        using (stream)
        {
            if (stream is MemoryStream memoryStream)
            {
                return memoryStream.ToArray();
            }

            using (MemoryStream mStream = new MemoryStream())
            {
                stream.CopyTo(mStream);
                return mStream.ToArray();
            }
        }
    }

    /// <summary>
    /// Parses the number between the last '/' and the last '.', cut short at the first '_' after
    /// the slash. "measurements/12.json" gives 12, "measurements/12_Spectrum.bin" gives 12, and
    /// "organisation/Site/4.img" gives 4. IndexOf returns -1 when there is no '_', which the "&gt;
    /// 0" test excludes. Text that is not a number throws FormatException.
    /// </summary>
    private static int GetMeasurementNumber(string entry)
    {
        var start = entry.LastIndexOf('/') + 1;

        var endFileExt = entry.LastIndexOf('.');
        var endValueName = entry.IndexOf('_', start);
        if (endValueName > 0 && endValueName < endFileExt)
        {
            endFileExt = endValueName;
        }

        return int.Parse(entry[start..endFileExt]);
    }

    /// <summary>
    /// Returns the text between the first '_' after the last '/' and the last '.'. Example:
    /// "measurements/12_Spectrum.bin" gives "Spectrum". Callers only pass ".bin" entries, which are
    /// written as "{number}_{name}.bin".
    /// </summary>
    private static string GetValueName(string entry)
    {
        // When the entry has no '_' after the slash, IndexOf returns -1 and start becomes 0. For
        // example, "measurements/12.bin" would give "measurements/12".
        var start = entry.IndexOf('_', entry.LastIndexOf('/') + 1) + 1;
        var end = entry.LastIndexOf('.');

        return entry[start..end];
    }

    /// <summary>
    /// Maps a JSON token to the CLR type it held on export. Integers come back as int when they
    /// fit, otherwise as long. Unlisted token types fall back to
    /// their string form.
    /// </summary>
    private static object? GetJTokenValue(JToken item, string valueName)
    {
        // The "!" only silences the compiler. A missing property gives null here, and reading
        // token.Type then throws NullReferenceException.
        var token = item[valueName]!;

        return token.Type switch
        {
            JTokenType.Integer => GetIntegerValue(token),
            JTokenType.Float => token.Value<double>(),
            JTokenType.String => token.Value<string>(),
            JTokenType.Boolean => token.Value<bool>(),
            JTokenType.Date => token.Value<DateTime>(),
            JTokenType.TimeSpan => token.Value<TimeSpan>(),
            JTokenType.Null => null,
            _ => token.Value<string>()
        };
    }

    /// <summary>
    /// Reads the integer as long and narrows it to int when it fits, so 42 returns a boxed int and
    /// 5000000000 returns a boxed long.
    /// </summary>
    private static object GetIntegerValue(JToken token)
    {
        var value = token.Value<long>();
        return value is >= int.MinValue and <= int.MaxValue ? (object)(int)value : value;
    }

    /// <summary>
    /// Classifies a stream. A zip whose info.xml has Format "MTPX" and Version "1" is
    /// MtpX_Version1, and any other zip is Unknown. A non-zip stream, or one that fails with an
    /// IOException or XmlException, is rewound and passed to MtpFile.Detect. A stream shorter than
    /// 4 bytes makes ReadExactly throw EndOfStreamException, an IOException, so it takes that last
    /// path. The stream must allow setting Position.
    /// </summary>
    public static MtpInfo.Format Detect(Stream stream, ZipFactoryBase zipFactory)
    {
        try
        {
            var isZip = false;
            var zipHeader = new byte[4];
            stream.ReadExactly(zipHeader);
            // Compares the first four bytes with the zip local file header signature: 'P', 'K', 3,
            // 4.
            if (zipHeader[0] == 'P' && zipHeader[1] == 'K' && zipHeader[2] == 3 && zipHeader[3] == 4)
            {
                //zip file
                isZip = true;
            }

            // Rewound so the zip reader starts at the archive's first byte.
            stream.Position = 0;

            if (isZip)
            {
                using (ZipInputStreamBase zipStream = zipFactory.CreateInputStream(stream, true)) //metadata zip
                {
                    zipStream.FindEntry("info.xml");
                    using (Stream entryStream = zipStream.ReadEntry())
                    {
                        var xmlDocument = new XmlDocument();
                        xmlDocument.Load(entryStream);

                        var root = xmlDocument["Info"]!;

                        var format = root.GetAttribute("Format");
                        var version = root.GetAttribute("Version");

                        // Both attributes must match exactly. A zip with a different format or
                        // version returns Unknown here without calling MtpFile.Detect, and the
                        // method returns without rewinding the stream.
                        if (format == "MTPX" && version == "1")
                        {
                            return MtpInfo.Format.MtpX_Version1;
                        }

                        return MtpInfo.Format.Unknown;
                    }
                }
            }
        }
        catch (IOException)
        {
        }
        catch (XmlException)
        {
        }

        // Reached for non-zip input or after a caught read or XML error. The rewind lets
        // MtpFile.Detect start from the first byte.
        stream.Position = 0;
        return MtpFile.Detect(stream);
    }
}
