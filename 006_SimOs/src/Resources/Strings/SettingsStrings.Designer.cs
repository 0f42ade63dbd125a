namespace SimOs.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public static class SettingsStrings {
        
        private static global::System.Resources.ResourceManager resourceManager;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceManager, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.SettingsStrings", typeof(SettingsStrings).Assembly);
                    resourceManager = temp;
                }
                return resourceManager;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        public static global::System.Globalization.CultureInfo Culture {
            get;
            set;
        }
        
        public static string Account_ActionFailed {
            get {
                return ResourceManager.GetString("Account_ActionFailed", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_AddPasskey {
            get {
                return ResourceManager.GetString("Account_AddPasskey", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_BackUpNow {
            get {
                return ResourceManager.GetString("Account_BackUpNow", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_BackupUnavailable {
            get {
                return ResourceManager.GetString("Account_BackupUnavailable", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Backup_AlreadyRunning {
            get {
                return ResourceManager.GetString("Account_Backup_AlreadyRunning", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Backup_FailedItemFormat {
            get {
                return ResourceManager.GetString("Account_Backup_FailedItemFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Backup_MoreFailuresFormat {
            get {
                return ResourceManager.GetString("Account_Backup_MoreFailuresFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Backup_ResultFormat {
            get {
                return ResourceManager.GetString("Account_Backup_ResultFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Backup_ResultNoFailuresFormat {
            get {
                return ResourceManager.GetString("Account_Backup_ResultNoFailuresFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Backup_Running {
            get {
                return ResourceManager.GetString("Account_Backup_Running", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Backup_SafeMode {
            get {
                return ResourceManager.GetString("Account_Backup_SafeMode", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Backup_SignedOut {
            get {
                return ResourceManager.GetString("Account_Backup_SignedOut", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_BrowserFailed {
            get {
                return ResourceManager.GetString("Account_BrowserFailed", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_CancelSignIn {
            get {
                return ResourceManager.GetString("Account_CancelSignIn", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_DataStatement {
            get {
                return ResourceManager.GetString("Account_DataStatement", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Header {
            get {
                return ResourceManager.GetString("Account_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_LastBackup_FailedFormat {
            get {
                return ResourceManager.GetString("Account_LastBackup_FailedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_LastBackup_Format {
            get {
                return ResourceManager.GetString("Account_LastBackup_Format", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_LastBackup_None {
            get {
                return ResourceManager.GetString("Account_LastBackup_None", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Manage {
            get {
                return ResourceManager.GetString("Account_Manage", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Open {
            get {
                return ResourceManager.GetString("Account_Open", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_PrivacyLink {
            get {
                return ResourceManager.GetString("Account_PrivacyLink", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_PrivacyUrl {
            get {
                return ResourceManager.GetString("Account_PrivacyUrl", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Restore {
            get {
                return ResourceManager.GetString("Account_Restore", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Restore_Running {
            get {
                return ResourceManager.GetString("Account_Restore_Running", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_SafeMode {
            get {
                return ResourceManager.GetString("Account_SafeMode", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_ServiceUnreachable {
            get {
                return ResourceManager.GetString("Account_ServiceUnreachable", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_SessionEnded {
            get {
                return ResourceManager.GetString("Account_SessionEnded", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_SignIn {
            get {
                return ResourceManager.GetString("Account_SignIn", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_SignInFailed {
            get {
                return ResourceManager.GetString("Account_SignInFailed", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_SignInRefused {
            get {
                return ResourceManager.GetString("Account_SignInRefused", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_SignOut {
            get {
                return ResourceManager.GetString("Account_SignOut", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_SignedIn {
            get {
                return ResourceManager.GetString("Account_SignedIn", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_SignedInFormat {
            get {
                return ResourceManager.GetString("Account_SignedInFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_SignedOut_Description {
            get {
                return ResourceManager.GetString("Account_SignedOut_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_SignedOut_Description_AccountOnly {
            get {
                return ResourceManager.GetString("Account_SignedOut_Description_AccountOnly", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_SigningIn {
            get {
                return ResourceManager.GetString("Account_SigningIn", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Suspended {
            get {
                return ResourceManager.GetString("Account_Suspended", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Unavailable {
            get {
                return ResourceManager.GetString("Account_Unavailable", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Unavailable_Retry {
            get {
                return ResourceManager.GetString("Account_Unavailable_Retry", Culture) ?? string.Empty;
            }
        }
        
        public static string Account_Usage_Format {
            get {
                return ResourceManager.GetString("Account_Usage_Format", Culture) ?? string.Empty;
            }
        }
        
        public static string Advanced_DeveloperMode_Header {
            get {
                return ResourceManager.GetString("Advanced_DeveloperMode_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Advanced_FirmwareGateBypass_Description {
            get {
                return ResourceManager.GetString("Advanced_FirmwareGateBypass_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string Advanced_FirmwareGateBypass_Header {
            get {
                return ResourceManager.GetString("Advanced_FirmwareGateBypass_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Advanced_Header {
            get {
                return ResourceManager.GetString("Advanced_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Advanced_PseudoLocalization_Header {
            get {
                return ResourceManager.GetString("Advanced_PseudoLocalization_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Advanced_RenderIsolation_Description {
            get {
                return ResourceManager.GetString("Advanced_RenderIsolation_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string Advanced_RenderIsolation_Header {
            get {
                return ResourceManager.GetString("Advanced_RenderIsolation_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string AutoNavigateMigration_Action {
            get {
                return ResourceManager.GetString("AutoNavigateMigration_Action", Culture) ?? string.Empty;
            }
        }
        
        public static string AutoNavigateMigration_Message {
            get {
                return ResourceManager.GetString("AutoNavigateMigration_Message", Culture) ?? string.Empty;
            }
        }
        
        public static string AutoNavigateMigration_Title {
            get {
                return ResourceManager.GetString("AutoNavigateMigration_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string General_AutoNavigate_Description {
            get {
                return ResourceManager.GetString("General_AutoNavigate_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string General_AutoNavigate_Header {
            get {
                return ResourceManager.GetString("General_AutoNavigate_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string General_CloseToTray_Header {
            get {
                return ResourceManager.GetString("General_CloseToTray_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string General_Header {
            get {
                return ResourceManager.GetString("General_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string General_LedSourceCheck_Description {
            get {
                return ResourceManager.GetString("General_LedSourceCheck_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string General_LedSourceCheck_Header {
            get {
                return ResourceManager.GetString("General_LedSourceCheck_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string General_RFactor2PluginPrompt_Description {
            get {
                return ResourceManager.GetString("General_RFactor2PluginPrompt_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string General_RFactor2PluginPrompt_Header {
            get {
                return ResourceManager.GetString("General_RFactor2PluginPrompt_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string General_StartMinimized_Header {
            get {
                return ResourceManager.GetString("General_StartMinimized_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string General_StartWithWindows_Header {
            get {
                return ResourceManager.GetString("General_StartWithWindows_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Maintenance_CrashReports_Description {
            get {
                return ResourceManager.GetString("Maintenance_CrashReports_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string Maintenance_CrashReports_Header {
            get {
                return ResourceManager.GetString("Maintenance_CrashReports_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Maintenance_Diagnostics_Action {
            get {
                return ResourceManager.GetString("Maintenance_Diagnostics_Action", Culture) ?? string.Empty;
            }
        }
        
        public static string Maintenance_Diagnostics_Header {
            get {
                return ResourceManager.GetString("Maintenance_Diagnostics_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Maintenance_Export_Action {
            get {
                return ResourceManager.GetString("Maintenance_Export_Action", Culture) ?? string.Empty;
            }
        }
        
        public static string Maintenance_Export_Header {
            get {
                return ResourceManager.GetString("Maintenance_Export_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Maintenance_Header {
            get {
                return ResourceManager.GetString("Maintenance_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Maintenance_Reinstall_Action {
            get {
                return ResourceManager.GetString("Maintenance_Reinstall_Action", Culture) ?? string.Empty;
            }
        }
        
        public static string Maintenance_Reinstall_Header {
            get {
                return ResourceManager.GetString("Maintenance_Reinstall_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Maintenance_Reinstall_SelectionMessage {
            get {
                return ResourceManager.GetString("Maintenance_Reinstall_SelectionMessage", Culture) ?? string.Empty;
            }
        }
        
        public static string Maintenance_SimHubLogs_Always {
            get {
                return ResourceManager.GetString("Maintenance_SimHubLogs_Always", Culture) ?? string.Empty;
            }
        }
        
        public static string Maintenance_SimHubLogs_Ask {
            get {
                return ResourceManager.GetString("Maintenance_SimHubLogs_Ask", Culture) ?? string.Empty;
            }
        }
        
        public static string Maintenance_SimHubLogs_Header {
            get {
                return ResourceManager.GetString("Maintenance_SimHubLogs_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Maintenance_SimHubLogs_Never {
            get {
                return ResourceManager.GetString("Maintenance_SimHubLogs_Never", Culture) ?? string.Empty;
            }
        }
        
        public static string Page_Description {
            get {
                return ResourceManager.GetString("Page_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string Page_Title {
            get {
                return ResourceManager.GetString("Page_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_Saved {
            get {
                return ResourceManager.GetString("Snackbar_Saved", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_Title {
            get {
                return ResourceManager.GetString("Snackbar_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Detecting_Header {
            get {
                return ResourceManager.GetString("Telemetry_Detecting_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Detection_SourceManual {
            get {
                return ResourceManager.GetString("Telemetry_Detection_SourceManual", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Detection_SourceRegistry {
            get {
                return ResourceManager.GetString("Telemetry_Detection_SourceRegistry", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Detection_SourceSteam {
            get {
                return ResourceManager.GetString("Telemetry_Detection_SourceSteam", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Header {
            get {
                return ResourceManager.GetString("Telemetry_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_IRacingLogging_Action {
            get {
                return ResourceManager.GetString("Telemetry_IRacingLogging_Action", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_IRacingLogging_Header {
            get {
                return ResourceManager.GetString("Telemetry_IRacingLogging_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_IRacingLogging_StatusDisabled {
            get {
                return ResourceManager.GetString("Telemetry_IRacingLogging_StatusDisabled", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_IRacingLogging_StatusEnabled {
            get {
                return ResourceManager.GetString("Telemetry_IRacingLogging_StatusEnabled", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_IRacingLogging_StatusFileNotFound {
            get {
                return ResourceManager.GetString("Telemetry_IRacingLogging_StatusFileNotFound", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_IRacingLogging_StatusUnknown {
            get {
                return ResourceManager.GetString("Telemetry_IRacingLogging_StatusUnknown", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_InstallLocation_Browse {
            get {
                return ResourceManager.GetString("Telemetry_InstallLocation_Browse", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_InstallLocation_BrowseDialogFallbackName {
            get {
                return ResourceManager.GetString("Telemetry_InstallLocation_BrowseDialogFallbackName", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_InstallLocation_BrowseDialogTitle {
            get {
                return ResourceManager.GetString("Telemetry_InstallLocation_BrowseDialogTitle", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_InstallLocation_Header {
            get {
                return ResourceManager.GetString("Telemetry_InstallLocation_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_InstallLocation_NotDetected {
            get {
                return ResourceManager.GetString("Telemetry_InstallLocation_NotDetected", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Plugin_ActionInstall {
            get {
                return ResourceManager.GetString("Telemetry_Plugin_ActionInstall", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Plugin_ActionUpdate {
            get {
                return ResourceManager.GetString("Telemetry_Plugin_ActionUpdate", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Plugin_Header {
            get {
                return ResourceManager.GetString("Telemetry_Plugin_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Plugin_SimHubMessage {
            get {
                return ResourceManager.GetString("Telemetry_Plugin_SimHubMessage", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Plugin_SimHubTitle {
            get {
                return ResourceManager.GetString("Telemetry_Plugin_SimHubTitle", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Plugin_StatusNotInstalled {
            get {
                return ResourceManager.GetString("Telemetry_Plugin_StatusNotInstalled", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Plugin_StatusOurs {
            get {
                return ResourceManager.GetString("Telemetry_Plugin_StatusOurs", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Plugin_StatusOursUpdateAvailable {
            get {
                return ResourceManager.GetString("Telemetry_Plugin_StatusOursUpdateAvailable", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Plugin_StatusSimHub {
            get {
                return ResourceManager.GetString("Telemetry_Plugin_StatusSimHub", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Plugin_StatusUnknown {
            get {
                return ResourceManager.GetString("Telemetry_Plugin_StatusUnknown", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Processing_Description {
            get {
                return ResourceManager.GetString("Telemetry_Processing_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Processing_Header {
            get {
                return ResourceManager.GetString("Telemetry_Processing_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Source_AutoFormat {
            get {
                return ResourceManager.GetString("Telemetry_Source_AutoFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Source_AutoWaiting {
            get {
                return ResourceManager.GetString("Telemetry_Source_AutoWaiting", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Source_Debug {
            get {
                return ResourceManager.GetString("Telemetry_Source_Debug", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Source_Header {
            get {
                return ResourceManager.GetString("Telemetry_Source_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Source_None {
            get {
                return ResourceManager.GetString("Telemetry_Source_None", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Status_Ams2SharedMemoryOffFormat {
            get {
                return ResourceManager.GetString("Telemetry_Status_Ams2SharedMemoryOffFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Status_Ams2UnsupportedVersionFormat {
            get {
                return ResourceManager.GetString("Telemetry_Status_Ams2UnsupportedVersionFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Status_ConnectedFormat {
            get {
                return ResourceManager.GetString("Telemetry_Status_ConnectedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Status_Error {
            get {
                return ResourceManager.GetString("Telemetry_Status_Error", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Status_Title {
            get {
                return ResourceManager.GetString("Telemetry_Status_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Status_WaitingFormat {
            get {
                return ResourceManager.GetString("Telemetry_Status_WaitingFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Tester_Action {
            get {
                return ResourceManager.GetString("Telemetry_Tester_Action", Culture) ?? string.Empty;
            }
        }
        
        public static string Telemetry_Tester_Header {
            get {
                return ResourceManager.GetString("Telemetry_Tester_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Units_Distance_Header {
            get {
                return ResourceManager.GetString("Units_Distance_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Units_Header {
            get {
                return ResourceManager.GetString("Units_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Units_Speed_Header {
            get {
                return ResourceManager.GetString("Units_Speed_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Units_Temperature_Header {
            get {
                return ResourceManager.GetString("Units_Temperature_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Units_Volume_Header {
            get {
                return ResourceManager.GetString("Units_Volume_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Updates_AppBetaOptOut_Message {
            get {
                return ResourceManager.GetString("Updates_AppBetaOptOut_Message", Culture) ?? string.Empty;
            }
        }
        
        public static string Updates_AppBeta_Header {
            get {
                return ResourceManager.GetString("Updates_AppBeta_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Updates_Beta_ActiveMessage {
            get {
                return ResourceManager.GetString("Updates_Beta_ActiveMessage", Culture) ?? string.Empty;
            }
        }
        
        public static string Updates_Beta_Header {
            get {
                return ResourceManager.GetString("Updates_Beta_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Updates_DriverConflicts_Description {
            get {
                return ResourceManager.GetString("Updates_DriverConflicts_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string Updates_DriverConflicts_Header {
            get {
                return ResourceManager.GetString("Updates_DriverConflicts_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Updates_FirmwareBeta_Header {
            get {
                return ResourceManager.GetString("Updates_FirmwareBeta_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Updates_Header {
            get {
                return ResourceManager.GetString("Updates_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Version_Format {
            get {
                return ResourceManager.GetString("Version_Format", Culture) ?? string.Empty;
            }
        }
    }
}
