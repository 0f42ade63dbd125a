namespace SimOs.Resources.Strings {
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public static class DevToolsStrings {
        
        private static global::System.Resources.ResourceManager resourceManager;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceManager, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.DevToolsStrings", typeof(DevToolsStrings).Assembly);
                    resourceManager = temp;
                }
                return resourceManager;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get; set;
        }
        
        public static string Authoring_AutoPlace_Label {
            get {
                return ResourceManager.GetString("Authoring_AutoPlace_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_AutoSend_Label {
            get {
                return ResourceManager.GetString("Authoring_AutoSend_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_CircleTool_Tooltip {
            get {
                return ResourceManager.GetString("Authoring_CircleTool_Tooltip", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ClearAll_Label {
            get {
                return ResourceManager.GetString("Authoring_ClearAll_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_CopyCSharp_Label {
            get {
                return ResourceManager.GetString("Authoring_CopyCSharp_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_DeleteLayoutConfirm_MessageFormat {
            get {
                return ResourceManager.GetString("Authoring_DeleteLayoutConfirm_MessageFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_DeleteLayoutConfirm_Title {
            get {
                return ResourceManager.GetString("Authoring_DeleteLayoutConfirm_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_DocumentType_LedMap {
            get {
                return ResourceManager.GetString("Authoring_DocumentType_LedMap", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_DocumentType_RegionMap {
            get {
                return ResourceManager.GetString("Authoring_DocumentType_RegionMap", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_EditShape_Button {
            get {
                return ResourceManager.GetString("Authoring_EditShape_Button", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_EditShape_Tooltip {
            get {
                return ResourceManager.GetString("Authoring_EditShape_Tooltip", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_EditingShape_Status {
            get {
                return ResourceManager.GetString("Authoring_EditingShape_Status", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ExportDashboardPackage_CardDescription {
            get {
                return ResourceManager.GetString("Authoring_ExportDashboardPackage_CardDescription", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ExportDashboardPackage_CardTitle {
            get {
                return ResourceManager.GetString("Authoring_ExportDashboardPackage_CardTitle", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ExportDashboardPackage_MenuHeader {
            get {
                return ResourceManager.GetString("Authoring_ExportDashboardPackage_MenuHeader", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ExportJson_Label {
            get {
                return ResourceManager.GetString("Authoring_ExportJson_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_FinishShapeEdit_Button {
            get {
                return ResourceManager.GetString("Authoring_FinishShapeEdit_Button", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_FinishShapeEdit_Tooltip {
            get {
                return ResourceManager.GetString("Authoring_FinishShapeEdit_Tooltip", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_FlipHorizontal_Label {
            get {
                return ResourceManager.GetString("Authoring_FlipHorizontal_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_FlipVertical_Label {
            get {
                return ResourceManager.GetString("Authoring_FlipVertical_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ImageAsset_Missing {
            get {
                return ResourceManager.GetString("Authoring_ImageAsset_Missing", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ImportSvg_Label {
            get {
                return ResourceManager.GetString("Authoring_ImportSvg_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_InitPositions_Label {
            get {
                return ResourceManager.GetString("Authoring_InitPositions_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_LoadFromRegistry_Label {
            get {
                return ResourceManager.GetString("Authoring_LoadFromRegistry_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_LoadImage_Label {
            get {
                return ResourceManager.GetString("Authoring_LoadImage_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_MapInspectorEmpty_Description {
            get {
                return ResourceManager.GetString("Authoring_MapInspectorEmpty_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_MapInspectorEmpty_Title {
            get {
                return ResourceManager.GetString("Authoring_MapInspectorEmpty_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_NewMap_Message {
            get {
                return ResourceManager.GetString("Authoring_NewMap_Message", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_New_Label {
            get {
                return ResourceManager.GetString("Authoring_New_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_Open_Label {
            get {
                return ResourceManager.GetString("Authoring_Open_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_OverwriteConfirm_MessageFormat {
            get {
                return ResourceManager.GetString("Authoring_OverwriteConfirm_MessageFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_OverwriteConfirm_OverwriteButton {
            get {
                return ResourceManager.GetString("Authoring_OverwriteConfirm_OverwriteButton", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_OverwriteConfirm_Title {
            get {
                return ResourceManager.GetString("Authoring_OverwriteConfirm_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_PolygonTool_Tooltip {
            get {
                return ResourceManager.GetString("Authoring_PolygonTool_Tooltip", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_PreviewChannelBrightness_Format {
            get {
                return ResourceManager.GetString("Authoring_PreviewChannelBrightness_Format", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_PreviewChannelBrightness_Unavailable {
            get {
                return ResourceManager.GetString("Authoring_PreviewChannelBrightness_Unavailable", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_PreviewDevice_Label {
            get {
                return ResourceManager.GetString("Authoring_PreviewDevice_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_PreviewDevice_Placeholder {
            get {
                return ResourceManager.GetString("Authoring_PreviewDevice_Placeholder", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_Probe_Label {
            get {
                return ResourceManager.GetString("Authoring_Probe_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ProfileInspectorEmpty_Description {
            get {
                return ResourceManager.GetString("Authoring_ProfileInspectorEmpty_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ProfileInspectorEmpty_Title {
            get {
                return ResourceManager.GetString("Authoring_ProfileInspectorEmpty_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_RainbowPreview_Label {
            get {
                return ResourceManager.GetString("Authoring_RainbowPreview_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_RectangleTool_Tooltip {
            get {
                return ResourceManager.GetString("Authoring_RectangleTool_Tooltip", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_Redo_Tooltip {
            get {
                return ResourceManager.GetString("Authoring_Redo_Tooltip", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_RegionCount_Many {
            get {
                return ResourceManager.GetString("Authoring_RegionCount_Many", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_RegionCount_None {
            get {
                return ResourceManager.GetString("Authoring_RegionCount_None", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_RegionCount_One {
            get {
                return ResourceManager.GetString("Authoring_RegionCount_One", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_RegionInspectorEmpty_Description {
            get {
                return ResourceManager.GetString("Authoring_RegionInspectorEmpty_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_RegionInspectorEmpty_Title {
            get {
                return ResourceManager.GetString("Authoring_RegionInspectorEmpty_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ReloadRegistry_Label {
            get {
                return ResourceManager.GetString("Authoring_ReloadRegistry_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ReplaceDifferentDocumentType_MessageFormat {
            get {
                return ResourceManager.GetString("Authoring_ReplaceDifferentDocumentType_MessageFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ReplaceDifferentDocumentType_ReplaceButton {
            get {
                return ResourceManager.GetString("Authoring_ReplaceDifferentDocumentType_ReplaceButton", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ReplaceDifferentDocumentType_Title {
            get {
                return ResourceManager.GetString("Authoring_ReplaceDifferentDocumentType_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_RestoreRecovery_DiscardButton {
            get {
                return ResourceManager.GetString("Authoring_RestoreRecovery_DiscardButton", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_RestoreRecovery_MessageFormat {
            get {
                return ResourceManager.GetString("Authoring_RestoreRecovery_MessageFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_RestoreRecovery_RestoreButton {
            get {
                return ResourceManager.GetString("Authoring_RestoreRecovery_RestoreButton", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_RestoreRecovery_Title {
            get {
                return ResourceManager.GetString("Authoring_RestoreRecovery_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_SaveAs_Label {
            get {
                return ResourceManager.GetString("Authoring_SaveAs_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_SaveToRepo_Label {
            get {
                return ResourceManager.GetString("Authoring_SaveToRepo_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_Save_Label {
            get {
                return ResourceManager.GetString("Authoring_Save_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_SelectTool_Tooltip {
            get {
                return ResourceManager.GetString("Authoring_SelectTool_Tooltip", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_SelectedLed_WirePosition_Label {
            get {
                return ResourceManager.GetString("Authoring_SelectedLed_WirePosition_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_SendToDevice_Label {
            get {
                return ResourceManager.GetString("Authoring_SendToDevice_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ShapeTolerance_Label {
            get {
                return ResourceManager.GetString("Authoring_ShapeTolerance_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ShapeTolerance_ValueFormat {
            get {
                return ResourceManager.GetString("Authoring_ShapeTolerance_ValueFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_Shape_Header {
            get {
                return ResourceManager.GetString("Authoring_Shape_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ShowRegions_Label {
            get {
                return ResourceManager.GetString("Authoring_ShowRegions_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_SvgImportCancel_Button {
            get {
                return ResourceManager.GetString("Authoring_SvgImportCancel_Button", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_SvgImportCommit_Button {
            get {
                return ResourceManager.GetString("Authoring_SvgImportCommit_Button", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_SvgImportParse_Button {
            get {
                return ResourceManager.GetString("Authoring_SvgImportParse_Button", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_SvgImportTolerance_Label {
            get {
                return ResourceManager.GetString("Authoring_SvgImportTolerance_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_ToolPalette_Label {
            get {
                return ResourceManager.GetString("Authoring_ToolPalette_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_Undo_Tooltip {
            get {
                return ResourceManager.GetString("Authoring_Undo_Tooltip", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_UnsavedChanges_DiscardButton {
            get {
                return ResourceManager.GetString("Authoring_UnsavedChanges_DiscardButton", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_UnsavedChanges_MessageFormat {
            get {
                return ResourceManager.GetString("Authoring_UnsavedChanges_MessageFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Authoring_UnsavedChanges_Title {
            get {
                return ResourceManager.GetString("Authoring_UnsavedChanges_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_ForceBypass_Content {
            get {
                return ResourceManager.GetString("ComponentUpdate_ForceBypass_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_Options_Header {
            get {
                return ResourceManager.GetString("ComponentUpdate_Options_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_RunBackground_Content {
            get {
                return ResourceManager.GetString("ComponentUpdate_RunBackground_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_RunBlocking_Content {
            get {
                return ResourceManager.GetString("ComponentUpdate_RunBlocking_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_Status_BackgroundFinished {
            get {
                return ResourceManager.GetString("ComponentUpdate_Status_BackgroundFinished", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_Status_BlockingErrors {
            get {
                return ResourceManager.GetString("ComponentUpdate_Status_BlockingErrors", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_Status_BlockingSucceeded {
            get {
                return ResourceManager.GetString("ComponentUpdate_Status_BlockingSucceeded", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_Status_CancellationRequested {
            get {
                return ResourceManager.GetString("ComponentUpdate_Status_CancellationRequested", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_Status_NoStepsSelected {
            get {
                return ResourceManager.GetString("ComponentUpdate_Status_NoStepsSelected", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_Status_Ready {
            get {
                return ResourceManager.GetString("ComponentUpdate_Status_Ready", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_Status_RunningBackground {
            get {
                return ResourceManager.GetString("ComponentUpdate_Status_RunningBackground", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_Status_RunningBlocking {
            get {
                return ResourceManager.GetString("ComponentUpdate_Status_RunningBlocking", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_Step_AdminFormat {
            get {
                return ResourceManager.GetString("ComponentUpdate_Step_AdminFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_Step_Format {
            get {
                return ResourceManager.GetString("ComponentUpdate_Step_Format", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_Steps_Header {
            get {
                return ResourceManager.GetString("ComponentUpdate_Steps_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string ComponentUpdate_Title {
            get {
                return ResourceManager.GetString("ComponentUpdate_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_Connect_Content {
            get {
                return ResourceManager.GetString("DashboardPreview_Connect_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_Disconnect_Content {
            get {
                return ResourceManager.GetString("DashboardPreview_Disconnect_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_IdleFrame_Content {
            get {
                return ResourceManager.GetString("DashboardPreview_IdleFrame_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_Layout_Label {
            get {
                return ResourceManager.GetString("DashboardPreview_Layout_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_LiveTelemetryPreview_Content {
            get {
                return ResourceManager.GetString("DashboardPreview_LiveTelemetryPreview_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_OpenFolder_Content {
            get {
                return ResourceManager.GetString("DashboardPreview_OpenFolder_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_OpenJson_Content {
            get {
                return ResourceManager.GetString("DashboardPreview_OpenJson_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_PhysicalDisplay_Header {
            get {
                return ResourceManager.GetString("DashboardPreview_PhysicalDisplay_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_Placeholder_Description {
            get {
                return ResourceManager.GetString("DashboardPreview_Placeholder_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_Resolution_Label {
            get {
                return ResourceManager.GetString("DashboardPreview_Resolution_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_RuntimeDirtyOverlay_Content {
            get {
                return ResourceManager.GetString("DashboardPreview_RuntimeDirtyOverlay_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_ScanDisplays_ToolTip {
            get {
                return ResourceManager.GetString("DashboardPreview_ScanDisplays_ToolTip", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_StartHotReload_Content {
            get {
                return ResourceManager.GetString("DashboardPreview_StartHotReload_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_StartHotReload_ToolTip {
            get {
                return ResourceManager.GetString("DashboardPreview_StartHotReload_ToolTip", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_StopHotReload_Content {
            get {
                return ResourceManager.GetString("DashboardPreview_StopHotReload_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_TestFrame_Content {
            get {
                return ResourceManager.GetString("DashboardPreview_TestFrame_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_Title {
            get {
                return ResourceManager.GetString("DashboardPreview_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_TouchViewer_Log_Header {
            get {
                return ResourceManager.GetString("DashboardPreview_TouchViewer_Log_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_TouchViewer_NoScreen {
            get {
                return ResourceManager.GetString("DashboardPreview_TouchViewer_NoScreen", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_TouchViewer_Readout {
            get {
                return ResourceManager.GetString("DashboardPreview_TouchViewer_Readout", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_TouchViewer_Screen_ToolTip {
            get {
                return ResourceManager.GetString("DashboardPreview_TouchViewer_Screen_ToolTip", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_TouchViewer_Toggle {
            get {
                return ResourceManager.GetString("DashboardPreview_TouchViewer_Toggle", Culture) ?? string.Empty;
            }
        }
        
        public static string DashboardPreview_Watching_Label {
            get {
                return ResourceManager.GetString("DashboardPreview_Watching_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Animation_Acceleration {
            get {
                return ResourceManager.GetString("DebugTelemetry_Animation_Acceleration", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Animation_LapSimulation {
            get {
                return ResourceManager.GetString("DebugTelemetry_Animation_LapSimulation", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Animation_Running {
            get {
                return ResourceManager.GetString("DebugTelemetry_Animation_Running", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Animation_Stop {
            get {
                return ResourceManager.GetString("DebugTelemetry_Animation_Stop", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Animations_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_Animations_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_BeingTowed_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_BeingTowed_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_BlackFlag_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_BlackFlag_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_BlueFlag_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_BlueFlag_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_CarInfo_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_CarInfo_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_CarLeft_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_CarLeft_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_CarName_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_CarName_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_CarName_Placeholder {
            get {
                return ResourceManager.GetString("DebugTelemetry_CarName_Placeholder", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_CarPath_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_CarPath_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_CarPath_Placeholder {
            get {
                return ResourceManager.GetString("DebugTelemetry_CarPath_Placeholder", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_CarRight_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_CarRight_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_CheckeredFlag_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_CheckeredFlag_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Engine_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_Engine_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Environment_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_Environment_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Flags_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_Flags_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_FuelStrategy_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_FuelStrategy_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_GapsIncidents_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_GapsIncidents_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Gear_CurrentLabel {
            get {
                return ResourceManager.GetString("DebugTelemetry_Gear_CurrentLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Gear_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_Gear_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_IgnitionOn_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_IgnitionOn_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_InGarage_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_InGarage_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_InPitBox_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_InPitBox_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_InPitLane_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_InPitLane_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_InPitWindow_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_InPitWindow_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_IsRepairing_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_IsRepairing_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_LapTimes_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_LapTimes_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Laps_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_Laps_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_LowFuelWarning_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_LowFuelWarning_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_OnTrack_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_OnTrack_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_OrangeFlag_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_OrangeFlag_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_OtherSettings_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_OtherSettings_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_PitLimiter_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_PitLimiter_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Pit_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_Pit_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Position_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_Position_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Preset_Clear {
            get {
                return ResourceManager.GetString("DebugTelemetry_Preset_Clear", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Preset_HeavyBraking {
            get {
                return ResourceManager.GetString("DebugTelemetry_Preset_HeavyBraking", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Preset_HighSpeed {
            get {
                return ResourceManager.GetString("DebugTelemetry_Preset_HighSpeed", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Preset_Idle {
            get {
                return ResourceManager.GetString("DebugTelemetry_Preset_Idle", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Preset_Redline {
            get {
                return ResourceManager.GetString("DebugTelemetry_Preset_Redline", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_QuickPresets_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_QuickPresets_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_RedFlag_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_RedFlag_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_RepairTow_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_RepairTow_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_ResetElapsed_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_ResetElapsed_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_ResetElapsed_Description {
            get {
                return ResourceManager.GetString("DebugTelemetry_ResetElapsed_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_ResetElapsed_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_ResetElapsed_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_SessionState_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_SessionState_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_SimId_Description {
            get {
                return ResourceManager.GetString("DebugTelemetry_SimId_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_SimId_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_SimId_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Spotter_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_Spotter_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Tab_Car {
            get {
                return ResourceManager.GetString("DebugTelemetry_Tab_Car", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Tab_Core {
            get {
                return ResourceManager.GetString("DebugTelemetry_Tab_Core", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Tab_Fuel {
            get {
                return ResourceManager.GetString("DebugTelemetry_Tab_Fuel", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Tab_Popups {
            get {
                return ResourceManager.GetString("DebugTelemetry_Tab_Popups", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Tab_Presets {
            get {
                return ResourceManager.GetString("DebugTelemetry_Tab_Presets", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Tab_Session {
            get {
                return ResourceManager.GetString("DebugTelemetry_Tab_Session", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Tab_Temps {
            get {
                return ResourceManager.GetString("DebugTelemetry_Tab_Temps", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_TelemetryActive_Description {
            get {
                return ResourceManager.GetString("DebugTelemetry_TelemetryActive_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_TelemetryActive_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_TelemetryActive_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Title {
            get {
                return ResourceManager.GetString("DebugTelemetry_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_TractionControl_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_TractionControl_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_Warnings_Header {
            get {
                return ResourceManager.GetString("DebugTelemetry_Warnings_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_WhiteFlag_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_WhiteFlag_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string DebugTelemetry_YellowFlag_Content {
            get {
                return ResourceManager.GetString("DebugTelemetry_YellowFlag_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string Designer_Protected_Enable {
            get {
                return ResourceManager.GetString("Designer_Protected_Enable", Culture) ?? string.Empty;
            }
        }
        
        public static string Designer_Protected_EnableFailed {
            get {
                return ResourceManager.GetString("Designer_Protected_EnableFailed", Culture) ?? string.Empty;
            }
        }
        
        public static string Designer_Protected_Message {
            get {
                return ResourceManager.GetString("Designer_Protected_Message", Culture) ?? string.Empty;
            }
        }
        
        public static string Designer_Protected_PreviewName {
            get {
                return ResourceManager.GetString("Designer_Protected_PreviewName", Culture) ?? string.Empty;
            }
        }
        
        public static string Designer_Protected_PreviewUnavailable {
            get {
                return ResourceManager.GetString("Designer_Protected_PreviewUnavailable", Culture) ?? string.Empty;
            }
        }
        
        public static string Designer_Protected_Title {
            get {
                return ResourceManager.GetString("Designer_Protected_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_AddModel {
            get {
                return ResourceManager.GetString("ExpoConfigure_AddModel", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_AddModel_Hint {
            get {
                return ResourceManager.GetString("ExpoConfigure_AddModel_Hint", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_AddModel_Placeholder {
            get {
                return ResourceManager.GetString("ExpoConfigure_AddModel_Placeholder", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Browse {
            get {
                return ResourceManager.GetString("ExpoConfigure_Browse", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_ClipRotation_Hint {
            get {
                return ResourceManager.GetString("ExpoConfigure_ClipRotation_Hint", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_ClipRotation_Label {
            get {
                return ResourceManager.GetString("ExpoConfigure_ClipRotation_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_ClipRotation_Placeholder {
            get {
                return ResourceManager.GetString("ExpoConfigure_ClipRotation_Placeholder", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Description {
            get {
                return ResourceManager.GetString("ExpoConfigure_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Differing_Many {
            get {
                return ResourceManager.GetString("ExpoConfigure_Differing_Many", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Differing_One {
            get {
                return ResourceManager.GetString("ExpoConfigure_Differing_One", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Eyebrow {
            get {
                return ResourceManager.GetString("ExpoConfigure_Eyebrow", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Invalid_Minutes {
            get {
                return ResourceManager.GetString("ExpoConfigure_Invalid_Minutes", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Invalid_Recordings {
            get {
                return ResourceManager.GetString("ExpoConfigure_Invalid_Recordings", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Layout_Off {
            get {
                return ResourceManager.GetString("ExpoConfigure_Layout_Off", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Layouts_Count {
            get {
                return ResourceManager.GetString("ExpoConfigure_Layouts_Count", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Layouts_Label {
            get {
                return ResourceManager.GetString("ExpoConfigure_Layouts_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Minutes_Suffix {
            get {
                return ResourceManager.GetString("ExpoConfigure_Minutes_Suffix", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Note_Separator {
            get {
                return ResourceManager.GetString("ExpoConfigure_Note_Separator", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_OpenFile {
            get {
                return ResourceManager.GetString("ExpoConfigure_OpenFile", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Rate_Note_Connected {
            get {
                return ResourceManager.GetString("ExpoConfigure_Rate_Note_Connected", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Rate_Note_Default {
            get {
                return ResourceManager.GetString("ExpoConfigure_Rate_Note_Default", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Rate_Note_Display {
            get {
                return ResourceManager.GetString("ExpoConfigure_Rate_Note_Display", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Rate_Note_Led {
            get {
                return ResourceManager.GetString("ExpoConfigure_Rate_Note_Led", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Rates_Column_Display {
            get {
                return ResourceManager.GetString("ExpoConfigure_Rates_Column_Display", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Rates_Column_Led {
            get {
                return ResourceManager.GetString("ExpoConfigure_Rates_Column_Led", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Rates_Column_Model {
            get {
                return ResourceManager.GetString("ExpoConfigure_Rates_Column_Model", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Rates_Hint {
            get {
                return ResourceManager.GetString("ExpoConfigure_Rates_Hint", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Rates_Label {
            get {
                return ResourceManager.GetString("ExpoConfigure_Rates_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Recordings_Hint {
            get {
                return ResourceManager.GetString("ExpoConfigure_Recordings_Hint", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Recordings_Label {
            get {
                return ResourceManager.GetString("ExpoConfigure_Recordings_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Recordings_Placeholder {
            get {
                return ResourceManager.GetString("ExpoConfigure_Recordings_Placeholder", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Reset {
            get {
                return ResourceManager.GetString("ExpoConfigure_Reset", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Rotation_Hint {
            get {
                return ResourceManager.GetString("ExpoConfigure_Rotation_Hint", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Rotation_Label {
            get {
                return ResourceManager.GetString("ExpoConfigure_Rotation_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Rotation_Placeholder {
            get {
                return ResourceManager.GetString("ExpoConfigure_Rotation_Placeholder", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Save {
            get {
                return ResourceManager.GetString("ExpoConfigure_Save", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Saved {
            get {
                return ResourceManager.GetString("ExpoConfigure_Saved", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoConfigure_Title {
            get {
                return ResourceManager.GetString("ExpoConfigure_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_ClipSwitched {
            get {
                return ResourceManager.GetString("ExpoControl_ClipSwitched", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Clip_Hint_Disabled {
            get {
                return ResourceManager.GetString("ExpoControl_Clip_Hint_Disabled", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Clip_Hint_Loop {
            get {
                return ResourceManager.GetString("ExpoControl_Clip_Hint_Loop", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Clip_Hint_Paused {
            get {
                return ResourceManager.GetString("ExpoControl_Clip_Hint_Paused", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Clip_Hint_Random {
            get {
                return ResourceManager.GetString("ExpoControl_Clip_Hint_Random", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Clip_Label {
            get {
                return ResourceManager.GetString("ExpoControl_Clip_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Column_Clip {
            get {
                return ResourceManager.GetString("ExpoControl_Column_Clip", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Column_Dash {
            get {
                return ResourceManager.GetString("ExpoControl_Column_Dash", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Column_Layout {
            get {
                return ResourceManager.GetString("ExpoControl_Column_Layout", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Column_Playback {
            get {
                return ResourceManager.GetString("ExpoControl_Column_Playback", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Column_Wheel {
            get {
                return ResourceManager.GetString("ExpoControl_Column_Wheel", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Configure {
            get {
                return ResourceManager.GetString("ExpoControl_Configure", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Connected {
            get {
                return ResourceManager.GetString("ExpoControl_Connected", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Description {
            get {
                return ResourceManager.GetString("ExpoControl_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Disconnected {
            get {
                return ResourceManager.GetString("ExpoControl_Disconnected", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_EmptyState_Description {
            get {
                return ResourceManager.GetString("ExpoControl_EmptyState_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_EmptyState_Title {
            get {
                return ResourceManager.GetString("ExpoControl_EmptyState_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Exit {
            get {
                return ResourceManager.GetString("ExpoControl_Exit", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Exit_Confirm_Accept {
            get {
                return ResourceManager.GetString("ExpoControl_Exit_Confirm_Accept", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Exit_Confirm_Body_Many {
            get {
                return ResourceManager.GetString("ExpoControl_Exit_Confirm_Body_Many", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Exit_Confirm_Body_One {
            get {
                return ResourceManager.GetString("ExpoControl_Exit_Confirm_Body_One", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Exit_Confirm_Title {
            get {
                return ResourceManager.GetString("ExpoControl_Exit_Confirm_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Folder_Format {
            get {
                return ResourceManager.GetString("ExpoControl_Folder_Format", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Folder_Label {
            get {
                return ResourceManager.GetString("ExpoControl_Folder_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Header_Eyebrow {
            get {
                return ResourceManager.GetString("ExpoControl_Header_Eyebrow", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Identified {
            get {
                return ResourceManager.GetString("ExpoControl_Identified", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Layout_Label {
            get {
                return ResourceManager.GetString("ExpoControl_Layout_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Led_Brightness {
            get {
                return ResourceManager.GetString("ExpoControl_Led_Brightness", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Led_Brightness_Hint {
            get {
                return ResourceManager.GetString("ExpoControl_Led_Brightness_Hint", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Led_Identify {
            get {
                return ResourceManager.GetString("ExpoControl_Led_Identify", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Led_Mode_Advanced {
            get {
                return ResourceManager.GetString("ExpoControl_Led_Mode_Advanced", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Led_Mode_Advanced_Hint {
            get {
                return ResourceManager.GetString("ExpoControl_Led_Mode_Advanced_Hint", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Led_Mode_Basic {
            get {
                return ResourceManager.GetString("ExpoControl_Led_Mode_Basic", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Led_Mode_Basic_Hint {
            get {
                return ResourceManager.GetString("ExpoControl_Led_Mode_Basic_Hint", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Led_Profile_Count {
            get {
                return ResourceManager.GetString("ExpoControl_Led_Profile_Count", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Led_Profile_Hint {
            get {
                return ResourceManager.GetString("ExpoControl_Led_Profile_Hint", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Led_Profiles {
            get {
                return ResourceManager.GetString("ExpoControl_Led_Profiles", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Led_Section_Advanced {
            get {
                return ResourceManager.GetString("ExpoControl_Led_Section_Advanced", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Led_Section_Basic {
            get {
                return ResourceManager.GetString("ExpoControl_Led_Section_Basic", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Led_Section_Mode {
            get {
                return ResourceManager.GetString("ExpoControl_Led_Section_Mode", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Led_Toggle {
            get {
                return ResourceManager.GetString("ExpoControl_Led_Toggle", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Log_Header {
            get {
                return ResourceManager.GetString("ExpoControl_Log_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Loop {
            get {
                return ResourceManager.GetString("ExpoControl_Loop", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_NotRunning_Description {
            get {
                return ResourceManager.GetString("ExpoControl_NotRunning_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_NotRunning_Title {
            get {
                return ResourceManager.GetString("ExpoControl_NotRunning_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Participation {
            get {
                return ResourceManager.GetString("ExpoControl_Participation", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Rotation_Disabled {
            get {
                return ResourceManager.GetString("ExpoControl_Rotation_Disabled", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Rotation_Next {
            get {
                return ResourceManager.GetString("ExpoControl_Rotation_Next", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Rotation_Paused {
            get {
                return ResourceManager.GetString("ExpoControl_Rotation_Paused", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Shortcut_Hint {
            get {
                return ResourceManager.GetString("ExpoControl_Shortcut_Hint", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Start {
            get {
                return ResourceManager.GetString("ExpoControl_Start", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Status_Driving_Many {
            get {
                return ResourceManager.GetString("ExpoControl_Status_Driving_Many", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Status_Driving_One {
            get {
                return ResourceManager.GetString("ExpoControl_Status_Driving_One", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Status_Reconnected {
            get {
                return ResourceManager.GetString("ExpoControl_Status_Reconnected", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Status_Unplugged {
            get {
                return ResourceManager.GetString("ExpoControl_Status_Unplugged", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Status_Unplugged_Many {
            get {
                return ResourceManager.GetString("ExpoControl_Status_Unplugged_Many", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Status_Unplugged_One {
            get {
                return ResourceManager.GetString("ExpoControl_Status_Unplugged_One", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Stop {
            get {
                return ResourceManager.GetString("ExpoControl_Stop", Culture) ?? string.Empty;
            }
        }
        
        public static string ExpoControl_Title {
            get {
                return ResourceManager.GetString("ExpoControl_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string FirmwareGateBypass_Active {
            get {
                return ResourceManager.GetString("FirmwareGateBypass_Active", Culture) ?? string.Empty;
            }
        }
        
        public static string FirmwareGateBypass_Inactive {
            get {
                return ResourceManager.GetString("FirmwareGateBypass_Inactive", Culture) ?? string.Empty;
            }
        }
        
        public static string FirmwareGateBypass_Title {
            get {
                return ResourceManager.GetString("FirmwareGateBypass_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string KeepOnTop_Label {
            get {
                return ResourceManager.GetString("KeepOnTop_Label", Culture) ?? string.Empty;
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
        
        public static string RegionEditor_FilterAllTypes {
            get {
                return ResourceManager.GetString("RegionEditor_FilterAllTypes", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleBands_AddBand {
            get {
                return ResourceManager.GetString("RuleBands_AddBand", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleBands_AddEntry {
            get {
                return ResourceManager.GetString("RuleBands_AddEntry", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleBands_Header {
            get {
                return ResourceManager.GetString("RuleBands_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleBands_Multiplier {
            get {
                return ResourceManager.GetString("RuleBands_Multiplier", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleBands_Priority {
            get {
                return ResourceManager.GetString("RuleBands_Priority", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleBands_Property {
            get {
                return ResourceManager.GetString("RuleBands_Property", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleBands_PropertyPlaceholder {
            get {
                return ResourceManager.GetString("RuleBands_PropertyPlaceholder", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleBands_PropertyThreshold {
            get {
                return ResourceManager.GetString("RuleBands_PropertyThreshold", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleBands_RemoveBand {
            get {
                return ResourceManager.GetString("RuleBands_RemoveBand", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleBands_RemoveEntry {
            get {
                return ResourceManager.GetString("RuleBands_RemoveEntry", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleBands_Target {
            get {
                return ResourceManager.GetString("RuleBands_Target", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleBands_Threshold {
            get {
                return ResourceManager.GetString("RuleBands_Threshold", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleBands_ThresholdEnd {
            get {
                return ResourceManager.GetString("RuleBands_ThresholdEnd", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleBands_Value {
            get {
                return ResourceManager.GetString("RuleBands_Value", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleCard_ThresholdEnd {
            get {
                return ResourceManager.GetString("RuleCard_ThresholdEnd", Culture) ?? string.Empty;
            }
        }
        
        public static string ShortcutList_Description {
            get {
                return ResourceManager.GetString("ShortcutList_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string ShortcutList_Title {
            get {
                return ResourceManager.GetString("ShortcutList_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Shortcut_ComponentUpdate {
            get {
                return ResourceManager.GetString("Shortcut_ComponentUpdate", Culture) ?? string.Empty;
            }
        }
        
        public static string Shortcut_DashboardDesigner {
            get {
                return ResourceManager.GetString("Shortcut_DashboardDesigner", Culture) ?? string.Empty;
            }
        }
        
        public static string Shortcut_DashboardPreview {
            get {
                return ResourceManager.GetString("Shortcut_DashboardPreview", Culture) ?? string.Empty;
            }
        }
        
        public static string Shortcut_DesignGallery {
            get {
                return ResourceManager.GetString("Shortcut_DesignGallery", Culture) ?? string.Empty;
            }
        }
        
        public static string Shortcut_DeviceLog {
            get {
                return ResourceManager.GetString("Shortcut_DeviceLog", Culture) ?? string.Empty;
            }
        }
        
        public static string Shortcut_Diagnostics {
            get {
                return ResourceManager.GetString("Shortcut_Diagnostics", Culture) ?? string.Empty;
            }
        }
        
        public static string Shortcut_ExpoControl {
            get {
                return ResourceManager.GetString("Shortcut_ExpoControl", Culture) ?? string.Empty;
            }
        }
        
        public static string Shortcut_FirmwareGateBypass {
            get {
                return ResourceManager.GetString("Shortcut_FirmwareGateBypass", Culture) ?? string.Empty;
            }
        }
        
        public static string Shortcut_LedMapEditor {
            get {
                return ResourceManager.GetString("Shortcut_LedMapEditor", Culture) ?? string.Empty;
            }
        }
        
        public static string Shortcut_LedProfileStudio {
            get {
                return ResourceManager.GetString("Shortcut_LedProfileStudio", Culture) ?? string.Empty;
            }
        }
        
        public static string Shortcut_RegionEditor {
            get {
                return ResourceManager.GetString("Shortcut_RegionEditor", Culture) ?? string.Empty;
            }
        }
        
        public static string Shortcut_ShowShortcutList {
            get {
                return ResourceManager.GetString("Shortcut_ShowShortcutList", Culture) ?? string.Empty;
            }
        }
        
        public static string Shortcuts_GestureFormat {
            get {
                return ResourceManager.GetString("Shortcuts_GestureFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_BackToLive_Content {
            get {
                return ResourceManager.GetString("TelemetryTester_BackToLive_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_BackToLive_ToolTip {
            get {
                return ResourceManager.GetString("TelemetryTester_BackToLive_ToolTip", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_EffectiveDataView_Header {
            get {
                return ResourceManager.GetString("TelemetryTester_EffectiveDataView_Header", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_ImportIbt_Content {
            get {
                return ResourceManager.GetString("TelemetryTester_ImportIbt_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_ImportIbt_DialogFilter {
            get {
                return ResourceManager.GetString("TelemetryTester_ImportIbt_DialogFilter", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_ImportIbt_DialogTitle {
            get {
                return ResourceManager.GetString("TelemetryTester_ImportIbt_DialogTitle", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_ImportIbt_ToolTip {
            get {
                return ResourceManager.GetString("TelemetryTester_ImportIbt_ToolTip", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_Load_Content {
            get {
                return ResourceManager.GetString("TelemetryTester_Load_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_RefreshRecordings_ToolTip {
            get {
                return ResourceManager.GetString("TelemetryTester_RefreshRecordings_ToolTip", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_SavedRecording_Label {
            get {
                return ResourceManager.GetString("TelemetryTester_SavedRecording_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_Series_Label {
            get {
                return ResourceManager.GetString("TelemetryTester_Series_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_Source_Label {
            get {
                return ResourceManager.GetString("TelemetryTester_Source_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_Source_Live {
            get {
                return ResourceManager.GetString("TelemetryTester_Source_Live", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_Source_Playback {
            get {
                return ResourceManager.GetString("TelemetryTester_Source_Playback", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_StartRecording_Content {
            get {
                return ResourceManager.GetString("TelemetryTester_StartRecording_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_StopRecording_Content {
            get {
                return ResourceManager.GetString("TelemetryTester_StopRecording_Content", Culture) ?? string.Empty;
            }
        }
        
        public static string TelemetryTester_Title {
            get {
                return ResourceManager.GetString("TelemetryTester_Title", Culture) ?? string.Empty;
            }
        }
    }
}
