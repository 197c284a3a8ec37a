/*
 * Recognises addresses marked with an "ICS:" prefix and maps a node name to a server base URL.
 */
using System;

namespace SolvoZo.Betta.Communication
{
    public static class IcsHelper
    {
        public static bool IsUsingIcs(string ipAddress)
        {
            return ipAddress != null && ipAddress.StartsWith("ICS:");
        }

        public static string GetServer(string name)
        {
            // The prefix is optional. The placeholder "{NODENAME}" maps to a local port 5000
            // address, and any other name maps to an HTTPS host derived from that name.
            if (name.StartsWith("ICS:"))
                name = name.Substring(4);
            
            return name == "{NODENAME}" ?
                "http://localhost:5000" :
                 "https://" + name + ".nodes.example";      
        }
    }
}
