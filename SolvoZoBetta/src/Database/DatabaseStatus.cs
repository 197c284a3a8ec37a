/*
 * Lists the results a database check can report: success, file, permission and version problems,
 * and a catch-all unknown error.
 */
using System.Data.Common;

using VistaDB;
using VistaDB.DDA;
using VistaDB.Provider;

using SolvoZo.Betta.Data;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;

namespace SolvoZo.Betta.Database
{
    public enum DatabaseStatus
    {
        OK,
        FileNotFound,
        FileInvalidOrCorrupt,
        IncorrectPermissions,
        DatabaseUpdateRequired,
        SoftwareUpdateRequired,
        UnknownError
    }
}
