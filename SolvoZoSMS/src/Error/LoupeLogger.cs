/*
 * Implements the logger on top of the Loupe agent. Start saves the product and application names
 * and hooks the agent's Initializing event, so Log_Initializing can use those names to configure
 * listeners, packaging and publisher. Start then opens a session and records processor and
 * graphics card details read through WMI as XML detail messages under Info.Analytics. The severity
 * methods pass straight through to the static Log class, and Stop ends the session.
 */
using System;
using System.Management;
using System.IO;
using System.Xml.Serialization;
using Gibraltar.Agent;

namespace SolvoZo.SMS.Error
{
    public class LoupeLogger : LoggerBase
    {
        /// <summary>
        /// Set by Start and read later by Log_Initializing and Stop, so Start must run first.
        /// </summary>
        private string productName;
        private string applicationName;

        public LoupeLogger()
        {
        }

        public override void Start(string productName, string applicationName)
        {
            this.productName = productName;
            this.applicationName = applicationName;
            // Attached before StartSession so the handler is in place if the agent initializes
            // during that call.
            Log.Initializing += Log_Initializing;

            Log.StartSession(applicationName + " Startup");

            GetExtraSessionInfo();
        }

        /// <summary>
        /// Each WMI query has its own try block. A failure, such as a missing property or an
        /// unexpected value type, ends only that section's loop, and the GPU section still runs
        /// after a CPU failure. A processor lacking a name or clock speed is skipped, as is an
        /// adapter lacking a description, driver version or RAM size.
        /// </summary>
        private static void GetExtraSessionInfo()
        {
            // Log the CPU info first, this won't change
            try
            {
                var serializer = new XmlSerializer(typeof(ProcessorInfo));
                // One detail message is logged for each processor that WMI reports, so a machine
                // with several sockets logs several.
                foreach (ManagementObject proc in new ManagementObjectSearcher("SELECT * FROM Win32_Processor").Get())
                {
                    if ((proc.Properties["Name"].Value is string name) && proc.Properties["MaxClockSpeed"] is PropertyData maxClock && maxClock.Value != null)
                    {
                        string manufacturer;
                        string cpuName;
                        // Example: Intel(R) Core(TM) X CPU @ 3.20GHz loses Intel, (R) and (TM),
                        // leaving " Core X CPU @ 3.20GHz". Cutting at "CPU @" and trimming gives
                        // Core X. The second cut at a bare @ handles names that have a frequency
                        // but no CPU word.
                        if (name.StartsWith("Intel"))
                        {
                            manufacturer = "Intel";
                            cpuName = name.Replace("Intel", "").Replace("(R)", "").Replace("(TM)", "");

                            var atLoc = cpuName.IndexOf("CPU @");
                            if (atLoc > 0)
                            {
                                cpuName = cpuName.Remove(atLoc);
                            }
                            atLoc = cpuName.IndexOf("@");
                            if (atLoc > 0)
                            {
                                cpuName = cpuName.Remove(atLoc);
                            }

                            cpuName = cpuName.Trim();
                        }
                        else if (name.StartsWith("AMD"))
                        {
                            manufacturer = "AMD";
                            // The replacement is case-sensitive, so only the lower-case (tm) mark
                            // is removed from AMD names.
                            cpuName = name.Replace("AMD", "").Replace("(tm)", "").Trim();
                        }
                        else
                        {
                            manufacturer = "Unknown";
                            cpuName = name;
                        }
                        // WMI boxes MaxClockSpeed as an unsigned 32-bit value in MHz, so it must
                        // be unboxed as uint before narrowing to int. Any other boxed type throws
                        // InvalidCastException and ends the CPU section.
                        int speed = (int)(uint)maxClock.Value;
                        using (var sw = new StringWriter())
                        {
                            {
                                serializer.Serialize(sw, new ProcessorInfo() { Manufacturer = manufacturer, Name = cpuName, ClockSpeed = speed });
                                // The serialized ProcessorInfo XML goes into the details argument,
                                // with Info.Analytics as the category and Processor as the
                                // caption.
                                Log.InformationDetail(sw.ToString(), "Info.Analytics", "Processor", null);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // Log GPU info now, this may change, so log every time
            try
            {
                var serializer = new XmlSerializer(typeof(GraphicsCardInfo));

                foreach (ManagementObject vc in new ManagementObjectSearcher("SELECT * FROM Win32_VideoController").Get())
                {
                    if ((vc.Properties["Description"].Value is string description) && vc.Properties["DriverVersion"] is PropertyData driver && driver.Value != null &&
                        vc.Properties["AdapterRAM"] is PropertyData adapterRam && adapterRam.Value != null)
                    {
                        string manufacturer;
                        string cardName;
                        if (description.StartsWith("Intel"))
                        {
                            manufacturer = "Intel";
                            // Intel(R) is removed before plain Intel so that no stray (R) remains.
                            cardName = description.Replace("Intel(R)", "").Replace("Intel", "").Trim();
                        }
                        else if (description.StartsWith("ATI") || description.StartsWith("AMD"))
                        {
                            manufacturer = "AMD";
                            cardName = description.Replace("ATI", "").Replace("AMD", "").Trim();
                        }
                        else if (description.StartsWith("NVIDIA"))
                        {
                            manufacturer = "NVIDIA";
                            cardName = description.Replace("NVIDIA", "").Trim();
                        }
                        else
                        {
                            manufacturer = "Unknown";
                            cardName = description;
                        }
                        // AdapterRAM is in bytes, and two divisions by 1024 give megabytes; for
                        // example, 2147483648 bytes becomes 2048.
                        int mem = (int)((uint)adapterRam.Value / 1024 / 1024);
                        string drv = (string)driver.Value;
                        using (var sw = new StringWriter())
                        {
                            {
                                serializer.Serialize(sw, new GraphicsCardInfo() { Manufacturer = manufacturer, Name = cardName, Version = drv, Memory = mem });
                                Log.InformationDetail(sw.ToString(), "Info.Analytics", "GraphicsCard", null);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs while the agent initializes and sets its configuration. It turns on assembly,
        /// console, network and GC event listeners, turns off performance counters and limits
        /// packaging to files. The QuanoVia product, matching Const.SERVICE_NAME, has network
        /// events switched back off. Product and application names come from the fields that Start
        /// set.
        /// </summary>
        private void Log_Initializing(object sender, LogInitializingEventArgs e)
        {
            e.Configuration.Listener.EnableAssemblyEvents = true;
            e.Configuration.Listener.EnableAssemblyLoadFailureEvents = true;
            e.Configuration.Listener.EnableConsole = true;
            e.Configuration.Listener.EnableNetworkEvents = true;
            e.Configuration.Listener.EnableGCEvents = true;
            e.Configuration.Performance.Enabled = false;

            if (productName == "QuanoVia")
            {
                e.Configuration.Listener.EnableNetworkEvents = false;
            }

            e.Configuration.Packager.AllowFile = true;
            e.Configuration.Packager.AllowRemovableMedia = false;
            e.Configuration.Packager.AllowEmail = false;
            e.Configuration.Packager.AllowServer = false;

            e.Configuration.Publisher.ProductName = productName;
            e.Configuration.Publisher.ApplicationName = applicationName;
        }

        public override void Stop()
        {
            // Ends the session that Start opened, naming it after the application like the startup
            // message.
            Log.EndSession(applicationName + " Shutdown");
        }

        public override void Exception(Exception ex, string category)
        {
            // The final true marks the exception as one the application can continue after.
            Log.RecordException(ex, category, true);
        }

        public override void Critical(string category, string caption, string description)
        {
            Log.Critical(category, caption, description);
        }

        public override void Critical(Exception ex, string category, string caption, string description)
        {
            Log.Critical(ex, category, caption, description);
        }


        public override void Error(string category, string caption, string description)
        {
            Log.Error(category, caption, description);
        }

        public override void Error(Exception ex, string category, string caption, string description)
        {
            Log.Error(ex, category, caption, description);
        }

        public override void Warning(string category, string caption, string description)
        {
            Log.Warning(category, caption, description);
        }

        public override void Warning(Exception ex, string category, string caption, string description)
        {
            Log.Warning(ex, category, caption, description);
        }

        public override void Information(string category, string caption, string description)
        {
            Log.Information(category, caption, description);
        }

        public override void Information(Exception ex, string category, string caption, string description)
        {
            Log.Information(ex, category, caption, description);
        }
    }
}
