/*
 * Exposes localised text as static read-only string properties, each of which looks its value up
 * by key through one shared resource manager. Every property passes `Get` a key literal identical
 * to its own name. `Get` forwards that key and the class-wide culture override to the manager. The
 * manager and the culture are static state shared by every caller, so setting `Culture` changes
 * what all later property reads return. Nothing is cached per string, and each read repeats the
 * lookup.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace SolvoZo.Goldfish.Languages
{
    public partial class Language
    {
        /// <summary>
        /// Holds the manager built on the first read of `ResourceManager` and reused afterwards. It
        /// is typed as the base `ResourceManager`, so `Get` relies only on the base `GetString`
        /// signature whatever subclass instance is stored here.
        /// </summary>
        private static ResourceManager resourceMan;
        /// <summary>
        /// Stays null until `Culture` is assigned, and `Get` passes it through unchanged. For the
        /// base `ResourceManager`, a null culture means the calling thread's current UI culture
        /// decides which translation is returned.
        /// </summary>
        private static CultureInfo resourceCulture;

        /// <summary>
        /// Marking the member as advanced can hide it from editor completion lists set to show only
        /// common members. It has no effect on behaviour at run time.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            // Callers should always go through this getter rather than the field, because the
            // field is null until the first read.
            get
            {
                // The null test makes creation lazy, so no manager exists until the first string
                // is requested or the property is read directly. After that, the same instance is
                // returned on every call.
                if (resourceMan == null)
                    resourceMan = new SolvoZo.Localisation.CustomResourceManager("SolvoZo.Goldfish.Languages.Language", typeof(Language).Assembly);
                // Returns the stored instance rather than the local result of the constructor, so
                // later reads observe the same object that the first read created.
                return resourceMan;
            }
        }

        /// <summary>
        /// Lets the application force one culture for every string in this class, independent of
        /// the thread's UI culture.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture
        {
            // Reading returns whatever was last assigned, or null if nothing was.
            get => resourceCulture;
            // The setter does no validation and raises no notification. Because the field is
            // static, a new value applies on every thread to every subsequent property read, while
            // strings already read stay in the old language. Assigning null returns to following
            // the thread's UI culture.
            set => resourceCulture = value;
        }

        /// <summary>
        /// This is the single funnel for all property reads. For example, reading `Above` while
        /// `Culture` is null calls `GetString("Above", null)`, so the text comes from the thread's
        /// UI culture. With `Culture` set to some culture X, the same read asks for X's resources
        /// first. The base `GetString` falls back through parent cultures to the neutral resources.
        /// It returns null when no resource set holds the key, so callers can receive null rather
        /// than the key text.
        /// </summary>
        private static string Get(string key) => ResourceManager.GetString(key, resourceCulture);

        /// <summary>
        /// Property names are exactly the resource keys. Because a C# identifier cannot start with
        /// a digit, a key beginning with a digit appears with a leading underscore in both the name
        /// and the literal. The literal is what gets looked up, and the literal here includes that
        /// underscore.
        /// </summary>
        public static string _11Octave => Get("_11Octave");
        public static string _13Octave => Get("_13Octave");
        /// <summary>
        /// Renaming a property leaves its key literal untouched, and the compiler cannot check the
        /// literal against the resource file. Keep the two in step, or the property silently looks
        /// up a key that does not exist.
        /// </summary>
        public static string _3D_OpenAfterSave => Get("_3D_OpenAfterSave");
        public static string _Maximum => Get("_Maximum");
        public static string _Recalculated => Get("_Recalculated");
        public static string Above => Get("Above");
        public static string AccessDenied => Get("AccessDenied");
        /// <summary>
        /// Numbered keys like this one and the next are separate resource entries. Each is looked
        /// up on its own, and nothing in this class joins them into one message.
        /// </summary>
        public static string AccessEngineMessage1 => Get("AccessEngineMessage1");
        public static string AccessEngineMessage2 => Get("AccessEngineMessage2");
        public static string AccountType => Get("AccountType");
        public static string AcousticFingerprintEditor => Get("AcousticFingerprintEditor");
        public static string AcousticFingerprintLibrary => Get("AcousticFingerprintLibrary");
        public static string ACOutSettings => Get("ACOutSettings");
        public static string ActionLevelHelp => Get("ActionLevelHelp");
        public static string ActionLevels => Get("ActionLevels");
        public static string Actions => Get("Actions");
        public static string Active => Get("Active");
        public static string AddCombineReport => Get("AddCombineReport");
        public static string AddCustomFeed => Get("AddCustomFeed");
        public static string AddEditPicture => Get("AddEditPicture");
        public static string AddExisting => Get("AddExisting");
        public static string AddFixedTime => Get("AddFixedTime");
        public static string AdditionalInformation => Get("AdditionalInformation");
        public static string AdditionalNotesHere => Get("AdditionalNotesHere");
        public static string AddMeasurementMessage => Get("AddMeasurementMessage");
        /// <summary>
        /// A property's spelling and casing are those of its key and are kept exactly. The base
        /// manager compares keys case-sensitively by default, so changing the case of a literal
        /// points the property at a different key.
        /// </summary>
        public static string AddNewLn => Get("AddNewLn");
        public static string AddPauseMessage => Get("AddPauseMessage");
        public static string AddPeakMessage => Get("AddPeakMessage");
        public static string AddPicture => Get("AddPicture");
        public static string AddSPLMaxMessage => Get("AddSPLMaxMessage");
        public static string AddToFavourites => Get("AddToFavourites");
        public static string AddValueFilter => Get("AddValueFilter");
        public static string AddWandPage => Get("AddWandPage");
        public static string AddXdBToAssumedLevel => Get("AddXdBToAssumedLevel");
        public static string AdjustSpeakerVolume => Get("AdjustSpeakerVolume");
        /// <summary>
        /// The number is part of the key literal rather than a parameter. Supporting another
        /// variant means adding both a resource entry and a property.
        /// </summary>
        public static string AdjustVolume100 => Get("AdjustVolume100");
        public static string AdjustVolume50 => Get("AdjustVolume50");
        public static string AdjustVolume75 => Get("AdjustVolume75");
        public static string AdjustVolumeTooHigh => Get("AdjustVolumeTooHigh");
        public static string AdjustWindowsVolume => Get("AdjustWindowsVolume");
        public static string AdjustWindowsVolume100 => Get("AdjustWindowsVolume100");
        public static string AdvancedSearch => Get("AdvancedSearch");
        public static string AdvancedSettings => Get("AdvancedSettings");
        public static string AdvancedView => Get("AdvancedView");
        public static string AFPDownloadReady => Get("AFPDownloadReady");
        public static string AFPFailed => Get("AFPFailed");
        public static string AFPImportReady => Get("AFPImportReady");
        public static string After => Get("After");
        public static string AllDefendersReport => Get("AllDefendersReport");
        public static string AllFrequencies => Get("AllFrequencies");
        public static string AllMarkers => Get("AllMarkers");
        public static string AllMeasurementsHeader => Get("AllMeasurementsHeader");
        public static string AllowAccessToComputer => Get("AllowAccessToComputer");
        public static string AllowRemoteAccess => Get("AllowRemoteAccess");
        public static string AllSettingsHaveDefaults => Get("AllSettingsHaveDefaults");
        public static string AlreadyConfigured => Get("AlreadyConfigured");
        public static string AnalysisMode => Get("AnalysisMode");
        public static string And => Get("And");
        public static string AnotherComputer => Get("AnotherComputer");
        public static string AnotherNoisetoolsDatabase => Get("AnotherNoisetoolsDatabase");
        public static string Any => Get("Any");
        public static string ApplyToSingleTimer => Get("ApplyToSingleTimer");
        public static string Approval => Get("Approval");
        public static string Approximately => Get("Approximately");
        /// <summary>
        /// As with the other numbered pairs, the two keys are fetched independently. If one entry
        /// is missing from a translation, only that property falls back or returns null.
        /// </summary>
        public static string ApproxTimeHistoryTooltip1 => Get("ApproxTimeHistoryTooltip1");
        public static string ApproxTimeHistoryTooltip2 => Get("ApproxTimeHistoryTooltip2");
        public static string APV => Get("APV");
        /// <summary>
        /// Suffixed keys are distinct entries with no fallback to the unsuffixed key. If `APV_dB`
        /// is missing, `Get` does not try `APV`.
        /// </summary>
        public static string APV_dB => Get("APV_dB");
        public static string ASChooseInstrument => Get("ASChooseInstrument");
        public static string ASDownloadDescription => Get("ASDownloadDescription");
        public static string AssumedLevel => Get("AssumedLevel");
        public static string AssumedLevel_dB => Get("AssumedLevel_dB");
        public static string AttachFile => Get("AttachFile");
        public static string AttachFileTooLarge => Get("AttachFileTooLarge");
        public static string AttachSelectedPicture => Get("AttachSelectedPicture");
        public static string Audio => Get("Audio");
        public static string AudioDiskSpaceWarning => Get("AudioDiskSpaceWarning");
        public static string AudioDuration => Get("AudioDuration");
        public static string AudioFlacConvertTask => Get("AudioFlacConvertTask");
        public static string AudioFlacConvertWarning => Get("AudioFlacConvertWarning");
        public static string AudioFolder => Get("AudioFolder");
        public static string AudioLocation => Get("AudioLocation");
        public static string AudioNetworkDriveWarning => Get("AudioNetworkDriveWarning");
        public static string AudioOutputDevice => Get("AudioOutputDevice");
        public static string AudioPathWarning => Get("AudioPathWarning");
        public static string AudioPlaybackNotSupported => Get("AudioPlaybackNotSupported");
        public static string AudioPostTriggerTime => Get("AudioPostTriggerTime");
        public static string AudioPreTriggerTime => Get("AudioPreTriggerTime");
        public static string AudioQuality => Get("AudioQuality");
        public static string AudioSettings => Get("AudioSettings");
        public static string AudioStorage => Get("AudioStorage");
        public static string AudioStorageConversionMessage => Get("AudioStorageConversionMessage");
        public static string AudioStorageRepair => Get("AudioStorageRepair");
        public static string AudioTriggers => Get("AudioTriggers");
        public static string AudioUpgradeWelcome => Get("AudioUpgradeWelcome");
        public static string Audit => Get("Audit");
        public static string AuditMeasurementNotFound => Get("AuditMeasurementNotFound");
        public static string AuditStore => Get("AuditStore");
        public static string AuditVerified => Get("AuditVerified");
        public static string AuditVerifiedValue => Get("AuditVerifiedValue");
        public static string AuditVerifyFailed => Get("AuditVerifyFailed");
        public static string AuditVerifyFailedValue => Get("AuditVerifyFailedValue");
        public static string AutoBrightnessHelp => Get("AutoBrightnessHelp");
        /// <summary>
        /// Each property is evaluated on every access, with no backing field. Code that binds to
        /// these properties must re-read them after `Culture` changes to pick up the new language.
        /// </summary>
        public static string AutoFillUsingVoiceTag => Get("AutoFillUsingVoiceTag");
        public static string Automatic => Get("Automatic");
        public static string AutomaticallyRecordAudio => Get("AutomaticallyRecordAudio");
        public static string AutomaticMarkerDescription => Get("AutomaticMarkerDescription");
        public static string AutomaticMeasurements => Get("AutomaticMeasurements");
        public static string AutoRepeat => Get("AutoRepeat");
        public static string AutoStart => Get("AutoStart");
        public static string AutoStop => Get("AutoStop");
        public static string AvailableDataTypes => Get("AvailableDataTypes");
        public static string AvailableSpace => Get("AvailableSpace");
        public static string AWeighted => Get("AWeighted");
        /// <summary>
        /// The suffix makes this a separate entry from `AWeighted`. Both are looked up
        /// independently, even if their texts differ only in punctuation.
        /// </summary>
        public static string AWeighted_dash => Get("AWeighted_dash");
        public static string AWeighting => Get("AWeighting");
        public static string BackErase => Get("BackErase");
        public static string BackEraseTime => Get("BackEraseTime");
        public static string BackupKeepTooltip => Get("BackupKeepTooltip");
        public static string BackupSettings => Get("BackupSettings");
        public static string BackupTempTooltip => Get("BackupTempTooltip");
        public static string BackupToCloud => Get("BackupToCloud");
        public static string Band => Get("Band");
        public static string Bars => Get("Bars");
        public static string Basic => Get("Basic");
        public static string BasicSettings => Get("BasicSettings");
        public static string BasicValues => Get("BasicValues");
        public static string Battery => Get("Battery");
        public static string BatteryStatus => Get("BatteryStatus");
        public static string Before => Get("Before");
        public static string Below => Get("Below");
        public static string BigNumber => Get("BigNumber");
        public static string Blank => Get("Blank");
        public static string BluetoothIntegratorInfo => Get("BluetoothIntegratorInfo");
        public static string Broadband => Get("Broadband");
        public static string BrowseForPicture => Get("BrowseForPicture");
        public static string BrowseOnlineAcousticFingerprintLibrary => Get("BrowseOnlineAcousticFingerprintLibrary");
        public static string Building => Get("Building");
        /// <summary>
        /// Short keys follow the same rule as long ones: the literal is looked up verbatim.
        /// </summary>
        public static string CA => Get("CA");
        public static string Calculation => Get("Calculation");
        public static string CalculationOptions => Get("CalculationOptions");
        public static string Calibrated => Get("Calibrated");
        public static string CalibrationAfter => Get("CalibrationAfter");
        public static string CalibrationBefore => Get("CalibrationBefore");
        public static string CalibrationDetails => Get("CalibrationDetails");
        public static string CalibrationExpectedMessage => Get("CalibrationExpectedMessage");
        public static string CalibrationInformation => Get("CalibrationInformation");
        public static string CalibrationInProgress => Get("CalibrationInProgress");
        public static string CalibrationLevel => Get("CalibrationLevel");
        public static string CalibrationReminder1 => Get("CalibrationReminder1");
        public static string CalibrationReminder2 => Get("CalibrationReminder2");
        public static string CalibrationSuccessful => Get("CalibrationSuccessful");
        public static string CannotFindPlaceFromLocation => Get("CannotFindPlaceFromLocation");
        public static string CantConnectToInternet => Get("CantConnectToInternet");
        public static string Change => Get("Change");
        public static string ChangeAfterRestart => Get("ChangeAfterRestart");
        public static string ChangeAudioLocation => Get("ChangeAudioLocation");
        public static string ChangeDataTypes => Get("ChangeDataTypes");
        public static string ChangeLiveDataTypes => Get("ChangeLiveDataTypes");
        public static string ChangePerson => Get("ChangePerson");
        public static string ChangePicture => Get("ChangePicture");
        public static string ChangePlace => Get("ChangePlace");
        public static string ChangeProject => Get("ChangeProject");
        public static string ChangeSummaryView => Get("ChangeSummaryView");
        public static string ChangeTime => Get("ChangeTime");
        public static string ChangeTimeHistoryView => Get("ChangeTimeHistoryView");
        public static string ChangeTimeNote => Get("ChangeTimeNote");
        public static string ChangeTimes => Get("ChangeTimes");
        public static string CheckAuditStore => Get("CheckAuditStore");
        public static string Checking => Get("Checking");
        public static string CheckInstrumentClock => Get("CheckInstrumentClock");
        public static string ChooseDataandCalculation => Get("ChooseDataandCalculation");
        public static string ChooseLowerColourLevel => Get("ChooseLowerColourLevel");
        public static string ChooseUpperColourLevel => Get("ChooseUpperColourLevel");
        /// <summary>
        /// Properties are mostly in alphabetical order of key, but the order has no effect on
        /// lookup. New properties can go anywhere, although keeping the order makes duplicates
        /// easier to spot, and a duplicate property name will not compile.
        /// </summary>
        public static string RenriTecNoiseTools => Get("RenriTecNoiseTools");
        public static string Clear => Get("Clear");
        public static string ClearAll => Get("ClearAll");
        public static string ClearAllReportsWarning => Get("ClearAllReportsWarning");
        public static string ClearAudio => Get("ClearAudio");
        public static string ClearCache => Get("ClearCache");
        public static string ClearingMemory => Get("ClearingMemory");
        public static string ClearMemory => Get("ClearMemory");
        public static string ClearMemoryPrompt => Get("ClearMemoryPrompt");
        public static string ClearUnused => Get("ClearUnused");
        public static string ClickToChangeData => Get("ClickToChangeData");
        public static string ClickToConfigure => Get("ClickToConfigure");
        public static string ClickToEnlarge => Get("ClickToEnlarge");
        /// <summary>
        /// The trailing underscore belongs to the key. Dropping it from the literal while keeping
        /// the property name would look up a different entry.
        /// </summary>
        public static string ClickToLoad_ => Get("ClickToLoad_");
        public static string ClickToSelectTimeHistory => Get("ClickToSelectTimeHistory");
        public static string ClockChangedMessage => Get("ClockChangedMessage");
        public static string CloseAllTabs => Get("CloseAllTabs");
        public static string ClosePreview => Get("ClosePreview");
        public static string CloudAccount => Get("CloudAccount");
        public static string CloudAccountNotActive => Get("CloudAccountNotActive");
        public static string CloudBackupDescription => Get("CloudBackupDescription");
        public static string CloudCommunication => Get("CloudCommunication");
        public static string CloudConnectionType => Get("CloudConnectionType");
        public static string CloudLogin => Get("CloudLogin");
        public static string CloudLoginOrRegister => Get("CloudLoginOrRegister");
        public static string CloudLoginRegister => Get("CloudLoginRegister");
        public static string CloudLoginRegisterFailed => Get("CloudLoginRegisterFailed");
        public static string CloudPasswordReset => Get("CloudPasswordReset");
        public static string CloudRegister => Get("CloudRegister");
        public static string CloudShareLinkDescription => Get("CloudShareLinkDescription");
        /// <summary>
        /// Every property hits the shared manager on each access. Reading the same string in a
        /// tight loop repeats the resource lookup each time, unless the caller stores the result in
        /// a local.
        /// </summary>
        public static string CloudShareLinkExpiry => Get("CloudShareLinkExpiry");
        public static string CloudSyncDisabled => Get("CloudSyncDisabled");
        public static string CollapseAll => Get("CollapseAll");
        public static string CombinedReport => Get("CombinedReport");
        public static string CombinePopOutWindows => Get("CombinePopOutWindows");
        public static string CombineRules => Get("CombineRules");
        public static string CombineSimilarMarkers => Get("CombineSimilarMarkers");
        public static string CommonTasks => Get("CommonTasks");
        public static string Communications => Get("Communications");
        public static string Compare => Get("Compare");
        public static string CompareAll => Get("CompareAll");
        public static string CompareAllDescription => Get("CompareAllDescription");
        public static string CompareDifference => Get("CompareDifference");
        public static string CompareDifferenceRL => Get("CompareDifferenceRL");
        public static string CompareSpectrumSelection => Get("CompareSpectrumSelection");
        public static string CompareTHSelection => Get("CompareTHSelection");
        public static string CompareTwo => Get("CompareTwo");
        public static string CompareTwoDescription => Get("CompareTwoDescription");
        public static string Comparison => Get("Comparison");
        public static string ComparisonReport => Get("ComparisonReport");
        public static string ComparisonType => Get("ComparisonType");
        public static string Compressed => Get("Compressed");
        public static string Computer => Get("Computer");
        public static string ComputerName => Get("ComputerName");
        public static string ConfigureCoverPage => Get("ConfigureCoverPage");
        public static string ConfigureEmailTwitter => Get("ConfigureEmailTwitter");
        public static string ConfigureInstrument => Get("ConfigureInstrument");
        public static string ConfigureNotifications => Get("ConfigureNotifications");
        public static string ConfigureOutdoorKit => Get("ConfigureOutdoorKit");
        public static string Confirm => Get("Confirm");
        public static string ConfirmPassword => Get("ConfirmPassword");
        public static string ConnectedTo => Get("ConnectedTo");
        public static string ConnectInstrumentHint => Get("ConnectInstrumentHint");
        /// <summary>
        /// These properties only expose text. Any placeholders a translation contains are filled by
        /// the calling code, not here.
        /// </summary>
        public static string ConnectionClosed => Get("ConnectionClosed");
        public static string ConnectionCloud => Get("ConnectionCloud");
        public static string ConnectionDirect => Get("ConnectionDirect");
        /// <summary>
        /// Underscore-separated suffixes, here and on the next line, mark distinct keys that share
        /// a prefix. There is no pattern matching or grouping by prefix, only exact lookups.
        /// </summary>
        public static string PasswordDisallowed_Banned => Get("PasswordDisallowed_Banned");
        /// <summary>
        /// Like every property above, this returns whatever the manager yields for its exact key
        /// under the current `Culture` setting. A null result is possible when no resource set
        /// defines the key.
        /// </summary>
        public static string PasswordDisallowed_Pwned => Get("PasswordDisallowed_Pwned");
    }
}
