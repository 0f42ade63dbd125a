namespace SimOs.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public static class DialogStrings {
        
        private static global::System.Resources.ResourceManager resourceManager;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceManager, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.DialogStrings", typeof(DialogStrings).Assembly);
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
        
        public static string Common_SkipButton {
            get {
                return ResourceManager.GetString("Common_SkipButton", Culture) ?? string.Empty;
            }
        }
        
        public static string UpdatePrompt_CurrentVersionFormat {
            get {
                return ResourceManager.GetString("UpdatePrompt_CurrentVersionFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string UpdatePrompt_Headline {
            get {
                return ResourceManager.GetString("UpdatePrompt_Headline", Culture) ?? string.Empty;
            }
        }
        
        public static string UpdatePrompt_NewVersionFormat {
            get {
                return ResourceManager.GetString("UpdatePrompt_NewVersionFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string UpdatePrompt_Question {
            get {
                return ResourceManager.GetString("UpdatePrompt_Question", Culture) ?? string.Empty;
            }
        }
        
        public static string WheelTypeConsolidation_Message {
            get {
                return ResourceManager.GetString("WheelTypeConsolidation_Message", Culture) ?? string.Empty;
            }
        }
        
        public static string WheelTypeConsolidation_Title {
            get {
                return ResourceManager.GetString("WheelTypeConsolidation_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string WheelTypeUpdate_Consequence {
            get {
                return ResourceManager.GetString("WheelTypeUpdate_Consequence", Culture) ?? string.Empty;
            }
        }
        
        public static string WheelTypeUpdate_FailedMessage {
            get {
                return ResourceManager.GetString("WheelTypeUpdate_FailedMessage", Culture) ?? string.Empty;
            }
        }
        
        public static string WheelTypeUpdate_FailedTitle {
            get {
                return ResourceManager.GetString("WheelTypeUpdate_FailedTitle", Culture) ?? string.Empty;
            }
        }
        
        public static string WheelTypeUpdate_HeadlineFormat {
            get {
                return ResourceManager.GetString("WheelTypeUpdate_HeadlineFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string WheelTypeUpdate_Prompt {
            get {
                return ResourceManager.GetString("WheelTypeUpdate_Prompt", Culture) ?? string.Empty;
            }
        }
        
        public static string WheelTypeUpdate_SettingsKeptMessage {
            get {
                return ResourceManager.GetString("WheelTypeUpdate_SettingsKeptMessage", Culture) ?? string.Empty;
            }
        }
        
        public static string WheelTypeUpdate_SettingsKeptTitle {
            get {
                return ResourceManager.GetString("WheelTypeUpdate_SettingsKeptTitle", Culture) ?? string.Empty;
            }
        }
        
        public static string WheelTypeUpdate_SettingsResetMessage {
            get {
                return ResourceManager.GetString("WheelTypeUpdate_SettingsResetMessage", Culture) ?? string.Empty;
            }
        }
        
        public static string WheelTypeUpdate_SettingsResetTitle {
            get {
                return ResourceManager.GetString("WheelTypeUpdate_SettingsResetTitle", Culture) ?? string.Empty;
            }
        }
    }
}
