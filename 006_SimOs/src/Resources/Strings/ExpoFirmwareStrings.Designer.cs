namespace SimOs.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public static class ExpoFirmwareStrings {
        
        private static global::System.Resources.ResourceManager resourceManager;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceManager, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.ExpoFirmwareStrings", typeof(ExpoFirmwareStrings).Assembly);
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
        
        public static string Close_Blocked {
            get {
                return ResourceManager.GetString("Close_Blocked", Culture) ?? string.Empty;
            }
        }
        
        public static string Failure_NoFirmwareFile {
            get {
                return ResourceManager.GetString("Failure_NoFirmwareFile", Culture) ?? string.Empty;
            }
        }
        
        public static string Failure_WheelUnavailable {
            get {
                return ResourceManager.GetString("Failure_WheelUnavailable", Culture) ?? string.Empty;
            }
        }
        
        public static string Heading {
            get {
                return ResourceManager.GetString("Heading", Culture) ?? string.Empty;
            }
        }
        
        public static string Result_Failed_Format {
            get {
                return ResourceManager.GetString("Result_Failed_Format", Culture) ?? string.Empty;
            }
        }
        
        public static string Result_Summary_Format {
            get {
                return ResourceManager.GetString("Result_Summary_Format", Culture) ?? string.Empty;
            }
        }
        
        public static string State_Failed {
            get {
                return ResourceManager.GetString("State_Failed", Culture) ?? string.Empty;
            }
        }
        
        public static string State_Outdated {
            get {
                return ResourceManager.GetString("State_Outdated", Culture) ?? string.Empty;
            }
        }
        
        public static string State_Queued {
            get {
                return ResourceManager.GetString("State_Queued", Culture) ?? string.Empty;
            }
        }
        
        public static string State_ReconnectWheel {
            get {
                return ResourceManager.GetString("State_ReconnectWheel", Culture) ?? string.Empty;
            }
        }
        
        public static string State_Unknown {
            get {
                return ResourceManager.GetString("State_Unknown", Culture) ?? string.Empty;
            }
        }
        
        public static string State_UpToDate {
            get {
                return ResourceManager.GetString("State_UpToDate", Culture) ?? string.Empty;
            }
        }
        
        public static string State_Updated {
            get {
                return ResourceManager.GetString("State_Updated", Culture) ?? string.Empty;
            }
        }
        
        public static string Subheading {
            get {
                return ResourceManager.GetString("Subheading", Culture) ?? string.Empty;
            }
        }
        
        public static string Summary_Many_Format {
            get {
                return ResourceManager.GetString("Summary_Many_Format", Culture) ?? string.Empty;
            }
        }
        
        public static string Summary_NoWheels {
            get {
                return ResourceManager.GetString("Summary_NoWheels", Culture) ?? string.Empty;
            }
        }
        
        public static string Summary_One {
            get {
                return ResourceManager.GetString("Summary_One", Culture) ?? string.Empty;
            }
        }
        
        public static string Summary_UpToDate {
            get {
                return ResourceManager.GetString("Summary_UpToDate", Culture) ?? string.Empty;
            }
        }
        
        public static string Title {
            get {
                return ResourceManager.GetString("Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Update {
            get {
                return ResourceManager.GetString("Update", Culture) ?? string.Empty;
            }
        }
        
        public static string UpdateAll {
            get {
                return ResourceManager.GetString("UpdateAll", Culture) ?? string.Empty;
            }
        }
        
        public static string Version_Format {
            get {
                return ResourceManager.GetString("Version_Format", Culture) ?? string.Empty;
            }
        }
        
        public static string Version_Outdated_Format {
            get {
                return ResourceManager.GetString("Version_Outdated_Format", Culture) ?? string.Empty;
            }
        }
        
        public static string Version_Unknown {
            get {
                return ResourceManager.GetString("Version_Unknown", Culture) ?? string.Empty;
            }
        }
        
        public static string WriteWarning {
            get {
                return ResourceManager.GetString("WriteWarning", Culture) ?? string.Empty;
            }
        }
    }
}
