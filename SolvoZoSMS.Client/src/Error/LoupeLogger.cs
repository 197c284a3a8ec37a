/*
 * Adapts the logging base class to the Loupe agent. Start stores the product and application
 * names, subscribes to the agent's Initializing event, opens a session and logs processor and
 * graphics card details; Stop ends the session. The Initializing handler reads the two names Start
 * stored, so they are set before StartSession. Every level method passes its arguments straight to
 * the matching static Log call.
 */
using System;
using Gibraltar.Agent;
using System.Xml.Serialization;
using System.Management;
using System.IO;

namespace SolvoZo.SMS.Error
{
    public class LoupeLogger : LoggerBase
    {
        private string productName;
        private string applicationName;

        public LoupeLogger() { }

        /// <summary>
        /// The fields are assigned before the subscription and StartSession, because
        /// Log_Initializing configures the publisher from them.
        /// </summary>
        public override void Start(string productName, string applicationName)
        {
            this.productName = productName;
            this.applicationName = applicationName;

            Log.Initializing += Log_Initializing;
            Log.StartSession(applicationName + " Startup");

            GetExtraSessionInfo();
        }

        // Logs extra bits of data about the CPU and graphics card, as the Loupe log viewer UI app can display this differently.
        private static void GetExtraSessionInfo()
        {
            // Each WMI query has its own try, so a failure in the processor query still lets the
            // graphics card query run. Exceptions from either are swallowed, and logging starts
            // anyway.
            try
            {
                // One serializer is built and reused for every processor in the loop.
                XmlSerializer s = new XmlSerializer(typeof(ProcessorInfo));
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    var name = queryObj.Properties["Name"].Value as string;
                    var speed = queryObj.Properties["MaxClockSpeed"];
                    // Entries with no name or no MaxClockSpeed are skipped.
                    if (name != null && speed.Value != null)
                    {
                        string manufacturer, model;
                        if (name.StartsWith("Intel"))
                        {
                            manufacturer = "Intel";
                            // Worked example: "Intel(R) Core(TM) X5 CPU @ 3.20GHz" becomes " Core
                            // X5 CPU @ 3.20GHz" after the replacements. Cutting at "CPU @" leaves
                            // " Core X5 ", and trimming gives "Core X5".
                            model = name.Replace("Intel", "").Replace("(R)", "").Replace("(TM)", "");

                            // Remove clock speed part of name
                            int index = model.IndexOf("CPU @", StringComparison.Ordinal);
                            // The test is index > 0, so a match at the very start leaves the
                            // string uncut.
                            if (index > 0)
                                model = model.Remove(index);
                            // Second cut, for names that have an '@' but no "CPU @" before it.
                            index = model.IndexOf('@');
                            if (index > 0)
                                model = model.Remove(index);
                            model = model.Trim();
                        }
                        else if (name.StartsWith("AMD", StringComparison.Ordinal))
                        {
                            manufacturer = "AMD";
                            // For AMD names only the prefix and "(tm)" are removed, so any speed
                            // text in the name stays.
                            model = name.Replace("AMD", "").Replace("(tm)", "").Trim();
                        }
                        else
                        {
                            manufacturer = "Unknown";
                            model = name;
                        }
                        // WMI returns MaxClockSpeed as a boxed uint32 (in MHz). It must be unboxed
                        // as uint before conversion, because unboxing straight to int would throw
                        // and end this query's loop.
                        int clockSpeed = (int)(uint)speed.Value;

                        using (StringWriter writer = new StringWriter())
                        {
                            var info = new ProcessorInfo { Manufacturer = manufacturer, Name = model, ClockSpeed = clockSpeed };

                            s.Serialize(writer, info);
                            // The serialized XML is the log message, under category
                            // "Info.Analytics" with caption "Processor".
                            Log.InformationDetail(writer.ToString(), "Info.Analytics", "Processor");
                        }
                    }
                }
            }
            catch (Exception) { }

            // Get graphics card information
            try
            {
                XmlSerializer s = new XmlSerializer(typeof(GraphicsCardInfo));
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // The manufacturer is taken from the Description property, not Name.
                    var name = queryObj.Properties["Description"].Value as string;
                    var driverVersion = queryObj.Properties["DriverVersion"];
                    var adapterRam = queryObj.Properties["AdapterRAM"];
                    // Adapters lacking any of description, driver version or RAM are skipped.
                    if (name != null && driverVersion.Value != null && adapterRam.Value != null)
                    {
                        // Work out manufacturer and model
                        string manufacturer, model;
                        if (name.StartsWith("Intel", StringComparison.Ordinal))
                        {
                            manufacturer = "Intel";
                            model = name.Replace("Intel(R)", "").Replace("Intel", "").Trim();
                        }
                        else if (name.StartsWith("ATI", StringComparison.Ordinal) || name.StartsWith("AMD", StringComparison.Ordinal))
                        {
                            manufacturer = "AMD";
                            model = name.Replace("ATI", "").Replace("AMD", "").Trim();
                        }
                        else if (name.StartsWith("NVIDIA", StringComparison.Ordinal))
                        {
                            manufacturer = "NVIDIA";
                            model = name.Replace("NVIDIA", "").Trim();
                        }
                        else
                        {
                            manufacturer = "Unknown";
                            model = name;
                        }

                        // AdapterRAM is in bytes and is converted to whole megabytes by integer
                        // division. For example, 2147483648 / 1024 / 1024 = 2048, and any
                        // remainder is dropped.
                        int ram = (int)((uint)adapterRam.Value / 1024 / 1024);
                        var driverVersionString = (string)driverVersion.Value;
                        
                        using (StringWriter writer = new StringWriter())
                        {
                            var info = new GraphicsCardInfo { Manufacturer = manufacturer, Name = model, Version = driverVersionString, Memory = ram };

                            s.Serialize(writer, info);
                            // Logged with the same category as the processor record, under caption
                            // "GraphicsCard".
                            Log.InformationDetail(writer.ToString(), "Info.Analytics", "GraphicsCard");
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        void Log_Initializing(object sender, LogInitializingEventArgs e)
        {
            // Enable as many Listeners as you like.
            e.Configuration.Listener.EnableAssemblyEvents = true;
            e.Configuration.Listener.EnableAssemblyLoadFailureEvents = true;
            e.Configuration.Listener.EnableConsole = true;
            e.Configuration.Listener.EnableNetworkEvents = true;
            e.Configuration.Listener.EnableGCEvents = true;

            // Performance counter sampling is turned off while the listeners above are turned on.
            e.Configuration.Performance.Enabled = false;

            // Network events are switched off again, but only for the product named "QuanoVia".
            if(productName=="QuanoVia")
            {
                e.Configuration.Listener.EnableNetworkEvents = false;
            }

            // Of the packager's destinations only files are allowed, which is what
            // FatalErrorDisplay's SendToFile uses.
            e.Configuration.Packager.AllowFile = true;
            e.Configuration.Packager.AllowRemovableMedia = false;
            e.Configuration.Packager.AllowEmail = false;
            e.Configuration.Packager.AllowServer = false;
            // These names come from Start's arguments, which is why Start stores them before
            // starting the session.
            e.Configuration.Publisher.ProductName = productName;
            e.Configuration.Publisher.ApplicationName = applicationName;
        }

        public override void Stop()
        {
            // The caption mirrors the " Startup" caption that Start passes to StartSession.
            Log.EndSession(applicationName + " Shutdown");
        }

        public override void Exception(Exception ex, string category)
        {
            Log.RecordException (ex,category,true);
        }

        public override void Critical(string category, string caption, string description)
        {
            Log.Critical (category, caption, description);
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
            Log.Error (ex, category, caption, description);
        }

        public override void Warning(string category, string caption, string description)
        {
            Log.Warning (category, caption, description);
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

    // Custom class to allow extra data to be sent. Loupe's log viewer UI app tries to split the ClockSpeed into its components (Hz,KB,MB,GB). It even losses data! So don't use that.
    public class ProcessorInfo
    {
        public string Manufacturer { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Holds MaxClockSpeed exactly as WMI reported it, with no unit conversion.
        /// </summary>
        public int ClockSpeed { get; set; }
    }
}
