namespace SimOs.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public static class MarkdownStrings {
        
        private static global::System.Resources.ResourceManager resourceManager;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceManager, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.MarkdownStrings", typeof(MarkdownStrings).Assembly);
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
        
        public static string Callout_Danger_Title {
            get {
                return ResourceManager.GetString("Callout_Danger_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Callout_Info_Title {
            get {
                return ResourceManager.GetString("Callout_Info_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Callout_Tip_Title {
            get {
                return ResourceManager.GetString("Callout_Tip_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Callout_Warning_Title {
            get {
                return ResourceManager.GetString("Callout_Warning_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Content_Unavailable {
            get {
                return ResourceManager.GetString("Content_Unavailable", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_ClutchPaddleLeft {
            get {
                return ResourceManager.GetString("GestureControl_ClutchPaddleLeft", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_ClutchPaddleRight {
            get {
                return ResourceManager.GetString("GestureControl_ClutchPaddleRight", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_FunkyLeftDown {
            get {
                return ResourceManager.GetString("GestureControl_FunkyLeftDown", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_FunkyLeftLeft {
            get {
                return ResourceManager.GetString("GestureControl_FunkyLeftLeft", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_FunkyLeftRight {
            get {
                return ResourceManager.GetString("GestureControl_FunkyLeftRight", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_FunkyLeftUp {
            get {
                return ResourceManager.GetString("GestureControl_FunkyLeftUp", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_FunkyPush {
            get {
                return ResourceManager.GetString("GestureControl_FunkyPush", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_FunkyPushLeft {
            get {
                return ResourceManager.GetString("GestureControl_FunkyPushLeft", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_FunkyPushRight {
            get {
                return ResourceManager.GetString("GestureControl_FunkyPushRight", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_FunkyRightDown {
            get {
                return ResourceManager.GetString("GestureControl_FunkyRightDown", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_FunkyRightLeft {
            get {
                return ResourceManager.GetString("GestureControl_FunkyRightLeft", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_FunkyRightRight {
            get {
                return ResourceManager.GetString("GestureControl_FunkyRightRight", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_FunkyRightUp {
            get {
                return ResourceManager.GetString("GestureControl_FunkyRightUp", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_PushEncoderTopCenter {
            get {
                return ResourceManager.GetString("GestureControl_PushEncoderTopCenter", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_PushEncoderTopLeft {
            get {
                return ResourceManager.GetString("GestureControl_PushEncoderTopLeft", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_PushEncoderTopRight {
            get {
                return ResourceManager.GetString("GestureControl_PushEncoderTopRight", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_RotaryLeft {
            get {
                return ResourceManager.GetString("GestureControl_RotaryLeft", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_RotaryRight {
            get {
                return ResourceManager.GetString("GestureControl_RotaryRight", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_ShiftPaddle {
            get {
                return ResourceManager.GetString("GestureControl_ShiftPaddle", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_ShiftPaddleLeft {
            get {
                return ResourceManager.GetString("GestureControl_ShiftPaddleLeft", Culture) ?? string.Empty;
            }
        }
        
        public static string GestureControl_ShiftPaddleRight {
            get {
                return ResourceManager.GetString("GestureControl_ShiftPaddleRight", Culture) ?? string.Empty;
            }
        }
        
        public static string Gesture_AutomationName {
            get {
                return ResourceManager.GetString("Gesture_AutomationName", Culture) ?? string.Empty;
            }
        }
        
        public static string Gesture_ControlListMany {
            get {
                return ResourceManager.GetString("Gesture_ControlListMany", Culture) ?? string.Empty;
            }
        }
        
        public static string Gesture_ControlListTwo {
            get {
                return ResourceManager.GetString("Gesture_ControlListTwo", Culture) ?? string.Empty;
            }
        }
        
        public static string Gesture_Title {
            get {
                return ResourceManager.GetString("Gesture_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBar_AutomationName {
            get {
                return ResourceManager.GetString("LedBar_AutomationName", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBar_Label {
            get {
                return ResourceManager.GetString("LedBar_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBar_Side_Left {
            get {
                return ResourceManager.GetString("LedBar_Side_Left", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBar_Side_Right {
            get {
                return ResourceManager.GetString("LedBar_Side_Right", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBar_Side_Row {
            get {
                return ResourceManager.GetString("LedBar_Side_Row", Culture) ?? string.Empty;
            }
        }
        
        public static string LedBar_Value {
            get {
                return ResourceManager.GetString("LedBar_Value", Culture) ?? string.Empty;
            }
        }
        
        public static string LedColor_Amber {
            get {
                return ResourceManager.GetString("LedColor_Amber", Culture) ?? string.Empty;
            }
        }
        
        public static string LedColor_Black {
            get {
                return ResourceManager.GetString("LedColor_Black", Culture) ?? string.Empty;
            }
        }
        
        public static string LedColor_Blue {
            get {
                return ResourceManager.GetString("LedColor_Blue", Culture) ?? string.Empty;
            }
        }
        
        public static string LedColor_Cyan {
            get {
                return ResourceManager.GetString("LedColor_Cyan", Culture) ?? string.Empty;
            }
        }
        
        public static string LedColor_Green {
            get {
                return ResourceManager.GetString("LedColor_Green", Culture) ?? string.Empty;
            }
        }
        
        public static string LedColor_Off {
            get {
                return ResourceManager.GetString("LedColor_Off", Culture) ?? string.Empty;
            }
        }
        
        public static string LedColor_Pink {
            get {
                return ResourceManager.GetString("LedColor_Pink", Culture) ?? string.Empty;
            }
        }
        
        public static string LedColor_Purple {
            get {
                return ResourceManager.GetString("LedColor_Purple", Culture) ?? string.Empty;
            }
        }
        
        public static string LedColor_Red {
            get {
                return ResourceManager.GetString("LedColor_Red", Culture) ?? string.Empty;
            }
        }
        
        public static string LedColor_Teal {
            get {
                return ResourceManager.GetString("LedColor_Teal", Culture) ?? string.Empty;
            }
        }
        
        public static string LedColor_White {
            get {
                return ResourceManager.GetString("LedColor_White", Culture) ?? string.Empty;
            }
        }
        
        public static string LedLegend_Blinking {
            get {
                return ResourceManager.GetString("LedLegend_Blinking", Culture) ?? string.Empty;
            }
        }
        
        public static string LedLegend_Count {
            get {
                return ResourceManager.GetString("LedLegend_Count", Culture) ?? string.Empty;
            }
        }
        
        public static string LedLegend_Dim {
            get {
                return ResourceManager.GetString("LedLegend_Dim", Culture) ?? string.Empty;
            }
        }
        
        public static string LedState_Blinking {
            get {
                return ResourceManager.GetString("LedState_Blinking", Culture) ?? string.Empty;
            }
        }
        
        public static string LedState_Dim {
            get {
                return ResourceManager.GetString("LedState_Dim", Culture) ?? string.Empty;
            }
        }
    }
}
