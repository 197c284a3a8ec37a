using System;
using System.Threading.Tasks;
using System.Windows;

using SolvoZo.SMS;
using SolvoZo.SMS.Data;
using SolvoZo.SMS.Error;
using SolvoZo.SMS.Update;

using Telerik.Windows.Controls;
using Telerik.Windows.Controls.MaterialControls;

namespace SolvoZo.Goldfish.Client {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {

        /// <summary>
        /// Log category for every unhandled-exception path in this app.
        /// </summary>
        private const string LOGGER_CATEGORY_ERROR = "Error.App";

        /// <summary>
        /// "Update &lt;id&gt;", as SMSTaskClient.LaunchUpdater starts this program: asks the SMS service
        /// to install the downloaded update of that software and shows its progress. The exit code
        /// is 0 when the install succeeded.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);
            // Handlers are attached before any work, so failures during the update are logged and
            // shown too.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += Current_DispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            // Closing the progress dialog must not end the app on its own. Shutdown below is what
            // sets the exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Any other command line exits with code 1 and shows no window.
            if (e.Args.Length != 2 || e.Args[0] != "Update" || !Guid.TryParse(e.Args[1], out Guid id)) {
                Shutdown(1);
                return;
            }

            // This may be null. The Loaded handler reports that as a failure, so the dialog still
            // appears.
            SoftwareInfo software = SMSManager.GetSoftwareInfo(id);
            var progress = new UpdateProgress(software);
            // ShowDialog blocks until the dialog closes, so the client stays undisposed while its
            // events update the dialog.
            using (var client = new SMSTaskClient()) {
                client.StatusChanged += (s, a) => progress.SetStatus(a.Status);
                client.InstallComplete += (s, a) => progress.Finished(a.Successful);
                // Connect and Install start only once the window has loaded, so their status
                // events have a visible target. The checks short-circuit, so a null software never
                // connects.
                progress.Loaded += async (s, a) => {
                    if (software == null || !await client.Connect() || !await client.Install(software))
                        progress.Finished(false);
                };
                // ShowDialog returns a bool?. Only true gives exit code 0; false or null give 1.
                Shutdown(progress.ShowDialog() == true ? 0 : 1);
            }
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e) {
            Logger.Exception(e.Exception, LOGGER_CATEGORY_ERROR);
            System.Diagnostics.Debugger.Break();
            // Unobserved task exceptions are raised off the UI thread, so the display is
            // marshalled to the dispatcher.
            Dispatcher.Invoke(() => {
                FatalErrorDisplay.Show(e.Exception);
            });
        }

        private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
            Logger.Exception(e.Exception, LOGGER_CATEGORY_ERROR);
            System.Diagnostics.Debugger.Break();
            FatalErrorDisplay.Show(e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            Logger.Exception((Exception)e.ExceptionObject, LOGGER_CATEGORY_ERROR);
            System.Diagnostics.Debugger.Break();
            FatalErrorDisplay.Show((Exception)e.ExceptionObject);
        }

        internal void SetTheme(string theme) {
            // Acrylic effects stay off in both themes.
            ThemeEffectsHelper.IsAcrylicEnabled = false;


            // Any value other than "Dark", null included, selects the light palette.
            if (theme == "Dark") {
                FluentPalette.LoadPreset(FluentPalette.ColorVariation.Dark);
                FluentPalette.Palette.InputOpacity = 1;
                FluentPalette.Palette.ReadOnlyOpacity = 1;
                // Hover colors equal the resting colors, so primary and marker elements do not
                // change on mouse-over.
                FluentPalette.Palette.PrimaryMouseOverColor = FluentPalette.Palette.PrimaryBackgroundColor;
                FluentPalette.Palette.MarkerMouseOverColor = FluentPalette.Palette.MarkerColor;

                // The accent colors are the same in both themes.
                FluentPalette.Palette.AccentColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF990000");
                FluentPalette.Palette.AccentFocusedColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFBB0000");
                FluentPalette.Palette.AccentMouseOverColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFCA0000");
                FluentPalette.Palette.AccentPressedColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF800000");
            } else {
                FluentPalette.LoadPreset(FluentPalette.ColorVariation.Light);
                FluentPalette.Palette.InputOpacity = 1;
                FluentPalette.Palette.ReadOnlyOpacity = 1;
                FluentPalette.Palette.PrimaryMouseOverColor = FluentPalette.Palette.PrimaryBackgroundColor;
                FluentPalette.Palette.MarkerMouseOverColor = FluentPalette.Palette.MarkerColor;

                FluentPalette.Palette.AccentColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF990000");
                FluentPalette.Palette.AccentFocusedColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFBB0000");
                FluentPalette.Palette.AccentMouseOverColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFCA0000");
                FluentPalette.Palette.AccentPressedColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF800000");
            }
            // Add throws for an existing key, so the old entry is removed first. Removing a
            // missing key is harmless.
            Resources.Remove("ThemeBackgroundColor");
            Resources.Add("ThemeBackgroundColor", FluentPalette.Palette.PrimaryBackgroundColor);
        }
    }
}
