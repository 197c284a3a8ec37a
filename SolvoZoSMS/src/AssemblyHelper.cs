/*
 * Reads the assembly version stamped in a managed file. When the file is not a managed image, it
 * reads the same-named .dll in the same folder instead.
 */
using System;
using System.IO;
using System.Reflection;

namespace SolvoZo.SMS
{
    internal class AssemblyHelper
    {
        public static Version GetVersion(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Cannot find file", path);
            }
            try
            {
                return AssemblyName.GetAssemblyName(path).Version;
            }
            catch (BadImageFormatException)
            {
                // Probably a .Net Core exe, check if it has a .dll
                path = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + ".dll");
                // Example: C:\App\Tool.exe is retried as C:\App\Tool.dll. A missing .dll throws
                // FileNotFoundException, which reaches the caller because the later catch clause
                // does not handle exceptions thrown from this one.
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("Cannot find file", path);
                }
                return AssemblyName.GetAssemblyName(path).Version;
            }
            catch (Exception ex)
            {
                // Any other failure of the first read is wrapped, with the cause kept as
                // InnerException.
                throw new ArgumentException("Unable to get version from file", "path", ex);
            }
        }
    }
}
