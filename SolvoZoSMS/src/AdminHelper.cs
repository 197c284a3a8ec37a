/*
 * Grants the built-in Users group full control over a directory, so every local account can read
 * and write files there. Any failure, such as a missing path or lacking rights to change the ACL,
 * is returned as false instead of being thrown.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;

namespace SolvoZo.SMS
{
    public static class AdminHelper
    {
        public static bool GrantAccess(string fullPath)
        {
            try
            {
                var dirInfo = new DirectoryInfo(fullPath);
                var dirSecurity = dirInfo.GetAccessControl();
                // Files and subfolders created directly inside inherit the rule, and
                // NoPropagateInherit keeps it from passing on below that first level.
                dirSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                dirInfo.SetAccessControl(dirSecurity);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
