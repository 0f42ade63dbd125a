namespace SimOs.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public static class DeviceDiagnosticsStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.DeviceDiagnosticsStrings", typeof(DeviceDiagnosticsStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        public static global::System.Globalization.CultureInfo Culture { get; set; }
        
        public static string Action_CollapseAll {
            get {
                return ResourceManager.GetString("Action_CollapseAll", Culture) ?? string.Empty;
            }
        }
        
        public static string Action_CopyReport {
            get {
                return ResourceManager.GetString("Action_CopyReport", Culture) ?? string.Empty;
            }
        }
        
        public static string Action_ExpandAll {
            get {
                return ResourceManager.GetString("Action_ExpandAll", Culture) ?? string.Empty;
            }
        }
        
        public static string Action_ExportBundle {
            get {
                return ResourceManager.GetString("Action_ExportBundle", Culture) ?? string.Empty;
            }
        }
        
        public static string Action_ShowInList {
            get {
                return ResourceManager.GetString("Action_ShowInList", Culture) ?? string.Empty;
            }
        }
        
        public static string Attention_Likely {
            get {
                return ResourceManager.GetString("Attention_Likely", Culture) ?? string.Empty;
            }
        }
        
        public static string ButtonFormat {
            get {
                return ResourceManager.GetString("ButtonFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Caption_LedFrames {
            get {
                return ResourceManager.GetString("Caption_LedFrames", Culture) ?? string.Empty;
            }
        }
        
        public static string Caption_Screen {
            get {
                return ResourceManager.GetString("Caption_Screen", Culture) ?? string.Empty;
            }
        }
        
        public static string Caption_UsbConnectionOneFormat {
            get {
                return ResourceManager.GetString("Caption_UsbConnectionOneFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Caption_UsbConnectionOtherFormat {
            get {
                return ResourceManager.GetString("Caption_UsbConnectionOtherFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Caption_UsbTransport {
            get {
                return ResourceManager.GetString("Caption_UsbTransport", Culture) ?? string.Empty;
            }
        }
        
        public static string Caption_WheelRuntime {
            get {
                return ResourceManager.GetString("Caption_WheelRuntime", Culture) ?? string.Empty;
            }
        }
        
        public static string CardJump_AutomationFormat {
            get {
                return ResourceManager.GetString("CardJump_AutomationFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string CardStatus_Healthy {
            get {
                return ResourceManager.GetString("CardStatus_Healthy", Culture) ?? string.Empty;
            }
        }
        
        public static string CardStatus_NeedsFirmware {
            get {
                return ResourceManager.GetString("CardStatus_NeedsFirmware", Culture) ?? string.Empty;
            }
        }
        
        public static string CardStatus_NotRun {
            get {
                return ResourceManager.GetString("CardStatus_NotRun", Culture) ?? string.Empty;
            }
        }
        
        public static string CardStatus_Problem {
            get {
                return ResourceManager.GetString("CardStatus_Problem", Culture) ?? string.Empty;
            }
        }
        
        public static string CardStatus_Warning {
            get {
                return ResourceManager.GetString("CardStatus_Warning", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_AgreementDifferFormat {
            get {
                return ResourceManager.GetString("Card_AgreementDifferFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_AgreementHealthyFormat {
            get {
                return ResourceManager.GetString("Card_AgreementHealthyFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_AnalogPaddlesHealthyFormat {
            get {
                return ResourceManager.GetString("Card_AnalogPaddlesHealthyFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_AnalogPaddlesHeldFormat {
            get {
                return ResourceManager.GetString("Card_AnalogPaddlesHeldFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_ClutchFormat {
            get {
                return ResourceManager.GetString("Card_ClutchFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_ClutchLeftLabel {
            get {
                return ResourceManager.GetString("Card_ClutchLeftLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_ClutchRightLabel {
            get {
                return ResourceManager.GetString("Card_ClutchRightLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_ClutchSideFormat {
            get {
                return ResourceManager.GetString("Card_ClutchSideFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_ClutchSidePercentFormat {
            get {
                return ResourceManager.GetString("Card_ClutchSidePercentFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_ClutchStuckFormat {
            get {
                return ResourceManager.GetString("Card_ClutchStuckFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_EncoderShortNameFormat {
            get {
                return ResourceManager.GetString("Card_EncoderShortNameFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_EncodersBounceFormat {
            get {
                return ResourceManager.GetString("Card_EncodersBounceFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_EncodersHealthyFormat {
            get {
                return ResourceManager.GetString("Card_EncodersHealthyFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_EndStopsLearned {
            get {
                return ResourceManager.GetString("Card_EndStopsLearned", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_EndStopsLeftLabel {
            get {
                return ResourceManager.GetString("Card_EndStopsLeftLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_EndStopsNotLearned {
            get {
                return ResourceManager.GetString("Card_EndStopsNotLearned", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_EndStopsNotLearnedFormat {
            get {
                return ResourceManager.GetString("Card_EndStopsNotLearnedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_EndStopsRangeFormat {
            get {
                return ResourceManager.GetString("Card_EndStopsRangeFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_EndStopsRightLabel {
            get {
                return ResourceManager.GetString("Card_EndStopsRightLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_ExpandersGrowingFormat {
            get {
                return ResourceManager.GetString("Card_ExpandersGrowingFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_ExpandersInvalidFormat {
            get {
                return ResourceManager.GetString("Card_ExpandersInvalidFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_ExpandersOfflineFormat {
            get {
                return ResourceManager.GetString("Card_ExpandersOfflineFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_ExpandersOnlineFormat {
            get {
                return ResourceManager.GetString("Card_ExpandersOnlineFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_FirmwareBelowFormat {
            get {
                return ResourceManager.GetString("Card_FirmwareBelowFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_FirmwareMeetsFormat {
            get {
                return ResourceManager.GetString("Card_FirmwareMeetsFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_I2cFormat {
            get {
                return ResourceManager.GetString("Card_I2cFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_IoHealthFormat {
            get {
                return ResourceManager.GetString("Card_IoHealthFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_LedFormat {
            get {
                return ResourceManager.GetString("Card_LedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_PaddleNeutralHealthyFormat {
            get {
                return ResourceManager.GetString("Card_PaddleNeutralHealthyFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_PaddleNeutralOffRestFormat {
            get {
                return ResourceManager.GetString("Card_PaddleNeutralOffRestFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_RuntimeCrashFormat {
            get {
                return ResourceManager.GetString("Card_RuntimeCrashFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_RuntimeDegraded {
            get {
                return ResourceManager.GetString("Card_RuntimeDegraded", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_RuntimeMissOneFormat {
            get {
                return ResourceManager.GetString("Card_RuntimeMissOneFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_RuntimeMissOtherFormat {
            get {
                return ResourceManager.GetString("Card_RuntimeMissOtherFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_ScreenFormat {
            get {
                return ResourceManager.GetString("Card_ScreenFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_SelfTestFailedFormat {
            get {
                return ResourceManager.GetString("Card_SelfTestFailedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_SelfTestPassedFormat {
            get {
                return ResourceManager.GetString("Card_SelfTestPassedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_UltraLinkBadModeFormat {
            get {
                return ResourceManager.GetString("Card_UltraLinkBadModeFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_UltraLinkFormat {
            get {
                return ResourceManager.GetString("Card_UltraLinkFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_UltraLinkLastChangeFormat {
            get {
                return ResourceManager.GetString("Card_UltraLinkLastChangeFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_UltraLinkLastChangeLabel {
            get {
                return ResourceManager.GetString("Card_UltraLinkLastChangeLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_UltraLinkModesLabel {
            get {
                return ResourceManager.GetString("Card_UltraLinkModesLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_UltraLinkModesNo {
            get {
                return ResourceManager.GetString("Card_UltraLinkModesNo", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_UltraLinkModesYes {
            get {
                return ResourceManager.GetString("Card_UltraLinkModesYes", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_UltraLinkNoChange {
            get {
                return ResourceManager.GetString("Card_UltraLinkNoChange", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_UsbConnectionReconnectOneFormat {
            get {
                return ResourceManager.GetString("Card_UsbConnectionReconnectOneFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_UsbConnectionReconnectOtherFormat {
            get {
                return ResourceManager.GetString("Card_UsbConnectionReconnectOtherFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Card_UsbTransportFormat {
            get {
                return ResourceManager.GetString("Card_UsbTransportFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string CheckCountOneFormat {
            get {
                return ResourceManager.GetString("CheckCountOneFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string CheckCountOtherFormat {
            get {
                return ResourceManager.GetString("CheckCountOtherFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string ClutchMode_Auto {
            get {
                return ResourceManager.GetString("ClutchMode_Auto", Culture) ?? string.Empty;
            }
        }
        
        public static string ClutchMode_Button {
            get {
                return ResourceManager.GetString("ClutchMode_Button", Culture) ?? string.Empty;
            }
        }
        
        public static string ClutchMode_Combined {
            get {
                return ResourceManager.GetString("ClutchMode_Combined", Culture) ?? string.Empty;
            }
        }
        
        public static string ClutchMode_Launch {
            get {
                return ResourceManager.GetString("ClutchMode_Launch", Culture) ?? string.Empty;
            }
        }
        
        public static string ClutchMode_None {
            get {
                return ResourceManager.GetString("ClutchMode_None", Culture) ?? string.Empty;
            }
        }
        
        public static string ClutchMode_Separate {
            get {
                return ResourceManager.GetString("ClutchMode_Separate", Culture) ?? string.Empty;
            }
        }
        
        public static string ClutchMode_Unknown {
            get {
                return ResourceManager.GetString("ClutchMode_Unknown", Culture) ?? string.Empty;
            }
        }
        
        public static string Clutch_Left {
            get {
                return ResourceManager.GetString("Clutch_Left", Culture) ?? string.Empty;
            }
        }
        
        public static string Clutch_Right {
            get {
                return ResourceManager.GetString("Clutch_Right", Culture) ?? string.Empty;
            }
        }
        
        public static string DurationHoursMinutesFormat {
            get {
                return ResourceManager.GetString("DurationHoursMinutesFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string DurationMinutesFormat {
            get {
                return ResourceManager.GetString("DurationMinutesFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string DurationSecondsFormat {
            get {
                return ResourceManager.GetString("DurationSecondsFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string EncoderFormat {
            get {
                return ResourceManager.GetString("EncoderFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string EncoderSlotFormat {
            get {
                return ResourceManager.GetString("EncoderSlotFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpanderFormat {
            get {
                return ResourceManager.GetString("ExpanderFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Export_FailedTitle {
            get {
                return ResourceManager.GetString("Export_FailedTitle", Culture) ?? string.Empty;
            }
        }
        
        public static string GroupPill_AllPassed {
            get {
                return ResourceManager.GetString("GroupPill_AllPassed", Culture) ?? string.Empty;
            }
        }
        
        public static string GroupPill_CountsFormat {
            get {
                return ResourceManager.GetString("GroupPill_CountsFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string GroupPill_NotChecked {
            get {
                return ResourceManager.GetString("GroupPill_NotChecked", Culture) ?? string.Empty;
            }
        }
        
        public static string Headline_Clutch {
            get {
                return ResourceManager.GetString("Headline_Clutch", Culture) ?? string.Empty;
            }
        }
        
        public static string Headline_ConnectionAndFirmware {
            get {
                return ResourceManager.GetString("Headline_ConnectionAndFirmware", Culture) ?? string.Empty;
            }
        }
        
        public static string Headline_Inputs {
            get {
                return ResourceManager.GetString("Headline_Inputs", Culture) ?? string.Empty;
            }
        }
        
        public static string Headline_LightsAndScreen {
            get {
                return ResourceManager.GetString("Headline_LightsAndScreen", Culture) ?? string.Empty;
            }
        }
        
        public static string Headline_NeedsALook {
            get {
                return ResourceManager.GetString("Headline_NeedsALook", Culture) ?? string.Empty;
            }
        }
        
        public static string Headline_UltraLink {
            get {
                return ResourceManager.GetString("Headline_UltraLink", Culture) ?? string.Empty;
            }
        }
        
        public static string Headline_Waiting {
            get {
                return ResourceManager.GetString("Headline_Waiting", Culture) ?? string.Empty;
            }
        }
        
        public static string ListSeparator {
            get {
                return ResourceManager.GetString("ListSeparator", Culture) ?? string.Empty;
            }
        }
        
        public static string Page_Intro {
            get {
                return ResourceManager.GetString("Page_Intro", Culture) ?? string.Empty;
            }
        }
        
        public static string Page_Title {
            get {
                return ResourceManager.GetString("Page_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_AgreementDifferFormat {
            get {
                return ResourceManager.GetString("Reading_AgreementDifferFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_AgreementHealthyFormat {
            get {
                return ResourceManager.GetString("Reading_AgreementHealthyFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_AgreementWaiting {
            get {
                return ResourceManager.GetString("Reading_AgreementWaiting", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_AnalogPaddlesHealthyFormat {
            get {
                return ResourceManager.GetString("Reading_AnalogPaddlesHealthyFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_AnalogPaddlesHeldFormat {
            get {
                return ResourceManager.GetString("Reading_AnalogPaddlesHeldFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_AnalogPaddlesNone {
            get {
                return ResourceManager.GetString("Reading_AnalogPaddlesNone", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_ClutchFormat {
            get {
                return ResourceManager.GetString("Reading_ClutchFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_ClutchOff {
            get {
                return ResourceManager.GetString("Reading_ClutchOff", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_ClutchStuckFormat {
            get {
                return ResourceManager.GetString("Reading_ClutchStuckFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_EncodersBounceFormat {
            get {
                return ResourceManager.GetString("Reading_EncodersBounceFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_EncodersHealthyFormat {
            get {
                return ResourceManager.GetString("Reading_EncodersHealthyFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_EncodersIdle {
            get {
                return ResourceManager.GetString("Reading_EncodersIdle", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_EncodersNone {
            get {
                return ResourceManager.GetString("Reading_EncodersNone", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_EndStopsLearnedFormat {
            get {
                return ResourceManager.GetString("Reading_EndStopsLearnedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_EndStopsNeedsFirmware {
            get {
                return ResourceManager.GetString("Reading_EndStopsNeedsFirmware", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_EndStopsNotLearnedFormat {
            get {
                return ResourceManager.GetString("Reading_EndStopsNotLearnedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_ExpandersGrowingFormat {
            get {
                return ResourceManager.GetString("Reading_ExpandersGrowingFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_ExpandersHealthyFormat {
            get {
                return ResourceManager.GetString("Reading_ExpandersHealthyFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_ExpandersHealthyNoReport {
            get {
                return ResourceManager.GetString("Reading_ExpandersHealthyNoReport", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_ExpandersInvalidFormat {
            get {
                return ResourceManager.GetString("Reading_ExpandersInvalidFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_ExpandersOfflineFormat {
            get {
                return ResourceManager.GetString("Reading_ExpandersOfflineFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_FailedWriteOneFormat {
            get {
                return ResourceManager.GetString("Reading_FailedWriteOneFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_FailedWriteOtherFormat {
            get {
                return ResourceManager.GetString("Reading_FailedWriteOtherFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_FirmwareBelowFormat {
            get {
                return ResourceManager.GetString("Reading_FirmwareBelowFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_FirmwareMeetsFormat {
            get {
                return ResourceManager.GetString("Reading_FirmwareMeetsFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_I2cFormat {
            get {
                return ResourceManager.GetString("Reading_I2cFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_IoHealthFormat {
            get {
                return ResourceManager.GetString("Reading_IoHealthFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_IoHealthNoInputs {
            get {
                return ResourceManager.GetString("Reading_IoHealthNoInputs", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_LedFormat {
            get {
                return ResourceManager.GetString("Reading_LedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_NotAvailableOnThisWheel {
            get {
                return ResourceManager.GetString("Reading_NotAvailableOnThisWheel", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_PaddleNeutralHealthyFormat {
            get {
                return ResourceManager.GetString("Reading_PaddleNeutralHealthyFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_PaddleNeutralItemFormat {
            get {
                return ResourceManager.GetString("Reading_PaddleNeutralItemFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_PaddleNeutralNeedsFirmware {
            get {
                return ResourceManager.GetString("Reading_PaddleNeutralNeedsFirmware", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_PaddleNeutralOffRestFormat {
            get {
                return ResourceManager.GetString("Reading_PaddleNeutralOffRestFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_RuntimeCrashFormat {
            get {
                return ResourceManager.GetString("Reading_RuntimeCrashFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_RuntimeDegraded {
            get {
                return ResourceManager.GetString("Reading_RuntimeDegraded", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_RuntimeFormat {
            get {
                return ResourceManager.GetString("Reading_RuntimeFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_ScreenFormat {
            get {
                return ResourceManager.GetString("Reading_ScreenFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_ScreenNone {
            get {
                return ResourceManager.GetString("Reading_ScreenNone", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_ScreenNotStarted {
            get {
                return ResourceManager.GetString("Reading_ScreenNotStarted", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_ScreenOff {
            get {
                return ResourceManager.GetString("Reading_ScreenOff", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_ScreenStoppedFormat {
            get {
                return ResourceManager.GetString("Reading_ScreenStoppedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_SelfTestEmpty {
            get {
                return ResourceManager.GetString("Reading_SelfTestEmpty", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_SelfTestFailedFormat {
            get {
                return ResourceManager.GetString("Reading_SelfTestFailedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_SelfTestNotRun {
            get {
                return ResourceManager.GetString("Reading_SelfTestNotRun", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_SelfTestPassedFormat {
            get {
                return ResourceManager.GetString("Reading_SelfTestPassedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_SelfTestRunning {
            get {
                return ResourceManager.GetString("Reading_SelfTestRunning", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_UltraLinkBadModeFormat {
            get {
                return ResourceManager.GetString("Reading_UltraLinkBadModeFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_UltraLinkChangedFormat {
            get {
                return ResourceManager.GetString("Reading_UltraLinkChangedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_UltraLinkFormat {
            get {
                return ResourceManager.GetString("Reading_UltraLinkFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_UltraLinkNone {
            get {
                return ResourceManager.GetString("Reading_UltraLinkNone", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_UnplannedReconnectOneFormat {
            get {
                return ResourceManager.GetString("Reading_UnplannedReconnectOneFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_UnplannedReconnectOtherFormat {
            get {
                return ResourceManager.GetString("Reading_UnplannedReconnectOtherFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_UsbConnectedFormat {
            get {
                return ResourceManager.GetString("Reading_UsbConnectedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_UsbDisconnected {
            get {
                return ResourceManager.GetString("Reading_UsbDisconnected", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_UsbTransportFormat {
            get {
                return ResourceManager.GetString("Reading_UsbTransportFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Reading_WaitingForWheel {
            get {
                return ResourceManager.GetString("Reading_WaitingForWheel", Culture) ?? string.Empty;
            }
        }
        
        public static string Report_CheckFormat {
            get {
                return ResourceManager.GetString("Report_CheckFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Report_CheckedFormat {
            get {
                return ResourceManager.GetString("Report_CheckedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Report_GroupFormat {
            get {
                return ResourceManager.GetString("Report_GroupFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Report_Likely {
            get {
                return ResourceManager.GetString("Report_Likely", Culture) ?? string.Empty;
            }
        }
        
        public static string Report_TitleFormat {
            get {
                return ResourceManager.GetString("Report_TitleFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Role_ShifterLeft {
            get {
                return ResourceManager.GetString("Role_ShifterLeft", Culture) ?? string.Empty;
            }
        }
        
        public static string Role_ShifterRight {
            get {
                return ResourceManager.GetString("Role_ShifterRight", Culture) ?? string.Empty;
            }
        }
        
        public static string Role_TopPaddleLeft {
            get {
                return ResourceManager.GetString("Role_TopPaddleLeft", Culture) ?? string.Empty;
            }
        }
        
        public static string Role_TopPaddleRight {
            get {
                return ResourceManager.GetString("Role_TopPaddleRight", Culture) ?? string.Empty;
            }
        }
        
        public static string RowAction_DisplayTab {
            get {
                return ResourceManager.GetString("RowAction_DisplayTab", Culture) ?? string.Empty;
            }
        }
        
        public static string RowAction_FirmwareTab {
            get {
                return ResourceManager.GetString("RowAction_FirmwareTab", Culture) ?? string.Empty;
            }
        }
        
        public static string RowAction_GeneralTab {
            get {
                return ResourceManager.GetString("RowAction_GeneralTab", Culture) ?? string.Empty;
            }
        }
        
        public static string RowAction_LedsTab {
            get {
                return ResourceManager.GetString("RowAction_LedsTab", Culture) ?? string.Empty;
            }
        }
        
        public static string RowAction_OpenInputTest {
            get {
                return ResourceManager.GetString("RowAction_OpenInputTest", Culture) ?? string.Empty;
            }
        }
        
        public static string RowAction_Run {
            get {
                return ResourceManager.GetString("RowAction_Run", Culture) ?? string.Empty;
            }
        }
        
        public static string RowAction_UltraLinkTab {
            get {
                return ResourceManager.GetString("RowAction_UltraLinkTab", Culture) ?? string.Empty;
            }
        }
        
        public static string ScreenReason_HandlerFailure {
            get {
                return ResourceManager.GetString("ScreenReason_HandlerFailure", Culture) ?? string.Empty;
            }
        }
        
        public static string ScreenReason_InUse {
            get {
                return ResourceManager.GetString("ScreenReason_InUse", Culture) ?? string.Empty;
            }
        }
        
        public static string ScreenReason_NotConnected {
            get {
                return ResourceManager.GetString("ScreenReason_NotConnected", Culture) ?? string.Empty;
            }
        }
        
        public static string ScreenReason_Parked {
            get {
                return ResourceManager.GetString("ScreenReason_Parked", Culture) ?? string.Empty;
            }
        }
        
        public static string Section_AllChecks {
            get {
                return ResourceManager.GetString("Section_AllChecks", Culture) ?? string.Empty;
            }
        }
        
        public static string Section_BySubsystem {
            get {
                return ResourceManager.GetString("Section_BySubsystem", Culture) ?? string.Empty;
            }
        }
        
        public static string Section_NeedsAttention {
            get {
                return ResourceManager.GetString("Section_NeedsAttention", Culture) ?? string.Empty;
            }
        }
        
        public static string SeeChecksOneFormat {
            get {
                return ResourceManager.GetString("SeeChecksOneFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string SeeChecksOtherFormat {
            get {
                return ResourceManager.GetString("SeeChecksOtherFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_AnalogPaddlesFormat {
            get {
                return ResourceManager.GetString("Source_AnalogPaddlesFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_AnalogPaddlesNone {
            get {
                return ResourceManager.GetString("Source_AnalogPaddlesNone", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_ButtonPinsSelfTest {
            get {
                return ResourceManager.GetString("Source_ButtonPinsSelfTest", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_ClutchPaddles {
            get {
                return ResourceManager.GetString("Source_ClutchPaddles", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_Encoders {
            get {
                return ResourceManager.GetString("Source_Encoders", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_EndStops {
            get {
                return ResourceManager.GetString("Source_EndStops", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_ExpandersAndAcquisition {
            get {
                return ResourceManager.GetString("Source_ExpandersAndAcquisition", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_FirmwareFormat {
            get {
                return ResourceManager.GetString("Source_FirmwareFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_FirmwareUnknown {
            get {
                return ResourceManager.GetString("Source_FirmwareUnknown", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_I2cBus {
            get {
                return ResourceManager.GetString("Source_I2cBus", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_IoHealth {
            get {
                return ResourceManager.GetString("Source_IoHealth", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_LedFrames {
            get {
                return ResourceManager.GetString("Source_LedFrames", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_NotReported {
            get {
                return ResourceManager.GetString("Source_NotReported", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_PaddleNeutral {
            get {
                return ResourceManager.GetString("Source_PaddleNeutral", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_Screen {
            get {
                return ResourceManager.GetString("Source_Screen", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_UltraLink {
            get {
                return ResourceManager.GetString("Source_UltraLink", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_UsbConnection {
            get {
                return ResourceManager.GetString("Source_UsbConnection", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_WheelRuntime {
            get {
                return ResourceManager.GetString("Source_WheelRuntime", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_WheelUsbTransport {
            get {
                return ResourceManager.GetString("Source_WheelUsbTransport", Culture) ?? string.Empty;
            }
        }
        
        public static string Source_WheelWindowsAgreement {
            get {
                return ResourceManager.GetString("Source_WheelWindowsAgreement", Culture) ?? string.Empty;
            }
        }
        
        public static string Status_Healthy {
            get {
                return ResourceManager.GetString("Status_Healthy", Culture) ?? string.Empty;
            }
        }
        
        public static string Status_NeedsFirmware {
            get {
                return ResourceManager.GetString("Status_NeedsFirmware", Culture) ?? string.Empty;
            }
        }
        
        public static string Status_NotRun {
            get {
                return ResourceManager.GetString("Status_NotRun", Culture) ?? string.Empty;
            }
        }
        
        public static string Status_Problem {
            get {
                return ResourceManager.GetString("Status_Problem", Culture) ?? string.Empty;
            }
        }
        
        public static string Status_Warning {
            get {
                return ResourceManager.GetString("Status_Warning", Culture) ?? string.Empty;
            }
        }
        
        public static string SubsystemLabelFormat {
            get {
                return ResourceManager.GetString("SubsystemLabelFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Subsystem_Clutch {
            get {
                return ResourceManager.GetString("Subsystem_Clutch", Culture) ?? string.Empty;
            }
        }
        
        public static string Subsystem_ConnectionAndFirmware {
            get {
                return ResourceManager.GetString("Subsystem_ConnectionAndFirmware", Culture) ?? string.Empty;
            }
        }
        
        public static string Subsystem_Inputs {
            get {
                return ResourceManager.GetString("Subsystem_Inputs", Culture) ?? string.Empty;
            }
        }
        
        public static string Subsystem_LightsAndScreen {
            get {
                return ResourceManager.GetString("Subsystem_LightsAndScreen", Culture) ?? string.Empty;
            }
        }
        
        public static string Subsystem_UltraLink {
            get {
                return ResourceManager.GetString("Subsystem_UltraLink", Culture) ?? string.Empty;
            }
        }
        
        public static string Summary_CheckedFormat {
            get {
                return ResourceManager.GetString("Summary_CheckedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Summary_CheckedLiveFormat {
            get {
                return ResourceManager.GetString("Summary_CheckedLiveFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Summary_NeedsFirmwareOneFormat {
            get {
                return ResourceManager.GetString("Summary_NeedsFirmwareOneFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Summary_NeedsFirmwareOtherFormat {
            get {
                return ResourceManager.GetString("Summary_NeedsFirmwareOtherFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Summary_NotChecked {
            get {
                return ResourceManager.GetString("Summary_NotChecked", Culture) ?? string.Empty;
            }
        }
        
        public static string Summary_PassedFormat {
            get {
                return ResourceManager.GetString("Summary_PassedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Summary_ProblemOneFormat {
            get {
                return ResourceManager.GetString("Summary_ProblemOneFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Summary_ProblemOtherFormat {
            get {
                return ResourceManager.GetString("Summary_ProblemOtherFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Summary_WarningOneFormat {
            get {
                return ResourceManager.GetString("Summary_WarningOneFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Summary_WarningOtherFormat {
            get {
                return ResourceManager.GetString("Summary_WarningOtherFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Support_Body {
            get {
                return ResourceManager.GetString("Support_Body", Culture) ?? string.Empty;
            }
        }
        
        public static string Support_DeviceLog {
            get {
                return ResourceManager.GetString("Support_DeviceLog", Culture) ?? string.Empty;
            }
        }
        
        public static string Support_Label {
            get {
                return ResourceManager.GetString("Support_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Support_Title {
            get {
                return ResourceManager.GetString("Support_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Support_UsbDiagnostics {
            get {
                return ResourceManager.GetString("Support_UsbDiagnostics", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_AnalogPaddles {
            get {
                return ResourceManager.GetString("Title_AnalogPaddles", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_ButtonPinsSelfTest {
            get {
                return ResourceManager.GetString("Title_ButtonPinsSelfTest", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_ClutchPaddles {
            get {
                return ResourceManager.GetString("Title_ClutchPaddles", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_Encoders {
            get {
                return ResourceManager.GetString("Title_Encoders", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_ExpandersAndAcquisition {
            get {
                return ResourceManager.GetString("Title_ExpandersAndAcquisition", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_Firmware {
            get {
                return ResourceManager.GetString("Title_Firmware", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_I2cBus {
            get {
                return ResourceManager.GetString("Title_I2cBus", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_IoHealth {
            get {
                return ResourceManager.GetString("Title_IoHealth", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_LearnedEndStops {
            get {
                return ResourceManager.GetString("Title_LearnedEndStops", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_LedFrames {
            get {
                return ResourceManager.GetString("Title_LedFrames", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_PaddleNeutralAndTravel {
            get {
                return ResourceManager.GetString("Title_PaddleNeutralAndTravel", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_Screen {
            get {
                return ResourceManager.GetString("Title_Screen", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_UltraLink {
            get {
                return ResourceManager.GetString("Title_UltraLink", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_UsbConnection {
            get {
                return ResourceManager.GetString("Title_UsbConnection", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_WheelRuntime {
            get {
                return ResourceManager.GetString("Title_WheelRuntime", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_WheelUsbTransport {
            get {
                return ResourceManager.GetString("Title_WheelUsbTransport", Culture) ?? string.Empty;
            }
        }
        
        public static string Title_WheelWindowsAgreement {
            get {
                return ResourceManager.GetString("Title_WheelWindowsAgreement", Culture) ?? string.Empty;
            }
        }
    }
}
