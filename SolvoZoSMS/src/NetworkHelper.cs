/*
 * Adds Windows Firewall allow rules by running netsh and waiting for it to exit, without
 * inspecting its result.
 */
using System.Diagnostics;

namespace SolvoZo.SMS
{
    public static class NetworkHelper
    {
        public static void AddFirewallApplicationRule(string name, string path, bool incoming = false)
        {
            // Example: name Foo with incoming false gives a rule named "Foo Application" with
            // dir=out for the given program. The service variant uses the suffix Service and adds
            // service=.
            var info = new ProcessStartInfo() { FileName = "netsh", Arguments = $"advfirewall firewall add rule name=\"{StripQuotes(name)} Application\" dir={(incoming ? "in" : "out")} program=\"{StripQuotes(path)}\" action=allow" };
            using var process = Process.Start(info);
            process.WaitForExit();
        }

        public static void AddFirewallServiceRule(string name, string path, string service, bool incoming = false)
        {
            var info = new ProcessStartInfo() { FileName = "netsh", Arguments = $"advfirewall firewall add rule name=\"{StripQuotes(name)} Service\" dir={(incoming ? "in" : "out")} service=\"{StripQuotes(service)}\" program=\"{StripQuotes(path)}\" action=allow" };
            using var process = Process.Start(info);
            process.WaitForExit();
        }

        /// <summary>
        /// Removing double quotes keeps each value inside its quoted netsh argument. A null value
        /// stays null and interpolates as empty text.
        /// </summary>
        private static string StripQuotes(string value)
        {
            return value?.Replace("\"", "");
        }
    }
}
