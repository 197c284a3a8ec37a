namespace SolvoZo.Betta.Instrument
{
    using System;
    using System.Globalization;

    using SolvoZo.Betta.Communication;
    using SolvoZo.Betta.Data;
    using SolvoZo.SMS.Error;
    using SolvoZo.Squid.Languages;

    /// <summary>
    /// The communcation protocol that is used to read GPS data from GPS receivers connected to
    /// instruments. This allows instruments to supply connection information and then allow the
    /// GPS Protocol to handle the lower level communication.
    /// </summary>
    public class GPS
    {
        /// <summary>Error logger category.</summary>
        private const string LOGGER_CATEGORY_ERROR = "Error.GPS";

        /// <summary>The <see cref="Connection"/> to the GPS receiver.</summary>
        private Connection connection;
        /// <summary>The position reported by the GPS receiver.</summary>
        private GpsPosition position;
        /// <summary>The aquisition status reported by the GPS receiver.</summary>
        private string status;
        /// <summary>The number of satellites in view.</summary>
        private int satelites;

        /// <summary>
        /// Initialises a new instance of the <see cref="GPS"/> class.
        /// </summary>
        /// <param name="connection">The connection to the GPS receiver.</param>
        public GPS(Connection connection)
        {
            // The connection is only stored here; nothing is opened until Connect.
            this.connection = connection;
        }

        /// <summary>
        /// Start polling the GPS receiver for data.
        /// </summary>
        public void Connect()
        {
            this.connection.Connect();
            // The handler is attached after connecting, so no data arrives before the connection
            // is open.
            this.connection.DataReceived += this.connection_DataReceived;
        }

        /// <summary>
        /// Stop polling the GPS receiver.
        /// </summary>
        public void Disconnect()
        {
            this.connection.Disconnect();
            // The handler is detached after disconnecting; until then, a late line can still
            // update the position or status.
            this.connection.DataReceived -= this.connection_DataReceived;
        }

        /// <summary>
        /// Gets the last reported position.
        /// </summary>
        /// <value>
        /// The last reported <see cref="GpsPosition"/>.
        /// </value>
        public GpsPosition Position
        {
            get { return this.position; }
        }

        /// <summary>
        /// Gets the last reported satellite aquisition status. i.e. 1-2D/3D position etc.
        /// </summary>
        /// <value>
        /// The last reported aquaisition status.
        /// </value>
        public string Status
        {
            get { return this.status; }
        }

        /// <summary>
        /// Gets the last reported number of satellites in view.
        /// </summary>
        /// <value>
        /// The number of satellites in view.
        /// </value>
        public int Satelites
        {
            get { return this.satelites; }
        }

        /// <summary>
        /// Handles one NMEA line per event: GGA lines give the position and satellite count, and
        /// GSA lines give the fix status. Other sentences are ignored.
        /// </summary>
        private void connection_DataReceived(Connection sender)
        {
            if (this.connection.HasData)
            {
                var data = this.connection.GetData();
                if (data.StartsWith("$GPGGA"))
                {
                    try
                    {
                        // Field positions follow GGA: 2 to 5 hold latitude and longitude with
                        // their hemispheres, 7 the satellites, 8 the HDOP and 9 the altitude.
                        var dataSplit = data.Split(',');
                        var latitude = dataSplit[2];
                        var latitudeDirection = dataSplit[3];
                        var longitude = dataSplit[4];
                        var longitudeDirection = dataSplit[5];
                        // The satellite count is stored even if a later field fails, so it can be
                        // newer than the position.
                        this.satelites = int.Parse(dataSplit[7], CultureInfo.InvariantCulture);
                        // When the HDOP field cannot be parsed it defaults to 50, so the position
                        // is still built with a poor dilution rather than being discarded.
                        var horizontalDilution = 50.0f;
                        try
                        {
                            horizontalDilution = float.Parse(dataSplit[8], CultureInfo.InvariantCulture);
                        }
                        catch (FormatException)
                        {
                            // Ignore 
                        }

                        // An empty altitude field throws FormatException; the line is then logged
                        // and the previous position is kept.
                        var seaLevel = double.Parse(dataSplit[9], CultureInfo.InvariantCulture);

                        // The position is replaced only when every required field parsed.
                        this.position = GpsPosition.FromNmea(latitude, latitudeDirection, longitude, longitudeDirection, seaLevel, horizontalDilution);
                    }
                    catch (ArgumentException ex)
                    {
                        Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                    }
                    catch (FormatException ex)
                    {
                        Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                    }
                    catch (IndexOutOfRangeException ex)
                    {
                        Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                    }
                }
                else if (data.StartsWith("$GPGSA"))
                {
                    try
                    {
                        // GSA field 2 is the fix mode. Any value other than 1, 2 or 3 keeps the
                        // previous status text.
                        var status = data.Split(',')[2];
                        if (status == "1")
                        {
                            this.status = Language.AcquiringFix;
                        }
                        else if (status == "2")
                        {
                            this.status = Language.Acquiring2D;
                        }
                        else if (status == "3")
                        {
                            this.status = Language.Acquiring3D;
                        }
                    }
                    catch (ArgumentException ex)
                    {
                        Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                    }
                    catch (IndexOutOfRangeException ex)
                    {
                        Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                    }
                }
            }
        }
    }
}
