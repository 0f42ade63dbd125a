namespace SimOs.Resources.Strings {
    
    
    /// <summary>
    ///    Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
    /// </summary>
    public static class DeviceFirmwareStrings {
        private static global::System.Resources.ResourceManager resourceManager;
        
        /// <summary>
        ///   Gibt die zwischengespeicherte ResourceManager-Instanz zurück, die von dieser Klasse verwendet wird.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceManager, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.DeviceFirmwareStrings", typeof(DeviceFirmwareStrings).Assembly);
                    resourceManager = temp;
                }
                return resourceManager;
            }
        }
        
        /// <summary>
        ///   Überschreibt die CurrentUICulture-Eigenschaft des aktuellen Threads für alle
        ///   Ressourcenzuordnungen, die diese stark typisierte Ressourcenklasse verwenden.
        /// </summary>
        public static global::System.Globalization.CultureInfo Culture { get; set; }

        public static string AppUpdate_Aborted {
            get {
                return ResourceManager.GetString("AppUpdate_Aborted", Culture) ?? "";
            }
        }

        public static string AppUpdate_DialogTitle {
            get {
                return ResourceManager.GetString("AppUpdate_DialogTitle", Culture) ?? "";
            }
        }

        public static string AppUpdate_Preparing {
            get {
                return ResourceManager.GetString("AppUpdate_Preparing", Culture) ?? "";
            }
        }

        public static string AutoUpdate_AlphaNotice {
            get {
                return ResourceManager.GetString("AutoUpdate_AlphaNotice", Culture) ?? "";
            }
        }

        public static string AutoUpdate_AvailableMessage {
            get {
                return ResourceManager.GetString("AutoUpdate_AvailableMessage", Culture) ?? "";
            }
        }

        public static string AutoUpdate_AvailableTitle {
            get {
                return ResourceManager.GetString("AutoUpdate_AvailableTitle", Culture) ?? "";
            }
        }

        public static string AutoUpdate_CheckButton {
            get {
                return ResourceManager.GetString("AutoUpdate_CheckButton", Culture) ?? "";
            }
        }

        public static string AutoUpdate_Description {
            get {
                return ResourceManager.GetString("AutoUpdate_Description", Culture) ?? "";
            }
        }

        public static string AutoUpdate_Header {
            get {
                return ResourceManager.GetString("AutoUpdate_Header", Culture) ?? "";
            }
        }

        public static string AutoUpdate_UpdateNowButton {
            get {
                return ResourceManager.GetString("AutoUpdate_UpdateNowButton", Culture) ?? "";
            }
        }

        public static string BootloaderEntry_Description {
            get {
                return ResourceManager.GetString("BootloaderEntry_Description", Culture) ?? "";
            }
        }

        public static string BootloaderEntry_Step1 {
            get {
                return ResourceManager.GetString("BootloaderEntry_Step1", Culture) ?? "";
            }
        }

        public static string BootloaderEntry_Step2 {
            get {
                return ResourceManager.GetString("BootloaderEntry_Step2", Culture) ?? "";
            }
        }

        public static string BootloaderEntry_Step3 {
            get {
                return ResourceManager.GetString("BootloaderEntry_Step3", Culture) ?? "";
            }
        }

        public static string BootloaderEntry_Step4 {
            get {
                return ResourceManager.GetString("BootloaderEntry_Step4", Culture) ?? "";
            }
        }

        public static string BootloaderEntry_StepsTitle {
            get {
                return ResourceManager.GetString("BootloaderEntry_StepsTitle", Culture) ?? "";
            }
        }

        public static string Bootloader_Complete {
            get {
                return ResourceManager.GetString("Bootloader_Complete", Culture) ?? "";
            }
        }

        public static string Bootloader_Connecting {
            get {
                return ResourceManager.GetString("Bootloader_Connecting", Culture) ?? "";
            }
        }

        public static string Bootloader_Erase {
            get {
                return ResourceManager.GetString("Bootloader_Erase", Culture) ?? "";
            }
        }

        public static string Bootloader_Erasing {
            get {
                return ResourceManager.GetString("Bootloader_Erasing", Culture) ?? "";
            }
        }

        public static string Bootloader_FlashComplete {
            get {
                return ResourceManager.GetString("Bootloader_FlashComplete", Culture) ?? "";
            }
        }

        public static string Bootloader_Program {
            get {
                return ResourceManager.GetString("Bootloader_Program", Culture) ?? "";
            }
        }

        public static string Bootloader_Programming {
            get {
                return ResourceManager.GetString("Bootloader_Programming", Culture) ?? "";
            }
        }

        public static string Bootloader_Query {
            get {
                return ResourceManager.GetString("Bootloader_Query", Culture) ?? "";
            }
        }

        public static string Bootloader_Reset {
            get {
                return ResourceManager.GetString("Bootloader_Reset", Culture) ?? "";
            }
        }

        public static string Bootloader_Resetting {
            get {
                return ResourceManager.GetString("Bootloader_Resetting", Culture) ?? "";
            }
        }

        public static string ConnectionMode_AppMode {
            get {
                return ResourceManager.GetString("ConnectionMode_AppMode", Culture) ?? "";
            }
        }

        public static string ConnectionMode_Bootloader {
            get {
                return ResourceManager.GetString("ConnectionMode_Bootloader", Culture) ?? "";
            }
        }

        public static string ConnectionMode_Dfu {
            get {
                return ResourceManager.GetString("ConnectionMode_Dfu", Culture) ?? "";
            }
        }

        public static string ConnectionMode_Disconnected {
            get {
                return ResourceManager.GetString("ConnectionMode_Disconnected", Culture) ?? "";
            }
        }

        public static string ConnectionMode_Reconnecting {
            get {
                return ResourceManager.GetString("ConnectionMode_Reconnecting", Culture) ?? "";
            }
        }

        public static string ConnectionMode_Recovery {
            get {
                return ResourceManager.GetString("ConnectionMode_Recovery", Culture) ?? "";
            }
        }

        public static string ConnectionMode_Transitioning {
            get {
                return ResourceManager.GetString("ConnectionMode_Transitioning", Culture) ?? "";
            }
        }

        public static string Connection_FirmwareUpdate {
            get {
                return ResourceManager.GetString("Connection_FirmwareUpdate", Culture) ?? "";
            }
        }

        public static string DfuFlashMode_DownloadLatest {
            get {
                return ResourceManager.GetString("DfuFlashMode_DownloadLatest", Culture) ?? "";
            }
        }

        public static string DfuFlashMode_ManualFlash {
            get {
                return ResourceManager.GetString("DfuFlashMode_ManualFlash", Culture) ?? "";
            }
        }

        public static string DfuFlashMode_VersionRepository {
            get {
                return ResourceManager.GetString("DfuFlashMode_VersionRepository", Culture) ?? "";
            }
        }

        public static string DfuHelp_Message {
            get {
                return ResourceManager.GetString("DfuHelp_Message", Culture) ?? "";
            }
        }

        public static string DfuHelp_Title {
            get {
                return ResourceManager.GetString("DfuHelp_Title", Culture) ?? "";
            }
        }

        public static string DfuStatus_Address {
            get {
                return ResourceManager.GetString("DfuStatus_Address", Culture) ?? "";
            }
        }

        public static string DfuStatus_CheckErased {
            get {
                return ResourceManager.GetString("DfuStatus_CheckErased", Culture) ?? "";
            }
        }

        public static string DfuStatus_Erase {
            get {
                return ResourceManager.GetString("DfuStatus_Erase", Culture) ?? "";
            }
        }

        public static string DfuStatus_File {
            get {
                return ResourceManager.GetString("DfuStatus_File", Culture) ?? "";
            }
        }

        public static string DfuStatus_Firmware {
            get {
                return ResourceManager.GetString("DfuStatus_Firmware", Culture) ?? "";
            }
        }

        public static string DfuStatus_None {
            get {
                return ResourceManager.GetString("DfuStatus_None", Culture) ?? "";
            }
        }

        public static string DfuStatus_NotDone {
            get {
                return ResourceManager.GetString("DfuStatus_NotDone", Culture) ?? "";
            }
        }

        public static string DfuStatus_PowerOnReset {
            get {
                return ResourceManager.GetString("DfuStatus_PowerOnReset", Culture) ?? "";
            }
        }

        public static string DfuStatus_Program {
            get {
                return ResourceManager.GetString("DfuStatus_Program", Culture) ?? "";
            }
        }

        public static string DfuStatus_StalledPacket {
            get {
                return ResourceManager.GetString("DfuStatus_StalledPacket", Culture) ?? "";
            }
        }

        public static string DfuStatus_Target {
            get {
                return ResourceManager.GetString("DfuStatus_Target", Culture) ?? "";
            }
        }

        public static string DfuStatus_Unknown {
            get {
                return ResourceManager.GetString("DfuStatus_Unknown", Culture) ?? "";
            }
        }

        public static string DfuStatus_Usb {
            get {
                return ResourceManager.GetString("DfuStatus_Usb", Culture) ?? "";
            }
        }

        public static string DfuStatus_Verify {
            get {
                return ResourceManager.GetString("DfuStatus_Verify", Culture) ?? "";
            }
        }

        public static string DfuStatus_Write {
            get {
                return ResourceManager.GetString("DfuStatus_Write", Culture) ?? "";
            }
        }

        public static string Disconnected_Title {
            get {
                return ResourceManager.GetString("Disconnected_Title", Culture) ?? "";
            }
        }

        public static string EnterDfu_Button {
            get {
                return ResourceManager.GetString("EnterDfu_Button", Culture) ?? "";
            }
        }

        public static string EnterDfu_Description {
            get {
                return ResourceManager.GetString("EnterDfu_Description", Culture) ?? "";
            }
        }

        public static string EnterDfu_Header {
            get {
                return ResourceManager.GetString("EnterDfu_Header", Culture) ?? "";
            }
        }

        public static string FirmwareCheck_AllUpToDate {
            get {
                return ResourceManager.GetString("FirmwareCheck_AllUpToDate", Culture) ?? "";
            }
        }

        public static string FirmwareCheck_Checking_Format {
            get {
                return ResourceManager.GetString("FirmwareCheck_Checking_Format", Culture) ?? "";
            }
        }

        public static string FirmwareCheck_Failed {
            get {
                return ResourceManager.GetString("FirmwareCheck_Failed", Culture) ?? "";
            }
        }

        public static string FirmwareCheck_NoDevices {
            get {
                return ResourceManager.GetString("FirmwareCheck_NoDevices", Culture) ?? "";
            }
        }

        public static string FirmwareCheck_Scanning {
            get {
                return ResourceManager.GetString("FirmwareCheck_Scanning", Culture) ?? "";
            }
        }

        public static string FirmwareCheck_Title {
            get {
                return ResourceManager.GetString("FirmwareCheck_Title", Culture) ?? "";
            }
        }

        public static string FirmwareCheck_Updated_Format {
            get {
                return ResourceManager.GetString("FirmwareCheck_Updated_Format", Culture) ?? "";
            }
        }

        public static string FirmwareCheck_Updating_Format {
            get {
                return ResourceManager.GetString("FirmwareCheck_Updating_Format", Culture) ?? "";
            }
        }

        public static string FirmwareCheck_WaitingForData_Format {
            get {
                return ResourceManager.GetString("FirmwareCheck_WaitingForData_Format", Culture) ?? "";
            }
        }

        public static string FirmwareDrop_AcceptedMessage {
            get {
                return ResourceManager.GetString("FirmwareDrop_AcceptedMessage", Culture) ?? "";
            }
        }

        public static string FirmwareDrop_AcceptedTitle {
            get {
                return ResourceManager.GetString("FirmwareDrop_AcceptedTitle", Culture) ?? "";
            }
        }

        public static string FirmwareDrop_MultipleFiles {
            get {
                return ResourceManager.GetString("FirmwareDrop_MultipleFiles", Culture) ?? "";
            }
        }

        public static string FirmwareDrop_RejectedTitle {
            get {
                return ResourceManager.GetString("FirmwareDrop_RejectedTitle", Culture) ?? "";
            }
        }

        public static string FirmwareDrop_UpdateRunning {
            get {
                return ResourceManager.GetString("FirmwareDrop_UpdateRunning", Culture) ?? "";
            }
        }

        public static string FirmwareDrop_WrongExtension {
            get {
                return ResourceManager.GetString("FirmwareDrop_WrongExtension", Culture) ?? "";
            }
        }

        public static string FlashFailure_Canceled {
            get {
                return ResourceManager.GetString("FlashFailure_Canceled", Culture) ?? "";
            }
        }

        public static string FlashFailure_CheckUsbConnection {
            get {
                return ResourceManager.GetString("FlashFailure_CheckUsbConnection", Culture) ?? "";
            }
        }

        public static string FlashFailure_DfuAdapterMissing {
            get {
                return ResourceManager.GetString("FlashFailure_DfuAdapterMissing", Culture) ?? "";
            }
        }

        public static string FlashFailure_DfuConnectTimeout_Format {
            get {
                return ResourceManager.GetString("FlashFailure_DfuConnectTimeout_Format", Culture) ?? "";
            }
        }

        public static string FlashFailure_DfuDeviceLeftUpdateMode {
            get {
                return ResourceManager.GetString("FlashFailure_DfuDeviceLeftUpdateMode", Culture) ?? "";
            }
        }

        public static string FlashFailure_DfuDeviceReport_Format {
            get {
                return ResourceManager.GetString("FlashFailure_DfuDeviceReport_Format", Culture) ?? "";
            }
        }

        public static string FlashFailure_DfuNeverAppeared {
            get {
                return ResourceManager.GetString("FlashFailure_DfuNeverAppeared", Culture) ?? "";
            }
        }

        public static string FlashFailure_DfuNeverFound_Format {
            get {
                return ResourceManager.GetString("FlashFailure_DfuNeverFound_Format", Culture) ?? "";
            }
        }

        public static string FlashFailure_DfuNeverSettled_Format {
            get {
                return ResourceManager.GetString("FlashFailure_DfuNeverSettled_Format", Culture) ?? "";
            }
        }

        public static string FlashFailure_DfuNoAnswer {
            get {
                return ResourceManager.GetString("FlashFailure_DfuNoAnswer", Culture) ?? "";
            }
        }

        public static string FlashFailure_DfuNotConnected {
            get {
                return ResourceManager.GetString("FlashFailure_DfuNotConnected", Culture) ?? "";
            }
        }

        public static string FlashFailure_DfuStoppedErasing_Format {
            get {
                return ResourceManager.GetString("FlashFailure_DfuStoppedErasing_Format", Culture) ?? "";
            }
        }

        public static string FlashFailure_DfuStoppedPreparing_Format {
            get {
                return ResourceManager.GetString("FlashFailure_DfuStoppedPreparing_Format", Culture) ?? "";
            }
        }

        public static string FlashFailure_DfuStoppedWritingPercent_Format {
            get {
                return ResourceManager.GetString("FlashFailure_DfuStoppedWritingPercent_Format", Culture) ?? "";
            }
        }

        public static string FlashFailure_DfuStoppedWriting_Format {
            get {
                return ResourceManager.GetString("FlashFailure_DfuStoppedWriting_Format", Culture) ?? "";
            }
        }

        public static string FlashFailure_Download_Format {
            get {
                return ResourceManager.GetString("FlashFailure_Download_Format", Culture) ?? "";
            }
        }

        public static string FlashFailure_FirmwareFileRejected {
            get {
                return ResourceManager.GetString("FlashFailure_FirmwareFileRejected", Culture) ?? "";
            }
        }

        public static string FlashFailure_NoChecksum {
            get {
                return ResourceManager.GetString("FlashFailure_NoChecksum", Culture) ?? "";
            }
        }

        public static string FlashFailure_NoDevice {
            get {
                return ResourceManager.GetString("FlashFailure_NoDevice", Culture) ?? "";
            }
        }

        public static string FlashFailure_NoUpdate {
            get {
                return ResourceManager.GetString("FlashFailure_NoUpdate", Culture) ?? "";
            }
        }

        public static string FlashFailure_StateBeforeUpdate_Firmware {
            get {
                return ResourceManager.GetString("FlashFailure_StateBeforeUpdate_Firmware", Culture) ?? "";
            }
        }

        public static string FlashFailure_StateBeforeUpdate_Format {
            get {
                return ResourceManager.GetString("FlashFailure_StateBeforeUpdate_Format", Culture) ?? "";
            }
        }

        public static string FlashFailure_StillInUpdateMode {
            get {
                return ResourceManager.GetString("FlashFailure_StillInUpdateMode", Culture) ?? "";
            }
        }

        public static string FlashFailure_StillInUpdateMode_Serial_Format {
            get {
                return ResourceManager.GetString("FlashFailure_StillInUpdateMode_Serial_Format", Culture) ?? "";
            }
        }

        public static string FlashFailure_TryAgainOrRecover {
            get {
                return ResourceManager.GetString("FlashFailure_TryAgainOrRecover", Culture) ?? "";
            }
        }

        public static string FlashFailure_VersionMismatch_Format {
            get {
                return ResourceManager.GetString("FlashFailure_VersionMismatch_Format", Culture) ?? "";
            }
        }

        public static string FlashFailure_VersionUnverified {
            get {
                return ResourceManager.GetString("FlashFailure_VersionUnverified", Culture) ?? "";
            }
        }

        public static string FlashFailure_WheelDidNotReturn_Format {
            get {
                return ResourceManager.GetString("FlashFailure_WheelDidNotReturn_Format", Culture) ?? "";
            }
        }

        public static string FlashFailure_WheelReturnedInRecovery {
            get {
                return ResourceManager.GetString("FlashFailure_WheelReturnedInRecovery", Culture) ?? "";
            }
        }

        public static string FlashPanel_BootloaderDescription {
            get {
                return ResourceManager.GetString("FlashPanel_BootloaderDescription", Culture) ?? "";
            }
        }

        public static string FlashPanel_BootloaderHeader {
            get {
                return ResourceManager.GetString("FlashPanel_BootloaderHeader", Culture) ?? "";
            }
        }

        public static string FlashPanel_BrowseButton {
            get {
                return ResourceManager.GetString("FlashPanel_BrowseButton", Culture) ?? "";
            }
        }

        public static string FlashPanel_DfuDescription {
            get {
                return ResourceManager.GetString("FlashPanel_DfuDescription", Culture) ?? "";
            }
        }

        public static string FlashPanel_DfuHeader {
            get {
                return ResourceManager.GetString("FlashPanel_DfuHeader", Culture) ?? "";
            }
        }

        public static string FlashPanel_DownloadLatestHint {
            get {
                return ResourceManager.GetString("FlashPanel_DownloadLatestHint", Culture) ?? "";
            }
        }

        public static string FlashPanel_ExitDfuButton {
            get {
                return ResourceManager.GetString("FlashPanel_ExitDfuButton", Culture) ?? "";
            }
        }

        public static string FlashPanel_FileDialogFilter {
            get {
                return ResourceManager.GetString("FlashPanel_FileDialogFilter", Culture) ?? "";
            }
        }

        public static string FlashPanel_FileDialogTitle {
            get {
                return ResourceManager.GetString("FlashPanel_FileDialogTitle", Culture) ?? "";
            }
        }

        public static string FlashPanel_FlashButton {
            get {
                return ResourceManager.GetString("FlashPanel_FlashButton", Culture) ?? "";
            }
        }

        public static string FlashPanel_ModeLabel {
            get {
                return ResourceManager.GetString("FlashPanel_ModeLabel", Culture) ?? "";
            }
        }

        public static string FlashPanel_NoFileSelected {
            get {
                return ResourceManager.GetString("FlashPanel_NoFileSelected", Culture) ?? "";
            }
        }

        public static string FlashPanel_ResetDeviceButton {
            get {
                return ResourceManager.GetString("FlashPanel_ResetDeviceButton", Culture) ?? "";
            }
        }

        public static string FlashWarning_ReconnectWheel {
            get {
                return ResourceManager.GetString("FlashWarning_ReconnectWheel", Culture) ?? "";
            }
        }

        public static string Flash_NoDfuDevice {
            get {
                return ResourceManager.GetString("Flash_NoDfuDevice", Culture) ?? "";
            }
        }

        public static string Flash_NoDfuDeviceApi {
            get {
                return ResourceManager.GetString("Flash_NoDfuDeviceApi", Culture) ?? "";
            }
        }

        public static string Flash_NoDfuDeviceMitigationFailed_Format {
            get {
                return ResourceManager.GetString("Flash_NoDfuDeviceMitigationFailed_Format", Culture) ?? "";
            }
        }

        public static string Flash_NoDfuDeviceMitigationOff {
            get {
                return ResourceManager.GetString("Flash_NoDfuDeviceMitigationOff", Culture) ?? "";
            }
        }

        public static string LeaveDuringUpdate_LeaveButton {
            get {
                return ResourceManager.GetString("LeaveDuringUpdate_LeaveButton", Culture) ?? "";
            }
        }

        public static string LeaveDuringUpdate_Message {
            get {
                return ResourceManager.GetString("LeaveDuringUpdate_Message", Culture) ?? "";
            }
        }

        public static string LeaveDuringUpdate_StayButton {
            get {
                return ResourceManager.GetString("LeaveDuringUpdate_StayButton", Culture) ?? "";
            }
        }

        public static string LeaveDuringUpdate_Title {
            get {
                return ResourceManager.GetString("LeaveDuringUpdate_Title", Culture) ?? "";
            }
        }

        public static string LegacyFirmware_Message {
            get {
                return ResourceManager.GetString("LegacyFirmware_Message", Culture) ?? "";
            }
        }

        public static string LegacyFirmware_Title {
            get {
                return ResourceManager.GetString("LegacyFirmware_Title", Culture) ?? "";
            }
        }

        public static string LegacyFirmware_UpgradeButton {
            get {
                return ResourceManager.GetString("LegacyFirmware_UpgradeButton", Culture) ?? "";
            }
        }

        public static string LegacyImport_Button {
            get {
                return ResourceManager.GetString("LegacyImport_Button", Culture) ?? "";
            }
        }

        public static string LegacyImport_CancelButton {
            get {
                return ResourceManager.GetString("LegacyImport_CancelButton", Culture) ?? "";
            }
        }

        public static string LegacyImport_Description {
            get {
                return ResourceManager.GetString("LegacyImport_Description", Culture) ?? "";
            }
        }

        public static string LegacyImport_Firmware_Button {
            get {
                return ResourceManager.GetString("LegacyImport_Firmware_Button", Culture) ?? "";
            }
        }

        public static string LegacyImport_Firmware_Message {
            get {
                return ResourceManager.GetString("LegacyImport_Firmware_Message", Culture) ?? "";
            }
        }

        public static string LegacyImport_Found_Button {
            get {
                return ResourceManager.GetString("LegacyImport_Found_Button", Culture) ?? "";
            }
        }

        public static string LegacyImport_Found_NotImported {
            get {
                return ResourceManager.GetString("LegacyImport_Found_NotImported", Culture) ?? "";
            }
        }

        public static string LegacyImport_Found_Title {
            get {
                return ResourceManager.GetString("LegacyImport_Found_Title", Culture) ?? "";
            }
        }

        public static string LegacyImport_Header {
            get {
                return ResourceManager.GetString("LegacyImport_Header", Culture) ?? "";
            }
        }

        public static string LegacyImport_Nothing_Blank {
            get {
                return ResourceManager.GetString("LegacyImport_Nothing_Blank", Culture) ?? "";
            }
        }

        public static string LegacyImport_Nothing_DifferentWheel_Format {
            get {
                return ResourceManager.GetString("LegacyImport_Nothing_DifferentWheel_Format", Culture) ?? "";
            }
        }

        public static string LegacyImport_Nothing_NoRecovery {
            get {
                return ResourceManager.GetString("LegacyImport_Nothing_NoRecovery", Culture) ?? "";
            }
        }

        public static string LegacyImport_Nothing_NotReturned {
            get {
                return ResourceManager.GetString("LegacyImport_Nothing_NotReturned", Culture) ?? "";
            }
        }

        public static string LegacyImport_Nothing_ReadIncomplete {
            get {
                return ResourceManager.GetString("LegacyImport_Nothing_ReadIncomplete", Culture) ?? "";
            }
        }

        public static string LegacyImport_Nothing_Title {
            get {
                return ResourceManager.GetString("LegacyImport_Nothing_Title", Culture) ?? "";
            }
        }

        public static string LegacyImport_Nothing_Unreadable {
            get {
                return ResourceManager.GetString("LegacyImport_Nothing_Unreadable", Culture) ?? "";
            }
        }

        public static string LegacyImport_Restart_Button {
            get {
                return ResourceManager.GetString("LegacyImport_Restart_Button", Culture) ?? "";
            }
        }

        public static string LegacyImport_Restart_Message {
            get {
                return ResourceManager.GetString("LegacyImport_Restart_Message", Culture) ?? "";
            }
        }

        public static string LegacyImport_Row_BitePoint {
            get {
                return ResourceManager.GetString("LegacyImport_Row_BitePoint", Culture) ?? "";
            }
        }

        public static string LegacyImport_Row_ClutchMode {
            get {
                return ResourceManager.GetString("LegacyImport_Row_ClutchMode", Culture) ?? "";
            }
        }

        public static string LegacyImport_Row_EncoderPressTiming {
            get {
                return ResourceManager.GetString("LegacyImport_Row_EncoderPressTiming", Culture) ?? "";
            }
        }

        public static string LegacyImport_Row_EncoderPulseWidth {
            get {
                return ResourceManager.GetString("LegacyImport_Row_EncoderPulseWidth", Culture) ?? "";
            }
        }

        public static string LegacyImport_Row_LedBrightness {
            get {
                return ResourceManager.GetString("LegacyImport_Row_LedBrightness", Culture) ?? "";
            }
        }

        public static string LegacyImport_Row_LeftDeadzones {
            get {
                return ResourceManager.GetString("LegacyImport_Row_LeftDeadzones", Culture) ?? "";
            }
        }

        public static string LegacyImport_Row_MasterClutch {
            get {
                return ResourceManager.GetString("LegacyImport_Row_MasterClutch", Culture) ?? "";
            }
        }

        public static string LegacyImport_Row_RightDeadzones {
            get {
                return ResourceManager.GetString("LegacyImport_Row_RightDeadzones", Culture) ?? "";
            }
        }

        public static string LegacyImport_Row_StartAnimation {
            get {
                return ResourceManager.GetString("LegacyImport_Row_StartAnimation", Culture) ?? "";
            }
        }

        public static string LegacyImport_Status_Cancelled {
            get {
                return ResourceManager.GetString("LegacyImport_Status_Cancelled", Culture) ?? "";
            }
        }

        public static string LegacyImport_Status_Done {
            get {
                return ResourceManager.GetString("LegacyImport_Status_Done", Culture) ?? "";
            }
        }

        public static string LegacyImport_Status_NotSaved_Format {
            get {
                return ResourceManager.GetString("LegacyImport_Status_NotSaved_Format", Culture) ?? "";
            }
        }

        public static string LegacyImport_Status_Reading {
            get {
                return ResourceManager.GetString("LegacyImport_Status_Reading", Culture) ?? "";
            }
        }

        public static string LegacyImport_Status_Restarting {
            get {
                return ResourceManager.GetString("LegacyImport_Status_Restarting", Culture) ?? "";
            }
        }

        public static string LegacyImport_Status_Returning {
            get {
                return ResourceManager.GetString("LegacyImport_Status_Returning", Culture) ?? "";
            }
        }

        public static string LegacyImport_Status_Saving {
            get {
                return ResourceManager.GetString("LegacyImport_Status_Saving", Culture) ?? "";
            }
        }

        public static string LegacyImport_Value_Deadzones_Format {
            get {
                return ResourceManager.GetString("LegacyImport_Value_Deadzones_Format", Culture) ?? "";
            }
        }

        public static string LegacyImport_Value_EncoderOnPush {
            get {
                return ResourceManager.GetString("LegacyImport_Value_EncoderOnPush", Culture) ?? "";
            }
        }

        public static string LegacyImport_Value_EncoderOnRelease_Format {
            get {
                return ResourceManager.GetString("LegacyImport_Value_EncoderOnRelease_Format", Culture) ?? "";
            }
        }

        public static string LegacyImport_Value_Left {
            get {
                return ResourceManager.GetString("LegacyImport_Value_Left", Culture) ?? "";
            }
        }

        public static string LegacyImport_Value_Off {
            get {
                return ResourceManager.GetString("LegacyImport_Value_Off", Culture) ?? "";
            }
        }

        public static string LegacyImport_Value_On {
            get {
                return ResourceManager.GetString("LegacyImport_Value_On", Culture) ?? "";
            }
        }

        public static string LegacyImport_Value_PulseWidth_Format {
            get {
                return ResourceManager.GetString("LegacyImport_Value_PulseWidth_Format", Culture) ?? "";
            }
        }

        public static string LegacyImport_Value_Right {
            get {
                return ResourceManager.GetString("LegacyImport_Value_Right", Culture) ?? "";
            }
        }

        public static string LegacyUpdate_DialogTitle {
            get {
                return ResourceManager.GetString("LegacyUpdate_DialogTitle", Culture) ?? "";
            }
        }

        public static string LegacyUpdate_DownloadAborted {
            get {
                return ResourceManager.GetString("LegacyUpdate_DownloadAborted", Culture) ?? "";
            }
        }

        public static string LegacyUpdate_DownloadComplete {
            get {
                return ResourceManager.GetString("LegacyUpdate_DownloadComplete", Culture) ?? "";
            }
        }

        public static string LegacyUpdate_DownloadFailed {
            get {
                return ResourceManager.GetString("LegacyUpdate_DownloadFailed", Culture) ?? "";
            }
        }

        public static string LegacyUpdate_Downloading {
            get {
                return ResourceManager.GetString("LegacyUpdate_Downloading", Culture) ?? "";
            }
        }

        public static string Mode_NeedsBootloaderEntry {
            get {
                return ResourceManager.GetString("Mode_NeedsBootloaderEntry", Culture) ?? "";
            }
        }

        public static string PositionalMatch_FlashButtonFormat {
            get {
                return ResourceManager.GetString("PositionalMatch_FlashButtonFormat", Culture) ?? "";
            }
        }

        public static string PositionalMatch_MessageFormat {
            get {
                return ResourceManager.GetString("PositionalMatch_MessageFormat", Culture) ?? "";
            }
        }

        public static string PositionalMatch_Title {
            get {
                return ResourceManager.GetString("PositionalMatch_Title", Culture) ?? "";
            }
        }

        public static string Progress_CancelButton {
            get {
                return ResourceManager.GetString("Progress_CancelButton", Culture) ?? "";
            }
        }

        public static string Progress_CheckFailedFormat {
            get {
                return ResourceManager.GetString("Progress_CheckFailedFormat", Culture) ?? "";
            }
        }

        public static string Progress_CheckingForUpdates {
            get {
                return ResourceManager.GetString("Progress_CheckingForUpdates", Culture) ?? "";
            }
        }

        public static string Progress_DeveloperFirmwareSkipped {
            get {
                return ResourceManager.GetString("Progress_DeveloperFirmwareSkipped", Culture) ?? "";
            }
        }

        public static string Progress_DismissButton {
            get {
                return ResourceManager.GetString("Progress_DismissButton", Culture) ?? "";
            }
        }

        public static string Progress_EnterBootloaderFailed {
            get {
                return ResourceManager.GetString("Progress_EnterBootloaderFailed", Culture) ?? "";
            }
        }

        public static string Progress_FirmwareFileMissing {
            get {
                return ResourceManager.GetString("Progress_FirmwareFileMissing", Culture) ?? "";
            }
        }

        public static string Progress_FlashCompleteRebooting {
            get {
                return ResourceManager.GetString("Progress_FlashCompleteRebooting", Culture) ?? "";
            }
        }

        public static string Progress_FlashFailedFormat {
            get {
                return ResourceManager.GetString("Progress_FlashFailedFormat", Culture) ?? "";
            }
        }

        public static string Progress_Flashing {
            get {
                return ResourceManager.GetString("Progress_Flashing", Culture) ?? "";
            }
        }

        public static string Progress_NoFirmwareFileSelected {
            get {
                return ResourceManager.GetString("Progress_NoFirmwareFileSelected", Culture) ?? "";
            }
        }

        public static string Progress_NoUpdatesAvailable {
            get {
                return ResourceManager.GetString("Progress_NoUpdatesAvailable", Culture) ?? "";
            }
        }

        public static string Progress_NotInDfuMode {
            get {
                return ResourceManager.GetString("Progress_NotInDfuMode", Culture) ?? "";
            }
        }

        public static string Progress_PreparingFirmware {
            get {
                return ResourceManager.GetString("Progress_PreparingFirmware", Culture) ?? "";
            }
        }

        public static string Progress_QueryingFirmwareVersion {
            get {
                return ResourceManager.GetString("Progress_QueryingFirmwareVersion", Culture) ?? "";
            }
        }

        public static string Progress_RecoveryProfileFailed {
            get {
                return ResourceManager.GetString("Progress_RecoveryProfileFailed", Culture) ?? "";
            }
        }

        public static string Progress_UpdateAvailable {
            get {
                return ResourceManager.GetString("Progress_UpdateAvailable", Culture) ?? "";
            }
        }

        public static string Progress_UpdateCancelled {
            get {
                return ResourceManager.GetString("Progress_UpdateCancelled", Culture) ?? "";
            }
        }

        public static string RebootIntoRecovery_Button {
            get {
                return ResourceManager.GetString("RebootIntoRecovery_Button", Culture) ?? "";
            }
        }

        public static string RebootIntoRecovery_CameBackNormally {
            get {
                return ResourceManager.GetString("RebootIntoRecovery_CameBackNormally", Culture) ?? "";
            }
        }

        public static string RebootIntoRecovery_CancelButton {
            get {
                return ResourceManager.GetString("RebootIntoRecovery_CancelButton", Culture) ?? "";
            }
        }

        public static string RebootIntoRecovery_Cancelled {
            get {
                return ResourceManager.GetString("RebootIntoRecovery_Cancelled", Culture) ?? "";
            }
        }

        public static string RebootIntoRecovery_ConfirmButton {
            get {
                return ResourceManager.GetString("RebootIntoRecovery_ConfirmButton", Culture) ?? "";
            }
        }

        public static string RebootIntoRecovery_ConfirmMessage {
            get {
                return ResourceManager.GetString("RebootIntoRecovery_ConfirmMessage", Culture) ?? "";
            }
        }

        public static string RebootIntoRecovery_ConfirmTitle {
            get {
                return ResourceManager.GetString("RebootIntoRecovery_ConfirmTitle", Culture) ?? "";
            }
        }

        public static string RebootIntoRecovery_Description {
            get {
                return ResourceManager.GetString("RebootIntoRecovery_Description", Culture) ?? "";
            }
        }

        public static string RebootIntoRecovery_Entered {
            get {
                return ResourceManager.GetString("RebootIntoRecovery_Entered", Culture) ?? "";
            }
        }

        public static string RebootIntoRecovery_Header {
            get {
                return ResourceManager.GetString("RebootIntoRecovery_Header", Culture) ?? "";
            }
        }

        public static string RebootIntoRecovery_Progress {
            get {
                return ResourceManager.GetString("RebootIntoRecovery_Progress", Culture) ?? "";
            }
        }

        public static string RebootIntoRecovery_Rejected {
            get {
                return ResourceManager.GetString("RebootIntoRecovery_Rejected", Culture) ?? "";
            }
        }

        public static string RebootIntoRecovery_TimedOut {
            get {
                return ResourceManager.GetString("RebootIntoRecovery_TimedOut", Culture) ?? "";
            }
        }

        public static string RebootIntoRecovery_UnexpectedMode {
            get {
                return ResourceManager.GetString("RebootIntoRecovery_UnexpectedMode", Culture) ?? "";
            }
        }

        public static string Recovery_Description {
            get {
                return ResourceManager.GetString("Recovery_Description", Culture) ?? "";
            }
        }

        public static string Recovery_Detail_BuildLabel {
            get {
                return ResourceManager.GetString("Recovery_Detail_BuildLabel", Culture) ?? "";
            }
        }

        public static string Recovery_Detail_FailedBootsLabel {
            get {
                return ResourceManager.GetString("Recovery_Detail_FailedBootsLabel", Culture) ?? "";
            }
        }

        public static string Recovery_Detail_FirmwareLabel {
            get {
                return ResourceManager.GetString("Recovery_Detail_FirmwareLabel", Culture) ?? "";
            }
        }

        public static string Recovery_Detail_NotReported {
            get {
                return ResourceManager.GetString("Recovery_Detail_NotReported", Culture) ?? "";
            }
        }

        public static string Recovery_Detail_ReasonLabel {
            get {
                return ResourceManager.GetString("Recovery_Detail_ReasonLabel", Culture) ?? "";
            }
        }

        public static string Recovery_Detail_ResetReasonLabel {
            get {
                return ResourceManager.GetString("Recovery_Detail_ResetReasonLabel", Culture) ?? "";
            }
        }

        public static string Recovery_EnterBootloaderButton {
            get {
                return ResourceManager.GetString("Recovery_EnterBootloaderButton", Culture) ?? "";
            }
        }

        public static string Recovery_Header {
            get {
                return ResourceManager.GetString("Recovery_Header", Culture) ?? "";
            }
        }

        public static string Recovery_Profile_ApplyButton {
            get {
                return ResourceManager.GetString("Recovery_Profile_ApplyButton", Culture) ?? "";
            }
        }

        public static string Recovery_Profile_Description {
            get {
                return ResourceManager.GetString("Recovery_Profile_Description", Culture) ?? "";
            }
        }

        public static string Recovery_Profile_Label {
            get {
                return ResourceManager.GetString("Recovery_Profile_Label", Culture) ?? "";
            }
        }

        public static string Recovery_Reason_FailedBootLimit {
            get {
                return ResourceManager.GetString("Recovery_Reason_FailedBootLimit", Culture) ?? "";
            }
        }

        public static string Recovery_Reason_InvalidProfileRecord {
            get {
                return ResourceManager.GetString("Recovery_Reason_InvalidProfileRecord", Culture) ?? "";
            }
        }

        public static string Recovery_Reason_NoModelSet {
            get {
                return ResourceManager.GetString("Recovery_Reason_NoModelSet", Culture) ?? "";
            }
        }

        public static string Recovery_Reason_SelectedProfile {
            get {
                return ResourceManager.GetString("Recovery_Reason_SelectedProfile", Culture) ?? "";
            }
        }

        public static string Recovery_Reason_UnsupportedProfile {
            get {
                return ResourceManager.GetString("Recovery_Reason_UnsupportedProfile", Culture) ?? "";
            }
        }

        public static string Recovery_ResetReason_Fault {
            get {
                return ResourceManager.GetString("Recovery_ResetReason_Fault", Culture) ?? "";
            }
        }

        public static string Recovery_ResetReason_PowerOn {
            get {
                return ResourceManager.GetString("Recovery_ResetReason_PowerOn", Culture) ?? "";
            }
        }

        public static string Recovery_ResetReason_Software {
            get {
                return ResourceManager.GetString("Recovery_ResetReason_Software", Culture) ?? "";
            }
        }

        public static string Recovery_ResetReason_Unknown {
            get {
                return ResourceManager.GetString("Recovery_ResetReason_Unknown", Culture) ?? "";
            }
        }

        public static string Recovery_ResetReason_Watchdog {
            get {
                return ResourceManager.GetString("Recovery_ResetReason_Watchdog", Culture) ?? "";
            }
        }

        public static string TaskOperation_BootloaderSuccessMessage {
            get {
                return ResourceManager.GetString("TaskOperation_BootloaderSuccessMessage", Culture) ?? "";
            }
        }

        public static string TaskOperation_BootloaderTitle {
            get {
                return ResourceManager.GetString("TaskOperation_BootloaderTitle", Culture) ?? "";
            }
        }

        public static string TaskOperation_BootloaderWelcomeMessage {
            get {
                return ResourceManager.GetString("TaskOperation_BootloaderWelcomeMessage", Culture) ?? "";
            }
        }

        public static string TaskOperation_CheckLatestDescription {
            get {
                return ResourceManager.GetString("TaskOperation_CheckLatestDescription", Culture) ?? "";
            }
        }

        public static string TaskOperation_CheckLatestLegacyDescription {
            get {
                return ResourceManager.GetString("TaskOperation_CheckLatestLegacyDescription", Culture) ?? "";
            }
        }

        public static string TaskOperation_CheckLatestTitle {
            get {
                return ResourceManager.GetString("TaskOperation_CheckLatestTitle", Culture) ?? "";
            }
        }

        public static string TaskOperation_DfuSuccessMessage {
            get {
                return ResourceManager.GetString("TaskOperation_DfuSuccessMessage", Culture) ?? "";
            }
        }

        public static string TaskOperation_DfuTitle {
            get {
                return ResourceManager.GetString("TaskOperation_DfuTitle", Culture) ?? "";
            }
        }

        public static string TaskOperation_DfuWelcomeMessage {
            get {
                return ResourceManager.GetString("TaskOperation_DfuWelcomeMessage", Culture) ?? "";
            }
        }

        public static string TaskOperation_DoNotDisconnectMessage {
            get {
                return ResourceManager.GetString("TaskOperation_DoNotDisconnectMessage", Culture) ?? "";
            }
        }

        public static string TaskOperation_DoNotDisconnectTitle {
            get {
                return ResourceManager.GetString("TaskOperation_DoNotDisconnectTitle", Culture) ?? "";
            }
        }

        public static string TaskOperation_ErrorMessage {
            get {
                return ResourceManager.GetString("TaskOperation_ErrorMessage", Culture) ?? "";
            }
        }

        public static string TaskOperation_ErrorTitle {
            get {
                return ResourceManager.GetString("TaskOperation_ErrorTitle", Culture) ?? "";
            }
        }

        public static string TaskOperation_FlashStepDescription {
            get {
                return ResourceManager.GetString("TaskOperation_FlashStepDescription", Culture) ?? "";
            }
        }

        public static string TaskOperation_FlashStepLegacyDescription {
            get {
                return ResourceManager.GetString("TaskOperation_FlashStepLegacyDescription", Culture) ?? "";
            }
        }

        public static string TaskOperation_FlashStepTitle {
            get {
                return ResourceManager.GetString("TaskOperation_FlashStepTitle", Culture) ?? "";
            }
        }

        public static string TaskOperation_InvalidFileFormatError {
            get {
                return ResourceManager.GetString("TaskOperation_InvalidFileFormatError", Culture) ?? "";
            }
        }

        public static string TaskOperation_NoDownloadInfoError {
            get {
                return ResourceManager.GetString("TaskOperation_NoDownloadInfoError", Culture) ?? "";
            }
        }

        public static string TaskOperation_NoFirmwareFileError {
            get {
                return ResourceManager.GetString("TaskOperation_NoFirmwareFileError", Culture) ?? "";
            }
        }

        public static string TaskOperation_SuccessTitle {
            get {
                return ResourceManager.GetString("TaskOperation_SuccessTitle", Culture) ?? "";
            }
        }

        public static string TaskOperation_WaitForWheelStepDescription {
            get {
                return ResourceManager.GetString("TaskOperation_WaitForWheelStepDescription", Culture) ?? "";
            }
        }

        public static string TaskOperation_WaitForWheelStepTitle {
            get {
                return ResourceManager.GetString("TaskOperation_WaitForWheelStepTitle", Culture) ?? "";
            }
        }

        public static string TaskOperation_WheelFirmwareVersion_Format {
            get {
                return ResourceManager.GetString("TaskOperation_WheelFirmwareVersion_Format", Culture) ?? "";
            }
        }

        public static string Update_CanceledMessage {
            get {
                return ResourceManager.GetString("Update_CanceledMessage", Culture) ?? "";
            }
        }

        public static string Update_CanceledTitle {
            get {
                return ResourceManager.GetString("Update_CanceledTitle", Culture) ?? "";
            }
        }

        public static string Update_ChecksumMismatch {
            get {
                return ResourceManager.GetString("Update_ChecksumMismatch", Culture) ?? "";
            }
        }

        public static string Update_Complete {
            get {
                return ResourceManager.GetString("Update_Complete", Culture) ?? "";
            }
        }

        public static string Update_ConnectingToDfu {
            get {
                return ResourceManager.GetString("Update_ConnectingToDfu", Culture) ?? "";
            }
        }

        public static string Update_DialogTitle {
            get {
                return ResourceManager.GetString("Update_DialogTitle", Culture) ?? "";
            }
        }

        public static string Update_DownloadError {
            get {
                return ResourceManager.GetString("Update_DownloadError", Culture) ?? "";
            }
        }

        public static string Update_DownloadFailed {
            get {
                return ResourceManager.GetString("Update_DownloadFailed", Culture) ?? "";
            }
        }

        public static string Update_Downloading {
            get {
                return ResourceManager.GetString("Update_Downloading", Culture) ?? "";
            }
        }

        public static string Update_Failed {
            get {
                return ResourceManager.GetString("Update_Failed", Culture) ?? "";
            }
        }

        public static string Update_FailedCouldNotConnectToDfu {
            get {
                return ResourceManager.GetString("Update_FailedCouldNotConnectToDfu", Culture) ?? "";
            }
        }

        public static string Update_FailedDeviceDidNotConnect {
            get {
                return ResourceManager.GetString("Update_FailedDeviceDidNotConnect", Culture) ?? "";
            }
        }

        public static string Update_FailedDfuNeverAppeared {
            get {
                return ResourceManager.GetString("Update_FailedDfuNeverAppeared", Culture) ?? "";
            }
        }

        public static string Update_FailedNotRunningNewFirmware {
            get {
                return ResourceManager.GetString("Update_FailedNotRunningNewFirmware", Culture) ?? "";
            }
        }

        public static string Update_FailedVersionUnverified {
            get {
                return ResourceManager.GetString("Update_FailedVersionUnverified", Culture) ?? "";
            }
        }

        public static string Update_FailedWheelInRecovery {
            get {
                return ResourceManager.GetString("Update_FailedWheelInRecovery", Culture) ?? "";
            }
        }

        public static string Update_Initializing {
            get {
                return ResourceManager.GetString("Update_Initializing", Culture) ?? "";
            }
        }

        public static string Update_NoChecksumPublished {
            get {
                return ResourceManager.GetString("Update_NoChecksumPublished", Culture) ?? "";
            }
        }

        public static string Update_PreparingDevice {
            get {
                return ResourceManager.GetString("Update_PreparingDevice", Culture) ?? "";
            }
        }

        public static string Update_PreparingUpdate {
            get {
                return ResourceManager.GetString("Update_PreparingUpdate", Culture) ?? "";
            }
        }

        public static string Update_RegisteringHooks {
            get {
                return ResourceManager.GetString("Update_RegisteringHooks", Culture) ?? "";
            }
        }

        public static string Update_RequestDfu {
            get {
                return ResourceManager.GetString("Update_RequestDfu", Culture) ?? "";
            }
        }

        public static string Update_RequestWrite {
            get {
                return ResourceManager.GetString("Update_RequestWrite", Culture) ?? "";
            }
        }

        public static string Update_UpdatingDevice {
            get {
                return ResourceManager.GetString("Update_UpdatingDevice", Culture) ?? "";
            }
        }

        public static string Update_VerifyFirmware {
            get {
                return ResourceManager.GetString("Update_VerifyFirmware", Culture) ?? "";
            }
        }

        public static string Update_WaitForDfu {
            get {
                return ResourceManager.GetString("Update_WaitForDfu", Culture) ?? "";
            }
        }

        public static string Update_WaitingForRestart {
            get {
                return ResourceManager.GetString("Update_WaitingForRestart", Culture) ?? "";
            }
        }

        public static string Update_WriteMemory {
            get {
                return ResourceManager.GetString("Update_WriteMemory", Culture) ?? "";
            }
        }

        public static string VersionInfo_ConnectionModeLabel {
            get {
                return ResourceManager.GetString("VersionInfo_ConnectionModeLabel", Culture) ?? "";
            }
        }

        public static string VersionInfo_CurrentLabel {
            get {
                return ResourceManager.GetString("VersionInfo_CurrentLabel", Culture) ?? "";
            }
        }

        public static string VersionInfo_Header {
            get {
                return ResourceManager.GetString("VersionInfo_Header", Culture) ?? "";
            }
        }

        public static string VersionInfo_LatestLabel {
            get {
                return ResourceManager.GetString("VersionInfo_LatestLabel", Culture) ?? "";
            }
        }

        public static string VersionPicker_DownloadStepDescription {
            get {
                return ResourceManager.GetString("VersionPicker_DownloadStepDescription", Culture) ?? "";
            }
        }

        public static string VersionPicker_DownloadStepTitle {
            get {
                return ResourceManager.GetString("VersionPicker_DownloadStepTitle", Culture) ?? "";
            }
        }

        public static string VersionPicker_FlashButton {
            get {
                return ResourceManager.GetString("VersionPicker_FlashButton", Culture) ?? "";
            }
        }

        public static string VersionPicker_Label {
            get {
                return ResourceManager.GetString("VersionPicker_Label", Culture) ?? "";
            }
        }

        public static string VersionPicker_OlderFlashButtonFormat {
            get {
                return ResourceManager.GetString("VersionPicker_OlderFlashButtonFormat", Culture) ?? "";
            }
        }

        public static string VersionPicker_OlderMessageFormat {
            get {
                return ResourceManager.GetString("VersionPicker_OlderMessageFormat", Culture) ?? "";
            }
        }

        public static string VersionPicker_OlderTitle {
            get {
                return ResourceManager.GetString("VersionPicker_OlderTitle", Culture) ?? "";
            }
        }

        public static string VersionPicker_Unavailable {
            get {
                return ResourceManager.GetString("VersionPicker_Unavailable", Culture) ?? "";
            }
        }

        public static string Version_NotChecked {
            get {
                return ResourceManager.GetString("Version_NotChecked", Culture) ?? "";
            }
        }

        public static string Version_RecoveryMode_Format {
            get {
                return ResourceManager.GetString("Version_RecoveryMode_Format", Culture) ?? "";
            }
        }

        public static string Version_Unknown {
            get {
                return ResourceManager.GetString("Version_Unknown", Culture) ?? "";
            }
        }

        public static string Version_UnknownBootloaderMode {
            get {
                return ResourceManager.GetString("Version_UnknownBootloaderMode", Culture) ?? "";
            }
        }

        public static string Version_UnknownDfuMode {
            get {
                return ResourceManager.GetString("Version_UnknownDfuMode", Culture) ?? "";
            }
        }

        public static string Version_UnknownRecoveryMode {
            get {
                return ResourceManager.GetString("Version_UnknownRecoveryMode", Culture) ?? "";
            }
        }

        public static string Version_UpToDateFormat {
            get {
                return ResourceManager.GetString("Version_UpToDateFormat", Culture) ?? "";
            }
        }
    }
}
