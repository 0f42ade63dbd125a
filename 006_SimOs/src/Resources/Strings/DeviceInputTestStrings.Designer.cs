namespace SimOs.Resources.Strings {

    public static class DeviceInputTestStrings {

        private static global::System.Resources.ResourceManager resourceManager;

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceManager, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.DeviceInputTestStrings", typeof(DeviceInputTestStrings).Assembly);
                    resourceManager = temp;
                }
                return resourceManager;
            }
        }

        public static global::System.Globalization.CultureInfo Culture {
            get;
            set;
        }

        public static string Accel_Tag {
            get { return ResourceManager.GetString("Accel_Tag", Culture) ?? string.Empty; }
        }

        public static string Analog_Cancel {
            get { return ResourceManager.GetString("Analog_Cancel", Culture) ?? string.Empty; }
        }

        public static string Analog_Capture {
            get { return ResourceManager.GetString("Analog_Capture", Culture) ?? string.Empty; }
        }

        public static string Analog_Double {
            get { return ResourceManager.GetString("Analog_Double", Culture) ?? string.Empty; }
        }

        public static string Analog_DroppedFormat {
            get { return ResourceManager.GetString("Analog_DroppedFormat", Culture) ?? string.Empty; }
        }

        public static string Analog_Empty {
            get { return ResourceManager.GetString("Analog_Empty", Culture) ?? string.Empty; }
        }

        public static string Analog_Failed {
            get { return ResourceManager.GetString("Analog_Failed", Culture) ?? string.Empty; }
        }

        public static string Analog_Gap {
            get { return ResourceManager.GetString("Analog_Gap", Culture) ?? string.Empty; }
        }

        public static string Analog_InputAutomationName {
            get { return ResourceManager.GetString("Analog_InputAutomationName", Culture) ?? string.Empty; }
        }

        public static string Analog_LegendFiltered {
            get { return ResourceManager.GetString("Analog_LegendFiltered", Culture) ?? string.Empty; }
        }

        public static string Analog_LegendNeutral {
            get { return ResourceManager.GetString("Analog_LegendNeutral", Culture) ?? string.Empty; }
        }

        public static string Analog_LegendOutput {
            get { return ResourceManager.GetString("Analog_LegendOutput", Culture) ?? string.Empty; }
        }

        public static string Analog_LegendPress {
            get { return ResourceManager.GetString("Analog_LegendPress", Culture) ?? string.Empty; }
        }

        public static string Analog_LegendPressed {
            get { return ResourceManager.GetString("Analog_LegendPressed", Culture) ?? string.Empty; }
        }

        public static string Analog_LegendRaw {
            get { return ResourceManager.GetString("Analog_LegendRaw", Culture) ?? string.Empty; }
        }

        public static string Analog_LegendRearm {
            get { return ResourceManager.GetString("Analog_LegendRearm", Culture) ?? string.Empty; }
        }

        public static string Analog_LegendRelease {
            get { return ResourceManager.GetString("Analog_LegendRelease", Culture) ?? string.Empty; }
        }

        public static string Analog_LegendStops {
            get { return ResourceManager.GetString("Analog_LegendStops", Culture) ?? string.Empty; }
        }

        public static string Analog_Live {
            get { return ResourceManager.GetString("Analog_Live", Culture) ?? string.Empty; }
        }

        public static string Analog_MillisecondsFormat {
            get { return ResourceManager.GetString("Analog_MillisecondsFormat", Culture) ?? string.Empty; }
        }

        public static string Analog_Reading {
            get { return ResourceManager.GetString("Analog_Reading", Culture) ?? string.Empty; }
        }

        public static string Analog_Resume {
            get { return ResourceManager.GetString("Analog_Resume", Culture) ?? string.Empty; }
        }

        public static string Analog_SecondsFormat {
            get { return ResourceManager.GetString("Analog_SecondsFormat", Culture) ?? string.Empty; }
        }

        public static string Analog_StreamFailed {
            get { return ResourceManager.GetString("Analog_StreamFailed", Culture) ?? string.Empty; }
        }

        public static string Analog_SummaryFormat {
            get { return ResourceManager.GetString("Analog_SummaryFormat", Culture) ?? string.Empty; }
        }

        public static string Analog_Title {
            get { return ResourceManager.GetString("Analog_Title", Culture) ?? string.Empty; }
        }

        public static string Analog_Trigger {
            get { return ResourceManager.GetString("Analog_Trigger", Culture) ?? string.Empty; }
        }

        public static string Analog_WaitingPressFormat {
            get { return ResourceManager.GetString("Analog_WaitingPressFormat", Culture) ?? string.Empty; }
        }

        public static string Analog_WaitingPullFormat {
            get { return ResourceManager.GetString("Analog_WaitingPullFormat", Culture) ?? string.Empty; }
        }

        public static string Analog_WindowFive {
            get { return ResourceManager.GetString("Analog_WindowFive", Culture) ?? string.Empty; }
        }

        public static string Analog_WindowOne {
            get { return ResourceManager.GetString("Analog_WindowOne", Culture) ?? string.Empty; }
        }

        public static string Analog_WindowQuarter {
            get { return ResourceManager.GetString("Analog_WindowQuarter", Culture) ?? string.Empty; }
        }

        public static string Analog_WindowSixty {
            get { return ResourceManager.GetString("Analog_WindowSixty", Culture) ?? string.Empty; }
        }

        public static string Analog_ZoomHint {
            get { return ResourceManager.GetString("Analog_ZoomHint", Culture) ?? string.Empty; }
        }

        public static string Axis_CodeRz {
            get { return ResourceManager.GetString("Axis_CodeRz", Culture) ?? string.Empty; }
        }

        public static string Axis_CodeSlider {
            get { return ResourceManager.GetString("Axis_CodeSlider", Culture) ?? string.Empty; }
        }

        public static string Axis_CodeX {
            get { return ResourceManager.GetString("Axis_CodeX", Culture) ?? string.Empty; }
        }

        public static string Axis_CodeY {
            get { return ResourceManager.GetString("Axis_CodeY", Culture) ?? string.Empty; }
        }

        public static string Axis_CodeZ {
            get { return ResourceManager.GetString("Axis_CodeZ", Culture) ?? string.Empty; }
        }

        public static string Axis_PercentFormat {
            get { return ResourceManager.GetString("Axis_PercentFormat", Culture) ?? string.Empty; }
        }

        public static string Basic_PressedCountSuffixFormat {
            get { return ResourceManager.GetString("Basic_PressedCountSuffixFormat", Culture) ?? string.Empty; }
        }

        public static string Bite_Format {
            get { return ResourceManager.GetString("Bite_Format", Culture) ?? string.Empty; }
        }

        public static string Burst_AcceleratedFormat {
            get { return ResourceManager.GetString("Burst_AcceleratedFormat", Culture) ?? string.Empty; }
        }

        public static string Burst_BandCaption {
            get { return ResourceManager.GetString("Burst_BandCaption", Culture) ?? string.Empty; }
        }

        public static string Burst_DelayRangeFormat {
            get { return ResourceManager.GetString("Burst_DelayRangeFormat", Culture) ?? string.Empty; }
        }

        public static string Burst_GlyphClockwise {
            get { return ResourceManager.GetString("Burst_GlyphClockwise", Culture) ?? string.Empty; }
        }

        public static string Burst_GlyphCounterclockwise {
            get { return ResourceManager.GetString("Burst_GlyphCounterclockwise", Culture) ?? string.Empty; }
        }

        public static string Burst_ReversalFormat {
            get { return ResourceManager.GetString("Burst_ReversalFormat", Culture) ?? string.Empty; }
        }

        public static string Burst_ReversalsFormat {
            get { return ResourceManager.GetString("Burst_ReversalsFormat", Culture) ?? string.Empty; }
        }

        public static string Burst_RhythmFormat {
            get { return ResourceManager.GetString("Burst_RhythmFormat", Culture) ?? string.Empty; }
        }

        public static string Burst_SingleFormat {
            get { return ResourceManager.GetString("Burst_SingleFormat", Culture) ?? string.Empty; }
        }

        public static string Button_RawIndexFormat {
            get { return ResourceManager.GetString("Button_RawIndexFormat", Culture) ?? string.Empty; }
        }

        public static string Button_SemanticFormat {
            get { return ResourceManager.GetString("Button_SemanticFormat", Culture) ?? string.Empty; }
        }

        public static string Caption_NativeButtons {
            get { return ResourceManager.GetString("Caption_NativeButtons", Culture) ?? string.Empty; }
        }

        public static string Caption_UltraLinkAdjusts {
            get { return ResourceManager.GetString("Caption_UltraLinkAdjusts", Culture) ?? string.Empty; }
        }

        public static string Caption_UltraLinkSelects {
            get { return ResourceManager.GetString("Caption_UltraLinkSelects", Culture) ?? string.Empty; }
        }

        public static string ClutchMode_Auto {
            get { return ResourceManager.GetString("ClutchMode_Auto", Culture) ?? string.Empty; }
        }

        public static string ClutchMode_Button {
            get { return ResourceManager.GetString("ClutchMode_Button", Culture) ?? string.Empty; }
        }

        public static string ClutchMode_Combined {
            get { return ResourceManager.GetString("ClutchMode_Combined", Culture) ?? string.Empty; }
        }

        public static string ClutchMode_CombinedFormat {
            get { return ResourceManager.GetString("ClutchMode_CombinedFormat", Culture) ?? string.Empty; }
        }

        public static string ClutchMode_Launch {
            get { return ResourceManager.GetString("ClutchMode_Launch", Culture) ?? string.Empty; }
        }

        public static string ClutchMode_LaunchFormat {
            get { return ResourceManager.GetString("ClutchMode_LaunchFormat", Culture) ?? string.Empty; }
        }

        public static string ClutchMode_None {
            get { return ResourceManager.GetString("ClutchMode_None", Culture) ?? string.Empty; }
        }

        public static string ClutchMode_Separate {
            get { return ResourceManager.GetString("ClutchMode_Separate", Culture) ?? string.Empty; }
        }

        public static string Clutch_ButtonModeCaption {
            get { return ResourceManager.GetString("Clutch_ButtonModeCaption", Culture) ?? string.Empty; }
        }

        public static string Clutch_CombinedTitle {
            get { return ResourceManager.GetString("Clutch_CombinedTitle", Culture) ?? string.Empty; }
        }

        public static string Clutch_LeftTitle {
            get { return ResourceManager.GetString("Clutch_LeftTitle", Culture) ?? string.Empty; }
        }

        public static string Clutch_RawValueCaption {
            get { return ResourceManager.GetString("Clutch_RawValueCaption", Culture) ?? string.Empty; }
        }

        public static string Clutch_RawValuePlaceholder {
            get { return ResourceManager.GetString("Clutch_RawValuePlaceholder", Culture) ?? string.Empty; }
        }

        public static string Clutch_RightTitle {
            get { return ResourceManager.GetString("Clutch_RightTitle", Culture) ?? string.Empty; }
        }

        public static string Count_Format {
            get { return ResourceManager.GetString("Count_Format", Culture) ?? string.Empty; }
        }

        public static string Count_TotalFormat {
            get { return ResourceManager.GetString("Count_TotalFormat", Culture) ?? string.Empty; }
        }

        public static string Diagnostics_Subtitle {
            get { return ResourceManager.GetString("Diagnostics_Subtitle", Culture) ?? string.Empty; }
        }

        public static string Direction_Clockwise {
            get { return ResourceManager.GetString("Direction_Clockwise", Culture) ?? string.Empty; }
        }

        public static string Direction_Counterclockwise {
            get { return ResourceManager.GetString("Direction_Counterclockwise", Culture) ?? string.Empty; }
        }

        public static string Encoder_NowFormat {
            get { return ResourceManager.GetString("Encoder_NowFormat", Culture) ?? string.Empty; }
        }

        public static string Encoder_TitleFormat {
            get { return ResourceManager.GetString("Encoder_TitleFormat", Culture) ?? string.Empty; }
        }

        public static string Event_BounceChip {
            get { return ResourceManager.GetString("Event_BounceChip", Culture) ?? string.Empty; }
        }

        public static string Event_ButtonFormat {
            get { return ResourceManager.GetString("Event_ButtonFormat", Culture) ?? string.Empty; }
        }

        public static string Event_Clockwise {
            get { return ResourceManager.GetString("Event_Clockwise", Culture) ?? string.Empty; }
        }

        public static string Event_ClutchReleasedFormat {
            get { return ResourceManager.GetString("Event_ClutchReleasedFormat", Culture) ?? string.Empty; }
        }

        public static string Event_ClutchReleasedHallFormat {
            get { return ResourceManager.GetString("Event_ClutchReleasedHallFormat", Culture) ?? string.Empty; }
        }

        public static string Event_Counterclockwise {
            get { return ResourceManager.GetString("Event_Counterclockwise", Culture) ?? string.Empty; }
        }

        public static string Event_DeltaFormat {
            get { return ResourceManager.GetString("Event_DeltaFormat", Culture) ?? string.Empty; }
        }

        public static string Event_DetentFormat {
            get { return ResourceManager.GetString("Event_DetentFormat", Culture) ?? string.Empty; }
        }

        public static string Event_DetentsFormat {
            get { return ResourceManager.GetString("Event_DetentsFormat", Culture) ?? string.Empty; }
        }

        public static string Event_EncoderFormat {
            get { return ResourceManager.GetString("Event_EncoderFormat", Culture) ?? string.Empty; }
        }

        public static string Event_FunkyFormat {
            get { return ResourceManager.GetString("Event_FunkyFormat", Culture) ?? string.Empty; }
        }

        public static string Event_LayeredFormat {
            get { return ResourceManager.GetString("Event_LayeredFormat", Culture) ?? string.Empty; }
        }

        public static string Event_ModeSelectedFormat {
            get { return ResourceManager.GetString("Event_ModeSelectedFormat", Culture) ?? string.Empty; }
        }

        public static string Event_PressedAtHallFormat {
            get { return ResourceManager.GetString("Event_PressedAtHallFormat", Culture) ?? string.Empty; }
        }

        public static string Event_PressedAtTravelFormat {
            get { return ResourceManager.GetString("Event_PressedAtTravelFormat", Culture) ?? string.Empty; }
        }

        public static string Event_PressedHeldFormat {
            get { return ResourceManager.GetString("Event_PressedHeldFormat", Culture) ?? string.Empty; }
        }

        public static string Event_PressedReleasedAtHallFormat {
            get { return ResourceManager.GetString("Event_PressedReleasedAtHallFormat", Culture) ?? string.Empty; }
        }

        public static string Event_Pushed {
            get { return ResourceManager.GetString("Event_Pushed", Culture) ?? string.Empty; }
        }

        public static string Event_PushedClockwise {
            get { return ResourceManager.GetString("Event_PushedClockwise", Culture) ?? string.Empty; }
        }

        public static string Event_PushedCounterclockwise {
            get { return ResourceManager.GetString("Event_PushedCounterclockwise", Culture) ?? string.Empty; }
        }

        public static string Event_ReversedFormat {
            get { return ResourceManager.GetString("Event_ReversedFormat", Culture) ?? string.Empty; }
        }

        public static string Event_SecondaryFormat {
            get { return ResourceManager.GetString("Event_SecondaryFormat", Culture) ?? string.Empty; }
        }

        public static string Event_ThumbFormat {
            get { return ResourceManager.GetString("Event_ThumbFormat", Culture) ?? string.Empty; }
        }

        public static string Event_ToggleOff {
            get { return ResourceManager.GetString("Event_ToggleOff", Culture) ?? string.Empty; }
        }

        public static string Event_ToggleOn {
            get { return ResourceManager.GetString("Event_ToggleOn", Culture) ?? string.Empty; }
        }

        public static string Event_UltraLinkFormat {
            get { return ResourceManager.GetString("Event_UltraLinkFormat", Culture) ?? string.Empty; }
        }

        public static string Events_Clear {
            get { return ResourceManager.GetString("Events_Clear", Culture) ?? string.Empty; }
        }

        public static string Funky_HatFormat {
            get { return ResourceManager.GetString("Funky_HatFormat", Culture) ?? string.Empty; }
        }

        public static string Funky_NameFormat {
            get { return ResourceManager.GetString("Funky_NameFormat", Culture) ?? string.Empty; }
        }

        public static string Graph_Now {
            get { return ResourceManager.GetString("Graph_Now", Culture) ?? string.Empty; }
        }

        public static string Graph_TimeAxis {
            get { return ResourceManager.GetString("Graph_TimeAxis", Culture) ?? string.Empty; }
        }

        public static string Graph_TravelAxis {
            get { return ResourceManager.GetString("Graph_TravelAxis", Culture) ?? string.Empty; }
        }

        public static string Group_Buttons {
            get { return ResourceManager.GetString("Group_Buttons", Culture) ?? string.Empty; }
        }

        public static string Group_ClutchButtons {
            get { return ResourceManager.GetString("Group_ClutchButtons", Culture) ?? string.Empty; }
        }

        public static string Group_FrontButtons {
            get { return ResourceManager.GetString("Group_FrontButtons", Culture) ?? string.Empty; }
        }

        public static string Group_FunkySwitches {
            get { return ResourceManager.GetString("Group_FunkySwitches", Culture) ?? string.Empty; }
        }

        public static string Group_HoldOutputs {
            get { return ResourceManager.GetString("Group_HoldOutputs", Culture) ?? string.Empty; }
        }

        public static string Group_PaddlesAndShifters {
            get { return ResourceManager.GetString("Group_PaddlesAndShifters", Culture) ?? string.Empty; }
        }

        public static string Group_Push {
            get { return ResourceManager.GetString("Group_Push", Culture) ?? string.Empty; }
        }

        public static string Group_PushRotate {
            get { return ResourceManager.GetString("Group_PushRotate", Culture) ?? string.Empty; }
        }

        public static string Group_RecentEvents {
            get { return ResourceManager.GetString("Group_RecentEvents", Culture) ?? string.Empty; }
        }

        public static string Group_Rotate {
            get { return ResourceManager.GetString("Group_Rotate", Culture) ?? string.Empty; }
        }

        public static string Group_ThumbEncoders {
            get { return ResourceManager.GetString("Group_ThumbEncoders", Culture) ?? string.Empty; }
        }

        public static string Hall_ClutchChannelFormat {
            get { return ResourceManager.GetString("Hall_ClutchChannelFormat", Culture) ?? string.Empty; }
        }

        public static string Hall_ClutchDetailFormat {
            get { return ResourceManager.GetString("Hall_ClutchDetailFormat", Culture) ?? string.Empty; }
        }

        public static string Hall_ClutchStopsFormat {
            get { return ResourceManager.GetString("Hall_ClutchStopsFormat", Culture) ?? string.Empty; }
        }

        public static string Hall_ClutchStopsNotLearned {
            get { return ResourceManager.GetString("Hall_ClutchStopsNotLearned", Culture) ?? string.Empty; }
        }

        public static string Hall_LegendHeld {
            get { return ResourceManager.GetString("Hall_LegendHeld", Culture) ?? string.Empty; }
        }

        public static string Hall_LegendNeutral {
            get { return ResourceManager.GetString("Hall_LegendNeutral", Culture) ?? string.Empty; }
        }

        public static string Hall_LegendPressFormat {
            get { return ResourceManager.GetString("Hall_LegendPressFormat", Culture) ?? string.Empty; }
        }

        public static string Hall_LegendReleaseFormat {
            get { return ResourceManager.GetString("Hall_LegendReleaseFormat", Culture) ?? string.Empty; }
        }

        public static string Hall_NoTravel {
            get { return ResourceManager.GetString("Hall_NoTravel", Culture) ?? string.Empty; }
        }

        public static string Hall_RangeFormat {
            get { return ResourceManager.GetString("Hall_RangeFormat", Culture) ?? string.Empty; }
        }

        public static string Hall_Rate {
            get { return ResourceManager.GetString("Hall_Rate", Culture) ?? string.Empty; }
        }

        public static string Hall_RateSignal {
            get { return ResourceManager.GetString("Hall_RateSignal", Culture) ?? string.Empty; }
        }

        public static string Hall_ReadingFormat {
            get { return ResourceManager.GetString("Hall_ReadingFormat", Culture) ?? string.Empty; }
        }

        public static string Hall_SectionCaption {
            get { return ResourceManager.GetString("Hall_SectionCaption", Culture) ?? string.Empty; }
        }

        public static string Hall_SectionCaptionWheel {
            get { return ResourceManager.GetString("Hall_SectionCaptionWheel", Culture) ?? string.Empty; }
        }

        public static string Hall_SectionTitle {
            get { return ResourceManager.GetString("Hall_SectionTitle", Culture) ?? string.Empty; }
        }

        public static string Hall_SeenFormat {
            get { return ResourceManager.GetString("Hall_SeenFormat", Culture) ?? string.Empty; }
        }

        public static string Hall_SourceFormat {
            get { return ResourceManager.GetString("Hall_SourceFormat", Culture) ?? string.Empty; }
        }

        public static string Hall_StuckAllFormat {
            get { return ResourceManager.GetString("Hall_StuckAllFormat", Culture) ?? string.Empty; }
        }

        public static string Hall_StuckAllWheelFormat {
            get { return ResourceManager.GetString("Hall_StuckAllWheelFormat", Culture) ?? string.Empty; }
        }

        public static string Hall_StuckFormat {
            get { return ResourceManager.GetString("Hall_StuckFormat", Culture) ?? string.Empty; }
        }

        public static string Hall_StuckWheelFormat {
            get { return ResourceManager.GetString("Hall_StuckWheelFormat", Culture) ?? string.Empty; }
        }

        public static string Hall_Toggle {
            get { return ResourceManager.GetString("Hall_Toggle", Culture) ?? string.Empty; }
        }

        public static string Hall_WheelPressed {
            get { return ResourceManager.GetString("Hall_WheelPressed", Culture) ?? string.Empty; }
        }

        public static string Hall_WheelReleased {
            get { return ResourceManager.GetString("Hall_WheelReleased", Culture) ?? string.Empty; }
        }

        public static string Hat_Centered {
            get { return ResourceManager.GetString("Hat_Centered", Culture) ?? string.Empty; }
        }

        public static string Hat_CompactFormat {
            get { return ResourceManager.GetString("Hat_CompactFormat", Culture) ?? string.Empty; }
        }

        public static string Hat_Down {
            get { return ResourceManager.GetString("Hat_Down", Culture) ?? string.Empty; }
        }

        public static string Hat_DownLeft {
            get { return ResourceManager.GetString("Hat_DownLeft", Culture) ?? string.Empty; }
        }

        public static string Hat_DownRight {
            get { return ResourceManager.GetString("Hat_DownRight", Culture) ?? string.Empty; }
        }

        public static string Hat_Left {
            get { return ResourceManager.GetString("Hat_Left", Culture) ?? string.Empty; }
        }

        public static string Hat_NameFormat {
            get { return ResourceManager.GetString("Hat_NameFormat", Culture) ?? string.Empty; }
        }

        public static string Hat_NoControlFormat {
            get { return ResourceManager.GetString("Hat_NoControlFormat", Culture) ?? string.Empty; }
        }

        public static string Hat_OnePress {
            get { return ResourceManager.GetString("Hat_OnePress", Culture) ?? string.Empty; }
        }

        public static string Hat_PressesFormat {
            get { return ResourceManager.GetString("Hat_PressesFormat", Culture) ?? string.Empty; }
        }

        public static string Hat_Right {
            get { return ResourceManager.GetString("Hat_Right", Culture) ?? string.Empty; }
        }

        public static string Hat_Up {
            get { return ResourceManager.GetString("Hat_Up", Culture) ?? string.Empty; }
        }

        public static string Hat_UpLeft {
            get { return ResourceManager.GetString("Hat_UpLeft", Culture) ?? string.Empty; }
        }

        public static string Hat_UpRight {
            get { return ResourceManager.GetString("Hat_UpRight", Culture) ?? string.Empty; }
        }

        public static string Lane_Buttons {
            get { return ResourceManager.GetString("Lane_Buttons", Culture) ?? string.Empty; }
        }

        public static string Lane_Encoders {
            get { return ResourceManager.GetString("Lane_Encoders", Culture) ?? string.Empty; }
        }

        public static string Lane_Hats {
            get { return ResourceManager.GetString("Lane_Hats", Culture) ?? string.Empty; }
        }

        public static string Legend_Claimed {
            get { return ResourceManager.GetString("Legend_Claimed", Culture) ?? string.Empty; }
        }

        public static string Legend_FiresCertainWay {
            get { return ResourceManager.GetString("Legend_FiresCertainWay", Culture) ?? string.Empty; }
        }

        public static string Legend_NotPressed {
            get { return ResourceManager.GetString("Legend_NotPressed", Culture) ?? string.Empty; }
        }

        public static string Legend_PressedNow {
            get { return ResourceManager.GetString("Legend_PressedNow", Culture) ?? string.Empty; }
        }

        public static string Legend_PressedSinceReset {
            get { return ResourceManager.GetString("Legend_PressedSinceReset", Culture) ?? string.Empty; }
        }

        public static string Legend_ReadingWrong {
            get { return ResourceManager.GetString("Legend_ReadingWrong", Culture) ?? string.Empty; }
        }

        public static string Link_AdjustFormat {
            get { return ResourceManager.GetString("Link_AdjustFormat", Culture) ?? string.Empty; }
        }

        public static string Link_SelectFormat {
            get { return ResourceManager.GetString("Link_SelectFormat", Culture) ?? string.Empty; }
        }

        public static string List_PairFormat {
            get { return ResourceManager.GetString("List_PairFormat", Culture) ?? string.Empty; }
        }

        public static string List_Separator {
            get { return ResourceManager.GetString("List_Separator", Culture) ?? string.Empty; }
        }

        public static string Log_ColumnEvent {
            get { return ResourceManager.GetString("Log_ColumnEvent", Culture) ?? string.Empty; }
        }

        public static string Log_ColumnHold {
            get { return ResourceManager.GetString("Log_ColumnHold", Culture) ?? string.Empty; }
        }

        public static string Log_ColumnInput {
            get { return ResourceManager.GetString("Log_ColumnInput", Culture) ?? string.Empty; }
        }

        public static string Log_ColumnTime {
            get { return ResourceManager.GetString("Log_ColumnTime", Culture) ?? string.Empty; }
        }

        public static string Log_HoldFormat {
            get { return ResourceManager.GetString("Log_HoldFormat", Culture) ?? string.Empty; }
        }

        public static string Log_Holding {
            get { return ResourceManager.GetString("Log_Holding", Culture) ?? string.Empty; }
        }

        public static string Log_LastFormat {
            get { return ResourceManager.GetString("Log_LastFormat", Culture) ?? string.Empty; }
        }

        public static string Log_Pressed {
            get { return ResourceManager.GetString("Log_Pressed", Culture) ?? string.Empty; }
        }

        public static string Marker_HatFormat {
            get { return ResourceManager.GetString("Marker_HatFormat", Culture) ?? string.Empty; }
        }

        public static string Marker_ModeFormat {
            get { return ResourceManager.GetString("Marker_ModeFormat", Culture) ?? string.Empty; }
        }

        public static string Marker_RepeatFormat {
            get { return ResourceManager.GetString("Marker_RepeatFormat", Culture) ?? string.Empty; }
        }

        public static string Master_Left {
            get { return ResourceManager.GetString("Master_Left", Culture) ?? string.Empty; }
        }

        public static string Master_Right {
            get { return ResourceManager.GetString("Master_Right", Culture) ?? string.Empty; }
        }

        public static string Mode_Advanced {
            get { return ResourceManager.GetString("Mode_Advanced", Culture) ?? string.Empty; }
        }

        public static string Mode_Basic {
            get { return ResourceManager.GetString("Mode_Basic", Culture) ?? string.Empty; }
        }

        public static string Mode_SwitchAutomationName {
            get { return ResourceManager.GetString("Mode_SwitchAutomationName", Culture) ?? string.Empty; }
        }

        public static string RawCapture_Description {
            get { return ResourceManager.GetString("RawCapture_Description", Culture) ?? string.Empty; }
        }

        public static string RawCapture_SummaryFormat {
            get { return ResourceManager.GetString("RawCapture_SummaryFormat", Culture) ?? string.Empty; }
        }

        public static string RawCapture_Waiting {
            get { return ResourceManager.GetString("RawCapture_Waiting", Culture) ?? string.Empty; }
        }

        public static string RemapperBridge_Message {
            get { return ResourceManager.GetString("RemapperBridge_Message", Culture) ?? string.Empty; }
        }

        public static string Reset_All {
            get { return ResourceManager.GetString("Reset_All", Culture) ?? string.Empty; }
        }

        public static string Reset_Button {
            get { return ResourceManager.GetString("Reset_Button", Culture) ?? string.Empty; }
        }

        public static string Section_Axes {
            get { return ResourceManager.GetString("Section_Axes", Culture) ?? string.Empty; }
        }

        public static string Section_Buttons {
            get { return ResourceManager.GetString("Section_Buttons", Culture) ?? string.Empty; }
        }

        public static string Section_ClutchPreview {
            get { return ResourceManager.GetString("Section_ClutchPreview", Culture) ?? string.Empty; }
        }

        public static string Section_Clutches {
            get { return ResourceManager.GetString("Section_Clutches", Culture) ?? string.Empty; }
        }

        public static string Section_Diagnostics {
            get { return ResourceManager.GetString("Section_Diagnostics", Culture) ?? string.Empty; }
        }

        public static string Section_Encoders {
            get { return ResourceManager.GetString("Section_Encoders", Culture) ?? string.Empty; }
        }

        public static string Section_Hats {
            get { return ResourceManager.GetString("Section_Hats", Culture) ?? string.Empty; }
        }

        public static string Section_InputLog {
            get { return ResourceManager.GetString("Section_InputLog", Culture) ?? string.Empty; }
        }

        public static string Section_PovHats {
            get { return ResourceManager.GetString("Section_PovHats", Culture) ?? string.Empty; }
        }

        public static string Section_RawCapture {
            get { return ResourceManager.GetString("Section_RawCapture", Culture) ?? string.Empty; }
        }

        public static string Section_Timeline {
            get { return ResourceManager.GetString("Section_Timeline", Culture) ?? string.Empty; }
        }

        public static string Section_UltraLinkButtons {
            get { return ResourceManager.GetString("Section_UltraLinkButtons", Culture) ?? string.Empty; }
        }

        public static string Section_WheelButtons {
            get { return ResourceManager.GetString("Section_WheelButtons", Culture) ?? string.Empty; }
        }

        public static string Signal_ShowFormat {
            get { return ResourceManager.GetString("Signal_ShowFormat", Culture) ?? string.Empty; }
        }

        public static string Source_ButtonsFormat {
            get { return ResourceManager.GetString("Source_ButtonsFormat", Culture) ?? string.Empty; }
        }

        public static string Source_EncoderFormat {
            get { return ResourceManager.GetString("Source_EncoderFormat", Culture) ?? string.Empty; }
        }

        public static string Source_FunkyFormat {
            get { return ResourceManager.GetString("Source_FunkyFormat", Culture) ?? string.Empty; }
        }

        public static string Source_PushRotate {
            get { return ResourceManager.GetString("Source_PushRotate", Culture) ?? string.Empty; }
        }

        public static string Source_Rotate {
            get { return ResourceManager.GetString("Source_Rotate", Culture) ?? string.Empty; }
        }

        public static string Source_ThumbFormat {
            get { return ResourceManager.GetString("Source_ThumbFormat", Culture) ?? string.Empty; }
        }

        public static string SubLabel_HeldFormat {
            get { return ResourceManager.GetString("SubLabel_HeldFormat", Culture) ?? string.Empty; }
        }

        public static string SubLabel_Push {
            get { return ResourceManager.GetString("SubLabel_Push", Culture) ?? string.Empty; }
        }

        public static string SubLabel_Shifter {
            get { return ResourceManager.GetString("SubLabel_Shifter", Culture) ?? string.Empty; }
        }

        public static string SubLabel_ShifterLeft {
            get { return ResourceManager.GetString("SubLabel_ShifterLeft", Culture) ?? string.Empty; }
        }

        public static string SubLabel_ShifterRight {
            get { return ResourceManager.GetString("SubLabel_ShifterRight", Culture) ?? string.Empty; }
        }

        public static string SubLabel_TopPaddleLeft {
            get { return ResourceManager.GetString("SubLabel_TopPaddleLeft", Culture) ?? string.Empty; }
        }

        public static string SubLabel_TopPaddleRight {
            get { return ResourceManager.GetString("SubLabel_TopPaddleRight", Culture) ?? string.Empty; }
        }

        public static string Tag_ButtonModeOnly {
            get { return ResourceManager.GetString("Tag_ButtonModeOnly", Culture) ?? string.Empty; }
        }

        public static string Tag_EncoderAdjustFormat {
            get { return ResourceManager.GetString("Tag_EncoderAdjustFormat", Culture) ?? string.Empty; }
        }

        public static string Tag_EncoderSelectFormat {
            get { return ResourceManager.GetString("Tag_EncoderSelectFormat", Culture) ?? string.Empty; }
        }

        public static string Tag_LayeredFormat {
            get { return ResourceManager.GetString("Tag_LayeredFormat", Culture) ?? string.Empty; }
        }

        public static string Tag_OnPress {
            get { return ResourceManager.GetString("Tag_OnPress", Culture) ?? string.Empty; }
        }

        public static string Tag_OnRelease {
            get { return ResourceManager.GetString("Tag_OnRelease", Culture) ?? string.Empty; }
        }

        public static string Tag_SecondaryFormat {
            get { return ResourceManager.GetString("Tag_SecondaryFormat", Culture) ?? string.Empty; }
        }

        public static string Tag_Toggle {
            get { return ResourceManager.GetString("Tag_Toggle", Culture) ?? string.Empty; }
        }

        public static string Tag_TravelFormat {
            get { return ResourceManager.GetString("Tag_TravelFormat", Culture) ?? string.Empty; }
        }

        public static string Thumb_NameFormat {
            get { return ResourceManager.GetString("Thumb_NameFormat", Culture) ?? string.Empty; }
        }

        public static string Timeline_Pause {
            get { return ResourceManager.GetString("Timeline_Pause", Culture) ?? string.Empty; }
        }

        public static string UltraLinkBand_Title {
            get { return ResourceManager.GetString("UltraLinkBand_Title", Culture) ?? string.Empty; }
        }

        public static string UltraLink_Bite {
            get { return ResourceManager.GetString("UltraLink_Bite", Culture) ?? string.Empty; }
        }

        public static string UltraLink_BiteTrim {
            get { return ResourceManager.GetString("UltraLink_BiteTrim", Culture) ?? string.Empty; }
        }

        public static string UltraLink_DefaultModeFormat {
            get { return ResourceManager.GetString("UltraLink_DefaultModeFormat", Culture) ?? string.Empty; }
        }

        public static string UltraLink_FreeFormat {
            get { return ResourceManager.GetString("UltraLink_FreeFormat", Culture) ?? string.Empty; }
        }

        public static string UltraLink_HoldOutputFormat {
            get { return ResourceManager.GetString("UltraLink_HoldOutputFormat", Culture) ?? string.Empty; }
        }

        public static string UltraLink_HoldOutputsFormat {
            get { return ResourceManager.GetString("UltraLink_HoldOutputsFormat", Culture) ?? string.Empty; }
        }

        public static string UltraLink_ModeNumberFormat {
            get { return ResourceManager.GetString("UltraLink_ModeNumberFormat", Culture) ?? string.Empty; }
        }

        public static string UltraLink_Now {
            get { return ResourceManager.GetString("UltraLink_Now", Culture) ?? string.Empty; }
        }

        public static string UltraLink_RangeFormat {
            get { return ResourceManager.GetString("UltraLink_RangeFormat", Culture) ?? string.Empty; }
        }

        public static string UltraLink_RoleDirectionFormat {
            get { return ResourceManager.GetString("UltraLink_RoleDirectionFormat", Culture) ?? string.Empty; }
        }

        public static string UltraLink_TurnLeft {
            get { return ResourceManager.GetString("UltraLink_TurnLeft", Culture) ?? string.Empty; }
        }

        public static string UltraLink_TurnRight {
            get { return ResourceManager.GetString("UltraLink_TurnRight", Culture) ?? string.Empty; }
        }

        public static string UltraLink_UnassignedFormat {
            get { return ResourceManager.GetString("UltraLink_UnassignedFormat", Culture) ?? string.Empty; }
        }

        public static string WheelBand_Title {
            get { return ResourceManager.GetString("WheelBand_Title", Culture) ?? string.Empty; }
        }

        public static string Window_AutomationName {
            get { return ResourceManager.GetString("Window_AutomationName", Culture) ?? string.Empty; }
        }

        public static string Window_Sixty {
            get { return ResourceManager.GetString("Window_Sixty", Culture) ?? string.Empty; }
        }

        public static string Window_Ten {
            get { return ResourceManager.GetString("Window_Ten", Culture) ?? string.Empty; }
        }

        public static string Window_Thirty {
            get { return ResourceManager.GetString("Window_Thirty", Culture) ?? string.Empty; }
        }
    }
}
