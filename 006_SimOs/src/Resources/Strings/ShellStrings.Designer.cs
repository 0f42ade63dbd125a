namespace SimOs.Resources.Strings;

/// <summary>
/// Strongly-typed access to shell strings. Strings live in
/// ShellStrings.resx (resource id SimOs.Resources.Strings.ShellStrings).
/// </summary>
public static class ShellStrings
{
    private static global::System.Resources.ResourceManager? resourceManager;

    public static global::System.Resources.ResourceManager ResourceManager
    {
        get
        {
            return resourceManager ??= new global::System.Resources.ResourceManager(
                "SimOs.Resources.Strings.ShellStrings",
                typeof(ShellStrings).Assembly);
        }
    }

    /// <summary>
    /// CurrentUICulture when null.
    /// </summary>
    public static global::System.Globalization.CultureInfo? Culture { get; set; }

    /// <summary>Keep-running button on the close-to-tray dialog.</summary>
    public static string Dialog_CloseToTray_KeepRunning
    {
        get { return ResourceManager.GetString("Dialog_CloseToTray_KeepRunning", Culture) ?? string.Empty; }
    }

    /// <summary>Body of the close-to-tray dialog.</summary>
    public static string Dialog_CloseToTray_Message
    {
        get { return ResourceManager.GetString("Dialog_CloseToTray_Message", Culture) ?? string.Empty; }
    }

    /// <summary>Checkbox that remembers the choice on the close-to-tray dialog.</summary>
    public static string Dialog_CloseToTray_RememberChoice
    {
        get { return ResourceManager.GetString("Dialog_CloseToTray_RememberChoice", Culture) ?? string.Empty; }
    }

    /// <summary>Title of the close-to-tray dialog.</summary>
    public static string Dialog_CloseToTray_Title
    {
        get { return ResourceManager.GetString("Dialog_CloseToTray_Title", Culture) ?? string.Empty; }
    }

    /// <summary>Status text of the shutdown dialog.</summary>
    public static string Dialog_Shutdown_Status
    {
        get { return ResourceManager.GetString("Dialog_Shutdown_Status", Culture) ?? string.Empty; }
    }

    /// <summary>Title of the shutdown dialog.</summary>
    public static string Dialog_Shutdown_Title
    {
        get { return ResourceManager.GetString("Dialog_Shutdown_Title", Culture) ?? string.Empty; }
    }

    /// <summary>Message of the update dialog.</summary>
    public static string Dialog_Update_Message
    {
        get { return ResourceManager.GetString("Dialog_Update_Message", Culture) ?? string.Empty; }
    }

    /// <summary>Home navigation entry.</summary>
    public static string Nav_Home
    {
        get { return ResourceManager.GetString("Nav_Home", Culture) ?? string.Empty; }
    }

    public static string Sidebar_DoubleTag
    {
        get { return ResourceManager.GetString("Sidebar_DoubleTag", Culture) ?? string.Empty; }
    }

    /// <summary>Current value line when Automatic picks up a running game.</summary>
    public static string Sidebar_TelemetrySource_AutoGame_Format
    {
        get { return ResourceManager.GetString("Sidebar_TelemetrySource_AutoGame_Format", Culture) ?? string.Empty; }
    }

    /// <summary>Label of the automatic option in the telemetry source picker.</summary>
    public static string Sidebar_TelemetrySource_Auto_Label
    {
        get { return ResourceManager.GetString("Sidebar_TelemetrySource_Auto_Label", Culture) ?? string.Empty; }
    }

    /// <summary>Current value when Automatic is chosen but no game is running.</summary>
    public static string Sidebar_TelemetrySource_Auto_NoGame
    {
        get { return ResourceManager.GetString("Sidebar_TelemetrySource_Auto_NoGame", Culture) ?? string.Empty; }
    }

    /// <summary>Short value shown on the selector for Automatic.</summary>
    public static string Sidebar_TelemetrySource_Auto_Short
    {
        get { return ResourceManager.GetString("Sidebar_TelemetrySource_Auto_Short", Culture) ?? string.Empty; }
    }

    /// <summary>Current value line when no telemetry source is selected.</summary>
    public static string Sidebar_TelemetrySource_None_Detail
    {
        get { return ResourceManager.GetString("Sidebar_TelemetrySource_None_Detail", Culture) ?? string.Empty; }
    }

    /// <summary>Label of the None option in the telemetry source picker.</summary>
    public static string Sidebar_TelemetrySource_None_Label
    {
        get { return ResourceManager.GetString("Sidebar_TelemetrySource_None_Label", Culture) ?? string.Empty; }
    }

    /// <summary>Short value shown on the selector when no source is selected.</summary>
    public static string Sidebar_TelemetrySource_None_Short
    {
        get { return ResourceManager.GetString("Sidebar_TelemetrySource_None_Short", Culture) ?? string.Empty; }
    }

    /// <summary>Current value line when telemetry is off.</summary>
    public static string Sidebar_TelemetrySource_Off_Detail
    {
        get { return ResourceManager.GetString("Sidebar_TelemetrySource_Off_Detail", Culture) ?? string.Empty; }
    }

    /// <summary>Label of the Off option in the telemetry source picker.</summary>
    public static string Sidebar_TelemetrySource_Off_Label
    {
        get { return ResourceManager.GetString("Sidebar_TelemetrySource_Off_Label", Culture) ?? string.Empty; }
    }

    /// <summary>Short value shown on the selector when the telemetry feature is off.</summary>
    public static string Sidebar_TelemetrySource_Off_Short
    {
        get { return ResourceManager.GetString("Sidebar_TelemetrySource_Off_Short", Culture) ?? string.Empty; }
    }

    /// <summary>Automation name of the sidebar selector's flyout.</summary>
    public static string Sidebar_TelemetrySource_Picker_AutomationName
    {
        get { return ResourceManager.GetString("Sidebar_TelemetrySource_Picker_AutomationName", Culture) ?? string.Empty; }
    }

    /// <summary>Turn-on action in the telemetry source picker.</summary>
    public static string Sidebar_TelemetrySource_Picker_TurnOn
    {
        get { return ResourceManager.GetString("Sidebar_TelemetrySource_Picker_TurnOn", Culture) ?? string.Empty; }
    }

    /// <summary>Value when the connector is connected.</summary>
    public static string Sidebar_TelemetrySource_Status_Connected
    {
        get { return ResourceManager.GetString("Sidebar_TelemetrySource_Status_Connected", Culture) ?? string.Empty; }
    }

    /// <summary>Value when the connector reports an error.</summary>
    public static string Sidebar_TelemetrySource_Status_Error
    {
        get { return ResourceManager.GetString("Sidebar_TelemetrySource_Status_Error", Culture) ?? string.Empty; }
    }

    /// <summary>Value when the connector is waiting.</summary>
    public static string Sidebar_TelemetrySource_Status_Waiting
    {
        get { return ResourceManager.GetString("Sidebar_TelemetrySource_Status_Waiting", Culture) ?? string.Empty; }
    }

    /// <summary>Fallback build type shown in the splash.</summary>
    public static string Splash_BuildTypeFallback
    {
        get { return ResourceManager.GetString("Splash_BuildTypeFallback", Culture) ?? string.Empty; }
    }

    /// <summary>Fallback version shown in the splash.</summary>
    public static string Splash_VersionFallback
    {
        get { return ResourceManager.GetString("Splash_VersionFallback", Culture) ?? string.Empty; }
    }

    /// <summary>Splash version line format.</summary>
    public static string Splash_VersionFormat
    {
        get { return ResourceManager.GetString("Splash_VersionFormat", Culture) ?? string.Empty; }
    }

    /// <summary>Help and Support navigation entry.</summary>
    public static string Nav_HelpAndSupport
    {
        get { return ResourceManager.GetString("Nav_HelpAndSupport", Culture) ?? string.Empty; }
    }

    /// <summary>Title bar Help and Support entry: online support center.</summary>
    public static string TitleBarHelp_HelpCenter
    {
        get { return ResourceManager.GetString("TitleBarHelp_HelpCenter", Culture) ?? string.Empty; }
    }

    /// <summary>Title bar Help and Support entry: official support website.</summary>
    public static string TitleBarHelp_SupportWebsite
    {
        get { return ResourceManager.GetString("TitleBarHelp_SupportWebsite", Culture) ?? string.Empty; }
    }

    /// <summary>Toggle button that expands or collapses the sidebar navigation rail.</summary>
    public static string Nav_ToggleRail
    {
        get { return ResourceManager.GetString("Nav_ToggleRail", Culture) ?? string.Empty; }
    }

    /// <summary>Account navigation entry.</summary>
    public static string Nav_Account
    {
        get { return ResourceManager.GetString("Nav_Account", Culture) ?? string.Empty; }
    }

    /// <summary>Developer navigation entry.</summary>
    public static string Nav_Developer
    {
        get { return ResourceManager.GetString("Nav_Developer", Culture) ?? string.Empty; }
    }

    /// <summary>Shown when a device firmware update is available.</summary>
    public static string Nav_DeviceFirmwareUpdateAvailable
    {
        get { return ResourceManager.GetString("Nav_DeviceFirmwareUpdateAvailable", Culture) ?? string.Empty; }
    }

    /// <summary>About navigation entry.</summary>
    public static string Nav_About
    {
        get { return ResourceManager.GetString("Nav_About", Culture) ?? string.Empty; }
    }

    /// <summary>Library navigation entry.</summary>
    public static string Nav_Library
    {
        get { return ResourceManager.GetString("Nav_Library", Culture) ?? string.Empty; }
    }

    /// <summary>Shown when no devices are connected.</summary>
    public static string Nav_NoDevices
    {
        get { return ResourceManager.GetString("Nav_NoDevices", Culture) ?? string.Empty; }
    }

    /// <summary>Settings navigation entry.</summary>
    public static string Nav_Settings
    {
        get { return ResourceManager.GetString("Nav_Settings", Culture) ?? string.Empty; }
    }

    /// <summary>Shown when updates are available.</summary>
    public static string Nav_UpdatesAvailable
    {
        get { return ResourceManager.GetString("Nav_UpdatesAvailable", Culture) ?? string.Empty; }
    }

    /// <summary>Message of the UltraLink disarm notice.</summary>
    public static string Notice_UltralinkDisarm_Message
    {
        get { return ResourceManager.GetString("Notice_UltralinkDisarm_Message", Culture) ?? string.Empty; }
    }

    /// <summary>Restart message of the UltraLink disarm notice.</summary>
    public static string Notice_UltralinkDisarm_RestartMessage
    {
        get { return ResourceManager.GetString("Notice_UltralinkDisarm_RestartMessage", Culture) ?? string.Empty; }
    }

    /// <summary>Restart title of the UltraLink disarm notice.</summary>
    public static string Notice_UltralinkDisarm_RestartTitle
    {
        get { return ResourceManager.GetString("Notice_UltralinkDisarm_RestartTitle", Culture) ?? string.Empty; }
    }

    /// <summary>Title of the UltraLink disarm notice.</summary>
    public static string Notice_UltralinkDisarm_Title
    {
        get { return ResourceManager.GetString("Notice_UltralinkDisarm_Title", Culture) ?? string.Empty; }
    }

    /// <summary>Message shown when an online feature is refused.</summary>
    public static string OnlineFeature_Refused_Message
    {
        get { return ResourceManager.GetString("OnlineFeature_Refused_Message", Culture) ?? string.Empty; }
    }

    /// <summary>Title shown when an online feature is refused.</summary>
    public static string OnlineFeature_Refused_Title
    {
        get { return ResourceManager.GetString("OnlineFeature_Refused_Title", Culture) ?? string.Empty; }
    }

    /// <summary>Tooltip of the title bar pre-release chip.</summary>
    public static string PreReleaseBadge_Tooltip
    {
        get { return ResourceManager.GetString("PreReleaseBadge_Tooltip", Culture) ?? string.Empty; }
    }

    /// <summary>Export action of the recovery notice.</summary>
    public static string RecoveryNotice_ExportAction
    {
        get { return ResourceManager.GetString("RecoveryNotice_ExportAction", Culture) ?? string.Empty; }
    }

    /// <summary>Export failure title.</summary>
    public static string RecoveryNotice_ExportFailed_Title
    {
        get { return ResourceManager.GetString("RecoveryNotice_ExportFailed_Title", Culture) ?? string.Empty; }
    }

    /// <summary>Export success message format.</summary>
    public static string RecoveryNotice_Exported_Message_Format
    {
        get { return ResourceManager.GetString("RecoveryNotice_Exported_Message_Format", Culture) ?? string.Empty; }
    }

    /// <summary>Export success title.</summary>
    public static string RecoveryNotice_Exported_Title
    {
        get { return ResourceManager.GetString("RecoveryNotice_Exported_Title", Culture) ?? string.Empty; }
    }

    /// <summary>Message format of the recovery notice.</summary>
    public static string RecoveryNotice_Message_Format
    {
        get { return ResourceManager.GetString("RecoveryNotice_Message_Format", Culture) ?? string.Empty; }
    }

    /// <summary>Recovery notice title.</summary>
    public static string RecoveryNotice_Title
    {
        get { return ResourceManager.GetString("RecoveryNotice_Title", Culture) ?? string.Empty; }
    }

    /// <summary>Safe-mode activation notice format for the Dashboard.</summary>
    public static string SafeMode_Activation_DashboardFormat
    {
        get { return ResourceManager.GetString("SafeMode_Activation_DashboardFormat", Culture) ?? string.Empty; }
    }

    /// <summary>Safe-mode activation notice format for the LED profile.</summary>
    public static string SafeMode_Activation_LedProfileFormat
    {
        get { return ResourceManager.GetString("SafeMode_Activation_LedProfileFormat", Culture) ?? string.Empty; }
    }

    /// <summary>Banner message shown in safe mode.</summary>
    public static string SafeMode_Banner_Message
    {
        get { return ResourceManager.GetString("SafeMode_Banner_Message", Culture) ?? string.Empty; }
    }

    /// <summary>Banner action to restart normally.</summary>
    public static string SafeMode_Banner_RestartNormally
    {
        get { return ResourceManager.GetString("SafeMode_Banner_RestartNormally", Culture) ?? string.Empty; }
    }

    /// <summary>Message shown when an import is refused in safe mode.</summary>
    public static string SafeMode_Import_RefusedMessage
    {
        get { return ResourceManager.GetString("SafeMode_Import_RefusedMessage", Culture) ?? string.Empty; }
    }

    /// <summary>Title shown when an import is refused in safe mode.</summary>
    public static string SafeMode_Import_RefusedTitle
    {
        get { return ResourceManager.GetString("SafeMode_Import_RefusedTitle", Culture) ?? string.Empty; }
    }

    /// <summary>Active-content line of the safe-mode offer.</summary>
    public static string SafeMode_Offer_ActiveContentFormat
    {
        get { return ResourceManager.GetString("SafeMode_Offer_ActiveContentFormat", Culture) ?? string.Empty; }
    }

    /// <summary>List format of active-content lines in the safe-mode offer.</summary>
    public static string SafeMode_Offer_ActiveContentListFormat
    {
        get { return ResourceManager.GetString("SafeMode_Offer_ActiveContentListFormat", Culture) ?? string.Empty; }
    }

    /// <summary>Active-content line for repeated failures in the safe-mode offer.</summary>
    public static string SafeMode_Offer_ActiveContentRepeatedFormat
    {
        get { return ResourceManager.GetString("SafeMode_Offer_ActiveContentRepeatedFormat", Culture) ?? string.Empty; }
    }

    /// <summary>Safe-mode offer explanation paragraph.</summary>
    public static string SafeMode_Offer_Explanation
    {
        get { return ResourceManager.GetString("SafeMode_Offer_Explanation", Culture) ?? string.Empty; }
    }

    /// <summary>Safe-mode offer headline.</summary>
    public static string SafeMode_Offer_Headline
    {
        get { return ResourceManager.GetString("SafeMode_Offer_Headline", Culture) ?? string.Empty; }
    }

    /// <summary>Safe-mode offer question.</summary>
    public static string SafeMode_Offer_Question
    {
        get { return ResourceManager.GetString("SafeMode_Offer_Question", Culture) ?? string.Empty; }
    }

    /// <summary>Safe-mode offer primary button.</summary>
    public static string SafeMode_Offer_SafeMode
    {
        get { return ResourceManager.GetString("SafeMode_Offer_SafeMode", Culture) ?? string.Empty; }
    }

    /// <summary>Safe-mode offer secondary button.</summary>
    public static string SafeMode_Offer_StartNormally
    {
        get { return ResourceManager.GetString("SafeMode_Offer_StartNormally", Culture) ?? string.Empty; }
    }

    /// <summary>Safe-mode offer title.</summary>
    public static string SafeMode_Offer_Title
    {
        get { return ResourceManager.GetString("SafeMode_Offer_Title", Culture) ?? string.Empty; }
    }

    /// <summary>Shown when the restart failed.</summary>
    public static string SafeMode_RestartFailed
    {
        get { return ResourceManager.GetString("SafeMode_RestartFailed", Culture) ?? string.Empty; }
    }

    /// <summary>Manufacturing badge shown in the title bar.</summary>
    public static string TitleBar_ManufacturingBadge
    {
        get { return ResourceManager.GetString("TitleBar_ManufacturingBadge", Culture) ?? string.Empty; }
    }

    /// <summary>Tray menu row format for a disconnected device.</summary>
    public static string Tray_DeviceDisconnectedFormat
    {
        get { return ResourceManager.GetString("Tray_DeviceDisconnectedFormat", Culture) ?? string.Empty; }
    }

    /// <summary>Tray menu row format for a device's wheel type.</summary>
    public static string Tray_DeviceWheelTypeFormat
    {
        get { return ResourceManager.GetString("Tray_DeviceWheelTypeFormat", Culture) ?? string.Empty; }
    }

    /// <summary>Tray menu heading for the connected devices section.</summary>
    public static string Tray_Devices
    {
        get { return ResourceManager.GetString("Tray_Devices", Culture) ?? string.Empty; }
    }

    /// <summary>Tray menu entry that exits the app.</summary>
    public static string Tray_Exit
    {
        get { return ResourceManager.GetString("Tray_Exit", Culture) ?? string.Empty; }
    }

    /// <summary>Tray menu entry that brings the app back to the foreground.</summary>
    public static string Tray_Show
    {
        get { return ResourceManager.GetString("Tray_Show", Culture) ?? string.Empty; }
    }

    public static string SafeMode_Offer_StartSafeMode
    {
        get { return ResourceManager.GetString("SafeMode_Offer_StartSafeMode", Culture) ?? string.Empty; }
    }
}
