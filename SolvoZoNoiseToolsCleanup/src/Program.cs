/*
 * Cleans up one of two named installations from two arguments: it trims the folder path, runs the
 * folder's uninstall.exe silently with /S and waits, then deletes the whole folder recursively.
 * Both branches differ only in their messages. The result goes out through Environment.ExitCode: 1
 * for bad arguments or a missing folder, 0 otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SolvoZo.NoiseToolsCleanup;
class Program
{
    static void Main(string[] args)
    {
        // args[0] = "NoiseTools" or "CirrusSMS"
        // args[1] = installation path to clean

        if (args.Length == 2 && args[0] == "NoiseTools")
        {
            Console.WriteLine("Cleaning NoiseTools 1.x installation...");
            // Quotes and spaces are stripped only from the ends, so a quoted path with a trailing
            // space like "C:\Tools " becomes C:\Tools, while characters inside the path stay.
            var path = args[1].Trim('"', ' ');
            Console.WriteLine($"Path provided: {path}");
            if (!Directory.Exists(path))
            {
                Console.WriteLine("The specified path does not exist. Exiting.");
                Environment.ExitCode = 1;
                return;
            }
            var uninstallerPath = Path.Combine(path, "uninstall.exe");
            if (File.Exists(uninstallerPath))
            {

                // WaitForExit blocks so that the folder is not deleted while the uninstaller may
                // still be working in it.
                var process = Process.Start(uninstallerPath, "/S");
                process.WaitForExit();
                if (process.ExitCode != 0)
                    Console.WriteLine($"Uninstaller exited with code {process.ExitCode}. There may have been an error.");
                else
                    Console.WriteLine($"Uninstaller ran successfully.");
                Console.WriteLine("Removing any remaining files from installation folder");
                // This runs whatever exit code the uninstaller returned, and the recursive delete
                // removes every remaining file and subfolder.
                Directory.Delete(path, true);
            }
            else
            {
                Console.WriteLine("Uninstaller not found at the specified path.");
            }
            Console.WriteLine("Finished cleaning NoiseTools 1.x installation");
            // Exit code 0 is set whether or not uninstall.exe was found, and whatever its own exit
            // code was.
            Environment.ExitCode = 0;
            return;
        }
        else if (args.Length == 2 && args[0] == "CirrusSMS")
        {
            Console.WriteLine("Cleaning CirrusSMS 2.x installation...");
            var path = args[1].Trim('"', ' ');
            Console.WriteLine($"Path provided: {path}");
            if (!Directory.Exists(path))
            {
                Console.WriteLine("The specified path does not exist. Exiting.");
                Environment.ExitCode = 1;
                return;
            }
            var uninstallerPath = Path.Combine(path, "uninstall.exe");
            if (File.Exists(uninstallerPath))
            {

                var process = Process.Start(uninstallerPath, "/S");
                process.WaitForExit();
                if (process.ExitCode != 0)
                    Console.WriteLine($"Uninstaller exited with code {process.ExitCode}. There may have been an error.");
                else
                    Console.WriteLine($"Uninstaller ran successfully.");
                Console.WriteLine("Removing any remaining files from installation folder");
                Directory.Delete(path, true);
            }
            else
            {
                Console.WriteLine("Uninstaller not found at the specified path.");
            }
            Console.WriteLine("Finished cleaning CirrusSMS 2.x installation");
            Environment.ExitCode = 0;
            return;
        }

        // This is reached when there are not exactly two arguments, or when the first matches
        // neither name exactly, since the comparison is case-sensitive.
        Console.WriteLine("Incorrect arguments provided. Exiting.");
        Environment.ExitCode = 1;
    }
}
