namespace SimOs.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public static class DeviceHubStrings {
        private static global::System.Resources.ResourceManager resourceManager;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceManager, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.DeviceHubStrings", typeof(DeviceHubStrings).Assembly);
                    resourceManager = temp;
                }
                return resourceManager;
            }
        }
        
        /// <summary>
        ///   When this static class is set, it will be used when retrieving the value
        ///   of strings.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture { get; set; }

        //-----------------------------------------------------------------------
        // Generated from resource

        public static string DeviceConnectionState_ConnectedAppMode {
            get {
                return ResourceManager.GetString("DeviceConnectionState_ConnectedAppMode", Culture) ?? string.Empty;
            }
        }

        public static string DeviceConnectionState_ConnectedBootloaderMode {
            get {
                return ResourceManager.GetString("DeviceConnectionState_ConnectedBootloaderMode", Culture) ?? string.Empty;
            }
        }

        public static string DeviceConnectionState_ConnectedDfuMode {
            get {
                return ResourceManager.GetString("DeviceConnectionState_ConnectedDfuMode", Culture) ?? string.Empty;
            }
        }

        public static string DeviceConnectionState_ConnectedRecoveryMode {
            get {
                return ResourceManager.GetString("DeviceConnectionState_ConnectedRecoveryMode", Culture) ?? string.Empty;
            }
        }

        public static string DeviceConnectionState_Disconnected {
            get {
                return ResourceManager.GetString("DeviceConnectionState_Disconnected", Culture) ?? string.Empty;
            }
        }

        public static string DeviceConnectionState_Reconnecting {
            get {
                return ResourceManager.GetString("DeviceConnectionState_Reconnecting", Culture) ?? string.Empty;
            }
        }

        public static string DeviceConnectionState_Transitioning {
            get {
                return ResourceManager.GetString("DeviceConnectionState_Transitioning", Culture) ?? string.Empty;
            }
        }

        public static string Header_BodySerial_Format {
            get {
                return ResourceManager.GetString("Header_BodySerial_Format", Culture) ?? string.Empty;
            }
        }

        public static string Header_CopyDeviceId_Tooltip {
            get {
                return ResourceManager.GetString("Header_CopyDeviceId_Tooltip", Culture) ?? string.Empty;
            }
        }

        public static string Header_DeviceIdUnavailable {
            get {
                return ResourceManager.GetString("Header_DeviceIdUnavailable", Culture) ?? string.Empty;
            }
        }

        public static string Header_DeviceId_Format {
            get {
                return ResourceManager.GetString("Header_DeviceId_Format", Culture) ?? string.Empty;
            }
        }

        public static string Header_DeviceLog_Label {
            get {
                return ResourceManager.GetString("Header_DeviceLog_Label", Culture) ?? string.Empty;
            }
        }

        public static string Header_DeviceLog_Tooltip {
            get {
                return ResourceManager.GetString("Header_DeviceLog_Tooltip", Culture) ?? string.Empty;
            }
        }

        public static string Header_EditNickname_Label {
            get {
                return ResourceManager.GetString("Header_EditNickname_Label", Culture) ?? string.Empty;
            }
        }

        public static string Header_EditNickname_Tooltip {
            get {
                return ResourceManager.GetString("Header_EditNickname_Tooltip", Culture) ?? string.Empty;
            }
        }

        public static string Header_Firmware_Format {
            get {
                return ResourceManager.GetString("Header_Firmware_Format", Culture) ?? string.Empty;
            }
        }

        public static string Header_LastSeen_Format {
            get {
                return ResourceManager.GetString("Header_LastSeen_Format", Culture) ?? string.Empty;
            }
        }

        public static string Header_LastSeen_Never {
            get {
                return ResourceManager.GetString("Header_LastSeen_Never", Culture) ?? string.Empty;
            }
        }

        public static string Header_LedSource_SimHub {
            get {
                return ResourceManager.GetString("Header_LedSource_SimHub", Culture) ?? string.Empty;
            }
        }

        public static string Header_LedSource_SimHubStopped {
            get {
                return ResourceManager.GetString("Header_LedSource_SimHubStopped", Culture) ?? string.Empty;
            }
        }

        public static string Header_LedSource_UseSimOs {
            get {
                return ResourceManager.GetString("Header_LedSource_UseSimOs", Culture) ?? string.Empty;
            }
        }

        public static string Header_Model_Format {
            get {
                return ResourceManager.GetString("Header_Model_Format", Culture) ?? string.Empty;
            }
        }

        public static string Header_RenameTextBox_AutomationName {
            get {
                return ResourceManager.GetString("Header_RenameTextBox_AutomationName", Culture) ?? string.Empty;
            }
        }

        public static string Header_RenameTextBox_DuplicateError {
            get {
                return ResourceManager.GetString("Header_RenameTextBox_DuplicateError", Culture) ?? string.Empty;
            }
        }

        public static string InfoBar_DfuMode_Message {
            get {
                return ResourceManager.GetString("InfoBar_DfuMode_Message", Culture) ?? string.Empty;
            }
        }

        public static string InfoBar_DfuMode_Title {
            get {
                return ResourceManager.GetString("InfoBar_DfuMode_Title", Culture) ?? string.Empty;
            }
        }

        public static string InfoBar_PositionalMatch_Message {
            get {
                return ResourceManager.GetString("InfoBar_PositionalMatch_Message", Culture) ?? string.Empty;
            }
        }

        public static string InfoBar_PositionalMatch_Title {
            get {
                return ResourceManager.GetString("InfoBar_PositionalMatch_Title", Culture) ?? string.Empty;
            }
        }

        public static string InfoBar_ReadingLegacySettings_Message {
            get {
                return ResourceManager.GetString("InfoBar_ReadingLegacySettings_Message", Culture) ?? string.Empty;
            }
        }

        public static string InfoBar_ReadingLegacySettings_Title {
            get {
                return ResourceManager.GetString("InfoBar_ReadingLegacySettings_Title", Culture) ?? string.Empty;
            }
        }

        public static string InfoBar_RecoveryMode_Message {
            get {
                return ResourceManager.GetString("InfoBar_RecoveryMode_Message", Culture) ?? string.Empty;
            }
        }

        public static string InfoBar_RecoveryMode_Title {
            get {
                return ResourceManager.GetString("InfoBar_RecoveryMode_Title", Culture) ?? string.Empty;
            }
        }

        public static string InfoBar_UnidentifiedDfu_Message {
            get {
                return ResourceManager.GetString("InfoBar_UnidentifiedDfu_Message", Culture) ?? string.Empty;
            }
        }

        public static string InfoBar_UnidentifiedDfu_Title {
            get {
                return ResourceManager.GetString("InfoBar_UnidentifiedDfu_Title", Culture) ?? string.Empty;
            }
        }

        public static string Overlay_CloseApp_Label {
            get {
                return ResourceManager.GetString("Overlay_CloseApp_Label", Culture) ?? string.Empty;
            }
        }

        public static string Overlay_CloseApp_Tooltip {
            get {
                return ResourceManager.GetString("Overlay_CloseApp_Tooltip", Culture) ?? string.Empty;
            }
        }

        public static string Overlay_CurrentLabel {
            get {
                return ResourceManager.GetString("Overlay_CurrentLabel", Culture) ?? string.Empty;
            }
        }

        public static string Overlay_CurrentUnknown {
            get {
                return ResourceManager.GetString("Overlay_CurrentUnknown", Culture) ?? string.Empty;
            }
        }

        public static string Overlay_RebootNotice {
            get {
                return ResourceManager.GetString("Overlay_RebootNotice", Culture) ?? string.Empty;
            }
        }

        public static string Overlay_RecheckButton_Label {
            get {
                return ResourceManager.GetString("Overlay_RecheckButton_Label", Culture) ?? string.Empty;
            }
        }

        public static string Overlay_RecheckButton_RunningLabel {
            get {
                return ResourceManager.GetString("Overlay_RecheckButton_RunningLabel", Culture) ?? string.Empty;
            }
        }

        public static string Overlay_RecheckButton_Tooltip {
            get {
                return ResourceManager.GetString("Overlay_RecheckButton_Tooltip", Culture) ?? string.Empty;
            }
        }

        public static string Overlay_RemappingWarning_Message {
            get {
                return ResourceManager.GetString("Overlay_RemappingWarning_Message", Culture) ?? string.Empty;
            }
        }

        public static string Overlay_RemappingWarning_Title {
            get {
                return ResourceManager.GetString("Overlay_RemappingWarning_Title", Culture) ?? string.Empty;
            }
        }

        public static string Overlay_RequiredFirmware_Format {
            get {
                return ResourceManager.GetString("Overlay_RequiredFirmware_Format", Culture) ?? string.Empty;
            }
        }

        public static string Overlay_RequiredLabel {
            get {
                return ResourceManager.GetString("Overlay_RequiredLabel", Culture) ?? string.Empty;
            }
        }

        public static string Overlay_StatusInfoBar_Title {
            get {
                return ResourceManager.GetString("Overlay_StatusInfoBar_Title", Culture) ?? string.Empty;
            }
        }

        public static string Overlay_Title {
            get {
                return ResourceManager.GetString("Overlay_Title", Culture) ?? string.Empty;
            }
        }

        public static string Overlay_UpdateButton_Label {
            get {
                return ResourceManager.GetString("Overlay_UpdateButton_Label", Culture) ?? string.Empty;
            }
        }

        public static string Recovery_DeviceName {
            get {
                return ResourceManager.GetString("Recovery_DeviceName", Culture) ?? string.Empty;
            }
        }

        public static string Recovery_FirmwareLabel {
            get {
                return ResourceManager.GetString("Recovery_FirmwareLabel", Culture) ?? string.Empty;
            }
        }

        public static string StatusMessage_Cancelled {
            get {
                return ResourceManager.GetString("StatusMessage_Cancelled", Culture) ?? string.Empty;
            }
        }

        public static string StatusMessage_CheckingFirmware {
            get {
                return ResourceManager.GetString("StatusMessage_CheckingFirmware", Culture) ?? string.Empty;
            }
        }

        public static string StatusMessage_Failed_Format {
            get {
                return ResourceManager.GetString("StatusMessage_Failed_Format", Culture) ?? string.Empty;
            }
        }

        public static string StatusMessage_NoDevice {
            get {
                return ResourceManager.GetString("StatusMessage_NoDevice", Culture) ?? string.Empty;
            }
        }

        public static string StatusMessage_RecheckFailed {
            get {
                return ResourceManager.GetString("StatusMessage_RecheckFailed", Culture) ?? string.Empty;
            }
        }

        public static string StatusMessage_RecheckFailed_Format {
            get {
                return ResourceManager.GetString("StatusMessage_RecheckFailed_Format", Culture) ?? string.Empty;
            }
        }

        public static string StatusMessage_RecheckUnavailable {
            get {
                return ResourceManager.GetString("StatusMessage_RecheckUnavailable", Culture) ?? string.Empty;
            }
        }

        public static string StatusMessage_UpdateIncomplete {
            get {
                return ResourceManager.GetString("StatusMessage_UpdateIncomplete", Culture) ?? string.Empty;
            }
        }

        public static string Tabs_Diagnostics {
            get {
                return ResourceManager.GetString("Tabs_Diagnostics", Culture) ?? string.Empty;
            }
        }

        public static string Tabs_Display {
            get {
                return ResourceManager.GetString("Tabs_Display", Culture) ?? string.Empty;
            }
        }

        public static string Tabs_Firmware {
            get {
                return ResourceManager.GetString("Tabs_Firmware", Culture) ?? string.Empty;
            }
        }

        public static string Tabs_General {
            get {
                return ResourceManager.GetString("Tabs_General", Culture) ?? string.Empty;
            }
        }

        public static string Tabs_InputTest {
            get {
                return ResourceManager.GetString("Tabs_InputTest", Culture) ?? string.Empty;
            }
        }

        public static string Tabs_Led {
            get {
                return ResourceManager.GetString("Tabs_Led", Culture) ?? string.Empty;
            }
        }

        public static string Tabs_Power {
            get {
                return ResourceManager.GetString("Tabs_Power", Culture) ?? string.Empty;
            }
        }

        public static string Tabs_UltraLink {
            get {
                return ResourceManager.GetString("Tabs_UltraLink", Culture) ?? string.Empty;
            }
        }

        public static string TaskOperation_BundledErrorMessage {
            get {
                return ResourceManager.GetString("TaskOperation_BundledErrorMessage", Culture) ?? string.Empty;
            }
        }

        public static string TaskOperation_BundledErrorTitle {
            get {
                return ResourceManager.GetString("TaskOperation_BundledErrorTitle", Culture) ?? string.Empty;
            }
        }

        public static string TaskOperation_BundledFlashStepDescription {
            get {
                return ResourceManager.GetString("TaskOperation_BundledFlashStepDescription", Culture) ?? string.Empty;
            }
        }

        public static string TaskOperation_BundledFlashStepTitle {
            get {
                return ResourceManager.GetString("TaskOperation_BundledFlashStepTitle", Culture) ?? string.Empty;
            }
        }

        public static string TaskOperation_BundledSuccessMessage {
            get {
                return ResourceManager.GetString("TaskOperation_BundledSuccessMessage", Culture) ?? string.Empty;
            }
        }

        public static string TaskOperation_BundledSuccessTitle {
            get {
                return ResourceManager.GetString("TaskOperation_BundledSuccessTitle", Culture) ?? string.Empty;
            }
        }

        public static string TaskOperation_BundledTitle {
            get {
                return ResourceManager.GetString("TaskOperation_BundledTitle", Culture) ?? string.Empty;
            }
        }

        public static string TaskOperation_BundledWelcomeMessage {
            get {
                return ResourceManager.GetString("TaskOperation_BundledWelcomeMessage", Culture) ?? string.Empty;
            }
        }
    }
}
