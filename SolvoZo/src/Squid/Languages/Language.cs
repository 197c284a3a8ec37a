/*
 * Exposes the program's localised texts as static string properties, each reading one entry from
 * the embedded resources under its own name. ResourceManager builds one resource manager on first
 * use and keeps it in a static field. Every property goes through Get, which passes the key and
 * the current value of Culture to GetString. Apart from the manager nothing is cached, so each
 * property read is a fresh lookup and a change to Culture takes effect on the next read. The
 * manager and culture here are separate static fields from those of the Goldfish Language class,
 * so each class's Culture is set on its own.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace SolvoZo.Squid.Languages
{
    /// <summary>
    /// The program's own texts (Language.resx beside this file). StringManager looks here first
    /// and then in the shared Goldfish texts. Each property name is its own key.
    /// </summary>
    public class Language
    {
        /// <summary>
        /// Assigned only inside the ResourceManager getter and reused for every lookup after that.
        /// Two threads reaching the getter at once before it is set can each build a manager. The
        /// last assignment wins, and since both are built with the same base name and assembly,
        /// their lookups agree.
        /// </summary>
        private static ResourceManager resourceMan;
        /// <summary>
        /// Read by Get on every lookup and written only by the Culture setter, so a change applies
        /// to the whole process and to all properties of this class, not to one window or thread.
        /// It does not change the culture held by the Goldfish Language class, so switching both
        /// sets of texts needs both Culture properties set.
        /// </summary>
        private static CultureInfo resourceCulture;

        /// <summary>
        /// The Advanced browsable state asks editors that honour this attribute to hide the member
        /// from default code completion; it has no effect at run time.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                // The base name has to match the embedded resource name in this assembly exactly.
                // If the resource files are renamed or moved without changing this string, every
                // property below fails to find its text.
                if (resourceMan == null)
                    resourceMan = new SolvoZo.Localisation.CustomResourceManager("SolvoZo.Squid.Languages.Language", typeof(Language).Assembly);
                return resourceMan;
            }
        }

        /// <summary>
        /// Null until set: lookups then follow the current UI culture of the calling thread.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture
        {
            get => resourceCulture;
            // Accepts null, which brings back per-thread lookup, and makes no check that resources
            // exist for the culture given. Texts already read keep their old language, so views
            // must read the properties again to show the new one.
            set => resourceCulture = value;
        }

        /// <summary>
        /// Passes resourceCulture as it stands at the moment of the call, so every property read is
        /// a separate lookup. For a standard ResourceManager, a key absent from all resource sets
        /// gives null rather than an exception. A culture lacking the key falls back through its
        /// parent cultures to the neutral texts.
        /// </summary>
        private static string Get(string key) => ResourceManager.GetString(key, resourceCulture);

        /// <summary>
        /// Each property passes its own name as the key, written out as a string. Renaming only the
        /// property or only the resource entry still compiles but breaks the link between them. The
        /// leading underscore in _10Minutes is part of the key and must appear in the resource
        /// files too.
        /// </summary>
        public static string _10Minutes => Get("_10Minutes");
        public static string About => Get("About");
        public static string Acquiring2D => Get("Acquiring2D");
        public static string Acquiring3D => Get("Acquiring3D");
        public static string AcquiringFix => Get("AcquiringFix");
        public static string Add => Get("Add");
        public static string AddMarker => Get("AddMarker");
        public static string AddToInstrument => Get("AddToInstrument");
        public static string AdjustMarkerTime => Get("AdjustMarkerTime");
        public static string Advanced => Get("Advanced");
        public static string Alarms => Get("Alarms");
        public static string All => Get("All");
        public static string Annotations => Get("Annotations");
        public static string AxisScalingMode => Get("AxisScalingMode");
        public static string CalendarsEditDay => Get("CalendarsEditDay");
        public static string CalendarsErrorFullDay => Get("CalendarsErrorFullDay");
        public static string CalendarsErrorRange => Get("CalendarsErrorRange");
        public static string CalendarSettings => Get("CalendarSettings");
        public static string Calibration => Get("Calibration");
        public static string Calibrations => Get("Calibrations");
        public static string Cancel => Get("Cancel");
        public static string Cancelling => Get("Cancelling");
        public static string Category => Get("Category");
        public static string Centre => Get("Centre");
        public static string CheckingForDuplicates => Get("CheckingForDuplicates");
        public static string ChooseColumns => Get("ChooseColumns");
        public static string ChooseColumnsDescription => Get("ChooseColumnsDescription");
        public static string ClockBack => Get("ClockBack");
        public static string ClockForward => Get("ClockForward");
        public static string ColumnSeparator => Get("ColumnSeparator");
        public static string CommunicationError => Get("CommunicationError");
        public static string CommunicationErrorAdvice => Get("CommunicationErrorAdvice");
        /// <summary>
        /// The four compass keys are separate entries, each looked up on its own; nothing here ties
        /// them together as a set.
        /// </summary>
        public static string CompassE => Get("CompassE");
        public static string CompassN => Get("CompassN");
        public static string CompassS => Get("CompassS");
        public static string CompassW => Get("CompassW");
        public static string Complete => Get("Complete");
        public static string Connect => Get("Connect");
        public static string CoreError => Get("CoreError");
        public static string CreateEvent => Get("CreateEvent");
        public static string CreateMarkerFromAudio => Get("CreateMarkerFromAudio");
        public static string CreateReport => Get("CreateReport");
        public static string CurrentPage => Get("CurrentPage");
        public static string CustomColour => Get("CustomColour");
        public static string Date => Get("Date");
        public static string Day => Get("Day");
        /// <summary>
        /// The key is matched as written, so the resource entries must keep the lower-case d in dB.
        /// </summary>
        public static string dB => Get("dB");
        public static string Delete => Get("Delete");
        public static string Description => Get("Description");
        public static string DetailedInformation => Get("DetailedInformation");
        public static string Download => Get("Download");
        public static string Downloads => Get("Downloads");
        public static string Duration => Get("Duration");
        public static string Email => Get("Email");
        public static string EndDate => Get("EndDate");
        public static string EndTime => Get("EndTime");
        public static string EnterMarkerDescription => Get("EnterMarkerDescription");
        public static string Error => Get("Error");
        public static string ErrorReport => Get("ErrorReport");
        /// <summary>
        /// ErrorReportMessage1 and ErrorReportMessage3 are independent entries. This class does not
        /// join them, so any order or pairing is up to the caller.
        /// </summary>
        public static string ErrorReportMessage1 => Get("ErrorReportMessage1");
        public static string ErrorReportMessage3 => Get("ErrorReportMessage3");
        public static string Evening => Get("Evening");
        public static string Exit => Get("Exit");
        public static string Export => Get("Export");
        public static string ExportFile => Get("ExportFile");
        public static string ExportFilter => Get("ExportFilter");
        public static string ExportToCSV => Get("ExportToCSV");
        public static string ExtraX => Get("ExtraX");
        public static string FatalError => Get("FatalError");
        public static string File => Get("File");
        public static string FileNotFoundError => Get("FileNotFoundError");
        public static string FileNotFoundErrorAdvice => Get("FileNotFoundErrorAdvice");
        public static string FirstAlertAt => Get("FirstAlertAt");
        public static string FirstPage => Get("FirstPage");
        public static string GenerateReport => Get("GenerateReport");
        public static string GotoFreqView => Get("GotoFreqView");
        public static string GotoTime => Get("GotoTime");
        public static string Grid => Get("Grid");
        public static string Height => Get("Height");
        public static string Help => Get("Help");
        public static string Hour => Get("Hour");
        public static string HourAbridged => Get("HourAbridged");
        public static string Hours => Get("Hours");
        public static string Import => Get("Import");
        public static string ImportFile => Get("ImportFile");
        public static string ImportFormatError => Get("ImportFormatError");
        /// <summary>
        /// If a text such as this holds format placeholders, the caller fills them. Each culture's
        /// text must then use the same placeholders as the neutral text, or the formatting call
        /// fails.
        /// </summary>
        public static string ImportSomeRecordsFailed => Get("ImportSomeRecordsFailed");
        public static string IncludeValues => Get("IncludeValues");
        public static string Instrument => Get("Instrument");
        public static string InvalidData => Get("InvalidData");
        public static string Label => Get("Label");
        public static string LAeq => Get("LAeq");
        public static string LASdB => Get("LASdB");
        public static string LastPage => Get("LastPage");
        public static string Level => Get("Level");
        /// <summary>
        /// Level_dB is a separate key from Level, so each needs its own translation in every
        /// culture.
        /// </summary>
        public static string Level_dB => Get("Level_dB");
        public static string Loading => Get("Loading");
        public static string LoadSettings => Get("LoadSettings");
        public static string Location => Get("Location");
        public static string Mark => Get("Mark");
        public static string MarkersList => Get("MarkersList");
        public static string MarkerType => Get("MarkerType");
        public static string MaximumLevel => Get("MaximumLevel");
        public static string Measurement => Get("Measurement");
        public static string MinimumDuration => Get("MinimumDuration");
        public static string MinimumLevel => Get("MinimumLevel");
        public static string Minute => Get("Minute");
        public static string Minutes => Get("Minutes");
        public static string MultipleColumns => Get("MultipleColumns");
        public static string Name => Get("Name");
        public static string Next => Get("Next");
        public static string NextPage => Get("NextPage");
        public static string Night => Get("Night");
        public static string NoColumnHeadersWereSelected => Get("NoColumnHeadersWereSelected");
        public static string NoiseHubStatusReport => Get("NoiseHubStatusReport");
        public static string None => Get("None");
        public static string Notes => Get("Notes");
        public static string NotMeasuring => Get("NotMeasuring");
        public static string Of => Get("Of");
        public static string OK => Get("OK");
        public static string Open => Get("Open");
        public static string OpenFile => Get("OpenFile");
        public static string OrCreateNewMarkerType => Get("OrCreateNewMarkerType");
        public static string Other => Get("Other");
        public static string Overload => Get("Overload");
        /// <summary>
        /// OverloadOL is looked up separately from Overload, so changing the text of one leaves the
        /// other as it was.
        /// </summary>
        public static string OverloadOL => Get("OverloadOL");
        public static string PageSetup => Get("PageSetup");
        public static string Password => Get("Password");
        public static string Period => Get("Period");
        public static string PleaseSelect7Days => Get("PleaseSelect7Days");
        public static string Preview => Get("Preview");
        public static string Previous => Get("Previous");
        public static string PreviousPage => Get("PreviousPage");
        public static string Print => Get("Print");
        public static string RecordEvent => Get("RecordEvent");
        public static string RemoveMarker => Get("RemoveMarker");
        public static string RepeatEveryPercent => Get("RepeatEveryPercent");
        public static string RepeatTimer => Get("RepeatTimer");
        public static string Report => Get("Report");
        public static string RestoreSettingsCloud => Get("RestoreSettingsCloud");
        public static string Save => Get("Save");
        public static string SaveAs => Get("SaveAs");
        public static string SaveImage => Get("SaveImage");
        public static string SaveImageFilter => Get("SaveImageFilter");
        public static string SaveSettings => Get("SaveSettings");
        public static string Schedules => Get("Schedules");
        public static string SelectExistingMarker => Get("SelectExistingMarker");
        public static string SerialNumber => Get("SerialNumber");
        public static string ShowAudioMarkers => Get("ShowAudioMarkers");
        public static string ShowAxisGrid => Get("ShowAxisGrid");
        public static string ShowEventMarkers => Get("ShowEventMarkers");
        public static string ShowFlightMarkers => Get("ShowFlightMarkers");
        public static string ShowTriggerMarkers => Get("ShowTriggerMarkers");
        public static string ShowUserMarkers => Get("ShowUserMarkers");
        public static string SingleMeasurement => Get("SingleMeasurement");
        public static string Skip => Get("Skip");
        public static string SkipFirstRow => Get("SkipFirstRow");
        public static string Slots => Get("Slots");
        public static string SpecialTemplates => Get("SpecialTemplates");
        public static string SpecialX => Get("SpecialX");
        public static string StartDate => Get("StartDate");
        public static string StartTime => Get("StartTime");
        public static string Status => Get("Status");
        public static string StoringMeasurements => Get("StoringMeasurements");
        public static string Strips => Get("Strips");
        public static string SystemErrors => Get("SystemErrors");
        public static string TaskAcousticFingerprintLibrary => Get("TaskAcousticFingerprintLibrary");
        public static string TemplateDoseMenuDescription => Get("TemplateDoseMenuDescription");
        public static string TemplateDoseMenuTitle => Get("TemplateDoseMenuTitle");
        public static string TemplateStandardMenuDescription => Get("TemplateStandardMenuDescription");
        public static string TemplateStandardMenuTitle => Get("TemplateStandardMenuTitle");
        public static string Threshold => Get("Threshold");
        /// <summary>
        /// Threshold1, Threshold2 and Threshold3 are keys of their own, distinct from Threshold.
        /// The number in each name is part of its key.
        /// </summary>
        public static string Threshold1 => Get("Threshold1");
        public static string Threshold2 => Get("Threshold2");
        public static string Threshold3 => Get("Threshold3");
        public static string Time => Get("Time");
        /// <summary>
        /// Time_ with its trailing underscore is a different key from Time and needs its own entry
        /// in every culture.
        /// </summary>
        public static string Time_ => Get("Time_");
        public static string To => Get("To");
        public static string TotalPages => Get("TotalPages");
        public static string ToTime => Get("ToTime");
        public static string TriggerActionsInfo => Get("TriggerActionsInfo");
        public static string UnauthorisedAccessError => Get("UnauthorisedAccessError");
        public static string UnauthorisedAccessErrorAdvice => Get("UnauthorisedAccessErrorAdvice");
        public static string UnknownError => Get("UnknownError");
        public static string UnknownErrorDescription => Get("UnknownErrorDescription");
        public static string Value => Get("Value");
        public static string ViewSettings => Get("ViewSettings");
        public static string Week => Get("Week");
        public static string Weekday => Get("Weekday");
        public static string Weekend => Get("Weekend");
        public static string WeeklyTemplates => Get("WeeklyTemplates");
        public static string Width => Get("Width");
        public static string YAxisSettings => Get("YAxisSettings");
        public static string Zoom => Get("Zoom");
        public static string ZoomAll => Get("ZoomAll");
        /// <summary>
        /// Adding a text means adding both a property that passes its own name and a matching entry
        /// in the neutral resources. Cultures without that entry then fall back to the neutral text
        /// when the resource manager resolves parent cultures that way.
        /// </summary>
        public static string ZoomPrevious => Get("ZoomPrevious");
    }
}
