namespace SimOs.Resources.Strings {
    using System.Reflection;

    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public static class DeviceLedStrings {
        private static global::System.Resources.ResourceManager resourceManager;

        /// <summary>
        ///   Returns the cached ResourceManager instance.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                return resourceManager ?? (resourceManager = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.DeviceLedStrings", typeof(DeviceLedStrings).Assembly));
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

        public static string Action_ExportProfile {
            get { return ResourceManager.GetString("Action_ExportProfile", Culture) ?? string.Empty; }
        }

        public static string Action_IdentifyLed {
            get { return ResourceManager.GetString("Action_IdentifyLed", Culture) ?? string.Empty; }
        }

        public static string Action_ImportProfile {
            get { return ResourceManager.GetString("Action_ImportProfile", Culture) ?? string.Empty; }
        }

        public static string Action_PauseView {
            get { return ResourceManager.GetString("Action_PauseView", Culture) ?? string.Empty; }
        }

        public static string Action_Redo {
            get { return ResourceManager.GetString("Action_Redo", Culture) ?? string.Empty; }
        }

        public static string Action_ResumeView {
            get { return ResourceManager.GetString("Action_ResumeView", Culture) ?? string.Empty; }
        }

        public static string Action_Revert {
            get { return ResourceManager.GetString("Action_Revert", Culture) ?? string.Empty; }
        }

        public static string Action_TurnOffLeds {
            get { return ResourceManager.GetString("Action_TurnOffLeds", Culture) ?? string.Empty; }
        }

        public static string Action_Undo {
            get { return ResourceManager.GetString("Action_Undo", Culture) ?? string.Empty; }
        }

        public static string Advanced_DesignerStatus {
            get { return ResourceManager.GetString("Advanced_DesignerStatus", Culture) ?? string.Empty; }
        }

        public static string Advanced_IdleTab {
            get { return ResourceManager.GetString("Advanced_IdleTab", Culture) ?? string.Empty; }
        }

        public static string Advanced_PalettesTab {
            get { return ResourceManager.GetString("Advanced_PalettesTab", Culture) ?? string.Empty; }
        }

        public static string Advanced_PerLedTab {
            get { return ResourceManager.GetString("Advanced_PerLedTab", Culture) ?? string.Empty; }
        }

        public static string Advanced_RulesTab {
            get { return ResourceManager.GetString("Advanced_RulesTab", Culture) ?? string.Empty; }
        }

        public static string AutoUpdate_Badge {
            get { return ResourceManager.GetString("AutoUpdate_Badge", Culture) ?? string.Empty; }
        }

        public static string BalanceCalibration_DebugBuild {
            get { return ResourceManager.GetString("BalanceCalibration_DebugBuild", Culture) ?? string.Empty; }
        }

        public static string BalanceCalibration_Description {
            get { return ResourceManager.GetString("BalanceCalibration_Description", Culture) ?? string.Empty; }
        }

        public static string BalanceCalibration_EncoderRatio {
            get { return ResourceManager.GetString("BalanceCalibration_EncoderRatio", Culture) ?? string.Empty; }
        }

        public static string BalanceCalibration_Header {
            get { return ResourceManager.GetString("BalanceCalibration_Header", Culture) ?? string.Empty; }
        }

        public static string BalanceCalibration_Reset {
            get { return ResourceManager.GetString("BalanceCalibration_Reset", Culture) ?? string.Empty; }
        }

        public static string Basic_AdvancedHint {
            get { return ResourceManager.GetString("Basic_AdvancedHint", Culture) ?? string.Empty; }
        }

        public static string Basic_Alert_Abs {
            get { return ResourceManager.GetString("Basic_Alert_Abs", Culture) ?? string.Empty; }
        }

        public static string Basic_Alert_Flags {
            get { return ResourceManager.GetString("Basic_Alert_Flags", Culture) ?? string.Empty; }
        }

        public static string Basic_Alert_PitLimiter {
            get { return ResourceManager.GetString("Basic_Alert_PitLimiter", Culture) ?? string.Empty; }
        }

        public static string Basic_Alert_Spotter {
            get { return ResourceManager.GetString("Basic_Alert_Spotter", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_Abs {
            get { return ResourceManager.GetString("Basic_Alerts_Abs", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_Abs_Description {
            get { return ResourceManager.GetString("Basic_Alerts_Abs_Description", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_BlueFlag {
            get { return ResourceManager.GetString("Basic_Alerts_BlueFlag", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_Description {
            get { return ResourceManager.GetString("Basic_Alerts_Description", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_Drs {
            get { return ResourceManager.GetString("Basic_Alerts_Drs", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_Drs_Description {
            get { return ResourceManager.GetString("Basic_Alerts_Drs_Description", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_Flags {
            get { return ResourceManager.GetString("Basic_Alerts_Flags", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_Flags_Description {
            get { return ResourceManager.GetString("Basic_Alerts_Flags_Description", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_LowFuel {
            get { return ResourceManager.GetString("Basic_Alerts_LowFuel", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_LowFuel_Description {
            get { return ResourceManager.GetString("Basic_Alerts_LowFuel_Description", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_PitLimiter {
            get { return ResourceManager.GetString("Basic_Alerts_PitLimiter", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_PitLimiter_Description {
            get { return ResourceManager.GetString("Basic_Alerts_PitLimiter_Description", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_Spotter {
            get { return ResourceManager.GetString("Basic_Alerts_Spotter", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_Spotter_Description {
            get { return ResourceManager.GetString("Basic_Alerts_Spotter_Description", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_Title {
            get { return ResourceManager.GetString("Basic_Alerts_Title", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_TractionControl {
            get { return ResourceManager.GetString("Basic_Alerts_TractionControl", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_TractionControl_Description {
            get { return ResourceManager.GetString("Basic_Alerts_TractionControl_Description", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_Unavailable {
            get { return ResourceManager.GetString("Basic_Alerts_Unavailable", Culture) ?? string.Empty; }
        }

        public static string Basic_Alerts_YellowFlag {
            get { return ResourceManager.GetString("Basic_Alerts_YellowFlag", Culture) ?? string.Empty; }
        }

        public static string Basic_Color_Label {
            get { return ResourceManager.GetString("Basic_Color_Label", Culture) ?? string.Empty; }
        }

        public static string Basic_Colorway_Label {
            get { return ResourceManager.GetString("Basic_Colorway_Label", Culture) ?? string.Empty; }
        }

        public static string Basic_Configure {
            get { return ResourceManager.GetString("Basic_Configure", Culture) ?? string.Empty; }
        }

        public static string Basic_CustomColor_Label {
            get { return ResourceManager.GetString("Basic_CustomColor_Label", Culture) ?? string.Empty; }
        }

        public static string Basic_LedCount_Suffix {
            get { return ResourceManager.GetString("Basic_LedCount_Suffix", Culture) ?? string.Empty; }
        }

        public static string Basic_Mode_Label {
            get { return ResourceManager.GetString("Basic_Mode_Label", Culture) ?? string.Empty; }
        }

        public static string Basic_NotAvailable {
            get { return ResourceManager.GetString("Basic_NotAvailable", Culture) ?? string.Empty; }
        }

        public static string Basic_OpenAdvanced {
            get { return ResourceManager.GetString("Basic_OpenAdvanced", Culture) ?? string.Empty; }
        }

        public static string Basic_OpenPalettes {
            get { return ResourceManager.GetString("Basic_OpenPalettes", Culture) ?? string.Empty; }
        }

        public static string Basic_Parked_Breathing {
            get { return ResourceManager.GetString("Basic_Parked_Breathing", Culture) ?? string.Empty; }
        }

        public static string Basic_Parked_Description {
            get { return ResourceManager.GetString("Basic_Parked_Description", Culture) ?? string.Empty; }
        }

        public static string Basic_Parked_Off {
            get { return ResourceManager.GetString("Basic_Parked_Off", Culture) ?? string.Empty; }
        }

        public static string Basic_Parked_Title {
            get { return ResourceManager.GetString("Basic_Parked_Title", Culture) ?? string.Empty; }
        }

        public static string Basic_PresetProfile_Label {
            get { return ResourceManager.GetString("Basic_PresetProfile_Label", Culture) ?? string.Empty; }
        }

        public static string Basic_QuickSetup_Description {
            get { return ResourceManager.GetString("Basic_QuickSetup_Description", Culture) ?? string.Empty; }
        }

        public static string Basic_QuickSetup_Title {
            get { return ResourceManager.GetString("Basic_QuickSetup_Title", Culture) ?? string.Empty; }
        }

        public static string Basic_Rpm_Description {
            get { return ResourceManager.GetString("Basic_Rpm_Description", Culture) ?? string.Empty; }
        }

        public static string Basic_Rpm_Title {
            get { return ResourceManager.GetString("Basic_Rpm_Title", Culture) ?? string.Empty; }
        }

        public static string Basic_SaveFailedStatus {
            get { return ResourceManager.GetString("Basic_SaveFailedStatus", Culture) ?? string.Empty; }
        }

        public static string Basic_SolidColor_Label {
            get { return ResourceManager.GetString("Basic_SolidColor_Label", Culture) ?? string.Empty; }
        }

        public static string Basic_SolidColorMode {
            get { return ResourceManager.GetString("Basic_SolidColorMode", Culture) ?? string.Empty; }
        }

        public static string Basic_Swatch_Amber {
            get { return ResourceManager.GetString("Basic_Swatch_Amber", Culture) ?? string.Empty; }
        }

        public static string Basic_Swatch_Blue {
            get { return ResourceManager.GetString("Basic_Swatch_Blue", Culture) ?? string.Empty; }
        }

        public static string Basic_Swatch_Green {
            get { return ResourceManager.GetString("Basic_Swatch_Green", Culture) ?? string.Empty; }
        }

        public static string Basic_Swatch_Magenta {
            get { return ResourceManager.GetString("Basic_Swatch_Magenta", Culture) ?? string.Empty; }
        }

        public static string Basic_Swatch_Red {
            get { return ResourceManager.GetString("Basic_Swatch_Red", Culture) ?? string.Empty; }
        }

        public static string Basic_Swatch_Teal {
            get { return ResourceManager.GetString("Basic_Swatch_Teal", Culture) ?? string.Empty; }
        }

        public static string Basic_Swatch_Violet {
            get { return ResourceManager.GetString("Basic_Swatch_Violet", Culture) ?? string.Empty; }
        }

        public static string Basic_Swatch_White {
            get { return ResourceManager.GetString("Basic_Swatch_White", Culture) ?? string.Empty; }
        }

        public static string Basic_Swatch_Yellow {
            get { return ResourceManager.GetString("Basic_Swatch_Yellow", Culture) ?? string.Empty; }
        }

        public static string Basic_Theme_Description {
            get { return ResourceManager.GetString("Basic_Theme_Description", Culture) ?? string.Empty; }
        }

        public static string Basic_Theme_Title {
            get { return ResourceManager.GetString("Basic_Theme_Title", Culture) ?? string.Empty; }
        }

        public static string Brightness_Adjust {
            get { return ResourceManager.GetString("Brightness_Adjust", Culture) ?? string.Empty; }
        }

        public static string Brightness_Buttons {
            get { return ResourceManager.GetString("Brightness_Buttons", Culture) ?? string.Empty; }
        }

        public static string Brightness_Buttons_Description {
            get { return ResourceManager.GetString("Brightness_Buttons_Description", Culture) ?? string.Empty; }
        }

        public static string Brightness_Done {
            get { return ResourceManager.GetString("Brightness_Done", Culture) ?? string.Empty; }
        }

        public static string Brightness_Header {
            get { return ResourceManager.GetString("Brightness_Header", Culture) ?? string.Empty; }
        }

        public static string Brightness_Matrix {
            get { return ResourceManager.GetString("Brightness_Matrix", Culture) ?? string.Empty; }
        }

        public static string Brightness_Matrix_Description {
            get { return ResourceManager.GetString("Brightness_Matrix_Description", Culture) ?? string.Empty; }
        }

        public static string Brightness_Summary_GroupFormat {
            get { return ResourceManager.GetString("Brightness_Summary_GroupFormat", Culture) ?? string.Empty; }
        }

        public static string Brightness_Summary_LimitFormat {
            get { return ResourceManager.GetString("Brightness_Summary_LimitFormat", Culture) ?? string.Empty; }
        }

        public static string Brightness_Summary_Separator {
            get { return ResourceManager.GetString("Brightness_Summary_Separator", Culture) ?? string.Empty; }
        }

        public static string Brightness_Telemetry {
            get { return ResourceManager.GetString("Brightness_Telemetry", Culture) ?? string.Empty; }
        }

        public static string Brightness_Telemetry_Description {
            get { return ResourceManager.GetString("Brightness_Telemetry_Description", Culture) ?? string.Empty; }
        }

        public static string Brightness_WheelLimit_Description {
            get { return ResourceManager.GetString("Brightness_WheelLimit_Description", Culture) ?? string.Empty; }
        }

        public static string Brightness_WheelLimit_Header {
            get { return ResourceManager.GetString("Brightness_WheelLimit_Header", Culture) ?? string.Empty; }
        }

        public static string Brightness_WheelLimit_PowerWarningMessage {
            get { return ResourceManager.GetString("Brightness_WheelLimit_PowerWarningMessage", Culture) ?? string.Empty; }
        }

        public static string Brightness_WheelLimit_PowerWarningTitle {
            get { return ResourceManager.GetString("Brightness_WheelLimit_PowerWarningTitle", Culture) ?? string.Empty; }
        }

        public static string Dialog_DeleteProfile_Message {
            get { return ResourceManager.GetString("Dialog_DeleteProfile_Message", Culture) ?? string.Empty; }
        }

        public static string Dialog_DeleteProfile_Title {
            get { return ResourceManager.GetString("Dialog_DeleteProfile_Title", Culture) ?? string.Empty; }
        }

        public static string Dialog_ExportProfile_Title {
            get { return ResourceManager.GetString("Dialog_ExportProfile_Title", Culture) ?? string.Empty; }
        }

        public static string Dialog_ImportProfile_Title {
            get { return ResourceManager.GetString("Dialog_ImportProfile_Title", Culture) ?? string.Empty; }
        }

        public static string Dialog_ImportSimHub_Title {
            get { return ResourceManager.GetString("Dialog_ImportSimHub_Title", Culture) ?? string.Empty; }
        }

        public static string Dialog_LeaveProfile_Discard {
            get { return ResourceManager.GetString("Dialog_LeaveProfile_Discard", Culture) ?? string.Empty; }
        }

        public static string Dialog_LeaveProfile_KeepEditing {
            get { return ResourceManager.GetString("Dialog_LeaveProfile_KeepEditing", Culture) ?? string.Empty; }
        }

        public static string Dialog_LeaveProfile_Message {
            get { return ResourceManager.GetString("Dialog_LeaveProfile_Message", Culture) ?? string.Empty; }
        }

        public static string Dialog_LeaveProfile_SafeModeMessage {
            get { return ResourceManager.GetString("Dialog_LeaveProfile_SafeModeMessage", Culture) ?? string.Empty; }
        }

        public static string Dialog_LeaveProfile_Save {
            get { return ResourceManager.GetString("Dialog_LeaveProfile_Save", Culture) ?? string.Empty; }
        }

        public static string Dialog_LeaveProfile_Title {
            get { return ResourceManager.GetString("Dialog_LeaveProfile_Title", Culture) ?? string.Empty; }
        }

        public static string Dialog_LedProfileFileFilter_Label {
            get { return ResourceManager.GetString("Dialog_LedProfileFileFilter_Label", Culture) ?? string.Empty; }
        }

        public static string Dialog_NewProfile_DefaultValue {
            get { return ResourceManager.GetString("Dialog_NewProfile_DefaultValue", Culture) ?? string.Empty; }
        }

        public static string Dialog_NewProfile_Message {
            get { return ResourceManager.GetString("Dialog_NewProfile_Message", Culture) ?? string.Empty; }
        }

        public static string Dialog_NewProfile_PrimaryButton {
            get { return ResourceManager.GetString("Dialog_NewProfile_PrimaryButton", Culture) ?? string.Empty; }
        }

        public static string Dialog_NewProfile_Title {
            get { return ResourceManager.GetString("Dialog_NewProfile_Title", Culture) ?? string.Empty; }
        }

        public static string Dialog_RenameProfile_Message {
            get { return ResourceManager.GetString("Dialog_RenameProfile_Message", Culture) ?? string.Empty; }
        }

        public static string Dialog_RenameProfile_Title {
            get { return ResourceManager.GetString("Dialog_RenameProfile_Title", Culture) ?? string.Empty; }
        }

        public static string Dialog_SimHubExportFileFilter_Label {
            get { return ResourceManager.GetString("Dialog_SimHubExportFileFilter_Label", Culture) ?? string.Empty; }
        }

        public static string Dialog_SimHubProfiles_Message {
            get { return ResourceManager.GetString("Dialog_SimHubProfiles_Message", Culture) ?? string.Empty; }
        }

        public static string Dialog_SimHubProfiles_PrimaryButton {
            get { return ResourceManager.GetString("Dialog_SimHubProfiles_PrimaryButton", Culture) ?? string.Empty; }
        }

        public static string Dialog_SimHubProfiles_Title {
            get { return ResourceManager.GetString("Dialog_SimHubProfiles_Title", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Brightness {
            get { return ResourceManager.GetString("FirmwareIdle_Brightness", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_ColorTheme {
            get { return ResourceManager.GetString("FirmwareIdle_ColorTheme", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Description {
            get { return ResourceManager.GetString("FirmwareIdle_Description", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Effect {
            get { return ResourceManager.GetString("FirmwareIdle_Effect", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Effect_AuroraFlow {
            get { return ResourceManager.GetString("FirmwareIdle_Effect_AuroraFlow", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Effect_Diagonal {
            get { return ResourceManager.GetString("FirmwareIdle_Effect_Diagonal", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Effect_Heartbeat {
            get { return ResourceManager.GetString("FirmwareIdle_Effect_Heartbeat", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Effect_KnightRider {
            get { return ResourceManager.GetString("FirmwareIdle_Effect_KnightRider", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Effect_LiquidRise {
            get { return ResourceManager.GetString("FirmwareIdle_Effect_LiquidRise", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Effect_Off {
            get { return ResourceManager.GetString("FirmwareIdle_Effect_Off", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Effect_RadarSweep {
            get { return ResourceManager.GetString("FirmwareIdle_Effect_RadarSweep", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Effect_Supernova {
            get { return ResourceManager.GetString("FirmwareIdle_Effect_Supernova", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Effect_TopDown {
            get { return ResourceManager.GetString("FirmwareIdle_Effect_TopDown", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Preview {
            get { return ResourceManager.GetString("FirmwareIdle_Preview", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Save {
            get { return ResourceManager.GetString("FirmwareIdle_Save", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_StatusPreviewed {
            get { return ResourceManager.GetString("FirmwareIdle_StatusPreviewed", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_StatusSaved {
            get { return ResourceManager.GetString("FirmwareIdle_StatusSaved", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Theme_Ascent {
            get { return ResourceManager.GetString("FirmwareIdle_Theme_Ascent", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Theme_Glacier {
            get { return ResourceManager.GetString("FirmwareIdle_Theme_Glacier", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Theme_Kitt {
            get { return ResourceManager.GetString("FirmwareIdle_Theme_Kitt", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Theme_Matrix {
            get { return ResourceManager.GetString("FirmwareIdle_Theme_Matrix", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Theme_Miami {
            get { return ResourceManager.GetString("FirmwareIdle_Theme_Miami", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Theme_Phantom {
            get { return ResourceManager.GetString("FirmwareIdle_Theme_Phantom", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Theme_Prime {
            get { return ResourceManager.GetString("FirmwareIdle_Theme_Prime", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Theme_SolarFlare {
            get { return ResourceManager.GetString("FirmwareIdle_Theme_SolarFlare", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Theme_Suzuki {
            get { return ResourceManager.GetString("FirmwareIdle_Theme_Suzuki", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Theme_Tkx {
            get { return ResourceManager.GetString("FirmwareIdle_Theme_Tkx", Culture) ?? string.Empty; }
        }

        public static string FirmwareIdle_Title {
            get { return ResourceManager.GetString("FirmwareIdle_Title", Culture) ?? string.Empty; }
        }

        public static string LedMap_Failed_DescriptionFormat {
            get { return ResourceManager.GetString("LedMap_Failed_DescriptionFormat", Culture) ?? string.Empty; }
        }

        public static string LedMap_Failed_Title {
            get { return ResourceManager.GetString("LedMap_Failed_Title", Culture) ?? string.Empty; }
        }

        public static string LedMap_NotApplicable_Description {
            get { return ResourceManager.GetString("LedMap_NotApplicable_Description", Culture) ?? string.Empty; }
        }

        public static string LedMap_NotApplicable_Title {
            get { return ResourceManager.GetString("LedMap_NotApplicable_Title", Culture) ?? string.Empty; }
        }

        public static string LedMap_Waiting_Description {
            get { return ResourceManager.GetString("LedMap_Waiting_Description", Culture) ?? string.Empty; }
        }

        public static string LedMap_Waiting_Title {
            get { return ResourceManager.GetString("LedMap_Waiting_Title", Culture) ?? string.Empty; }
        }

        public static string Management_Eyebrow {
            get { return ResourceManager.GetString("Management_Eyebrow", Culture) ?? string.Empty; }
        }

        public static string Mode_Advanced {
            get { return ResourceManager.GetString("Mode_Advanced", Culture) ?? string.Empty; }
        }

        public static string Mode_Basic {
            get { return ResourceManager.GetString("Mode_Basic", Culture) ?? string.Empty; }
        }

        public static string Mode_Switch_AutomationName {
            get { return ResourceManager.GetString("Mode_Switch_AutomationName", Culture) ?? string.Empty; }
        }

        public static string NoProfileSelected_Message {
            get { return ResourceManager.GetString("NoProfileSelected_Message", Culture) ?? string.Empty; }
        }

        public static string NoProfileSelected_Title {
            get { return ResourceManager.GetString("NoProfileSelected_Title", Culture) ?? string.Empty; }
        }

        public static string Page_Title {
            get { return ResourceManager.GetString("Page_Title", Culture) ?? string.Empty; }
        }

        public static string Recovery_ChangedMessage {
            get { return ResourceManager.GetString("Recovery_ChangedMessage", Culture) ?? string.Empty; }
        }

        public static string Recovery_DifferentMapMessage {
            get { return ResourceManager.GetString("Recovery_DifferentMapMessage", Culture) ?? string.Empty; }
        }

        public static string Recovery_DifferentProfileMessage {
            get { return ResourceManager.GetString("Recovery_DifferentProfileMessage", Culture) ?? string.Empty; }
        }

        public static string Recovery_Discard {
            get { return ResourceManager.GetString("Recovery_Discard", Culture) ?? string.Empty; }
        }

        public static string Recovery_DiscardFailedMessage {
            get { return ResourceManager.GetString("Recovery_DiscardFailedMessage", Culture) ?? string.Empty; }
        }

        public static string Recovery_Later {
            get { return ResourceManager.GetString("Recovery_Later", Culture) ?? string.Empty; }
        }

        public static string Recovery_LegacyMessage {
            get { return ResourceManager.GetString("Recovery_LegacyMessage", Culture) ?? string.Empty; }
        }

        public static string Recovery_MatchingMessage {
            get { return ResourceManager.GetString("Recovery_MatchingMessage", Culture) ?? string.Empty; }
        }

        public static string Recovery_MissingProfileMessage {
            get { return ResourceManager.GetString("Recovery_MissingProfileMessage", Culture) ?? string.Empty; }
        }

        public static string Recovery_ReadFailedMessage {
            get { return ResourceManager.GetString("Recovery_ReadFailedMessage", Culture) ?? string.Empty; }
        }

        public static string Recovery_Restore {
            get { return ResourceManager.GetString("Recovery_Restore", Culture) ?? string.Empty; }
        }

        public static string Recovery_SavedCleanupFailedMessage {
            get { return ResourceManager.GetString("Recovery_SavedCleanupFailedMessage", Culture) ?? string.Empty; }
        }

        public static string Recovery_Title {
            get { return ResourceManager.GetString("Recovery_Title", Culture) ?? string.Empty; }
        }

        public static string SimHubImport_CompanionReadyTag {
            get { return ResourceManager.GetString("SimHubImport_CompanionReadyTag", Culture) ?? string.Empty; }
        }

        public static string SimHubImport_ContainerCountFormat {
            get { return ResourceManager.GetString("SimHubImport_ContainerCountFormat", Culture) ?? string.Empty; }
        }

        public static string Snackbar_ImportFailed {
            get { return ResourceManager.GetString("Snackbar_ImportFailed", Culture) ?? string.Empty; }
        }

        public static string Snackbar_LedProfileTitle {
            get { return ResourceManager.GetString("Snackbar_LedProfileTitle", Culture) ?? string.Empty; }
        }

        public static string Snackbar_ProfileCreated {
            get { return ResourceManager.GetString("Snackbar_ProfileCreated", Culture) ?? string.Empty; }
        }

        public static string Snackbar_ProfileDeleted {
            get { return ResourceManager.GetString("Snackbar_ProfileDeleted", Culture) ?? string.Empty; }
        }

        public static string Snackbar_ProfileDuplicated {
            get { return ResourceManager.GetString("Snackbar_ProfileDuplicated", Culture) ?? string.Empty; }
        }

        public static string Snackbar_ProfileExported {
            get { return ResourceManager.GetString("Snackbar_ProfileExported", Culture) ?? string.Empty; }
        }

        public static string Snackbar_ProfileImported {
            get { return ResourceManager.GetString("Snackbar_ProfileImported", Culture) ?? string.Empty; }
        }

        public static string Snackbar_ProfileLoaded {
            get { return ResourceManager.GetString("Snackbar_ProfileLoaded", Culture) ?? string.Empty; }
        }

        public static string Snackbar_ProfileRenamed {
            get { return ResourceManager.GetString("Snackbar_ProfileRenamed", Culture) ?? string.Empty; }
        }

        public static string Snackbar_ProfileSaved {
            get { return ResourceManager.GetString("Snackbar_ProfileSaved", Culture) ?? string.Empty; }
        }

        public static string Snackbar_RenameNeedsName {
            get { return ResourceManager.GetString("Snackbar_RenameNeedsName", Culture) ?? string.Empty; }
        }

        public static string Status_DeviceNotConnected {
            get { return ResourceManager.GetString("Status_DeviceNotConnected", Culture) ?? string.Empty; }
        }

        public static string Status_DeviceNotConnectedCannotProbe {
            get { return ResourceManager.GetString("Status_DeviceNotConnectedCannotProbe", Culture) ?? string.Empty; }
        }

        public static string Status_LedsTurnedOff {
            get { return ResourceManager.GetString("Status_LedsTurnedOff", Culture) ?? string.Empty; }
        }

        public static string Status_PreviewSuspendedContextChanged {
            get { return ResourceManager.GetString("Status_PreviewSuspendedContextChanged", Culture) ?? string.Empty; }
        }

        public static string Status_ProbingLed {
            get { return ResourceManager.GetString("Status_ProbingLed", Culture) ?? string.Empty; }
        }

        public static string Status_ProfileLoadFailed {
            get { return ResourceManager.GetString("Status_ProfileLoadFailed", Culture) ?? string.Empty; }
        }

        public static string Status_ProfileSaveConflict {
            get { return ResourceManager.GetString("Status_ProfileSaveConflict", Culture) ?? string.Empty; }
        }

        public static string Status_ProfileSaveFailed {
            get { return ResourceManager.GetString("Status_ProfileSaveFailed", Culture) ?? string.Empty; }
        }

        public static string Status_ProfileSavePending {
            get { return ResourceManager.GetString("Status_ProfileSavePending", Culture) ?? string.Empty; }
        }

        public static string Status_ProfileSaveRejected {
            get { return ResourceManager.GetString("Status_ProfileSaveRejected", Culture) ?? string.Empty; }
        }

        public static string Status_Reverted {
            get { return ResourceManager.GetString("Status_Reverted", Culture) ?? string.Empty; }
        }

        public static string Status_SafeModeChangesNotSaved {
            get { return ResourceManager.GetString("Status_SafeModeChangesNotSaved", Culture) ?? string.Empty; }
        }

        public static string Status_SimHubImportNoProfiles {
            get { return ResourceManager.GetString("Status_SimHubImportNoProfiles", Culture) ?? string.Empty; }
        }

        public static string Status_SimHubImportUnreadable {
            get { return ResourceManager.GetString("Status_SimHubImportUnreadable", Culture) ?? string.Empty; }
        }

        public static string Status_SimHubImportWrongWheelFormat {
            get { return ResourceManager.GetString("Status_SimHubImportWrongWheelFormat", Culture) ?? string.Empty; }
        }

        public static string Status_SimHubImportedManyFormat {
            get { return ResourceManager.GetString("Status_SimHubImportedManyFormat", Culture) ?? string.Empty; }
        }

        public static string Status_SimHubImportedOne {
            get { return ResourceManager.GetString("Status_SimHubImportedOne", Culture) ?? string.Empty; }
        }

        public static string Status_TelemetryOffProbeBlocked {
            get { return ResourceManager.GetString("Status_TelemetryOffProbeBlocked", Culture) ?? string.Empty; }
        }

        public static string Status_TelemetryOffWritesBlocked {
            get { return ResourceManager.GetString("Status_TelemetryOffWritesBlocked", Culture) ?? string.Empty; }
        }

        public static string Status_Title {
            get { return ResourceManager.GetString("Status_Title", Culture) ?? string.Empty; }
        }

        public static string Status_WorkspaceEnabledWithRules {
            get { return ResourceManager.GetString("Status_WorkspaceEnabledWithRules", Culture) ?? string.Empty; }
        }

        public static string Telemetry_Disabled_Description {
            get { return ResourceManager.GetString("Telemetry_Disabled_Description", Culture) ?? string.Empty; }
        }

        public static string Toolbar_CopyProfileId_Tooltip {
            get { return ResourceManager.GetString("Toolbar_CopyProfileId_Tooltip", Culture) ?? string.Empty; }
        }

        public static string Toolbar_Duplicate_Label {
            get { return ResourceManager.GetString("Toolbar_Duplicate_Label", Culture) ?? string.Empty; }
        }

        public static string Toolbar_Export_Label {
            get { return ResourceManager.GetString("Toolbar_Export_Label", Culture) ?? string.Empty; }
        }

        public static string Toolbar_ImportSimHub_Label {
            get { return ResourceManager.GetString("Toolbar_ImportSimHub_Label", Culture) ?? string.Empty; }
        }

        public static string Toolbar_Import_Label {
            get { return ResourceManager.GetString("Toolbar_Import_Label", Culture) ?? string.Empty; }
        }

        public static string Toolbar_MoreActions_Tooltip {
            get { return ResourceManager.GetString("Toolbar_MoreActions_Tooltip", Culture) ?? string.Empty; }
        }

        public static string Toolbar_NewProfile_Label {
            get { return ResourceManager.GetString("Toolbar_NewProfile_Label", Culture) ?? string.Empty; }
        }

        public static string Toolbar_ProfileId_Format {
            get { return ResourceManager.GetString("Toolbar_ProfileId_Format", Culture) ?? string.Empty; }
        }

        public static string Toolbar_Profile_Label {
            get { return ResourceManager.GetString("Toolbar_Profile_Label", Culture) ?? string.Empty; }
        }

        public static string Toolbar_Redo_Label {
            get { return ResourceManager.GetString("Toolbar_Redo_Label", Culture) ?? string.Empty; }
        }

        public static string Toolbar_Redo_Tooltip {
            get { return ResourceManager.GetString("Toolbar_Redo_Tooltip", Culture) ?? string.Empty; }
        }

        public static string Toolbar_Rename_Label {
            get { return ResourceManager.GetString("Toolbar_Rename_Label", Culture) ?? string.Empty; }
        }

        public static string Toolbar_SaveAsCopy_Label {
            get { return ResourceManager.GetString("Toolbar_SaveAsCopy_Label", Culture) ?? string.Empty; }
        }

        public static string Toolbar_ShowFile_Label {
            get { return ResourceManager.GetString("Toolbar_ShowFile_Label", Culture) ?? string.Empty; }
        }

        public static string Toolbar_SimpleView_Label {
            get { return ResourceManager.GetString("Toolbar_SimpleView_Label", Culture) ?? string.Empty; }
        }

        public static string Toolbar_SimpleView_Tooltip {
            get { return ResourceManager.GetString("Toolbar_SimpleView_Tooltip", Culture) ?? string.Empty; }
        }

        public static string Toolbar_Undo_Label {
            get { return ResourceManager.GetString("Toolbar_Undo_Label", Culture) ?? string.Empty; }
        }

        public static string Toolbar_Undo_Tooltip {
            get { return ResourceManager.GetString("Toolbar_Undo_Tooltip", Culture) ?? string.Empty; }
        }

        public static string Toolbar_UnsavedBadge_Tooltip {
            get { return ResourceManager.GetString("Toolbar_UnsavedBadge_Tooltip", Culture) ?? string.Empty; }
        }

        public static string Visualizer_EncoderRingSegment_TooltipFormat {
            get { return ResourceManager.GetString("Visualizer_EncoderRingSegment_TooltipFormat", Culture) ?? string.Empty; }
        }

        public static string Visualizer_ShowLabels_Label {
            get { return ResourceManager.GetString("Visualizer_ShowLabels_Label", Culture) ?? string.Empty; }
        }

        public static string Visualizer_ShowLabels_Tooltip {
            get { return ResourceManager.GetString("Visualizer_ShowLabels_Tooltip", Culture) ?? string.Empty; }
        }

        public static string Visualizer_ShowLedDots_Label {
            get { return ResourceManager.GetString("Visualizer_ShowLedDots_Label", Culture) ?? string.Empty; }
        }

        public static string Visualizer_ShowLedDots_Tooltip {
            get { return ResourceManager.GetString("Visualizer_ShowLedDots_Tooltip", Culture) ?? string.Empty; }
        }

        public static string Workspace_Description {
            get { return ResourceManager.GetString("Workspace_Description", Culture) ?? string.Empty; }
        }

        public static string Workspace_Header {
            get { return ResourceManager.GetString("Workspace_Header", Culture) ?? string.Empty; }
        }
    }
}
