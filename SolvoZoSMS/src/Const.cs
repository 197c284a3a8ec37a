/*
 * Holds the paths, identifiers and names shared by the SMS code. Two settings come from
 * environment variables with fallbacks. The static constructor then builds the install path under
 * Program Files and the data tree under PROGRAM_DATA. Each path ends in a directory separator, so
 * callers append file names directly.
 */
using System;
using System.IO;

namespace SolvoZo.SMS;

public static class Const
{
    #region Constants

    public static readonly string SMS_INSTALL_PATH;
    public static readonly string SMS_PATH;
    public static readonly Guid SMS_ID;
    public static readonly string ANALYTICS_PATH;
    public static readonly string TEMP_PATH;
    public static readonly string SOFTWARE_PATH;
    public static readonly string UPDATE_PATH;

    public const string SERVICE_NAME = "QuanoVia";
    public const string PIPE_NAME = "SolvoZo_SMS_Pipe";

    // Settings: the environment can point these at other folders and servers (see README.md).
    public static readonly string PROGRAM_DATA = Environment.GetEnvironmentVariable("SMS_PROGRAM_DATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    public static readonly string UPDATE_SERVER = Environment.GetEnvironmentVariable("SMS_UPDATE_SERVER") ?? "https://sms.example";

    #endregion

    /// <summary>
    /// Field initializers run before this body, so PROGRAM_DATA is already set when SMS_PATH is
    /// built. Example: with PROGRAM_DATA set to C:\ProgramData, SMS_PATH is
    /// C:\ProgramData\Northwind Instruments\SMS\ and TEMP_PATH adds Temp\.
    /// </summary>
    static Const()
    {
        SMS_INSTALL_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + Path.DirectorySeparatorChar +
                            "Northwind Instruments" + Path.DirectorySeparatorChar + "SMS" + Path.DirectorySeparatorChar;

        SMS_PATH = PROGRAM_DATA + Path.DirectorySeparatorChar +
                    "Northwind Instruments" + Path.DirectorySeparatorChar + "SMS" + Path.DirectorySeparatorChar;

        // Fixed ID that SMSManager gives SMS's own record, so GetSoftwareInfo(Const.SMS_ID) finds
        // it.
        SMS_ID = Guid.Parse("e17208ea-ed5d-452d-8b03-cad2d3bbf270");

        ANALYTICS_PATH = $"{SMS_PATH}Analytics{Path.DirectorySeparatorChar}";
        TEMP_PATH = $"{SMS_PATH}Temp{Path.DirectorySeparatorChar}";
        SOFTWARE_PATH = $"{SMS_PATH}Software{Path.DirectorySeparatorChar}";
        UPDATE_PATH = $"{SMS_PATH}Updates{Path.DirectorySeparatorChar}";
    }
}
