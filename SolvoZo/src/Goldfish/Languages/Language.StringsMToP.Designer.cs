namespace SolvoZo.Goldfish.Languages {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Language {
        
        public static string Min {
            get {
                return ResourceManager.GetString("Min", resourceCulture);
            }
        }
        
        public static string Minimal {
            get {
                return ResourceManager.GetString("Minimal", resourceCulture);
            }
        }
        
        public static string Minimum {
            get {
                return ResourceManager.GetString("Minimum", resourceCulture);
            }
        }
        
        public static string Miscellaneous {
            get {
                return ResourceManager.GetString("Miscellaneous", resourceCulture);
            }
        }
        
        public static string Monitor {
            get {
                return ResourceManager.GetString("Monitor", resourceCulture);
            }
        }
        
        public static string MouseDataPanningMode {
            get {
                return ResourceManager.GetString("MouseDataPanningMode", resourceCulture);
            }
        }
        
        public static string MousePanningMode {
            get {
                return ResourceManager.GetString("MousePanningMode", resourceCulture);
            }
        }
        
        public static string MouseRotationMode {
            get {
                return ResourceManager.GetString("MouseRotationMode", resourceCulture);
            }
        }
        
        public static string MouseSelectionMode {
            get {
                return ResourceManager.GetString("MouseSelectionMode", resourceCulture);
            }
        }
        
        public static string MoveAudioPopup {
            get {
                return ResourceManager.GetString("MoveAudioPopup", resourceCulture);
            }
        }
        
        public static string MoveRename {
            get {
                return ResourceManager.GetString("MoveRename", resourceCulture);
            }
        }
        
        public static string MoveToX {
            get {
                return ResourceManager.GetString("MoveToX", resourceCulture);
            }
        }
        
        public static string MovingAudioFiles {
            get {
                return ResourceManager.GetString("MovingAudioFiles", resourceCulture);
            }
        }
        
        public static string MovingAverage {
            get {
                return ResourceManager.GetString("MovingAverage", resourceCulture);
            }
        }
        
        public static string MTPFile {
            get {
                return ResourceManager.GetString("MTPFile", resourceCulture);
            }
        }
        
        public static string MTPFileCannotBeImported {
            get {
                return ResourceManager.GetString("MTPFileCannotBeImported", resourceCulture);
            }
        }
        
        public static string MTPFileCannotBeImported_Password {
            get {
                return ResourceManager.GetString("MTPFileCannotBeImported_Password", resourceCulture);
            }
        }
        
        public static string MtpFileFilter {
            get {
                return ResourceManager.GetString("MtpFileFilter", resourceCulture);
            }
        }
        
        public static string MtpOpenFailedImport {
            get {
                return ResourceManager.GetString("MtpOpenFailedImport", resourceCulture);
            }
        }
        
        public static string MultipleFiles {
            get {
                return ResourceManager.GetString("MultipleFiles", resourceCulture);
            }
        }
        
        public static string Name_Notes {
            get {
                return ResourceManager.GetString("Name_Notes", resourceCulture);
            }
        }
        
        public static string Never {
            get {
                return ResourceManager.GetString("Never", resourceCulture);
            }
        }
        
        public static string NEW_ {
            get {
                return ResourceManager.GetString("NEW_", resourceCulture);
            }
        }
        
        public static string NewEventRule {
            get {
                return ResourceManager.GetString("NewEventRule", resourceCulture);
            }
        }
        
        public static string NewEventRuleTooltip {
            get {
                return ResourceManager.GetString("NewEventRuleTooltip", resourceCulture);
            }
        }
        
        public static string NewInstrumentWizard {
            get {
                return ResourceManager.GetString("NewInstrumentWizard", resourceCulture);
            }
        }
        
        public static string NewLevelRule {
            get {
                return ResourceManager.GetString("NewLevelRule", resourceCulture);
            }
        }
        
        public static string NewLevelRuleTooltip {
            get {
                return ResourceManager.GetString("NewLevelRuleTooltip", resourceCulture);
            }
        }
        
        public static string NewPageLayout {
            get {
                return ResourceManager.GetString("NewPageLayout", resourceCulture);
            }
        }
        
        public static string NewRule {
            get {
                return ResourceManager.GetString("NewRule", resourceCulture);
            }
        }
        
        public static string NewTemplate {
            get {
                return ResourceManager.GetString("NewTemplate", resourceCulture);
            }
        }
        
        public static string NewTimeLocal {
            get {
                return ResourceManager.GetString("NewTimeLocal", resourceCulture);
            }
        }
        
        public static string NewToneRule {
            get {
                return ResourceManager.GetString("NewToneRule", resourceCulture);
            }
        }
        
        public static string NewToneRuleTooltip {
            get {
                return ResourceManager.GetString("NewToneRuleTooltip", resourceCulture);
            }
        }
        
        public static string NextSnippet {
            get {
                return ResourceManager.GetString("NextSnippet", resourceCulture);
            }
        }
        
        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        public static string NoAudioOutput {
            get {
                return ResourceManager.GetString("NoAudioOutput", resourceCulture);
            }
        }
        
        public static string NoCalibrationFound {
            get {
                return ResourceManager.GetString("NoCalibrationFound", resourceCulture);
            }
        }
        
        public static string NoDatabasesEnabled {
            get {
                return ResourceManager.GetString("NoDatabasesEnabled", resourceCulture);
            }
        }
        
        public static string NoDataImported {
            get {
                return ResourceManager.GetString("NoDataImported", resourceCulture);
            }
        }
        
        public static string NoDeafDefierDatabasesFound {
            get {
                return ResourceManager.GetString("NoDeafDefierDatabasesFound", resourceCulture);
            }
        }
        
        public static string NoInstrumentConnected {
            get {
                return ResourceManager.GetString("NoInstrumentConnected", resourceCulture);
            }
        }
        
        public static string NoInstrumentsConnected {
            get {
                return ResourceManager.GetString("NoInstrumentsConnected", resourceCulture);
            }
        }
        
        public static string NoInstrumentsFound {
            get {
                return ResourceManager.GetString("NoInstrumentsFound", resourceCulture);
            }
        }
        
        public static string NoInstrumentsToDownload {
            get {
                return ResourceManager.GetString("NoInstrumentsToDownload", resourceCulture);
            }
        }
        
        public static string NoiseAtWork_Description {
            get {
                return ResourceManager.GetString("NoiseAtWork_Description", resourceCulture);
            }
        }
        
        public static string NoiseAtWork_Name {
            get {
                return ResourceManager.GetString("NoiseAtWork_Name", resourceCulture);
            }
        }
        
        public static string NoiseAtWorkDose {
            get {
                return ResourceManager.GetString("NoiseAtWorkDose", resourceCulture);
            }
        }
        
        public static string NoiseAtWorkDose_Description {
            get {
                return ResourceManager.GetString("NoiseAtWorkDose_Description", resourceCulture);
            }
        }
        
        public static string NoiseAtWorkDose_Name {
            get {
                return ResourceManager.GetString("NoiseAtWorkDose_Name", resourceCulture);
            }
        }
        
        public static string NoiseAtWorkEU {
            get {
                return ResourceManager.GetString("NoiseAtWorkEU", resourceCulture);
            }
        }
        
        public static string NoiseAtWorkUK {
            get {
                return ResourceManager.GetString("NoiseAtWorkUK", resourceCulture);
            }
        }
        
        public static string NoiseNuisance {
            get {
                return ResourceManager.GetString("NoiseNuisance", resourceCulture);
            }
        }
        
        public static string NoiseNuisance_Description {
            get {
                return ResourceManager.GetString("NoiseNuisance_Description", resourceCulture);
            }
        }
        
        public static string NoiseNuisance_Name {
            get {
                return ResourceManager.GetString("NoiseNuisance_Name", resourceCulture);
            }
        }
        
        public static string NoiseNuisanceReport {
            get {
                return ResourceManager.GetString("NoiseNuisanceReport", resourceCulture);
            }
        }
        
        public static string NoiseNuisanceSettings {
            get {
                return ResourceManager.GetString("NoiseNuisanceSettings", resourceCulture);
            }
        }
        
        public static string NoiseTools {
            get {
                return ResourceManager.GetString("NoiseTools", resourceCulture);
            }
        }
        
        public static string NoiseToolsCloudLinked {
            get {
                return ResourceManager.GetString("NoiseToolsCloudLinked", resourceCulture);
            }
        }
        
        public static string NoiseToolsCloudNotLinked {
            get {
                return ResourceManager.GetString("NoiseToolsCloudNotLinked", resourceCulture);
            }
        }
        
        public static string NoisetoolsFromAnotherComputer {
            get {
                return ResourceManager.GetString("NoisetoolsFromAnotherComputer", resourceCulture);
            }
        }
        
        public static string NoiseToolsLanguage {
            get {
                return ResourceManager.GetString("NoiseToolsLanguage", resourceCulture);
            }
        }
        
        public static string NoiseToolsLanguageDescription {
            get {
                return ResourceManager.GetString("NoiseToolsLanguageDescription", resourceCulture);
            }
        }
        
        public static string NoItemsMatchFilter {
            get {
                return ResourceManager.GetString("NoItemsMatchFilter", resourceCulture);
            }
        }
        
        public static string NoLiveDataAvailable {
            get {
                return ResourceManager.GetString("NoLiveDataAvailable", resourceCulture);
            }
        }
        
        public static string NoMarkersAvailable {
            get {
                return ResourceManager.GetString("NoMarkersAvailable", resourceCulture);
            }
        }
        
        public static string NoOfMeasurements {
            get {
                return ResourceManager.GetString("NoOfMeasurements", resourceCulture);
            }
        }
        
        public static string NoPicturesFound {
            get {
                return ResourceManager.GetString("NoPicturesFound", resourceCulture);
            }
        }
        
        public static string NoPicturesFoundDetail {
            get {
                return ResourceManager.GetString("NoPicturesFoundDetail", resourceCulture);
            }
        }
        
        public static string NoPreviewAvailable {
            get {
                return ResourceManager.GetString("NoPreviewAvailable", resourceCulture);
            }
        }
        
        public static string Normal {
            get {
                return ResourceManager.GetString("Normal", resourceCulture);
            }
        }
        
        public static string NoRulesError {
            get {
                return ResourceManager.GetString("NoRulesError", resourceCulture);
            }
        }
        
        public static string NoSpeechDetected {
            get {
                return ResourceManager.GetString("NoSpeechDetected", resourceCulture);
            }
        }
        
        public static string NoSubscription {
            get {
                return ResourceManager.GetString("NoSubscription", resourceCulture);
            }
        }
        
        public static string NoSuitableDefenders {
            get {
                return ResourceManager.GetString("NoSuitableDefenders", resourceCulture);
            }
        }
        
        public static string NotApplicable {
            get {
                return ResourceManager.GetString("NotApplicable", resourceCulture);
            }
        }
        
        public static string NotConnectedNetwork {
            get {
                return ResourceManager.GetString("NotConnectedNetwork", resourceCulture);
            }
        }
        
        public static string NoTemplatesInLibraryError {
            get {
                return ResourceManager.GetString("NoTemplatesInLibraryError", resourceCulture);
            }
        }
        
        public static string NoThresholdAbridged {
            get {
                return ResourceManager.GetString("NoThresholdAbridged", resourceCulture);
            }
        }
        
        public static string NotRecommendedRemote {
            get {
                return ResourceManager.GetString("NotRecommendedRemote", resourceCulture);
            }
        }
        
        public static string NoUpdatesForInstrument {
            get {
                return ResourceManager.GetString("NoUpdatesForInstrument", resourceCulture);
            }
        }
        
        public static string NumberOfFiles {
            get {
                return ResourceManager.GetString("NumberOfFiles", resourceCulture);
            }
        }
        
        public static string NumberOrName {
            get {
                return ResourceManager.GetString("NumberOrName", resourceCulture);
            }
        }
        
        public static string NumbersAndTitle {
            get {
                return ResourceManager.GetString("NumbersAndTitle", resourceCulture);
            }
        }
        
        public static string NumbersOnly {
            get {
                return ResourceManager.GetString("NumbersOnly", resourceCulture);
            }
        }
        
        public static string Octave {
            get {
                return ResourceManager.GetString("Octave", resourceCulture);
            }
        }
        
        public static string OctaveSettings {
            get {
                return ResourceManager.GetString("OctaveSettings", resourceCulture);
            }
        }
        
        public static string Off {
            get {
                return ResourceManager.GetString("Off", resourceCulture);
            }
        }
        
        public static string Offline {
            get {
                return ResourceManager.GetString("Offline", resourceCulture);
            }
        }
        
        public static string Offset {
            get {
                return ResourceManager.GetString("Offset", resourceCulture);
            }
        }
        
        public static string Offset_dB {
            get {
                return ResourceManager.GetString("Offset_dB", resourceCulture);
            }
        }
        
        public static string On {
            get {
                return ResourceManager.GetString("On", resourceCulture);
            }
        }
        
        public static string OnInstrument {
            get {
                return ResourceManager.GetString("OnInstrument", resourceCulture);
            }
        }
        
        public static string Online {
            get {
                return ResourceManager.GetString("Online", resourceCulture);
            }
        }
        
        public static string OnScreen {
            get {
                return ResourceManager.GetString("OnScreen", resourceCulture);
            }
        }
        
        public static string OpenAcousticFingerprintTechNote {
            get {
                return ResourceManager.GetString("OpenAcousticFingerprintTechNote", resourceCulture);
            }
        }
        
        public static string OpenAFPTechNoteError {
            get {
                return ResourceManager.GetString("OpenAFPTechNoteError", resourceCulture);
            }
        }
        
        public static string OpenAfterDownload {
            get {
                return ResourceManager.GetString("OpenAfterDownload", resourceCulture);
            }
        }
        
        public static string OpenAfterSave {
            get {
                return ResourceManager.GetString("OpenAfterSave", resourceCulture);
            }
        }
        
        public static string OpenAfterSaving {
            get {
                return ResourceManager.GetString("OpenAfterSaving", resourceCulture);
            }
        }
        
        public static string OpenAsGroup {
            get {
                return ResourceManager.GetString("OpenAsGroup", resourceCulture);
            }
        }
        
        public static string OpenGroup {
            get {
                return ResourceManager.GetString("OpenGroup", resourceCulture);
            }
        }
        
        public static string OpeningFile {
            get {
                return ResourceManager.GetString("OpeningFile", resourceCulture);
            }
        }
        
        public static string OpeningMeasurements {
            get {
                return ResourceManager.GetString("OpeningMeasurements", resourceCulture);
            }
        }
        
        public static string OpenLink {
            get {
                return ResourceManager.GetString("OpenLink", resourceCulture);
            }
        }
        
        public static string OpenMeasurement {
            get {
                return ResourceManager.GetString("OpenMeasurement", resourceCulture);
            }
        }
        
        public static string OpenMeasurements {
            get {
                return ResourceManager.GetString("OpenMeasurements", resourceCulture);
            }
        }
        
        public static string OpenNewTab {
            get {
                return ResourceManager.GetString("OpenNewTab", resourceCulture);
            }
        }
        
        public static string OpenSelectedGroup {
            get {
                return ResourceManager.GetString("OpenSelectedGroup", resourceCulture);
            }
        }
        
        public static string OpenSelectedMeasurement {
            get {
                return ResourceManager.GetString("OpenSelectedMeasurement", resourceCulture);
            }
        }
        
        public static string OpenXMeasurementsPopup {
            get {
                return ResourceManager.GetString("OpenXMeasurementsPopup", resourceCulture);
            }
        }
        
        public static string OptimiseStorage {
            get {
                return ResourceManager.GetString("OptimiseStorage", resourceCulture);
            }
        }
        
        public static string OptimisingStorage {
            get {
                return ResourceManager.GetString("OptimisingStorage", resourceCulture);
            }
        }
        
        public static string OptimusCloud {
            get {
                return ResourceManager.GetString("OptimusCloud", resourceCulture);
            }
        }
        
        public static string OptimusCloudAccount {
            get {
                return ResourceManager.GetString("OptimusCloudAccount", resourceCulture);
            }
        }
        
        public static string OptimusCloudAccountLogin {
            get {
                return ResourceManager.GetString("OptimusCloudAccountLogin", resourceCulture);
            }
        }
        
        public static string OptimusCloudConnectionTest {
            get {
                return ResourceManager.GetString("OptimusCloudConnectionTest", resourceCulture);
            }
        }
        
        public static string OptimusCloudRelogin {
            get {
                return ResourceManager.GetString("OptimusCloudRelogin", resourceCulture);
            }
        }
        
        public static string OptimusOutdoorKit {
            get {
                return ResourceManager.GetString("OptimusOutdoorKit", resourceCulture);
            }
        }
        
        public static string Or {
            get {
                return ResourceManager.GetString("Or", resourceCulture);
            }
        }
        
        public static string OrganisationOptions {
            get {
                return ResourceManager.GetString("OrganisationOptions", resourceCulture);
            }
        }
        
        public static string OrganisationView {
            get {
                return ResourceManager.GetString("OrganisationView", resourceCulture);
            }
        }
        
        public static string Organise {
            get {
                return ResourceManager.GetString("Organise", resourceCulture);
            }
        }
        
        public static string OrganiseDatabases {
            get {
                return ResourceManager.GetString("OrganiseDatabases", resourceCulture);
            }
        }
        
        public static string OrganiseIntoCategories {
            get {
                return ResourceManager.GetString("OrganiseIntoCategories", resourceCulture);
            }
        }
        
        public static string OriginalTimeLocal {
            get {
                return ResourceManager.GetString("OriginalTimeLocal", resourceCulture);
            }
        }
        
        public static string OtherActions {
            get {
                return ResourceManager.GetString("OtherActions", resourceCulture);
            }
        }
        
        public static string OtherFolder {
            get {
                return ResourceManager.GetString("OtherFolder", resourceCulture);
            }
        }
        
        public static string OtherFolderDescription {
            get {
                return ResourceManager.GetString("OtherFolderDescription", resourceCulture);
            }
        }
        
        public static string OtherValues {
            get {
                return ResourceManager.GetString("OtherValues", resourceCulture);
            }
        }
        
        public static string OutdoorKit {
            get {
                return ResourceManager.GetString("OutdoorKit", resourceCulture);
            }
        }
        
        public static string OutdoorKit_Handheld {
            get {
                return ResourceManager.GetString("OutdoorKit_Handheld", resourceCulture);
            }
        }
        
        public static string OutdoorKit_Handheld_Description {
            get {
                return ResourceManager.GetString("OutdoorKit_Handheld_Description", resourceCulture);
            }
        }
        
        public static string OutdoorKit_Modem {
            get {
                return ResourceManager.GetString("OutdoorKit_Modem", resourceCulture);
            }
        }
        
        public static string OutdoorKit_Modem_Description {
            get {
                return ResourceManager.GetString("OutdoorKit_Modem_Description", resourceCulture);
            }
        }
        
        public static string OutdoorKit_New_Lead {
            get {
                return ResourceManager.GetString("OutdoorKit_New_Lead", resourceCulture);
            }
        }
        
        public static string OutdoorKit_New_LiPo {
            get {
                return ResourceManager.GetString("OutdoorKit_New_LiPo", resourceCulture);
            }
        }
        
        public static string OutdoorKit_NoModem {
            get {
                return ResourceManager.GetString("OutdoorKit_NoModem", resourceCulture);
            }
        }
        
        public static string OutdoorKit_NoModem_Description {
            get {
                return ResourceManager.GetString("OutdoorKit_NoModem_Description", resourceCulture);
            }
        }
        
        public static string OutdoorKit_Old_NiMH {
            get {
                return ResourceManager.GetString("OutdoorKit_Old_NiMH", resourceCulture);
            }
        }
        
        public static string Overall {
            get {
                return ResourceManager.GetString("Overall", resourceCulture);
            }
        }
        
        public static string OverallCalcIs {
            get {
                return ResourceManager.GetString("OverallCalcIs", resourceCulture);
            }
        }
        
        public static string OverallNoiseData {
            get {
                return ResourceManager.GetString("OverallNoiseData", resourceCulture);
            }
        }
        
        public static string OverallValuesReport {
            get {
                return ResourceManager.GetString("OverallValuesReport", resourceCulture);
            }
        }
        
        public static string OverlayAndIgnoreTimes {
            get {
                return ResourceManager.GetString("OverlayAndIgnoreTimes", resourceCulture);
            }
        }
        
        public static string OverProtection {
            get {
                return ResourceManager.GetString("OverProtection", resourceCulture);
            }
        }
        
        public static string OverProtectionDescription {
            get {
                return ResourceManager.GetString("OverProtectionDescription", resourceCulture);
            }
        }
        
        public static string OverrideStartEndTimes {
            get {
                return ResourceManager.GetString("OverrideStartEndTimes", resourceCulture);
            }
        }
        
        public static string OverwriteLowestLevel {
            get {
                return ResourceManager.GetString("OverwriteLowestLevel", resourceCulture);
            }
        }
        
        public static string OverwriteOldest {
            get {
                return ResourceManager.GetString("OverwriteOldest", resourceCulture);
            }
        }
        
        public static string OverwritePreviousRecordings {
            get {
                return ResourceManager.GetString("OverwritePreviousRecordings", resourceCulture);
            }
        }
        
        public static string Pack {
            get {
                return ResourceManager.GetString("Pack", resourceCulture);
            }
        }
        
        public static string PageX {
            get {
                return ResourceManager.GetString("PageX", resourceCulture);
            }
        }
        
        public static string PanelNumber {
            get {
                return ResourceManager.GetString("PanelNumber", resourceCulture);
            }
        }
        
        public static string PanelTitle {
            get {
                return ResourceManager.GetString("PanelTitle", resourceCulture);
            }
        }
        
        public static string PartitionEditor {
            get {
                return ResourceManager.GetString("PartitionEditor", resourceCulture);
            }
        }
        
        public static string PartitionFormatPrompt {
            get {
                return ResourceManager.GetString("PartitionFormatPrompt", resourceCulture);
            }
        }
        
        public static string PartitionFormatWarning {
            get {
                return ResourceManager.GetString("PartitionFormatWarning", resourceCulture);
            }
        }
        
        public static string PartitionInfo {
            get {
                return ResourceManager.GetString("PartitionInfo", resourceCulture);
            }
        }
        
        public static string PartitionInfoWithTimers {
            get {
                return ResourceManager.GetString("PartitionInfoWithTimers", resourceCulture);
            }
        }
        
        public static string PasswordTooShort {
            get {
                return ResourceManager.GetString("PasswordTooShort", resourceCulture);
            }
        }
        
        public static string Path {
            get {
                return ResourceManager.GetString("Path", resourceCulture);
            }
        }
        
        public static string Pause {
            get {
                return ResourceManager.GetString("Pause", resourceCulture);
            }
        }
        
        public static string PauseAtX {
            get {
                return ResourceManager.GetString("PauseAtX", resourceCulture);
            }
        }
        
        public static string Paused {
            get {
                return ResourceManager.GetString("Paused", resourceCulture);
            }
        }
        
        public static string PauseSingleTimerTooltip {
            get {
                return ResourceManager.GetString("PauseSingleTimerTooltip", resourceCulture);
            }
        }
        
        public static string PCErrorDifferentTH {
            get {
                return ResourceManager.GetString("PCErrorDifferentTH", resourceCulture);
            }
        }
        
        public static string PCErrorMovAvgPeriod {
            get {
                return ResourceManager.GetString("PCErrorMovAvgPeriod", resourceCulture);
            }
        }
        
        public static string PCErrorTaktMaxTHRate {
            get {
                return ResourceManager.GetString("PCErrorTaktMaxTHRate", resourceCulture);
            }
        }
        
        public static string PCResultsNote {
            get {
                return ResourceManager.GetString("PCResultsNote", resourceCulture);
            }
        }
        
        public static string Peak {
            get {
                return ResourceManager.GetString("Peak", resourceCulture);
            }
        }
        
        public static string PeakAndMax {
            get {
                return ResourceManager.GetString("PeakAndMax", resourceCulture);
            }
        }
        
        public static string PeakDataTypes {
            get {
                return ResourceManager.GetString("PeakDataTypes", resourceCulture);
            }
        }
        
        public static string PeakFrequencyWeighting {
            get {
                return ResourceManager.GetString("PeakFrequencyWeighting", resourceCulture);
            }
        }
        
        public static string PeakLimitAndActionValues {
            get {
                return ResourceManager.GetString("PeakLimitAndActionValues", resourceCulture);
            }
        }
        
        public static string PeakMaxValues {
            get {
                return ResourceManager.GetString("PeakMaxValues", resourceCulture);
            }
        }
        
        public static string Pending {
            get {
                return ResourceManager.GetString("Pending", resourceCulture);
            }
        }
        
        public static string People {
            get {
                return ResourceManager.GetString("People", resourceCulture);
            }
        }
        
        public static string PeopleAndPlaces {
            get {
                return ResourceManager.GetString("PeopleAndPlaces", resourceCulture);
            }
        }
        
        public static string PeoplePlacesMeasurements {
            get {
                return ResourceManager.GetString("PeoplePlacesMeasurements", resourceCulture);
            }
        }
        
        public static string PeriodDuration {
            get {
                return ResourceManager.GetString("PeriodDuration", resourceCulture);
            }
        }
        
        public static string PeriodicCalculation {
            get {
                return ResourceManager.GetString("PeriodicCalculation", resourceCulture);
            }
        }
        
        public static string PeriodicCalculation1 {
            get {
                return ResourceManager.GetString("PeriodicCalculation1", resourceCulture);
            }
        }
        
        public static string PeriodicCalculation2 {
            get {
                return ResourceManager.GetString("PeriodicCalculation2", resourceCulture);
            }
        }
        
        public static string PeriodicCalculationWizard {
            get {
                return ResourceManager.GetString("PeriodicCalculationWizard", resourceCulture);
            }
        }
        
        public static string PeriodOptions {
            get {
                return ResourceManager.GetString("PeriodOptions", resourceCulture);
            }
        }
        
        public static string Periods {
            get {
                return ResourceManager.GetString("Periods", resourceCulture);
            }
        }
        
        public static string Person {
            get {
                return ResourceManager.GetString("Person", resourceCulture);
            }
        }
        
        public static string PersonPlaceProject {
            get {
                return ResourceManager.GetString("PersonPlaceProject", resourceCulture);
            }
        }
        
        public static string PersonSearchCiteria {
            get {
                return ResourceManager.GetString("PersonSearchCiteria", resourceCulture);
            }
        }
        
        public static string Picture {
            get {
                return ResourceManager.GetString("Picture", resourceCulture);
            }
        }
        
        public static string Place {
            get {
                return ResourceManager.GetString("Place", resourceCulture);
            }
        }
        
        public static string Places {
            get {
                return ResourceManager.GetString("Places", resourceCulture);
            }
        }
        
        public static string PlaceSearchCiteria {
            get {
                return ResourceManager.GetString("PlaceSearchCiteria", resourceCulture);
            }
        }
        
        public static string Play {
            get {
                return ResourceManager.GetString("Play", resourceCulture);
            }
        }
        
        public static string PlayPause {
            get {
                return ResourceManager.GetString("PlayPause", resourceCulture);
            }
        }
        
        public static string PlaySnippet {
            get {
                return ResourceManager.GetString("PlaySnippet", resourceCulture);
            }
        }
        
        public static string PlayVoiceTag {
            get {
                return ResourceManager.GetString("PlayVoiceTag", resourceCulture);
            }
        }
        
        public static string PleaseConnectInstrument {
            get {
                return ResourceManager.GetString("PleaseConnectInstrument", resourceCulture);
            }
        }
        
        public static string PleaseConnectInstrumentX {
            get {
                return ResourceManager.GetString("PleaseConnectInstrumentX", resourceCulture);
            }
        }
        
        public static string PleaseWait {
            get {
                return ResourceManager.GetString("PleaseWait", resourceCulture);
            }
        }
        
        public static string Plus20dB {
            get {
                return ResourceManager.GetString("Plus20dB", resourceCulture);
            }
        }
        
        public static string PopOutCurrentTab {
            get {
                return ResourceManager.GetString("PopOutCurrentTab", resourceCulture);
            }
        }
        
        public static string Port0 {
            get {
                return ResourceManager.GetString("Port0", resourceCulture);
            }
        }
        
        public static string Port1 {
            get {
                return ResourceManager.GetString("Port1", resourceCulture);
            }
        }
        
        public static string PortA {
            get {
                return ResourceManager.GetString("PortA", resourceCulture);
            }
        }
        
        public static string PortB {
            get {
                return ResourceManager.GetString("PortB", resourceCulture);
            }
        }
        
        public static string Position {
            get {
                return ResourceManager.GetString("Position", resourceCulture);
            }
        }
        
        public static string PositionSLM {
            get {
                return ResourceManager.GetString("PositionSLM", resourceCulture);
            }
        }
        
        public static string PositionSLMDescription {
            get {
                return ResourceManager.GetString("PositionSLMDescription", resourceCulture);
            }
        }
        
        public static string PossibleTimeUnits_Days {
            get {
                return ResourceManager.GetString("PossibleTimeUnits_Days", resourceCulture);
            }
        }
        
        public static string PossibleTimeUnits_Hours {
            get {
                return ResourceManager.GetString("PossibleTimeUnits_Hours", resourceCulture);
            }
        }
        
        public static string PossibleTimeUnits_Minutes {
            get {
                return ResourceManager.GetString("PossibleTimeUnits_Minutes", resourceCulture);
            }
        }
        
        public static string PossibleTimeUnits_Seconds {
            get {
                return ResourceManager.GetString("PossibleTimeUnits_Seconds", resourceCulture);
            }
        }
        
        public static string PresetColumns {
            get {
                return ResourceManager.GetString("PresetColumns", resourceCulture);
            }
        }
        
        public static string PressStartToUpdate {
            get {
                return ResourceManager.GetString("PressStartToUpdate", resourceCulture);
            }
        }
        
        public static string PreviewPage {
            get {
                return ResourceManager.GetString("PreviewPage", resourceCulture);
            }
        }
        
        public static string PreviousSnippet {
            get {
                return ResourceManager.GetString("PreviousSnippet", resourceCulture);
            }
        }
        
        public static string Priority {
            get {
                return ResourceManager.GetString("Priority", resourceCulture);
            }
        }
        
        public static string Processing {
            get {
                return ResourceManager.GetString("Processing", resourceCulture);
            }
        }
        
        public static string ProcessingTimeHistoryPercent {
            get {
                return ResourceManager.GetString("ProcessingTimeHistoryPercent", resourceCulture);
            }
        }
        
        public static string Product {
            get {
                return ResourceManager.GetString("Product", resourceCulture);
            }
        }
        
        public static string Project {
            get {
                return ResourceManager.GetString("Project", resourceCulture);
            }
        }
        
        public static string ProjectedExposure {
            get {
                return ResourceManager.GetString("ProjectedExposure", resourceCulture);
            }
        }
        
        public static string ProjectedLEX {
            get {
                return ResourceManager.GetString("ProjectedLEX", resourceCulture);
            }
        }
        
        public static string Projects {
            get {
                return ResourceManager.GetString("Projects", resourceCulture);
            }
        }
        
        public static string ProjectSearchCiteria {
            get {
                return ResourceManager.GetString("ProjectSearchCiteria", resourceCulture);
            }
        }
        
        public static string ProjLex1 {
            get {
                return ResourceManager.GetString("ProjLex1", resourceCulture);
            }
        }
        
        public static string ProjLex10 {
            get {
                return ResourceManager.GetString("ProjLex10", resourceCulture);
            }
        }
        
        public static string ProjLex12 {
            get {
                return ResourceManager.GetString("ProjLex12", resourceCulture);
            }
        }
        
        public static string ProjLex2 {
            get {
                return ResourceManager.GetString("ProjLex2", resourceCulture);
            }
        }
        
        public static string ProjLex3 {
            get {
                return ResourceManager.GetString("ProjLex3", resourceCulture);
            }
        }
        
        public static string ProjLex30 {
            get {
                return ResourceManager.GetString("ProjLex30", resourceCulture);
            }
        }
        
        public static string ProjLex4 {
            get {
                return ResourceManager.GetString("ProjLex4", resourceCulture);
            }
        }
        
        public static string ProjLex5 {
            get {
                return ResourceManager.GetString("ProjLex5", resourceCulture);
            }
        }
        
        public static string ProjLex6 {
            get {
                return ResourceManager.GetString("ProjLex6", resourceCulture);
            }
        }
        
        public static string ProjLex7 {
            get {
                return ResourceManager.GetString("ProjLex7", resourceCulture);
            }
        }
        
        public static string ProjLex8 {
            get {
                return ResourceManager.GetString("ProjLex8", resourceCulture);
            }
        }
        
        public static string ProtectionMethod {
            get {
                return ResourceManager.GetString("ProtectionMethod", resourceCulture);
            }
        }
        
        public static string Protector {
            get {
                return ResourceManager.GetString("Protector", resourceCulture);
            }
        }
        
        public static string ProtectorFavouriteWarning {
            get {
                return ResourceManager.GetString("ProtectorFavouriteWarning", resourceCulture);
            }
        }
        
        public static string ProtectorMethodWarningIntegrators {
            get {
                return ResourceManager.GetString("ProtectorMethodWarningIntegrators", resourceCulture);
            }
        }
        
        public static string ProtectorMethodWarningOctave {
            get {
                return ResourceManager.GetString("ProtectorMethodWarningOctave", resourceCulture);
            }
        }
    }
}
