namespace SimOs.Resources.Strings {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public static class DeviceLogStrings {
        
        private static global::System.Resources.ResourceManager resourceManager;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceManager, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.DeviceLogStrings", typeof(DeviceLogStrings).Assembly);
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
        
        public static string EmptyState_Title {
            get {
                return ResourceManager.GetString("EmptyState_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Footer_Listening {
            get {
                return ResourceManager.GetString("Footer_Listening", Culture) ?? string.Empty;
            }
        }
        
        public static string Footer_NotConnected {
            get {
                return ResourceManager.GetString("Footer_NotConnected", Culture) ?? string.Empty;
            }
        }
        
        public static string Status_FirmwareDoesNotEmit {
            get {
                return ResourceManager.GetString("Status_FirmwareDoesNotEmit", Culture) ?? string.Empty;
            }
        }
        
        public static string Status_NoDeviceSelected {
            get {
                return ResourceManager.GetString("Status_NoDeviceSelected", Culture) ?? string.Empty;
            }
        }
        
        public static string Status_NotConnected {
            get {
                return ResourceManager.GetString("Status_NotConnected", Culture) ?? string.Empty;
            }
        }
        
        public static string Status_UnsupportedAdapter {
            get {
                return ResourceManager.GetString("Status_UnsupportedAdapter", Culture) ?? string.Empty;
            }
        }
        
        public static string Status_WaitingForOutput {
            get {
                return ResourceManager.GetString("Status_WaitingForOutput", Culture) ?? string.Empty;
            }
        }
    }
}
