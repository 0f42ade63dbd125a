namespace SimOs.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public static class DeviceGeneralStrings {
        
        private static global::System.Resources.ResourceManager resourceManager;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceManager, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.DeviceGeneralStrings", typeof(DeviceGeneralStrings).Assembly);
                    resourceManager = temp;
                }
                return resourceManager;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        public static global::System.Globalization.CultureInfo Culture { get; set; }
        
        public static string BodySerial_Description {
            get {
                return ResourceManager.GetString("BodySerial_Description", Culture) ?? "";
            }
        }
        
        public static string BodySerial_Header {
            get {
                return ResourceManager.GetString("BodySerial_Header", Culture) ?? "";
            }
        }
        
        public static string BodySerial_Invalid {
            get {
                return ResourceManager.GetString("BodySerial_Invalid", Culture) ?? "";
            }
        }
        
        public static string BodySerial_Refused {
            get {
                return ResourceManager.GetString("BodySerial_Refused", Culture) ?? "";
            }
        }
        
        public static string BodySerial_Save {
            get {
                return ResourceManager.GetString("BodySerial_Save", Culture) ?? "";
            }
        }
        
        public static string BodySerial_Saved {
            get {
                return ResourceManager.GetString("BodySerial_Saved", Culture) ?? "";
            }
        }
        
        public static string Clutch_Advanced_Header {
            get {
                return ResourceManager.GetString("Clutch_Advanced_Header", Culture) ?? "";
            }
        }
        
        public static string Clutch_BitePoint_Header {
            get {
                return ResourceManager.GetString("Clutch_BitePoint_Header", Culture) ?? "";
            }
        }
        
        public static string Clutch_Calibration_Description {
            get {
                return ResourceManager.GetString("Clutch_Calibration_Description", Culture) ?? "";
            }
        }
        
        public static string Clutch_Calibration_Header {
            get {
                return ResourceManager.GetString("Clutch_Calibration_Header", Culture) ?? "";
            }
        }
        
        public static string Clutch_Calibration_RangeFormat {
            get {
                return ResourceManager.GetString("Clutch_Calibration_RangeFormat", Culture) ?? "";
            }
        }
        
        public static string Clutch_DeadzoneLeft_Header {
            get {
                return ResourceManager.GetString("Clutch_DeadzoneLeft_Header", Culture) ?? "";
            }
        }
        
        public static string Clutch_DeadzoneLeft_LowerAutomationName {
            get {
                return ResourceManager.GetString("Clutch_DeadzoneLeft_LowerAutomationName", Culture) ?? "";
            }
        }
        
        public static string Clutch_DeadzoneLeft_UpperAutomationName {
            get {
                return ResourceManager.GetString("Clutch_DeadzoneLeft_UpperAutomationName", Culture) ?? "";
            }
        }
        
        public static string Clutch_DeadzoneRight_Header {
            get {
                return ResourceManager.GetString("Clutch_DeadzoneRight_Header", Culture) ?? "";
            }
        }
        
        public static string Clutch_DeadzoneRight_LowerAutomationName {
            get {
                return ResourceManager.GetString("Clutch_DeadzoneRight_LowerAutomationName", Culture) ?? "";
            }
        }
        
        public static string Clutch_DeadzoneRight_UpperAutomationName {
            get {
                return ResourceManager.GetString("Clutch_DeadzoneRight_UpperAutomationName", Culture) ?? "";
            }
        }
        
        public static string Clutch_Deadzone_LowerLabel {
            get {
                return ResourceManager.GetString("Clutch_Deadzone_LowerLabel", Culture) ?? "";
            }
        }
        
        public static string Clutch_Deadzone_UpperLabel {
            get {
                return ResourceManager.GetString("Clutch_Deadzone_UpperLabel", Culture) ?? "";
            }
        }
        
        public static string Clutch_Header {
            get {
                return ResourceManager.GetString("Clutch_Header", Culture) ?? "";
            }
        }
        
        public static string Clutch_LeftPaddleLabel {
            get {
                return ResourceManager.GetString("Clutch_LeftPaddleLabel", Culture) ?? "";
            }
        }
        
        public static string Clutch_LiveInputLabel {
            get {
                return ResourceManager.GetString("Clutch_LiveInputLabel", Culture) ?? "";
            }
        }
        
        public static string Clutch_Master_Header {
            get {
                return ResourceManager.GetString("Clutch_Master_Header", Culture) ?? "";
            }
        }
        
        public static string Clutch_MeterMaximum {
            get {
                return ResourceManager.GetString("Clutch_MeterMaximum", Culture) ?? "";
            }
        }
        
        public static string Clutch_MeterMinimum {
            get {
                return ResourceManager.GetString("Clutch_MeterMinimum", Culture) ?? "";
            }
        }
        
        public static string Clutch_Mode_Header {
            get {
                return ResourceManager.GetString("Clutch_Mode_Header", Culture) ?? "";
            }
        }
        
        public static string Clutch_PercentFormat {
            get {
                return ResourceManager.GetString("Clutch_PercentFormat", Culture) ?? "";
            }
        }
        
        public static string Clutch_RightPaddleLabel {
            get {
                return ResourceManager.GetString("Clutch_RightPaddleLabel", Culture) ?? "";
            }
        }
        
        public static string Clutch_Runtime_ApplyFailedStatus {
            get {
                return ResourceManager.GetString("Clutch_Runtime_ApplyFailedStatus", Culture) ?? "";
            }
        }
        
        public static string Clutch_Runtime_ChangedMarker {
            get {
                return ResourceManager.GetString("Clutch_Runtime_ChangedMarker", Culture) ?? "";
            }
        }
        
        public static string Clutch_Runtime_OnWheelConfigurationStatus {
            get {
                return ResourceManager.GetString("Clutch_Runtime_OnWheelConfigurationStatus", Culture) ?? "";
            }
        }
        
        public static string Clutch_Runtime_SaveButton {
            get {
                return ResourceManager.GetString("Clutch_Runtime_SaveButton", Culture) ?? "";
            }
        }
        
        public static string Clutch_Runtime_SaveFailedStatus {
            get {
                return ResourceManager.GetString("Clutch_Runtime_SaveFailedStatus", Culture) ?? "";
            }
        }
        
        public static string Clutch_Runtime_SavedStatus {
            get {
                return ResourceManager.GetString("Clutch_Runtime_SavedStatus", Culture) ?? "";
            }
        }
        
        public static string Clutch_Runtime_TemporaryMessage {
            get {
                return ResourceManager.GetString("Clutch_Runtime_TemporaryMessage", Culture) ?? "";
            }
        }
        
        public static string Clutch_Runtime_TemporaryTitle {
            get {
                return ResourceManager.GetString("Clutch_Runtime_TemporaryTitle", Culture) ?? "";
            }
        }
        
        public static string Clutch_Runtime_UnsavedStatus {
            get {
                return ResourceManager.GetString("Clutch_Runtime_UnsavedStatus", Culture) ?? "";
            }
        }
        
        public static string DeclaredDisplay_Header {
            get {
                return ResourceManager.GetString("DeclaredDisplay_Header", Culture) ?? "";
            }
        }
        
        public static string DeclaredDisplay_None {
            get {
                return ResourceManager.GetString("DeclaredDisplay_None", Culture) ?? "";
            }
        }
        
        public static string DeclaredDisplay_Usbd480 {
            get {
                return ResourceManager.GetString("DeclaredDisplay_Usbd480", Culture) ?? "";
            }
        }
        
        public static string DeclaredDisplay_VoCore {
            get {
                return ResourceManager.GetString("DeclaredDisplay_VoCore", Culture) ?? "";
            }
        }
        
        public static string DeclaredDisplay_VoCoreMPro {
            get {
                return ResourceManager.GetString("DeclaredDisplay_VoCoreMPro", Culture) ?? "";
            }
        }
        
        public static string DeveloperTools_Header {
            get {
                return ResourceManager.GetString("DeveloperTools_Header", Culture) ?? "";
            }
        }
        
        public static string DeveloperTools_WheelType_Description {
            get {
                return ResourceManager.GetString("DeveloperTools_WheelType_Description", Culture) ?? "";
            }
        }
        
        public static string DeveloperTools_WheelType_Header {
            get {
                return ResourceManager.GetString("DeveloperTools_WheelType_Header", Culture) ?? "";
            }
        }
        
        public static string DeveloperTools_WheelType_Pending_Status {
            get {
                return ResourceManager.GetString("DeveloperTools_WheelType_Pending_Status", Culture) ?? "";
            }
        }
        
        public static string DeviceInfo_Identifier_Header {
            get {
                return ResourceManager.GetString("DeviceInfo_Identifier_Header", Culture) ?? "";
            }
        }
        
        public static string DeviceInfo_Identifier_Unknown {
            get {
                return ResourceManager.GetString("DeviceInfo_Identifier_Unknown", Culture) ?? "";
            }
        }
        
        public static string Encoder_Advanced_Header {
            get {
                return ResourceManager.GetString("Encoder_Advanced_Header", Culture) ?? "";
            }
        }
        
        public static string Encoder_Header {
            get {
                return ResourceManager.GetString("Encoder_Header", Culture) ?? "";
            }
        }
        
        public static string Encoder_PulseWidth_Header {
            get {
                return ResourceManager.GetString("Encoder_PulseWidth_Header", Culture) ?? "";
            }
        }
        
        public static string Encoder_PulseWidth_ValidationError {
            get {
                return ResourceManager.GetString("Encoder_PulseWidth_ValidationError", Culture) ?? "";
            }
        }
        
        public static string Encoder_PushButton_Header {
            get {
                return ResourceManager.GetString("Encoder_PushButton_Header", Culture) ?? "";
            }
        }
        
        public static string Encoder_PushButton_NameFormat {
            get {
                return ResourceManager.GetString("Encoder_PushButton_NameFormat", Culture) ?? "";
            }
        }
        
        public static string Encoder_PushButton_RefusedMessage {
            get {
                return ResourceManager.GetString("Encoder_PushButton_RefusedMessage", Culture) ?? "";
            }
        }
        
        public static string Encoder_PushButton_RefusedTitle {
            get {
                return ResourceManager.GetString("Encoder_PushButton_RefusedTitle", Culture) ?? "";
            }
        }
        
        public static string GenericDevice_Message {
            get {
                return ResourceManager.GetString("GenericDevice_Message", Culture) ?? "";
            }
        }
        
        public static string GenericDevice_Title {
            get {
                return ResourceManager.GetString("GenericDevice_Title", Culture) ?? "";
            }
        }
        
        public static string LaunchGuard_Description {
            get {
                return ResourceManager.GetString("LaunchGuard_Description", Culture) ?? "";
            }
        }
        
        public static string LaunchGuard_Force_Countdown {
            get {
                return ResourceManager.GetString("LaunchGuard_Force_Countdown", Culture) ?? "";
            }
        }
        
        public static string LaunchGuard_Force_Failed {
            get {
                return ResourceManager.GetString("LaunchGuard_Force_Failed", Culture) ?? "";
            }
        }
        
        public static string LaunchGuard_Force_Header {
            get {
                return ResourceManager.GetString("LaunchGuard_Force_Header", Culture) ?? "";
            }
        }
        
        public static string LaunchGuard_Force_Hint {
            get {
                return ResourceManager.GetString("LaunchGuard_Force_Hint", Culture) ?? "";
            }
        }
        
        public static string LaunchGuard_Force_Start {
            get {
                return ResourceManager.GetString("LaunchGuard_Force_Start", Culture) ?? "";
            }
        }
        
        public static string LaunchGuard_Force_Stop {
            get {
                return ResourceManager.GetString("LaunchGuard_Force_Stop", Culture) ?? "";
            }
        }
        
        public static string LaunchGuard_Header {
            get {
                return ResourceManager.GetString("LaunchGuard_Header", Culture) ?? "";
            }
        }
        
        public static string LaunchGuard_Status_Active {
            get {
                return ResourceManager.GetString("LaunchGuard_Status_Active", Culture) ?? "";
            }
        }
        
        public static string LaunchGuard_Status_Armed {
            get {
                return ResourceManager.GetString("LaunchGuard_Status_Armed", Culture) ?? "";
            }
        }
        
        public static string LaunchGuard_Status_Off {
            get {
                return ResourceManager.GetString("LaunchGuard_Status_Off", Culture) ?? "";
            }
        }
        
        public static string LaunchGuard_Status_SimHub {
            get {
                return ResourceManager.GetString("LaunchGuard_Status_SimHub", Culture) ?? "";
            }
        }
        
        public static string LaunchGuard_Status_WaitingForTelemetry {
            get {
                return ResourceManager.GetString("LaunchGuard_Status_WaitingForTelemetry", Culture) ?? "";
            }
        }
        
        public static string LaunchGuard_Threshold_Header {
            get {
                return ResourceManager.GetString("LaunchGuard_Threshold_Header", Culture) ?? "";
            }
        }
        
        public static string LaunchGuard_Threshold_ValidationError {
            get {
                return ResourceManager.GetString("LaunchGuard_Threshold_ValidationError", Culture) ?? "";
            }
        }
        
        public static string Led_Companion_InstallButton {
            get {
                return ResourceManager.GetString("Led_Companion_InstallButton", Culture) ?? "";
            }
        }
        
        public static string Led_Companion_InstallFailedFormat {
            get {
                return ResourceManager.GetString("Led_Companion_InstallFailedFormat", Culture) ?? "";
            }
        }
        
        public static string Led_Companion_InstallSuccessMessage {
            get {
                return ResourceManager.GetString("Led_Companion_InstallSuccessMessage", Culture) ?? "";
            }
        }
        
        public static string Led_Companion_InstalledStatus {
            get {
                return ResourceManager.GetString("Led_Companion_InstalledStatus", Culture) ?? "";
            }
        }
        
        public static string Led_Companion_NotInstalledStatus {
            get {
                return ResourceManager.GetString("Led_Companion_NotInstalledStatus", Culture) ?? "";
            }
        }
        
        public static string Led_Companion_NotInstalledWarning {
            get {
                return ResourceManager.GetString("Led_Companion_NotInstalledWarning", Culture) ?? "";
            }
        }
        
        public static string Led_Companion_SimHubMissingSnackbar {
            get {
                return ResourceManager.GetString("Led_Companion_SimHubMissingSnackbar", Culture) ?? "";
            }
        }
        
        public static string Led_Companion_SimHubMissingStatus {
            get {
                return ResourceManager.GetString("Led_Companion_SimHubMissingStatus", Culture) ?? "";
            }
        }
        
        public static string Led_Companion_SupersededStatus {
            get {
                return ResourceManager.GetString("Led_Companion_SupersededStatus", Culture) ?? "";
            }
        }
        
        public static string Led_Companion_Title {
            get {
                return ResourceManager.GetString("Led_Companion_Title", Culture) ?? "";
            }
        }
        
        public static string Led_Companion_UpdateAvailableStatus {
            get {
                return ResourceManager.GetString("Led_Companion_UpdateAvailableStatus", Culture) ?? "";
            }
        }
        
        public static string Led_Companion_UpdateButton {
            get {
                return ResourceManager.GetString("Led_Companion_UpdateButton", Culture) ?? "";
            }
        }
        
        public static string Led_Source_Description {
            get {
                return ResourceManager.GetString("Led_Source_Description", Culture) ?? "";
            }
        }
        
        public static string Led_Source_Header {
            get {
                return ResourceManager.GetString("Led_Source_Header", Culture) ?? "";
            }
        }
        
        public static string Led_Source_Option_Auto {
            get {
                return ResourceManager.GetString("Led_Source_Option_Auto", Culture) ?? "";
            }
        }
        
        public static string Led_Source_Option_SimHub {
            get {
                return ResourceManager.GetString("Led_Source_Option_SimHub", Culture) ?? "";
            }
        }
        
        public static string Led_Source_Option_SimOs {
            get {
                return ResourceManager.GetString("Led_Source_Option_SimOs", Culture) ?? "";
            }
        }
        
        public static string Led_Source_Owner_SimHub {
            get {
                return ResourceManager.GetString("Led_Source_Owner_SimHub", Culture) ?? "";
            }
        }
        
        public static string Led_Source_Owner_SimOs {
            get {
                return ResourceManager.GetString("Led_Source_Owner_SimOs", Culture) ?? "";
            }
        }
        
        public static string Page_Title {
            get {
                return ResourceManager.GetString("Page_Title", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Acceleration_Choose {
            get {
                return ResourceManager.GetString("SmartControls_Acceleration_Choose", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Acceleration_CountFormat {
            get {
                return ResourceManager.GetString("SmartControls_Acceleration_CountFormat", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Acceleration_FunkyColumn {
            get {
                return ResourceManager.GetString("SmartControls_Acceleration_FunkyColumn", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Acceleration_FunkyGroup {
            get {
                return ResourceManager.GetString("SmartControls_Acceleration_FunkyGroup", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Acceleration_Header {
            get {
                return ResourceManager.GetString("SmartControls_Acceleration_Header", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Acceleration_PushColumn {
            get {
                return ResourceManager.GetString("SmartControls_Acceleration_PushColumn", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Acceleration_PushGroup {
            get {
                return ResourceManager.GetString("SmartControls_Acceleration_PushGroup", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Acceleration_SummaryFormat {
            get {
                return ResourceManager.GetString("SmartControls_Acceleration_SummaryFormat", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Acceleration_SummaryNone {
            get {
                return ResourceManager.GetString("SmartControls_Acceleration_SummaryNone", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Acceleration_ThumbColumn {
            get {
                return ResourceManager.GetString("SmartControls_Acceleration_ThumbColumn", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Acceleration_ThumbGroup {
            get {
                return ResourceManager.GetString("SmartControls_Acceleration_ThumbGroup", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Done {
            get {
                return ResourceManager.GetString("SmartControls_Done", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_CaptionFrontFormat {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_CaptionFrontFormat", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_CaptionRearFormat {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_CaptionRearFormat", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_DetailLineFormat {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_DetailLineFormat", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_DetailLineHoldFormat {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_DetailLineHoldFormat", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_Edit {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_Edit", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_Header {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_Header", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_HoldSecondsFormat {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_HoldSecondsFormat", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_RestartFailed {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_RestartFailed", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_RestartNow {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_RestartNow", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_RestartPending {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_RestartPending", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_Restarting {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_Restarting", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_Revert {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_Revert", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_Save {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_Save", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_SaveFailed {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_SaveFailed", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_StateHold {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_StateHold", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_StatePress {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_StatePress", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_SummaryAllNormal {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_SummaryAllNormal", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_SummaryButtonsOne {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_SummaryButtonsOne", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_SummaryButtonsOther {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_SummaryButtonsOther", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_SummaryChangedFormat {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_SummaryChangedFormat", Culture) ?? "";
            }
        }
        
        public static string SmartControls_FrontButtons_Unsaved {
            get {
                return ResourceManager.GetString("SmartControls_FrontButtons_Unsaved", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Header {
            get {
                return ResourceManager.GetString("SmartControls_Header", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Hint_Adjusts {
            get {
                return ResourceManager.GetString("SmartControls_Hint_Adjusts", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Hint_Own {
            get {
                return ResourceManager.GetString("SmartControls_Hint_Own", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Hint_Selects {
            get {
                return ResourceManager.GetString("SmartControls_Hint_Selects", Culture) ?? "";
            }
        }
        
        public static string SmartControls_ListPairFormat {
            get {
                return ResourceManager.GetString("SmartControls_ListPairFormat", Culture) ?? "";
            }
        }
        
        public static string SmartControls_ListSeparator {
            get {
                return ResourceManager.GetString("SmartControls_ListSeparator", Culture) ?? "";
            }
        }
        
        public static string SmartControls_LocalFeedback_Description {
            get {
                return ResourceManager.GetString("SmartControls_LocalFeedback_Description", Culture) ?? "";
            }
        }
        
        public static string SmartControls_LocalFeedback_Header {
            get {
                return ResourceManager.GetString("SmartControls_LocalFeedback_Header", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Off {
            get {
                return ResourceManager.GetString("SmartControls_Off", Culture) ?? "";
            }
        }
        
        public static string SmartControls_On {
            get {
                return ResourceManager.GetString("SmartControls_On", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Source_FunkySwitch {
            get {
                return ResourceManager.GetString("SmartControls_Source_FunkySwitch", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Source_PushEncoder {
            get {
                return ResourceManager.GetString("SmartControls_Source_PushEncoder", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Source_ThumbEncoder {
            get {
                return ResourceManager.GetString("SmartControls_Source_ThumbEncoder", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Speed_Fast {
            get {
                return ResourceManager.GetString("SmartControls_Speed_Fast", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Speed_FastRate {
            get {
                return ResourceManager.GetString("SmartControls_Speed_FastRate", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Speed_Quick {
            get {
                return ResourceManager.GetString("SmartControls_Speed_Quick", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Speed_QuickRate {
            get {
                return ResourceManager.GetString("SmartControls_Speed_QuickRate", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Speed_Slow {
            get {
                return ResourceManager.GetString("SmartControls_Speed_Slow", Culture) ?? "";
            }
        }
        
        public static string SmartControls_Speed_SlowRate {
            get {
                return ResourceManager.GetString("SmartControls_Speed_SlowRate", Culture) ?? "";
            }
        }
        
        public static string SmartControls_WriteFailedStatus {
            get {
                return ResourceManager.GetString("SmartControls_WriteFailedStatus", Culture) ?? "";
            }
        }
        
        public static string StartupAnimation_ApplyButton {
            get {
                return ResourceManager.GetString("StartupAnimation_ApplyButton", Culture) ?? "";
            }
        }
        
        public static string StartupAnimation_ColorLabel {
            get {
                return ResourceManager.GetString("StartupAnimation_ColorLabel", Culture) ?? "";
            }
        }
        
        public static string StartupAnimation_Enabled_Header {
            get {
                return ResourceManager.GetString("StartupAnimation_Enabled_Header", Culture) ?? "";
            }
        }
        
        public static string StartupAnimation_Header {
            get {
                return ResourceManager.GetString("StartupAnimation_Header", Culture) ?? "";
            }
        }
        
        public static string StartupAnimation_NoColorMessage {
            get {
                return ResourceManager.GetString("StartupAnimation_NoColorMessage", Culture) ?? "";
            }
        }
        
        public static string StartupAnimation_NoColorTitle {
            get {
                return ResourceManager.GetString("StartupAnimation_NoColorTitle", Culture) ?? "";
            }
        }
        
        public static string StartupAnimation_PreviewButton {
            get {
                return ResourceManager.GetString("StartupAnimation_PreviewButton", Culture) ?? "";
            }
        }
        
        public static string StartupAnimation_Preview_BlockedTitle {
            get {
                return ResourceManager.GetString("StartupAnimation_Preview_BlockedTitle", Culture) ?? "";
            }
        }
        
        public static string StartupAnimation_Preview_Disconnected {
            get {
                return ResourceManager.GetString("StartupAnimation_Preview_Disconnected", Culture) ?? "";
            }
        }
        
        public static string StartupAnimation_Preview_NoSpatialMap {
            get {
                return ResourceManager.GetString("StartupAnimation_Preview_NoSpatialMap", Culture) ?? "";
            }
        }
        
        public static string StartupAnimation_Preview_SimHubOwnsLeds {
            get {
                return ResourceManager.GetString("StartupAnimation_Preview_SimHubOwnsLeds", Culture) ?? "";
            }
        }
    }
}
