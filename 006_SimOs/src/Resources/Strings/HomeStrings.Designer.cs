namespace SimOs.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public static class HomeStrings {
        
        private static global::System.Resources.ResourceManager resourceManager;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceManager, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.HomeStrings", typeof(HomeStrings).Assembly);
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
        
        public static string Device_StatusConnected {
            get {
                return ResourceManager.GetString("Device_StatusConnected", Culture) ?? string.Empty;
            }
        }
        
        public static string Device_StatusDisconnected {
            get {
                return ResourceManager.GetString("Device_StatusDisconnected", Culture) ?? string.Empty;
            }
        }
        
        public static string Devices_BrowseDashboards {
            get {
                return ResourceManager.GetString("Devices_BrowseDashboards", Culture) ?? string.Empty;
            }
        }
        
        public static string Devices_EmptyDescription {
            get {
                return ResourceManager.GetString("Devices_EmptyDescription", Culture) ?? string.Empty;
            }
        }
        
        public static string Devices_EmptyTitle {
            get {
                return ResourceManager.GetString("Devices_EmptyTitle", Culture) ?? string.Empty;
            }
        }
        
        public static string Devices_Header {
            get {
                return ResourceManager.GetString("Devices_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_AlreadyCurrent {
            get {
                return ResourceManager.GetString("LedBoard_AlreadyCurrent", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_ConfirmFormat {
            get {
                return ResourceManager.GetString("LedBoard_ConfirmFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_DoneFormat {
            get {
                return ResourceManager.GetString("LedBoard_DoneFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_DoneNoInfo {
            get {
                return ResourceManager.GetString("LedBoard_DoneNoInfo", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_FailedFormat {
            get {
                return ResourceManager.GetString("LedBoard_FailedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_Header {
            get {
                return ResourceManager.GetString("LedBoard_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_InfoFormat {
            get {
                return ResourceManager.GetString("LedBoard_InfoFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_InfoNoAnswer {
            get {
                return ResourceManager.GetString("LedBoard_InfoNoAnswer", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_InfoUnread {
            get {
                return ResourceManager.GetString("LedBoard_InfoUnread", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_Install {
            get {
                return ResourceManager.GetString("LedBoard_Install", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_PortInUseFormat {
            get {
                return ResourceManager.GetString("LedBoard_PortInUseFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_ReadFailedFormat {
            get {
                return ResourceManager.GetString("LedBoard_ReadFailedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_ReadFirmware {
            get {
                return ResourceManager.GetString("LedBoard_ReadFirmware", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_Reinstall {
            get {
                return ResourceManager.GetString("LedBoard_Reinstall", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_StepBootloaderWait {
            get {
                return ResourceManager.GetString("LedBoard_StepBootloaderWait", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_StepProbe {
            get {
                return ResourceManager.GetString("LedBoard_StepProbe", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_StepReboot {
            get {
                return ResourceManager.GetString("LedBoard_StepReboot", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_StepTouch {
            get {
                return ResourceManager.GetString("LedBoard_StepTouch", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_StepUnlock {
            get {
                return ResourceManager.GetString("LedBoard_StepUnlock", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_StepVerify {
            get {
                return ResourceManager.GetString("LedBoard_StepVerify", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_StepWrite {
            get {
                return ResourceManager.GetString("LedBoard_StepWrite", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBoard_Update {
            get {
                return ResourceManager.GetString("LedBoard_Update", Culture) ?? string.Empty;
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
        
        public static string QuickActions_Header {
            get {
                return ResourceManager.GetString("QuickActions_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string QuickActions_InstallPluginHeader {
            get {
                return ResourceManager.GetString("QuickActions_InstallPluginHeader", Culture) ?? string.Empty;
            }
        }
        
        public static string QuickActions_SettingsHeader {
            get {
                return ResourceManager.GetString("QuickActions_SettingsHeader", Culture) ?? string.Empty;
            }
        }
    }
}
