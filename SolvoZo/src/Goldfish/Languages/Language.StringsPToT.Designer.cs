namespace SolvoZo.Goldfish.Languages {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Language {
        
        /// <summary>
        ///   Looks up a localized string similar to Protocol error..
        /// </summary>
        public static string ProtocolError {
            get {
                return ResourceManager.GetString("ProtocolError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quantum.
        /// </summary>
        public static string Quantum {
            get {
                return ResourceManager.GetString("Quantum", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quick Report.
        /// </summary>
        public static string QuickReport {
            get {
                return ResourceManager.GetString("QuickReport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quick Settings.
        /// </summary>
        public static string QuickSettings {
            get {
                return ResourceManager.GetString("QuickSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Range.
        /// </summary>
        public static string Range {
            get {
                return ResourceManager.GetString("Range", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rate of change.
        /// </summary>
        public static string RateOfChange {
            get {
                return ResourceManager.GetString("RateOfChange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Read ....
        /// </summary>
        public static string Read_ {
            get {
                return ResourceManager.GetString("Read_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reader.
        /// </summary>
        public static string Reader {
            get {
                return ResourceManager.GetString("Reader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reader last factory cal: {0}.
        /// </summary>
        public static string ReaderLastFactoryCal {
            get {
                return ResourceManager.GetString("ReaderLastFactoryCal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reading &amp; auditing &amp; storing.
        /// </summary>
        public static string ReadingAuditStore {
            get {
                return ResourceManager.GetString("ReadingAuditStore", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ready to connect.
        /// </summary>
        public static string ReadyToConnect {
            get {
                return ResourceManager.GetString("ReadyToConnect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recal due.
        /// </summary>
        public static string RecalDue {
            get {
                return ResourceManager.GetString("RecalDue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recent downloads.
        /// </summary>
        public static string RecentDownloads {
            get {
                return ResourceManager.GetString("RecentDownloads", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recent downloads (Cloud).
        /// </summary>
        public static string RecentDownloadsCloud {
            get {
                return ResourceManager.GetString("RecentDownloadsCloud", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recently.
        /// </summary>
        public static string Recently {
            get {
                return ResourceManager.GetString("Recently", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recently downloaded.
        /// </summary>
        public static string RecentlyDownloaded {
            get {
                return ResourceManager.GetString("RecentlyDownloaded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recently.
        /// </summary>
        public static string RecentlySmall {
            get {
                return ResourceManager.GetString("RecentlySmall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recognising....
        /// </summary>
        public static string Recognising {
            get {
                return ResourceManager.GetString("Recognising", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dock main control (Combine with MainWindow).
        /// </summary>
        public static string RecombineTabsWithMainWindow {
            get {
                return ResourceManager.GetString("RecombineTabsWithMainWindow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reconnect....
        /// </summary>
        public static string Reconnect {
            get {
                return ResourceManager.GetString("Reconnect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Record audio.
        /// </summary>
        public static string RecordAudio {
            get {
                return ResourceManager.GetString("RecordAudio", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recorded.
        /// </summary>
        public static string Recorded {
            get {
                return ResourceManager.GetString("Recorded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recording.
        /// </summary>
        public static string Recording {
            get {
                return ResourceManager.GetString("Recording", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rectangular.
        /// </summary>
        public static string Rectangular {
            get {
                return ResourceManager.GetString("Rectangular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Red.
        /// </summary>
        public static string Red {
            get {
                return ResourceManager.GetString("Red", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Register now.
        /// </summary>
        public static string RegisterNow {
            get {
                return ResourceManager.GetString("RegisterNow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Release notes.
        /// </summary>
        public static string ReleaseNotes {
            get {
                return ResourceManager.GetString("ReleaseNotes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reload.
        /// </summary>
        public static string Reload {
            get {
                return ResourceManager.GetString("Reload", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remainder.
        /// </summary>
        public static string Remainder {
            get {
                return ResourceManager.GetString("Remainder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remember defender (Requires re-calibration).
        /// </summary>
        public static string RememberDefender {
            get {
                return ResourceManager.GetString("RememberDefender", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remote control.
        /// </summary>
        public static string RemoteControl {
            get {
                return ResourceManager.GetString("RemoteControl", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remote Instruments.
        /// </summary>
        public static string RemoteInstruments {
            get {
                return ResourceManager.GetString("RemoteInstruments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove.
        /// </summary>
        public static string Remove {
            get {
                return ResourceManager.GetString("Remove", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove attachment.
        /// </summary>
        public static string RemoveAttachment {
            get {
                return ResourceManager.GetString("RemoveAttachment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove database.
        /// </summary>
        public static string RemoveDatabase {
            get {
                return ResourceManager.GetString("RemoveDatabase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove from cloud.
        /// </summary>
        public static string RemoveFromCloud {
            get {
                return ResourceManager.GetString("RemoveFromCloud", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove from favourites.
        /// </summary>
        public static string RemoveFromFavourites {
            get {
                return ResourceManager.GetString("RemoveFromFavourites", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove from group.
        /// </summary>
        public static string RemoveFromGroup {
            get {
                return ResourceManager.GetString("RemoveFromGroup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove measurement data only.
        /// </summary>
        public static string RemoveFromInstrument {
            get {
                return ResourceManager.GetString("RemoveFromInstrument", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove group.
        /// </summary>
        public static string RemoveGroup {
            get {
                return ResourceManager.GetString("RemoveGroup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove picture.
        /// </summary>
        public static string RemovePicture {
            get {
                return ResourceManager.GetString("RemovePicture", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove template.
        /// </summary>
        public static string RemoveTemplate {
            get {
                return ResourceManager.GetString("RemoveTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove Voice tag.
        /// </summary>
        public static string RemoveVoiceTag {
            get {
                return ResourceManager.GetString("RemoveVoiceTag", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Removing files.
        /// </summary>
        public static string RemovingFiles {
            get {
                return ResourceManager.GetString("RemovingFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Removing unused audio files.
        /// </summary>
        public static string RemovingUnusedAudioFiles {
            get {
                return ResourceManager.GetString("RemovingUnusedAudioFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Renaming integrated values....
        /// </summary>
        public static string RenamingIntegratedValues {
            get {
                return ResourceManager.GetString("RenamingIntegratedValues", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Repeat.
        /// </summary>
        public static string Repeat {
            get {
                return ResourceManager.GetString("Repeat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Repeat count.
        /// </summary>
        public static string RepeatCount {
            get {
                return ResourceManager.GetString("RepeatCount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add a repeat timer to your instrument using Goldfish Dock. Simple Report
        ///                              gives further information about the Taskability and IP Rating of your instrument..
        /// </summary>
        public static string RepeatTimerDescriptionNewInstrWizard {
            get {
                return ResourceManager.GetString("RepeatTimerDescriptionNewInstrWizard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You  &lt;ital&gt;must&lt;/ital&gt; install the software (and restart Goldfish) for these exchanges to take place on the instrument..
        /// </summary>
        public static string RepeatTimerNoteNewInstrWizard {
            get {
                return ResourceManager.GetString("RepeatTimerNoteNewInstrWizard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Replace.
        /// </summary>
        public static string Replace {
            get {
                return ResourceManager.GetString("Replace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Replace template.
        /// </summary>
        public static string ReplaceTemplate {
            get {
                return ResourceManager.GetString("ReplaceTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to DoseBadge Measurement List.
        /// </summary>
        public static string Report_doseBadge_Measurement_List {
            get {
                return ResourceManager.GetString("Report_doseBadge_Measurement_List", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to DoseBadge Summary.
        /// </summary>
        public static string Report_doseBadge_Summary {
            get {
                return ResourceManager.GetString("Report_doseBadge_Summary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Exposure.
        /// </summary>
        public static string Report_Exposure {
            get {
                return ResourceManager.GetString("Report_Exposure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hearing Protection.
        /// </summary>
        public static string Report_HearingDefender {
            get {
                return ResourceManager.GetString("Report_HearingDefender", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hearing Defender List.
        /// </summary>
        public static string Report_HearingDefenderList {
            get {
                return ResourceManager.GetString("Report_HearingDefenderList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measurement List.
        /// </summary>
        public static string Report_MeasurementList {
            get {
                return ResourceManager.GetString("Report_MeasurementList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Octave.
        /// </summary>
        public static string Report_Octave {
            get {
                return ResourceManager.GetString("Report_Octave", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Summary.
        /// </summary>
        public static string Report_Summary {
            get {
                return ResourceManager.GetString("Report_Summary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 3rd Octave.
        /// </summary>
        public static string Report_ThirdOctave {
            get {
                return ResourceManager.GetString("Report_ThirdOctave", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeHistory.
        /// </summary>
        public static string Report_TimeHistory {
            get {
                return ResourceManager.GetString("Report_TimeHistory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Report ID.
        /// </summary>
        public static string ReportID {
            get {
                return ResourceManager.GetString("ReportID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Requesting access has timed out..
        /// </summary>
        public static string RequestingAccessTimedOut {
            get {
                return ResourceManager.GetString("RequestingAccessTimedOut", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request license.
        /// </summary>
        public static string RequestLicense {
            get {
                return ResourceManager.GetString("RequestLicense", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Request prohibited by proxy.
        /// </summary>
        public static string RequestProhibitedByProxy {
            get {
                return ResourceManager.GetString("RequestProhibitedByProxy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reset time.
        /// </summary>
        public static string ResetTime {
            get {
                return ResourceManager.GetString("ResetTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resolution.
        /// </summary>
        public static string Resolution {
            get {
                return ResourceManager.GetString("Resolution", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restarting instrument.
        /// </summary>
        public static string RestartingInstrument {
            get {
                return ResourceManager.GetString("RestartingInstrument", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restart Goldfish to apply settings (Tried to switch to an unlicensed view)..
        /// </summary>
        public static string RestartToApplySettings {
            get {
                return ResourceManager.GetString("RestartToApplySettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restore selected.
        /// </summary>
        public static string RestoreSelected {
            get {
                return ResourceManager.GetString("RestoreSelected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resultant.
        /// </summary>
        public static string Resultant {
            get {
                return ResourceManager.GetString("Resultant", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Total Leq.
        /// </summary>
        public static string Resultant_dB {
            get {
                return ResourceManager.GetString("Resultant_dB", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Results.
        /// </summary>
        public static string Results {
            get {
                return ResourceManager.GetString("Results", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resume at ....
        /// </summary>
        public static string ResumeAtX {
            get {
                return ResourceManager.GetString("ResumeAtX", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Right hand.
        /// </summary>
        public static string RightHand {
            get {
                return ResourceManager.GetString("RightHand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to RSS feed URL.
        /// </summary>
        public static string RSSFeedURL {
            get {
                return ResourceManager.GetString("RSSFeedURL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rules.
        /// </summary>
        public static string Rules {
            get {
                return ResourceManager.GetString("Rules", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rules for the selected template.
        /// </summary>
        public static string RulesForSelectedTemplate {
            get {
                return ResourceManager.GetString("RulesForSelectedTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Running.
        /// </summary>
        public static string Running {
            get {
                return ResourceManager.GetString("Running", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error downloading sample.
        /// </summary>
        public static string SampleDownloadError {
            get {
                return ResourceManager.GetString("SampleDownloadError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save WAV AudioSnip as....
        /// </summary>
        public static string SaveAudioSnippletToFile {
            get {
                return ResourceManager.GetString("SaveAudioSnippletToFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Saved templates.
        /// </summary>
        public static string SavedTemplates {
            get {
                return ResourceManager.GetString("SavedTemplates", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save group.
        /// </summary>
        public static string SaveGroup {
            get {
                return ResourceManager.GetString("SaveGroup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save instrument before closing.
        /// </summary>
        public static string SaveInstrumentClose {
            get {
                return ResourceManager.GetString("SaveInstrumentClose", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measurement is currently Running or Connected. Save instrument before closing?
        /// </summary>
        public static string SaveRunningPrompt {
            get {
                return ResourceManager.GetString("SaveRunningPrompt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Saving file.
        /// </summary>
        public static string SavingFile {
            get {
                return ResourceManager.GetString("SavingFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scheduled Measurements.
        /// </summary>
        public static string ScheduledMeasurements {
            get {
                return ResourceManager.GetString("ScheduledMeasurements", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Screen.
        /// </summary>
        public static string Screen {
            get {
                return ResourceManager.GetString("Screen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Screen brightness.
        /// </summary>
        public static string ScreenBrightness {
            get {
                return ResourceManager.GetString("ScreenBrightness", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Screen dim.
        /// </summary>
        public static string ScreenDim {
            get {
                return ResourceManager.GetString("ScreenDim", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Screen saver.
        /// </summary>
        public static string ScreenSaver {
            get {
                return ResourceManager.GetString("ScreenSaver", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search.
        /// </summary>
        public static string Search {
            get {
                return ResourceManager.GetString("Search", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search computers running NT.
        /// </summary>
        public static string SearchComputersRunningNT {
            get {
                return ResourceManager.GetString("SearchComputersRunningNT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filter.
        /// </summary>
        public static string SearchFilter {
            get {
                return ResourceManager.GetString("SearchFilter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Searching....
        /// </summary>
        public static string Searching_ {
            get {
                return ResourceManager.GetString("Searching_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Searching for instruments.
        /// </summary>
        public static string SearchingForInstruments {
            get {
                return ResourceManager.GetString("SearchingForInstruments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Searching {0}.
        /// </summary>
        public static string SearchingX {
            get {
                return ResourceManager.GetString("SearchingX", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search Parameters.
        /// </summary>
        public static string SearchParameters {
            get {
                return ResourceManager.GetString("SearchParameters", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search results.
        /// </summary>
        public static string SearchResults {
            get {
                return ResourceManager.GetString("SearchResults", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select....
        /// </summary>
        public static string Select {
            get {
                return ResourceManager.GetString("Select", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select all.
        /// </summary>
        public static string SelectAll {
            get {
                return ResourceManager.GetString("SelectAll", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select where to save audio data|On device board.
        /// </summary>
        public static string SelectAudioLocation {
            get {
                return ResourceManager.GetString("SelectAudioLocation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Brightness.
        /// </summary>
        public static string SelectBrightness {
            get {
                return ResourceManager.GetString("SelectBrightness", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select cover page.
        /// </summary>
        public static string SelectCoverPage {
            get {
                return ResourceManager.GetString("SelectCoverPage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select custom summary view.
        /// </summary>
        public static string SelectCustomSummaryView {
            get {
                return ResourceManager.GetString("SelectCustomSummaryView", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Date Format.
        /// </summary>
        public static string SelectDateFormat {
            get {
                return ResourceManager.GetString("SelectDateFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select hearing defender database.
        /// </summary>
        public static string SelectDeafDefierDatabase {
            get {
                return ResourceManager.GetString("SelectDeafDefierDatabase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selected calculations.
        /// </summary>
        public static string SelectedCalculations {
            get {
                return ResourceManager.GetString("SelectedCalculations", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selected data types.
        /// </summary>
        public static string SelectedDataTypes {
            get {
                return ResourceManager.GetString("SelectedDataTypes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selected defender.
        /// </summary>
        public static string SelectedDefender {
            get {
                return ResourceManager.GetString("SelectedDefender", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hearing defender measures.
        /// </summary>
        public static string SelectedDefenderReport {
            get {
                return ResourceManager.GetString("SelectedDefenderReport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selected/main integrator.
        /// </summary>
        public static string SelectedIntegrator {
            get {
                return ResourceManager.GetString("SelectedIntegrator", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selected markers.
        /// </summary>
        public static string SelectedMarkers {
            get {
                return ResourceManager.GetString("SelectedMarkers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select firmware.
        /// </summary>
        public static string SelectFirmware {
            get {
                return ResourceManager.GetString("SelectFirmware", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select a Flag to begin....
        /// </summary>
        public static string SelectFlagToBegin {
            get {
                return ResourceManager.GetString("SelectFlagToBegin", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select folder for exporting audio data.
        /// </summary>
        public static string SelectFolderAudioExport {
            get {
                return ResourceManager.GetString("SelectFolderAudioExport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select frequency weighting.
        /// </summary>
        public static string SelectFreqWeighting {
            get {
                return ResourceManager.GetString("SelectFreqWeighting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select hearing defenders.
        /// </summary>
        public static string SelectHearingDefenders {
            get {
                return ResourceManager.GetString("SelectHearingDefenders", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selecting measurements for transfer.
        /// </summary>
        public static string SelectingMeasurementsForTransfer {
            get {
                return ResourceManager.GetString("SelectingMeasurementsForTransfer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select integrator settings.
        /// </summary>
        public static string SelectIntegrators {
            get {
                return ResourceManager.GetString("SelectIntegrators", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Integrator settings.
        /// </summary>
        public static string SelectIntegratorSettings {
            get {
                return ResourceManager.GetString("SelectIntegratorSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selection.
        /// </summary>
        public static string Selection {
            get {
                return ResourceManager.GetString("Selection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selection too large..
        /// </summary>
        public static string SelectionTooLarge {
            get {
                return ResourceManager.GetString("SelectionTooLarge", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selection too small..
        /// </summary>
        public static string SelectionTooSmall {
            get {
                return ResourceManager.GetString("SelectionTooSmall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Language.
        /// </summary>
        public static string SelectLanguage {
            get {
                return ResourceManager.GetString("SelectLanguage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select language for calculations [integrators].
        /// </summary>
        public static string SelectNoiseToolsLanguage {
            get {
                return ResourceManager.GetString("SelectNoiseToolsLanguage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Overall Calculation (for classification of the data).
        /// </summary>
        public static string SelectOverallCalc {
            get {
                return ResourceManager.GetString("SelectOverallCalc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select preset columns.
        /// </summary>
        public static string SelectPresetColumns {
            get {
                return ResourceManager.GetString("SelectPresetColumns", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select remote export (user only),.
        /// </summary>
        public static string SelectRemoteExport {
            get {
                return ResourceManager.GetString("SelectRemoteExport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select report description.
        /// </summary>
        public static string SelectReportDescription {
            get {
                return ResourceManager.GetString("SelectReportDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select source time/history data.
        /// </summary>
        public static string SelectSourceTHData {
            get {
                return ResourceManager.GetString("SelectSourceTHData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select standard in Ln.
        /// </summary>
        public static string SelectStandardLn {
            get {
                return ResourceManager.GetString("SelectStandardLn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select storage rate.
        /// </summary>
        public static string SelectStorageRate {
            get {
                return ResourceManager.GetString("SelectStorageRate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Template To Replace.
        /// </summary>
        public static string SelectTemplateToReplace {
            get {
                return ResourceManager.GetString("SelectTemplateToReplace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Time Format.
        /// </summary>
        public static string SelectTimeFormat {
            get {
                return ResourceManager.GetString("SelectTimeFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select time weighting.
        /// </summary>
        public static string SelectTimeWeighting {
            get {
                return ResourceManager.GetString("SelectTimeWeighting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Send notification. As requested, each item must be placed on a new line..
        /// </summary>
        public static string SendNotification_ {
            get {
                return ResourceManager.GetString("SendNotification_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Send people to cloud.
        /// </summary>
        public static string SendPeopleToCloud {
            get {
                return ResourceManager.GetString("SendPeopleToCloud", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Send people to cloud.
        /// </summary>
        public static string SendPeopleToCloudTooltip {
            get {
                return ResourceManager.GetString("SendPeopleToCloudTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Send to instrument.
        /// </summary>
        public static string SendToInstrument {
            get {
                return ResourceManager.GetString("SendToInstrument", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Serial port modes.
        /// </summary>
        public static string SerialPortModes {
            get {
                return ResourceManager.GetString("SerialPortModes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string Server {
            get {
                return ResourceManager.GetString("Server", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server response was not a valid HTTP Response..
        /// </summary>
        public static string ServerResponseNotValidHTTPResponse {
            get {
                return ResourceManager.GetString("ServerResponseNotValidHTTPResponse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set.
        /// </summary>
        public static string Set {
            get {
                return ResourceManager.GetString("Set", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set 1.
        /// </summary>
        public static string Set1 {
            get {
                return ResourceManager.GetString("Set1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set 2.
        /// </summary>
        public static string Set2 {
            get {
                return ResourceManager.GetString("Set2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set clock to current time.
        /// </summary>
        public static string SetClockToCurrentTime {
            get {
                return ResourceManager.GetString("SetClockToCurrentTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set instrument name.
        /// </summary>
        public static string SetInstrumentName {
            get {
                return ResourceManager.GetString("SetInstrumentName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set person.
        /// </summary>
        public static string SetPerson {
            get {
                return ResourceManager.GetString("SetPerson", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set place.
        /// </summary>
        public static string SetPlace {
            get {
                return ResourceManager.GetString("SetPlace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set project.
        /// </summary>
        public static string SetProject {
            get {
                return ResourceManager.GetString("SetProject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Settings and remote control.
        /// </summary>
        public static string SettingsAndRemoteControl {
            get {
                return ResourceManager.GetString("SettingsAndRemoteControl", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Goldfish requires the current open document to be saved to perform this action..
        /// </summary>
        public static string SettingsChangeFormatPrompt {
            get {
                return ResourceManager.GetString("SettingsChangeFormatPrompt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shared.
        /// </summary>
        public static string Shared {
            get {
                return ResourceManager.GetString("Shared", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shared folder.
        /// </summary>
        public static string SharedFolder {
            get {
                return ResourceManager.GetString("SharedFolder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Goldfish can store settings and read/write data to a shared folder..
        /// </summary>
        public static string SharedFolderDescription {
            get {
                return ResourceManager.GetString("SharedFolderDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Share with cloud.
        /// </summary>
        public static string ShareWithCloud {
            get {
                return ResourceManager.GetString("ShareWithCloud", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shift time history.
        /// </summary>
        public static string ShiftTimeHistory {
            get {
                return ResourceManager.GetString("ShiftTimeHistory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show 2 decimal places.
        /// </summary>
        public static string Show2DecimalPlaces {
            get {
                return ResourceManager.GetString("Show2DecimalPlaces", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show A.
        /// </summary>
        public static string ShowA {
            get {
                return ResourceManager.GetString("ShowA", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Results not shown until all measurements have been synchronised..
        /// </summary>
        public static string ShowAllMeasurements {
            get {
                return ResourceManager.GetString("ShowAllMeasurements", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show all values.
        /// </summary>
        public static string ShowAllValues {
            get {
                return ResourceManager.GetString("ShowAllValues", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show audio.
        /// </summary>
        public static string ShowAudio {
            get {
                return ResourceManager.GetString("ShowAudio", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show audio preview.
        /// </summary>
        public static string ShowAudioPreview {
            get {
                return ResourceManager.GetString("ShowAudioPreview", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show C.
        /// </summary>
        public static string ShowC {
            get {
                return ResourceManager.GetString("ShowC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show calibrations.
        /// </summary>
        public static string ShowCalibrations {
            get {
                return ResourceManager.GetString("ShowCalibrations", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show custom logo.
        /// </summary>
        public static string ShowCustomLogo {
            get {
                return ResourceManager.GetString("ShowCustomLogo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show dose.
        /// </summary>
        public static string ShowDose {
            get {
                return ResourceManager.GetString("ShowDose", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shows optimistic, pessimistic, and estimated dose values. The optimistic dose assumes end of range results chosen for all band data presented, and the pessimistic dose assumes start of range results for all band values..
        /// </summary>
        public static string ShowEstDose {
            get {
                return ResourceManager.GetString("ShowEstDose", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shows optimistic, pessimistic, and estimated LEX,8hr values. The optimistic LEX,8hr assumes end of range results chosen for all band data presented, and the pessimistic LEX,8hr dose assumes start of range results for all band values..
        /// </summary>
        public static string ShowEstExposure {
            get {
                return ResourceManager.GetString("ShowEstExposure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show existing records.
        /// </summary>
        public static string ShowExistingRecords {
            get {
                return ResourceManager.GetString("ShowExistingRecords", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show exposure.
        /// </summary>
        public static string ShowExposure {
            get {
                return ResourceManager.GetString("ShowExposure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show extra bands.
        /// </summary>
        public static string ShowExtraBands {
            get {
                return ResourceManager.GetString("ShowExtraBands", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show frequency.
        /// </summary>
        public static string ShowFrequency {
            get {
                return ResourceManager.GetString("ShowFrequency", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show hearing protection.
        /// </summary>
        public static string ShowHearingProtection {
            get {
                return ResourceManager.GetString("ShowHearingProtection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show/hide tabs.
        /// </summary>
        public static string ShowHideTabs {
            get {
                return ResourceManager.GetString("ShowHideTabs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show LAE.
        /// </summary>
        public static string ShowLAE {
            get {
                return ResourceManager.GetString("ShowLAE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show location.
        /// </summary>
        public static string ShowLocation {
            get {
                return ResourceManager.GetString("ShowLocation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show new measurements.
        /// </summary>
        public static string ShowNewMeasurements {
            get {
                return ResourceManager.GetString("ShowNewMeasurements", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show octave bands.
        /// </summary>
        public static string ShowOctaveBands {
            get {
                return ResourceManager.GetString("ShowOctaveBands", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show organisation view.
        /// </summary>
        public static string ShowOrganisationView {
            get {
                return ResourceManager.GetString("ShowOrganisationView", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show person.
        /// </summary>
        public static string ShowPerson {
            get {
                return ResourceManager.GetString("ShowPerson", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show place.
        /// </summary>
        public static string ShowPlace {
            get {
                return ResourceManager.GetString("ShowPlace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show preview.
        /// </summary>
        public static string ShowPreview {
            get {
                return ResourceManager.GetString("ShowPreview", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show project.
        /// </summary>
        public static string ShowProject {
            get {
                return ResourceManager.GetString("ShowProject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show report ID.
        /// </summary>
        public static string ShowReportID {
            get {
                return ResourceManager.GetString("ShowReportID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show status.
        /// </summary>
        public static string ShowStatus {
            get {
                return ResourceManager.GetString("ShowStatus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show tabs.
        /// </summary>
        public static string ShowTabs {
            get {
                return ResourceManager.GetString("ShowTabs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show title on image.
        /// </summary>
        public static string ShowTitleOnImage {
            get {
                return ResourceManager.GetString("ShowTitleOnImage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Signal.
        /// </summary>
        public static string Signal {
            get {
                return ResourceManager.GetString("Signal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Signal strength.
        /// </summary>
        public static string SignalStrength {
            get {
                return ResourceManager.GetString("SignalStrength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Signal type.
        /// </summary>
        public static string SignalType {
            get {
                return ResourceManager.GetString("SignalType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Single file.
        /// </summary>
        public static string SingleFile {
            get {
                return ResourceManager.GetString("SingleFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Site.
        /// </summary>
        public static string Site {
            get {
                return ResourceManager.GetString("Site", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Size.
        /// </summary>
        public static string Size {
            get {
                return ResourceManager.GetString("Size", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Slot {0}.
        /// </summary>
        public static string SlotX {
            get {
                return ResourceManager.GetString("SlotX", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Slow.
        /// </summary>
        public static string Slow {
            get {
                return ResourceManager.GetString("Slow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Small.
        /// </summary>
        public static string Small {
            get {
                return ResourceManager.GetString("Small", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Small screen mode.
        /// </summary>
        public static string SmallScreenMode {
            get {
                return ResourceManager.GetString("SmallScreenMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SMS ...
        /// </summary>
        public static string SMS_ {
            get {
                return ResourceManager.GetString("SMS_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SMS alert phone numbers.
        /// </summary>
        public static string SMSAlertNumbers {
            get {
                return ResourceManager.GetString("SMSAlertNumbers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SMS alert phone number.
        /// </summary>
        public static string SMSExampleNumber {
            get {
                return ResourceManager.GetString("SMSExampleNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Snippet.
        /// </summary>
        public static string Snippet {
            get {
                return ResourceManager.GetString("Snippet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Snippet list.
        /// </summary>
        public static string SnippetList {
            get {
                return ResourceManager.GetString("SnippetList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Software Update Required.
        /// </summary>
        public static string SoftwareUpdateRequired {
            get {
                return ResourceManager.GetString("SoftwareUpdateRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Software Update Required. Many tasks will not run unless you update the software now..
        /// </summary>
        public static string SoftwareUpdateRequired_Simple {
            get {
                return ResourceManager.GetString("SoftwareUpdateRequired_Simple", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sort by.
        /// </summary>
        public static string SortBy {
            get {
                return ResourceManager.GetString("SortBy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sound Level Meter.
        /// </summary>
        public static string SoundLevelMeter {
            get {
                return ResourceManager.GetString("SoundLevelMeter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Source Description.
        /// </summary>
        public static string SourceDescription {
            get {
                return ResourceManager.GetString("SourceDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speaker calibration.
        /// </summary>
        public static string SpeakerCalibration {
            get {
                return ResourceManager.GetString("SpeakerCalibration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Calibration Failed. Check the complex weighted measurements by clicking the arrow to the right of the Test button..
        /// </summary>
        public static string SpeakerCalibrationFailed {
            get {
                return ResourceManager.GetString("SpeakerCalibrationFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Complete! Calibration declared successful, but not verified by wizard..
        /// </summary>
        public static string SpeakerCalibrationSuccessful {
            get {
                return ResourceManager.GetString("SpeakerCalibrationSuccessful", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speaker calibration wizard.
        /// </summary>
        public static string SpeakerCalibrationWizard {
            get {
                return ResourceManager.GetString("SpeakerCalibrationWizard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SPL Max Data Types.
        /// </summary>
        public static string SplMaxDataTypes {
            get {
                return ResourceManager.GetString("SplMaxDataTypes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SPL X max time.
        /// </summary>
        public static string SPLXMaxTime {
            get {
                return ResourceManager.GetString("SPLXMaxTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SSL error..
        /// </summary>
        public static string SSLError {
            get {
                return ResourceManager.GetString("SSLError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Standard quality.
        /// </summary>
        public static string StandardQuality {
            get {
                return ResourceManager.GetString("StandardQuality", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start ....
        /// </summary>
        public static string StartAtX {
            get {
                return ResourceManager.GetString("StartAtX", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Starting Download...
        /// </summary>
        public static string StartingDownload {
            get {
                return ResourceManager.GetString("StartingDownload", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start using internal settings.
        /// </summary>
        public static string StartMeasurement {
            get {
                return ResourceManager.GetString("StartMeasurement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start update.
        /// </summary>
        public static string StartUpdate {
            get {
                return ResourceManager.GetString("StartUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Statistical level.
        /// </summary>
        public static string StatisticalLevel {
            get {
                return ResourceManager.GetString("StatisticalLevel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Statistical levels.
        /// </summary>
        public static string StatisticalLevels_Ln {
            get {
                return ResourceManager.GetString("StatisticalLevels_Ln", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stop.
        /// </summary>
        public static string Stop {
            get {
                return ResourceManager.GetString("Stop", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stop at ....
        /// </summary>
        public static string StopAtX {
            get {
                return ResourceManager.GetString("StopAtX", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stop measurement.
        /// </summary>
        public static string StopMeasurement {
            get {
                return ResourceManager.GetString("StopMeasurement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stopped.
        /// </summary>
        public static string Stopped {
            get {
                return ResourceManager.GetString("Stopped", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Storage.
        /// </summary>
        public static string Storage {
            get {
                return ResourceManager.GetString("Storage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Storage Manager.
        /// </summary>
        public static string StorageManager {
            get {
                return ResourceManager.GetString("StorageManager", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Storage Settings.
        /// </summary>
        public static string StorageSettings {
            get {
                return ResourceManager.GetString("StorageSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Storing audio.
        /// </summary>
        public static string StoringAudio {
            get {
                return ResourceManager.GetString("StoringAudio", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Storing audit records.
        /// </summary>
        public static string StoringAuditRecords {
            get {
                return ResourceManager.GetString("StoringAuditRecords", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Studio quality.
        /// </summary>
        public static string StudioQuality {
            get {
                return ResourceManager.GetString("StudioQuality", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sub-project of.
        /// </summary>
        public static string SubProjectOf {
            get {
                return ResourceManager.GetString("SubProjectOf", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Subscription.
        /// </summary>
        public static string Subscription {
            get {
                return ResourceManager.GetString("Subscription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Suitable hearing defenders.
        /// </summary>
        public static string SuitableHearingDefenders {
            get {
                return ResourceManager.GetString("SuitableHearingDefenders", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Summary.
        /// </summary>
        public static string SummaryTab {
            get {
                return ResourceManager.GetString("SummaryTab", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Surface.
        /// </summary>
        public static string Surface {
            get {
                return ResourceManager.GetString("Surface", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sustain.
        /// </summary>
        public static string Sustain {
            get {
                return ResourceManager.GetString("Sustain", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sustain duration.
        /// </summary>
        public static string SustainDuration {
            get {
                return ResourceManager.GetString("SustainDuration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Switch to another database.
        /// </summary>
        public static string SwitchDatabase {
            get {
                return ResourceManager.GetString("SwitchDatabase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Switch templates.
        /// </summary>
        public static string SwitchTemplates {
            get {
                return ResourceManager.GetString("SwitchTemplates", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sync &amp; share.
        /// </summary>
        public static string SyncAndShare {
            get {
                return ResourceManager.GetString("SyncAndShare", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Synced.
        /// </summary>
        public static string Synced {
            get {
                return ResourceManager.GetString("Synced", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sync error.
        /// </summary>
        public static string SyncError {
            get {
                return ResourceManager.GetString("SyncError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Synchronise times.
        /// </summary>
        public static string SynchroniseTimes {
            get {
                return ResourceManager.GetString("SynchroniseTimes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Syncing.
        /// </summary>
        public static string Syncing {
            get {
                return ResourceManager.GetString("Syncing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Syncing with cloud.
        /// </summary>
        public static string SyncingWithCloud {
            get {
                return ResourceManager.GetString("SyncingWithCloud", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Table Types.
        /// </summary>
        public static string TableTypes {
            get {
                return ResourceManager.GetString("TableTypes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Table view.
        /// </summary>
        public static string TableView {
            get {
                return ResourceManager.GetString("TableView", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tamper.
        /// </summary>
        public static string Tamper {
            get {
                return ResourceManager.GetString("Tamper", resourceCulture);
            }
        }
    }
}
