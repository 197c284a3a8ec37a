namespace SolvoZo.Betta.GFData
{
    // GOLDFISHFAMILY - Strings
    // Strings
    public static class Const
    {
        // Rules
        public const int  TOTAL_OLD_TYPE_RULES         =  34;
        /// <summary>
        /// TOTAL_RULES is smaller than TOTAL_OLD_TYPE_RULES, so the two rule layouts differ in
        /// size.
        /// </summary>
        public const int  TOTAL_RULES                  =  20;
        public const int  EXTRA_RULES                  =   4;  // Code limits extra rules to four for now.
        public const int  OLD_MAX_TEMPLATE_COUNT       =   5;  // the actual number of templates used by the instrument firmware.
        /// <summary>
        /// Exceeds OLD_MAX_TEMPLATE_COUNT, so templates from index 5 up exist only in this
        /// software.
        /// </summary>
        public const int  MAX_TEMPLATE_COUNT           =  12;  // the actual number of templates accessible in this software.
        public const int  CALENDER_TIME_SLOTS          =  30;
        /// <summary>
        /// Each calendar template owns six of the thirty time slots.
        /// </summary>
        public const int  CALENDER_SLOTS_PER_TEMPLATE  =   6;
        public const int  CALENDER_TEMPLATES           =  20;
        public const int  MAX_BRIGHTNESS_OFFSET        =   6;
        /// <summary>
        /// Brightness offset must stay in the range -3 to 6 inclusive.
        /// </summary>
        public const int  MIN_BRIGHTNESS_OFFSET        =  -3;

        /// <summary>
        /// Shutdown thresholds in volts depend on battery chemistry; lead acid has the highest
        /// cut-off.
        /// </summary>
        public const float SHUTDOWN_VOLTAGE_NIMH_DEFAULT = 7f;
        public const float SHUTDOWN_VOLTAGE_LITHIUM = 8f;
        public const float SHUTDOWN_VOLTAGE_LEAD_ACID = 9.5f;

        // Servers
        public const string OPTIMUS_DYNAMIC_SERVER_NAME     = "dynamic.instrument-cloud.example";
        public const string INSTRUMENT_CONTROL_SERVER_NAME     = "ics.instrument-cloud.example";
    }
}
