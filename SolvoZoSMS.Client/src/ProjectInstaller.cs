using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Gibraltar.Agent;

namespace SolvoZo.SMS
{
    /// <summary>
    /// The Project Installer installs our service instance with the following name:
    ///     Stratus SMS (amongst other things, like the description) 
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;

        /// <summary>
        /// Build our installer.
        /// </summary>
        public ProjectInstaller()
        {
            //Configure our process to run as a local system level, which means it won't be able to access the user's desktop.
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            // LocalSystem needs no user name or password at install time.
            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

            this.serviceInstaller = new ServiceInstaller();

            //Start the service when the system starts
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;

            //And configure our display name and descriptive text.
            this.serviceInstaller.ServiceName = "Stratus SMS";
            this.serviceInstaller.Description =
                "The Software Maintenance Service provides automatic updates and error reporting for all Stratus Labs software";

            //Add everything to our collection of installer items.
            this.Installers.AddRange(new Installer[]
            {
                this.serviceProcessInstaller,
                this.serviceInstaller
            });
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            //Make sure the installed service is launched with the service argument.
            AppendService();

            // The base call comes after AppendService so the rewritten image path is in place when
            // the service is registered.
            base.OnBeforeInstall(savedState);
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            // Stopping is best effort, so uninstall continues when the service is missing, already
            // stopped or cannot be stopped. Stop only sends the request and does not wait for the
            // stopped state.
            try
            {
                //Make sure the service has stopped before we uninstall it.
                ServiceController s = new ServiceController("Stratus SMS");
                s.Stop();
            }
            catch (ArgumentException)
            {
            }
            catch (Win32Exception)
            {
            }
            catch (InvalidOperationException)
            {
            }

            //Make sure the service being removed is identified with the same launch arguments.
            AppendService();

            // The path is rewritten before the base call so uninstall sees the same launch
            // arguments as install.
            base.OnBeforeUninstall(savedState);
        }

        private void AppendService()
        {
            // Context.Parameters is case-insensitive, so this replaces the path that the service
            // installer registers as the image path. Quoting keeps a path with spaces together as
            // one argument, and the /service switch follows it.
            Context.Parameters["assemblypath"] = string.Format("\"{0}\" /service", Context.Parameters["assemblyPath"]);
        }
    }
}
