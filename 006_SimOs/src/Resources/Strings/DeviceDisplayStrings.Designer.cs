#pragma warning disable 1591

namespace SimOs.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public static class DeviceDisplayStrings {
        
        private static global::System.Resources.ResourceManager resourceManager;

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceManager, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.DeviceDisplayStrings", typeof(DeviceDisplayStrings).Assembly);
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
        
        public static string Brightness_Header {
            get { return ResourceManager.GetString("Brightness_Header", Culture) ?? string.Empty; }
        }
        
        public static string Brightness_ValueFormat {
            get { return ResourceManager.GetString("Brightness_ValueFormat", Culture) ?? string.Empty; }
        }
        
        public static string Command_Redo {
            get { return ResourceManager.GetString("Command_Redo", Culture) ?? string.Empty; }
        }
        
        public static string Command_Revert {
            get { return ResourceManager.GetString("Command_Revert", Culture) ?? string.Empty; }
        }
        
        public static string Command_Save {
            get { return ResourceManager.GetString("Command_Save", Culture) ?? string.Empty; }
        }
        
        public static string Command_Undo {
            get { return ResourceManager.GetString("Command_Undo", Culture) ?? string.Empty; }
        }
        
        public static string DashboardColorway_Header {
            get { return ResourceManager.GetString("DashboardColorway_Header", Culture) ?? string.Empty; }
        }
        
        public static string DashboardLayout_Header {
            get { return ResourceManager.GetString("DashboardLayout_Header", Culture) ?? string.Empty; }
        }
        
        public static string Dashboard_ShownWhile {
            get { return ResourceManager.GetString("Dashboard_ShownWhile", Culture) ?? string.Empty; }
        }
        
        public static string DisplayGaveUp_InUse_Action {
            get { return ResourceManager.GetString("DisplayGaveUp_InUse_Action", Culture) ?? string.Empty; }
        }
        
        public static string DisplayGaveUp_InUse_Message {
            get { return ResourceManager.GetString("DisplayGaveUp_InUse_Message", Culture) ?? string.Empty; }
        }
        
        public static string DisplayGaveUp_InUse_OtherProgram_Message {
            get { return ResourceManager.GetString("DisplayGaveUp_InUse_OtherProgram_Message", Culture) ?? string.Empty; }
        }
        
        public static string DisplayGaveUp_Message {
            get { return ResourceManager.GetString("DisplayGaveUp_Message", Culture) ?? string.Empty; }
        }
        
        public static string DisplayGaveUp_NotConnected_Message {
            get { return ResourceManager.GetString("DisplayGaveUp_NotConnected_Message", Culture) ?? string.Empty; }
        }
        
        public static string DisplayGaveUp_Title {
            get { return ResourceManager.GetString("DisplayGaveUp_Title", Culture) ?? string.Empty; }
        }
        
        public static string DisplayOutput_Header {
            get { return ResourceManager.GetString("DisplayOutput_Header", Culture) ?? string.Empty; }
        }
        
        public static string FrameRate_Header {
            get { return ResourceManager.GetString("FrameRate_Header", Culture) ?? string.Empty; }
        }
        
        public static string FrameRate_OptionFormat {
            get { return ResourceManager.GetString("FrameRate_OptionFormat", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Background_ChooseImage {
            get { return ResourceManager.GetString("IdleEditor_Background_ChooseImage", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Background_ColorLabel {
            get { return ResourceManager.GetString("IdleEditor_Background_ColorLabel", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Background_FitLabel {
            get { return ResourceManager.GetString("IdleEditor_Background_FitLabel", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Background_Header {
            get { return ResourceManager.GetString("IdleEditor_Background_Header", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Background_ImageChosen {
            get { return ResourceManager.GetString("IdleEditor_Background_ImageChosen", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Background_KindColor {
            get { return ResourceManager.GetString("IdleEditor_Background_KindColor", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Background_KindImage {
            get { return ResourceManager.GetString("IdleEditor_Background_KindImage", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Background_KindLabel {
            get { return ResourceManager.GetString("IdleEditor_Background_KindLabel", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Background_NoImage {
            get { return ResourceManager.GetString("IdleEditor_Background_NoImage", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_DefaultScreenName {
            get { return ResourceManager.GetString("IdleEditor_DefaultScreenName", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Error_ImportFailedFormat {
            get { return ResourceManager.GetString("IdleEditor_Error_ImportFailedFormat", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Error_SaveFailedFormat {
            get { return ResourceManager.GetString("IdleEditor_Error_SaveFailedFormat", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Fit_Center {
            get { return ResourceManager.GetString("IdleEditor_Fit_Center", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Fit_Fill {
            get { return ResourceManager.GetString("IdleEditor_Fit_Fill", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Fit_Fit {
            get { return ResourceManager.GetString("IdleEditor_Fit_Fit", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Fit_Stretch {
            get { return ResourceManager.GetString("IdleEditor_Fit_Stretch", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_ImagePicker_Filter {
            get { return ResourceManager.GetString("IdleEditor_ImagePicker_Filter", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_ImagePicker_Title {
            get { return ResourceManager.GetString("IdleEditor_ImagePicker_Title", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layer_DefaultNameFormat {
            get { return ResourceManager.GetString("IdleEditor_Layer_DefaultNameFormat", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layer_DefaultTextNameFormat {
            get { return ResourceManager.GetString("IdleEditor_Layer_DefaultTextNameFormat", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layer_Header {
            get { return ResourceManager.GetString("IdleEditor_Layer_Header", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layer_Height {
            get { return ResourceManager.GetString("IdleEditor_Layer_Height", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layer_LockAspect {
            get { return ResourceManager.GetString("IdleEditor_Layer_LockAspect", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layer_Opacity {
            get { return ResourceManager.GetString("IdleEditor_Layer_Opacity", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layer_OpacityFormat {
            get { return ResourceManager.GetString("IdleEditor_Layer_OpacityFormat", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layer_Width {
            get { return ResourceManager.GetString("IdleEditor_Layer_Width", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layer_X {
            get { return ResourceManager.GetString("IdleEditor_Layer_X", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layer_Y {
            get { return ResourceManager.GetString("IdleEditor_Layer_Y", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layers_Add {
            get { return ResourceManager.GetString("IdleEditor_Layers_Add", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layers_AddText {
            get { return ResourceManager.GetString("IdleEditor_Layers_AddText", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layers_BringForward {
            get { return ResourceManager.GetString("IdleEditor_Layers_BringForward", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layers_Header {
            get { return ResourceManager.GetString("IdleEditor_Layers_Header", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layers_Hint {
            get { return ResourceManager.GetString("IdleEditor_Layers_Hint", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Layers_SendBackward {
            get { return ResourceManager.GetString("IdleEditor_Layers_SendBackward", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Resolution_Label {
            get { return ResourceManager.GetString("IdleEditor_Resolution_Label", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Resolution_ThisDeviceFormat {
            get { return ResourceManager.GetString("IdleEditor_Resolution_ThisDeviceFormat", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Screen_Header {
            get { return ResourceManager.GetString("IdleEditor_Screen_Header", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Screen_NameLabel {
            get { return ResourceManager.GetString("IdleEditor_Screen_NameLabel", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Status_SavedFormat {
            get { return ResourceManager.GetString("IdleEditor_Status_SavedFormat", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Status_UnsavedFormat {
            get { return ResourceManager.GetString("IdleEditor_Status_UnsavedFormat", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Text_AlignCenter {
            get { return ResourceManager.GetString("IdleEditor_Text_AlignCenter", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Text_AlignLeft {
            get { return ResourceManager.GetString("IdleEditor_Text_AlignLeft", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Text_AlignRight {
            get { return ResourceManager.GetString("IdleEditor_Text_AlignRight", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Text_AlignmentLabel {
            get { return ResourceManager.GetString("IdleEditor_Text_AlignmentLabel", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Text_ColorLabel {
            get { return ResourceManager.GetString("IdleEditor_Text_ColorLabel", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Text_ContentLabel {
            get { return ResourceManager.GetString("IdleEditor_Text_ContentLabel", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Text_DefaultContent {
            get { return ResourceManager.GetString("IdleEditor_Text_DefaultContent", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Text_FontLabel {
            get { return ResourceManager.GetString("IdleEditor_Text_FontLabel", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Text_SizeLabel {
            get { return ResourceManager.GetString("IdleEditor_Text_SizeLabel", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Text_WeightBold {
            get { return ResourceManager.GetString("IdleEditor_Text_WeightBold", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Text_WeightLabel {
            get { return ResourceManager.GetString("IdleEditor_Text_WeightLabel", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Text_WeightRegular {
            get { return ResourceManager.GetString("IdleEditor_Text_WeightRegular", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_UnsavedPrompt_Discard {
            get { return ResourceManager.GetString("IdleEditor_UnsavedPrompt_Discard", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_UnsavedPrompt_KeepEditing {
            get { return ResourceManager.GetString("IdleEditor_UnsavedPrompt_KeepEditing", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_UnsavedPrompt_MessageFormat {
            get { return ResourceManager.GetString("IdleEditor_UnsavedPrompt_MessageFormat", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_UnsavedPrompt_Title {
            get { return ResourceManager.GetString("IdleEditor_UnsavedPrompt_Title", Culture) ?? string.Empty; }
        }
        
        public static string IdleEditor_Window_Title {
            get { return ResourceManager.GetString("IdleEditor_Window_Title", Culture) ?? string.Empty; }
        }
        
        public static string IdleScreen_BlackScreen {
            get { return ResourceManager.GetString("IdleScreen_BlackScreen", Culture) ?? string.Empty; }
        }
        
        public static string IdleScreen_BuiltIn {
            get { return ResourceManager.GetString("IdleScreen_BuiltIn", Culture) ?? string.Empty; }
        }
        
        public static string IdleScreen_CopyNameFormat {
            get { return ResourceManager.GetString("IdleScreen_CopyNameFormat", Culture) ?? string.Empty; }
        }
        
        public static string IdleScreen_DeleteMessageFormat {
            get { return ResourceManager.GetString("IdleScreen_DeleteMessageFormat", Culture) ?? string.Empty; }
        }
        
        public static string IdleScreen_DeleteTitle {
            get { return ResourceManager.GetString("IdleScreen_DeleteTitle", Culture) ?? string.Empty; }
        }
        
        public static string IdleScreen_Description {
            get { return ResourceManager.GetString("IdleScreen_Description", Culture) ?? string.Empty; }
        }
        
        public static string IdleScreen_Duplicate {
            get { return ResourceManager.GetString("IdleScreen_Duplicate", Culture) ?? string.Empty; }
        }
        
        public static string IdleScreen_Header {
            get { return ResourceManager.GetString("IdleScreen_Header", Culture) ?? string.Empty; }
        }
        
        public static string IdleScreen_New {
            get { return ResourceManager.GetString("IdleScreen_New", Culture) ?? string.Empty; }
        }
        
        public static string IdleScreen_NewNameFormat {
            get { return ResourceManager.GetString("IdleScreen_NewNameFormat", Culture) ?? string.Empty; }
        }
        
        public static string IdleScreen_PreviewLabel {
            get { return ResourceManager.GetString("IdleScreen_PreviewLabel", Culture) ?? string.Empty; }
        }
        
        public static string IdleScreen_PreviewLink {
            get { return ResourceManager.GetString("IdleScreen_PreviewLink", Culture) ?? string.Empty; }
        }
        
        public static string IdleScreen_RenameLabel {
            get { return ResourceManager.GetString("IdleScreen_RenameLabel", Culture) ?? string.Empty; }
        }
        
        public static string IdleScreen_SelectorLabel {
            get { return ResourceManager.GetString("IdleScreen_SelectorLabel", Culture) ?? string.Empty; }
        }
        
        public static string LivePreview_HelpOff {
            get { return ResourceManager.GetString("LivePreview_HelpOff", Culture) ?? string.Empty; }
        }
        
        public static string LivePreview_HelpOn {
            get { return ResourceManager.GetString("LivePreview_HelpOn", Culture) ?? string.Empty; }
        }
        
        public static string LivePreview_HelpOutputOff {
            get { return ResourceManager.GetString("LivePreview_HelpOutputOff", Culture) ?? string.Empty; }
        }
        
        public static string LivePreview_Title {
            get { return ResourceManager.GetString("LivePreview_Title", Culture) ?? string.Empty; }
        }
        
        public static string NoDisplay_Message {
            get { return ResourceManager.GetString("NoDisplay_Message", Culture) ?? string.Empty; }
        }
        
        public static string NoDisplay_Title {
            get { return ResourceManager.GetString("NoDisplay_Title", Culture) ?? string.Empty; }
        }
        
        public static string Performance_GateFirmwareTooOld {
            get { return ResourceManager.GetString("Performance_GateFirmwareTooOld", Culture) ?? string.Empty; }
        }
        
        public static string Performance_GateFirmwareUnknown {
            get { return ResourceManager.GetString("Performance_GateFirmwareUnknown", Culture) ?? string.Empty; }
        }
        
        public static string Performance_GateScreenUnsupported {
            get { return ResourceManager.GetString("Performance_GateScreenUnsupported", Culture) ?? string.Empty; }
        }
        
        public static string Performance_Hint {
            get { return ResourceManager.GetString("Performance_Hint", Culture) ?? string.Empty; }
        }
        
        public static string Performance_HintWarning {
            get { return ResourceManager.GetString("Performance_HintWarning", Culture) ?? string.Empty; }
        }
        
        public static string Performance_Lz4Caption {
            get { return ResourceManager.GetString("Performance_Lz4Caption", Culture) ?? string.Empty; }
        }
        
        public static string Performance_Lz4Header {
            get { return ResourceManager.GetString("Performance_Lz4Header", Culture) ?? string.Empty; }
        }
        
        public static string Performance_Lz4MjpegInUse {
            get { return ResourceManager.GetString("Performance_Lz4MjpegInUse", Culture) ?? string.Empty; }
        }
        
        public static string Performance_MjpegCaption {
            get { return ResourceManager.GetString("Performance_MjpegCaption", Culture) ?? string.Empty; }
        }
        
        public static string Performance_MjpegHeader {
            get { return ResourceManager.GetString("Performance_MjpegHeader", Culture) ?? string.Empty; }
        }
        
        public static string Performance_PartialUpdatesHeader {
            get { return ResourceManager.GetString("Performance_PartialUpdatesHeader", Culture) ?? string.Empty; }
        }
        
        public static string Preview_CaptionDashboardFormat {
            get { return ResourceManager.GetString("Preview_CaptionDashboardFormat", Culture) ?? string.Empty; }
        }
        
        public static string Preview_EmptyDescription {
            get { return ResourceManager.GetString("Preview_EmptyDescription", Culture) ?? string.Empty; }
        }
        
        public static string Preview_EmptyTitle {
            get { return ResourceManager.GetString("Preview_EmptyTitle", Culture) ?? string.Empty; }
        }
        
        public static string Preview_Header {
            get { return ResourceManager.GetString("Preview_Header", Culture) ?? string.Empty; }
        }
        
        public static string Preview_ResolutionFormat {
            get { return ResourceManager.GetString("Preview_ResolutionFormat", Culture) ?? string.Empty; }
        }
        
        public static string Preview_StatusDifferentLayout {
            get { return ResourceManager.GetString("Preview_StatusDifferentLayout", Culture) ?? string.Empty; }
        }
        
        public static string Preview_StatusDisconnected {
            get { return ResourceManager.GetString("Preview_StatusDisconnected", Culture) ?? string.Empty; }
        }
        
        public static string Preview_StatusIdle {
            get { return ResourceManager.GetString("Preview_StatusIdle", Culture) ?? string.Empty; }
        }
        
        public static string Preview_StatusIdleView {
            get { return ResourceManager.GetString("Preview_StatusIdleView", Culture) ?? string.Empty; }
        }
        
        public static string Preview_StatusLive {
            get { return ResourceManager.GetString("Preview_StatusLive", Culture) ?? string.Empty; }
        }
        
        public static string Preview_StatusLiveGame {
            get { return ResourceManager.GetString("Preview_StatusLiveGame", Culture) ?? string.Empty; }
        }
        
        public static string Preview_StatusOutputDisabled {
            get { return ResourceManager.GetString("Preview_StatusOutputDisabled", Culture) ?? string.Empty; }
        }
        
        public static string Preview_StatusStatic {
            get { return ResourceManager.GetString("Preview_StatusStatic", Culture) ?? string.Empty; }
        }
        
        public static string Preview_StatusTitle {
            get { return ResourceManager.GetString("Preview_StatusTitle", Culture) ?? string.Empty; }
        }
        
        public static string Preview_StatusUnavailable {
            get { return ResourceManager.GetString("Preview_StatusUnavailable", Culture) ?? string.Empty; }
        }
        
        public static string Preview_ViewDashboard {
            get { return ResourceManager.GetString("Preview_ViewDashboard", Culture) ?? string.Empty; }
        }
        
        public static string Preview_ViewIdle {
            get { return ResourceManager.GetString("Preview_ViewIdle", Culture) ?? string.Empty; }
        }
        
        public static string Preview_ViewSwitch_AutomationName {
            get { return ResourceManager.GetString("Preview_ViewSwitch_AutomationName", Culture) ?? string.Empty; }
        }
        
        public static string Profile_DefaultNameFormat {
            get { return ResourceManager.GetString("Profile_DefaultNameFormat", Culture) ?? string.Empty; }
        }
        
        public static string Profile_Delete {
            get { return ResourceManager.GetString("Profile_Delete", Culture) ?? string.Empty; }
        }
        
        public static string Profile_DeleteConfirm {
            get { return ResourceManager.GetString("Profile_DeleteConfirm", Culture) ?? string.Empty; }
        }
        
        public static string Profile_DeleteMessageFormat {
            get { return ResourceManager.GetString("Profile_DeleteMessageFormat", Culture) ?? string.Empty; }
        }
        
        public static string Profile_DeleteTitle {
            get { return ResourceManager.GetString("Profile_DeleteTitle", Culture) ?? string.Empty; }
        }
        
        public static string Profile_Header {
            get { return ResourceManager.GetString("Profile_Header", Culture) ?? string.Empty; }
        }
        
        public static string Profile_NameDuplicate {
            get { return ResourceManager.GetString("Profile_NameDuplicate", Culture) ?? string.Empty; }
        }
        
        public static string Profile_NameEmpty {
            get { return ResourceManager.GetString("Profile_NameEmpty", Culture) ?? string.Empty; }
        }
        
        public static string Profile_New {
            get { return ResourceManager.GetString("Profile_New", Culture) ?? string.Empty; }
        }
        
        public static string Profile_NewBaseName {
            get { return ResourceManager.GetString("Profile_NewBaseName", Culture) ?? string.Empty; }
        }
        
        public static string Profile_Rename {
            get { return ResourceManager.GetString("Profile_Rename", Culture) ?? string.Empty; }
        }
        
        public static string Profile_RenameLabel {
            get { return ResourceManager.GetString("Profile_RenameLabel", Culture) ?? string.Empty; }
        }
        
        public static string Profile_UnknownWheel {
            get { return ResourceManager.GetString("Profile_UnknownWheel", Culture) ?? string.Empty; }
        }
        
        public static string SaveState_Failed {
            get { return ResourceManager.GetString("SaveState_Failed", Culture) ?? string.Empty; }
        }
        
        public static string SaveState_Saved {
            get { return ResourceManager.GetString("SaveState_Saved", Culture) ?? string.Empty; }
        }
        
        public static string SaveState_Unsaved {
            get { return ResourceManager.GetString("SaveState_Unsaved", Culture) ?? string.Empty; }
        }
        
        public static string Section_Dashboard {
            get { return ResourceManager.GetString("Section_Dashboard", Culture) ?? string.Empty; }
        }
        
        public static string Section_Display {
            get { return ResourceManager.GetString("Section_Display", Culture) ?? string.Empty; }
        }
        
        public static string Section_IdleScreen {
            get { return ResourceManager.GetString("Section_IdleScreen", Culture) ?? string.Empty; }
        }
        
        public static string SimHubHasScreen_Auto_Message {
            get { return ResourceManager.GetString("SimHubHasScreen_Auto_Message", Culture) ?? string.Empty; }
        }
        
        public static string SimHubHasScreen_Message {
            get { return ResourceManager.GetString("SimHubHasScreen_Message", Culture) ?? string.Empty; }
        }
        
        public static string SimHubHasScreen_SimOs_Message {
            get { return ResourceManager.GetString("SimHubHasScreen_SimOs_Message", Culture) ?? string.Empty; }
        }
        
        public static string SimHubHasScreen_SwitchToSimOs_Action {
            get { return ResourceManager.GetString("SimHubHasScreen_SwitchToSimOs_Action", Culture) ?? string.Empty; }
        }
        
        public static string SimHubHasScreen_Title {
            get { return ResourceManager.GetString("SimHubHasScreen_Title", Culture) ?? string.Empty; }
        }
        
        public static string Takeover_Failed_InUse_Message {
            get { return ResourceManager.GetString("Takeover_Failed_InUse_Message", Culture) ?? string.Empty; }
        }
        
        public static string Takeover_Failed_Message {
            get { return ResourceManager.GetString("Takeover_Failed_Message", Culture) ?? string.Empty; }
        }
        
        public static string Takeover_Failed_NotConnected_Message {
            get { return ResourceManager.GetString("Takeover_Failed_NotConnected_Message", Culture) ?? string.Empty; }
        }
        
        public static string Takeover_Failed_Title {
            get { return ResourceManager.GetString("Takeover_Failed_Title", Culture) ?? string.Empty; }
        }
        
        public static string Takeover_InProgress_Message {
            get { return ResourceManager.GetString("Takeover_InProgress_Message", Culture) ?? string.Empty; }
        }
        
        public static string Takeover_InProgress_Title {
            get { return ResourceManager.GetString("Takeover_InProgress_Title", Culture) ?? string.Empty; }
        }
        
        public static string Takeover_Taken_Title {
            get { return ResourceManager.GetString("Takeover_Taken_Title", Culture) ?? string.Empty; }
        }
        
        public static string TelemetryGate_Description {
            get { return ResourceManager.GetString("TelemetryGate_Description", Culture) ?? string.Empty; }
        }
        
        public static string TouchInput_Header {
            get { return ResourceManager.GetString("TouchInput_Header", Culture) ?? string.Empty; }
        }
        
        public static string UnsavedDialog_Discard {
            get { return ResourceManager.GetString("UnsavedDialog_Discard", Culture) ?? string.Empty; }
        }
        
        public static string UnsavedDialog_Message {
            get { return ResourceManager.GetString("UnsavedDialog_Message", Culture) ?? string.Empty; }
        }
        
        public static string UnsavedDialog_Title {
            get { return ResourceManager.GetString("UnsavedDialog_Title", Culture) ?? string.Empty; }
        }
        
        public static string WheelPreview_Show {
            get { return ResourceManager.GetString("WheelPreview_Show", Culture) ?? string.Empty; }
        }
        
        public static string WheelPreview_Stop {
            get { return ResourceManager.GetString("WheelPreview_Stop", Culture) ?? string.Empty; }
        }
    }
}

#pragma warning restore 1591
