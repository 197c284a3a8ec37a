/*
 * Runs in one of two modes. With the arguments "Service <guid>", it installs the
 * already-downloaded update for that software id and then exits. Otherwise it runs a generic host
 * as the Windows service "Cirrus SMS", and the hosted UpdateService does the work.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging.Configuration;
using Microsoft.Extensions.Logging.EventLog;
using SolvoZo.SMS.Error;
using SolvoZo.SMS.Update;

namespace SolvoZo.SMS
{
    static class Program
    {
        // The main entry point for the application.
        [STAThread]
        static void Main(string[] args)
        {
            // "Service <id>", as UpdateService.InstallSMSUpdates starts a copy of this exe: install the
            // update already downloaded for that id, then exit.
            if (args.Length == 2 && args[0] == "Service")
            {
                Logger.LoggerClass = new LoupeLogger();
                Logger.Start("CirrusSMS", "Updater");
                // Software info is loaded before the id in args[1] is looked up.
                SMSManager.LoadSMSInfo();
                using (var updater = new UpdaterV2(SMSManager.GetSoftwareInfo(Guid.Parse(args[1]))))
                {
                    // Result blocks until the install ends; the exit code is 0 when DoInstall
                    // returns true and 1 otherwise.
                    Environment.ExitCode = updater.DoInstall().Result ? 0 : 1;
                }
                Logger.Stop();
                return;
            }

            var builder = Host.CreateApplicationBuilder(args);

            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "Cirrus SMS";
            });
            // Lets the Event Log logger's settings be bound from configuration.
            LoggerProviderOptions.RegisterProviderOptions<
            EventLogSettings, EventLogLoggerProvider>(builder.Services);

            builder.Services.AddHostedService<UpdateService>();

            var host = builder.Build();
            host.Run();
        }
    }
}
