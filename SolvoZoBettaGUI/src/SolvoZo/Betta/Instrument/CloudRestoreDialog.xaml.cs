/*
 * Lets the user choose one cloud backup of an instrument's settings, identified by serial number,
 * first by day and then by time. Backup timestamps are fetched a month at a time as the calendar's
 * displayed month changes, grouped by day in datesAndTimes, and days without backups are added to
 * the calendar's blackout dates. Confirming a time downloads the backup archive, extracts its
 * "settings.bin" entry to a new temporary file and closes with DialogResult true. The caller then
 * reads the path through GetFile and the chosen time through GetTime.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Telerik.Windows.Controls.Calendar;
using Telerik.Windows.Zip;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// CloudRestoreDialog.xaml interaction logic
    /// </summary>
    public partial class CloudRestoreDialog
    {
        private Core core;
        private string serialNumber;
        private string file;
        private DateTime time;

        /// <summary>
        /// Keys are midnight dates and values are the full backup timestamps on that day. For
        /// example, backups at 10:00 and 14:00 on day 5 of a month give one key with two entries.
        /// </summary>
        private Dictionary<DateTime, IList<DateTime>> datesAndTimes;
        /// <summary>
        /// Bound as the calendar's BlackoutDates in Window_Loaded, so days added later are blacked
        /// out as soon as they are added.
        /// </summary>
        private ObservableCollection<DateTime> disabledDates;

        public CloudRestoreDialog(Core core, string serialNumber)
        {
            this.InitializeComponent();

            this.core = core;
            this.serialNumber = serialNumber;

            datesAndTimes = new Dictionary<DateTime, IList<DateTime>>();
            disabledDates = new ObservableCollection<DateTime>();

            Title = Squid.Languages.Language.RestoreSettingsCloud;

            //set header icon
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(GUILibrary.Resources.ImageManager.GetPath("window")));
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            GUILibrary.Helper.GlassHelper.AllGlass(this);
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.calDate.SelectableDateStart = new DateTime(2010, 1, 1);
            this.calDate.DisplayDateStart = new DateTime(2010, 1, 1);
            this.calDate.SelectableDateEnd = DateTime.Now.Date;
            this.calDate.DisplayDateEnd = DateTime.Now.Date;
            this.calDate.BlackoutDates = this.disabledDates;

            // Called with nulls to load the month shown when the dialog opens; the handler reads
            // only calDate.DisplayDate, not its arguments.
            this.calDate_DisplayDateChanged(null, null);
        }

        private void calDate_DisplayDateChanged(object sender, CalendarDateChangedEventArgs e)
        {
            DateTime date = this.calDate.DisplayDate;

            // A month counts as loaded only if it already has at least one day with a backup; this
            // stops repeated fetching when the user pages back to it.
            if(this.datesAndTimes.Keys.Any(x => x.Year == date.Year && x.Month == date.Month))
            {
                return;
            }

            foreach (DateTime dt in this.core.ListCloudBackupSettings(this.serialNumber, date.Year, date.Month))
            {
                IList<DateTime> l;
                if(this.datesAndTimes.ContainsKey(dt.Date))
                {
                    l = this.datesAndTimes[dt.Date];
                } else
                {
                    l = new List<DateTime>();
                    this.datesAndTimes[dt.Date] = l;
                }

                l.Add(dt);
            }

            // Every day of the month without a key is blacked out. In a 31-day month with backups
            // only on day 5, the other 30 days are added.
            int inDaysInMonth = Localisation.LocalisationHelper.GetCurrentCulture().Calendar.GetDaysInMonth(date.Year, date.Month);
            for (int i = 1; i <= inDaysInMonth; i++)
            {
                DateTime datetimeDate = new DateTime(date.Year, date.Month, i);
                if (!this.datesAndTimes.ContainsKey(datetimeDate))
                {
                    this.disabledDates.Add(datetimeDate);
                }
            }
        }

        private void calDate_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Only a single added date is handled; the time list is bound to that day's list from
            // datesAndTimes.
            if (e.AddedItems.Count == 1)
            {
                DateTime dt = (DateTime)e.AddedItems[0];
                if (this.datesAndTimes.ContainsKey(dt.Date))
                {
                    this.lstTime.ItemsSource = this.datesAndTimes[dt.Date];
                    this.lstTime.IsEnabled = true;
                } else
                {
                    this.lstTime.ItemsSource = null;
                    this.lstTime.IsEnabled = false;
                }
            }
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Nothing happens until a time is chosen, so the dialog stays open.
            if (this.lstTime.SelectedItem == null)
            {
                return;
            }
            this.time = (DateTime)this.lstTime.SelectedItem;
            // Returns the path of the downloaded archive. It is opened as a zip, only its
            // "settings.bin" entry is copied into a fresh temporary file, and the archive file is
            // deleted once the zip is closed.
            string temp = this.core.GetCloudBackupSettings(this.serialNumber, this.time);

            using (ZipArchive z = new ZipArchive(File.OpenRead(temp), ZipArchiveMode.Read, false, Encoding.UTF8))
            {
                this.file = Path.GetTempFileName();
                using (Stream s = File.OpenWrite(this.file))
                {
                    using (ZipArchiveEntry entry = z.GetEntry("settings.bin"))
                    {
                        using (Stream es = entry.Open())
                        {
                            es.CopyTo(s);
                        }
                    }
                }
            }
            File.Delete(temp);

            DialogResult = true;

            this.Close();
        }

        /// <summary>
        /// Null unless Button_Click completed; the dialog never deletes this temporary file.
        /// </summary>
        public string GetFile()
        {
            return this.file;
        }

        /// <summary>
        /// Holds DateTime's default value until a time is confirmed.
        /// </summary>
        public DateTime GetTime()
        {
            return this.time;
        }

        /// <summary>
        /// Cancel sets DialogResult to false and leaves file and time unset.
        /// </summary>
        private void Button_Click_1(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;

            this.Close();
        }
    }
}
