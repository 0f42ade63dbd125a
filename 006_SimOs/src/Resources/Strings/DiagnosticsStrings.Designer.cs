namespace SimOs.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public static class DiagnosticsStrings {
        
        private static global::System.Resources.ResourceManager resourceManager;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceManager, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.DiagnosticsStrings", typeof(DiagnosticsStrings).Assembly);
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
        
        public static string Bundle_Scope_Description {
            get {
                return ResourceManager.GetString("Bundle_Scope_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string DriverConflicts_ClearDescription {
            get {
                return ResourceManager.GetString("DriverConflicts_ClearDescription", Culture) ?? string.Empty;
            }
        }
        
        public static string DriverConflicts_ClearTitle {
            get {
                return ResourceManager.GetString("DriverConflicts_ClearTitle", Culture) ?? string.Empty;
            }
        }
        
        public static string DriverConflicts_ConflictingServicePrefix {
            get {
                return ResourceManager.GetString("DriverConflicts_ConflictingServicePrefix", Culture) ?? string.Empty;
            }
        }
        
        public static string DriverConflicts_CurrentDriverLabel {
            get {
                return ResourceManager.GetString("DriverConflicts_CurrentDriverLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string DriverConflicts_DetectedMessage {
            get {
                return ResourceManager.GetString("DriverConflicts_DetectedMessage", Culture) ?? string.Empty;
            }
        }
        
        public static string DriverConflicts_DetectedTitle {
            get {
                return ResourceManager.GetString("DriverConflicts_DetectedTitle", Culture) ?? string.Empty;
            }
        }
        
        public static string DriverConflicts_DeviceIdLabel {
            get {
                return ResourceManager.GetString("DriverConflicts_DeviceIdLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string DriverConflicts_DeviceLabel {
            get {
                return ResourceManager.GetString("DriverConflicts_DeviceLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string DriverConflicts_DfuWrongDriverTitle {
            get {
                return ResourceManager.GetString("DriverConflicts_DfuWrongDriverTitle", Culture) ?? string.Empty;
            }
        }
        
        public static string DriverConflicts_ExpectedDriverLabel {
            get {
                return ResourceManager.GetString("DriverConflicts_ExpectedDriverLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string DriverConflicts_Header {
            get {
                return ResourceManager.GetString("DriverConflicts_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DriverConflicts_InstalledPackagesDescription {
            get {
                return ResourceManager.GetString("DriverConflicts_InstalledPackagesDescription", Culture) ?? string.Empty;
            }
        }
        
        public static string DriverConflicts_InstalledPackagesHeader {
            get {
                return ResourceManager.GetString("DriverConflicts_InstalledPackagesHeader", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_Admin_Label {
            get {
                return ResourceManager.GetString("SystemInfo_Admin_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_AppCard_Header {
            get {
                return ResourceManager.GetString("SystemInfo_AppCard_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_AppDataPath_Label {
            get {
                return ResourceManager.GetString("SystemInfo_AppDataPath_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_AppVersion_Label {
            get {
                return ResourceManager.GetString("SystemInfo_AppVersion_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_Bios_Label {
            get {
                return ResourceManager.GetString("SystemInfo_Bios_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_ConfigDrive_Label {
            get {
                return ResourceManager.GetString("SystemInfo_ConfigDrive_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_ConfigPath_Label {
            get {
                return ResourceManager.GetString("SystemInfo_ConfigPath_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_Displays_Label {
            get {
                return ResourceManager.GetString("SystemInfo_Displays_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_DotNetRuntime_Label {
            get {
                return ResourceManager.GetString("SystemInfo_DotNetRuntime_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_Graphics_Label {
            get {
                return ResourceManager.GetString("SystemInfo_Graphics_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_HardwareCard_Header {
            get {
                return ResourceManager.GetString("SystemInfo_HardwareCard_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_LogPath_Label {
            get {
                return ResourceManager.GetString("SystemInfo_LogPath_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_Motherboard_Label {
            get {
                return ResourceManager.GetString("SystemInfo_Motherboard_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_OsVersion_Label {
            get {
                return ResourceManager.GetString("SystemInfo_OsVersion_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_Processor_Label {
            get {
                return ResourceManager.GetString("SystemInfo_Processor_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_SupportCard_Header {
            get {
                return ResourceManager.GetString("SystemInfo_SupportCard_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_UsbControllers_Label {
            get {
                return ResourceManager.GetString("SystemInfo_UsbControllers_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string SystemInfo_WindowsRelease_Label {
            get {
                return ResourceManager.GetString("SystemInfo_WindowsRelease_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string UsbPort_Empty {
            get {
                return ResourceManager.GetString("UsbPort_Empty", Culture) ?? string.Empty;
            }
        }
        
        public static string UsbPort_Enumerating {
            get {
                return ResourceManager.GetString("UsbPort_Enumerating", Culture) ?? string.Empty;
            }
        }
        
        public static string UsbPort_FailedEnumeration {
            get {
                return ResourceManager.GetString("UsbPort_FailedEnumeration", Culture) ?? string.Empty;
            }
        }
        
        public static string UsbPort_GeneralFailure {
            get {
                return ResourceManager.GetString("UsbPort_GeneralFailure", Culture) ?? string.Empty;
            }
        }
        
        public static string UsbPort_LegacyHub {
            get {
                return ResourceManager.GetString("UsbPort_LegacyHub", Culture) ?? string.Empty;
            }
        }
        
        public static string UsbPort_NestedTooDeeply {
            get {
                return ResourceManager.GetString("UsbPort_NestedTooDeeply", Culture) ?? string.Empty;
            }
        }
        
        public static string UsbPort_NoDeviceNode {
            get {
                return ResourceManager.GetString("UsbPort_NoDeviceNode", Culture) ?? string.Empty;
            }
        }
        
        public static string UsbPort_NotEnoughBandwidth {
            get {
                return ResourceManager.GetString("UsbPort_NotEnoughBandwidth", Culture) ?? string.Empty;
            }
        }
        
        public static string UsbPort_NotEnoughPower {
            get {
                return ResourceManager.GetString("UsbPort_NotEnoughPower", Culture) ?? string.Empty;
            }
        }
        
        public static string UsbPort_Overcurrent {
            get {
                return ResourceManager.GetString("UsbPort_Overcurrent", Culture) ?? string.Empty;
            }
        }
        
        public static string UsbPort_Reset {
            get {
                return ResourceManager.GetString("UsbPort_Reset", Culture) ?? string.Empty;
            }
        }
        
        public static string UsbPort_RowFormat {
            get {
                return ResourceManager.GetString("UsbPort_RowFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string UsbTree_PortDetailsNotRecorded {
            get {
                return ResourceManager.GetString("UsbTree_PortDetailsNotRecorded", Culture) ?? string.Empty;
            }
        }
        
        public static string SimHubLogs_Prompt_Include {
            get {
                return ResourceManager.GetString("SimHubLogs_Prompt_Include", Culture) ?? string.Empty;
            }
        }
        
        public static string SimHubLogs_Prompt_Message {
            get {
                return ResourceManager.GetString("SimHubLogs_Prompt_Message", Culture) ?? string.Empty;
            }
        }
        
        public static string SimHubLogs_Prompt_Remember {
            get {
                return ResourceManager.GetString("SimHubLogs_Prompt_Remember", Culture) ?? string.Empty;
            }
        }
        
        public static string SimHubLogs_Prompt_Skip {
            get {
                return ResourceManager.GetString("SimHubLogs_Prompt_Skip", Culture) ?? string.Empty;
            }
        }
        
        public static string SimHubLogs_Prompt_Title {
            get {
                return ResourceManager.GetString("SimHubLogs_Prompt_Title", Culture) ?? string.Empty;
            }
        }
    }
}
