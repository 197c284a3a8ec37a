namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// Full set of device firmware instructions
    /// </summary>
    public enum CmdInstruction : uint
    {
        /// <summary>
        /// Values are the firmware's numeric codes, so members are out of order and must keep their
        /// exact numbers.
        /// </summary>
        IDLE = 0, // Idle

        RESOURCE_RESTART = 5,   // Soft resource restart

        /// <summary>
        /// Also rebuilds the preconfigured rules structure, not just the folder.
        /// </summary>
        FILE_SYSTEM_FORMAT = 33,     // format internal folder + preconfigured rules
        // structure.
        WRITE_FACTORY = 35,     // Write Factory Data Into EEPROM

        /// <summary>
        /// Removes every data file on the instrument.
        /// </summary>
        FILE_EMPTY = 46,  // Deletes all data files

        /// <summary>
        /// Start and stop codes are paired and sent as one pair.
        /// </summary>
        DISTRIBUTOR_MEASURE_START = 260,
        DISTRIBUTOR_MEASURE_STOP = 261,

        DISTRIBUTOR_OFFSET_AUTOCAL_START = 267,
        DISTRIBUTOR_OFFSET_AUTOCAL_STOP = 268,

        STATUS_CFCARD = 355,   // Status response for CF card
        STATUS_CALIBRATION = 360,   // Status response for calibration data
        STATUS_FILE_SYSTEM = 369,   // Status response for file system (free space etc)
        // measure data resource uses file system
        STATUS_FACTORY_SETTINGS = 400,    // Status for the factory settings
        STATUS_APPLICATION_SETTINGS = 401,    // Status for the user settings

        /// <summary>
        /// Has a higher code than DEVICE_USB_RECONNECT, which follows it in this listing.
        /// </summary>
        DEVICE_REAL_SETTINGS_FORCED_ENABLED = 1525,   // Device calibration and status
        OVERRIDE_INPUT_DEVICE_SETTINGS = DEVICE_REAL_SETTINGS_FORCED_ENABLED,

        /// <summary>
        /// These codes fall in the 2304 to 2311 block, with gaps between them.
        /// </summary>
        CALIBRATION247_START                    = 2304,
        CALIBRATION247_START_CHECK              = 2305,
        CALIBRATION247_START_ACOUSTIC_CAL       = 2306,
        CALIBRATION247_UPDATE_FACTORY_SETTINGS  = 2309,
        CALIBRATION247_FACTORY_CAL_WIZARD       = 2311,

        DEVICE_USB_RECONNECT = 1524,    // causes firmware to re-enumerate USB

        /// <summary>
        /// Code 4 falls among the low resource codes despite its place in this list.
        /// </summary>
        DEVICE_SHUTDOWN_USER_REQUEST = 4, // shuts down the instrument as if user had entered the Info > Shutdown menu

        /// <summary>
        /// The backup codes run 2335 to 2337; restore (2336) sits between backup and erase.
        /// </summary>
        DEVICE_SETTINGS_BACKUP = 2335,
        DEVICE_ERASE_BACKUP_SETTINGS = 2337,
        DEVICE_RESTORE_SETTINGS_FROM_BACKUP = 2336
    }
}
