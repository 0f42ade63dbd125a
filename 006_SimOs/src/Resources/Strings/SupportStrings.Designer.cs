namespace SimOs.Resources.Strings;

/// <summary>
/// Strongly-typed access to support strings. Strings live in
/// SupportStrings.resx (resource id SimOs.Resources.Strings.SupportStrings).
/// </summary>
public static class SupportStrings
{
    private static global::System.Resources.ResourceManager? resourceManager;

    public static global::System.Resources.ResourceManager ResourceManager
    {
        get
        {
            return resourceManager ??= new global::System.Resources.ResourceManager(
                "SimOs.Resources.Strings.SupportStrings",
                typeof(SupportStrings).Assembly);
        }
    }

    /// <summary>
    /// CurrentUICulture when null.
    /// </summary>
    public static global::System.Globalization.CultureInfo? Culture { get; set; }

    /// <summary>Fallback description when an article's front matter has none.</summary>
    public static string Article_MissingDescription
    {
        get { return ResourceManager.GetString("Article_MissingDescription", Culture) ?? string.Empty; }
    }

    /// <summary>Fallback title when an article's front matter has none.</summary>
    public static string Article_MissingTitle
    {
        get { return ResourceManager.GetString("Article_MissingTitle", Culture) ?? string.Empty; }
    }

    /// <summary>Article page title.</summary>
    public static string Article_PageTitle
    {
        get { return ResourceManager.GetString("Article_PageTitle", Culture) ?? string.Empty; }
    }

    /// <summary>Description shown when an article cannot be resolved.</summary>
    public static string Article_UnavailableDescription
    {
        get { return ResourceManager.GetString("Article_UnavailableDescription", Culture) ?? string.Empty; }
    }

    /// <summary>Title shown when an article cannot be resolved.</summary>
    public static string Article_UnavailableTitle
    {
        get { return ResourceManager.GetString("Article_UnavailableTitle", Culture) ?? string.Empty; }
    }

    /// <summary>Block wording when the recommendation applies.</summary>
    public static string ContextualHelp_Block_Applies
    {
        get { return ResourceManager.GetString("ContextualHelp_Block_Applies", Culture) ?? string.Empty; }
    }

    /// <summary>Names the connected wheel in the block wording.</summary>
    public static string ContextualHelp_Block_ConnectedWheel
    {
        get { return ResourceManager.GetString("ContextualHelp_Block_ConnectedWheel", Culture) ?? string.Empty; }
    }

    /// <summary>Leads the who-the-recommendation-is-for phrase.</summary>
    public static string ContextualHelp_Block_For
    {
        get { return ResourceManager.GetString("ContextualHelp_Block_For", Culture) ?? string.Empty; }
    }

    /// <summary>Block wording when a firmware update is needed.</summary>
    public static string ContextualHelp_Block_NeedsFirmware
    {
        get { return ResourceManager.GetString("ContextualHelp_Block_NeedsFirmware", Culture) ?? string.Empty; }
    }

    /// <summary>Block wording when a newer firmware is needed.</summary>
    public static string ContextualHelp_Block_NeedsNewerFirmware
    {
        get { return ResourceManager.GetString("ContextualHelp_Block_NeedsNewerFirmware", Culture) ?? string.Empty; }
    }

    /// <summary>Block wording when the connected firmware is not covered.</summary>
    public static string ContextualHelp_Block_NotCovered
    {
        get { return ResourceManager.GetString("ContextualHelp_Block_NotCovered", Culture) ?? string.Empty; }
    }

    /// <summary>Block wording for other wheels.</summary>
    public static string ContextualHelp_Block_OtherWheels
    {
        get { return ResourceManager.GetString("ContextualHelp_Block_OtherWheels", Culture) ?? string.Empty; }
    }

    /// <summary>Separator after the wheel in the block wording.</summary>
    public static string ContextualHelp_Block_WheelSeparator
    {
        get { return ResourceManager.GetString("ContextualHelp_Block_WheelSeparator", Culture) ?? string.Empty; }
    }

    /// <summary>List item for buttonModes wheel-side controls.</summary>
    public static string ContextualHelp_Feature_ButtonModes
    {
        get { return ResourceManager.GetString("ContextualHelp_Feature_ButtonModes", Culture) ?? string.Empty; }
    }

    /// <summary>List item for display wheel-side controls.</summary>
    public static string ContextualHelp_Feature_Display
    {
        get { return ResourceManager.GetString("ContextualHelp_Feature_Display", Culture) ?? string.Empty; }
    }

    /// <summary>List item for dualClutch wheel-side controls.</summary>
    public static string ContextualHelp_Feature_DualClutch
    {
        get { return ResourceManager.GetString("ContextualHelp_Feature_DualClutch", Culture) ?? string.Empty; }
    }

    /// <summary>List item for encoder wheel-side controls.</summary>
    public static string ContextualHelp_Feature_Encoder
    {
        get { return ResourceManager.GetString("ContextualHelp_Feature_Encoder", Culture) ?? string.Empty; }
    }

    /// <summary>List item for led wheel-side controls.</summary>
    public static string ContextualHelp_Feature_Led
    {
        get { return ResourceManager.GetString("ContextualHelp_Feature_Led", Culture) ?? string.Empty; }
    }

    /// <summary>List item for ledSource wheel-side controls.</summary>
    public static string ContextualHelp_Feature_LedSource
    {
        get { return ResourceManager.GetString("ContextualHelp_Feature_LedSource", Culture) ?? string.Empty; }
    }

    /// <summary>List item for smartControls wheel-side controls.</summary>
    public static string ContextualHelp_Feature_SmartControls
    {
        get { return ResourceManager.GetString("ContextualHelp_Feature_SmartControls", Culture) ?? string.Empty; }
    }

    /// <summary>List item for ultraLink wheel-side controls.</summary>
    public static string ContextualHelp_Feature_UltraLink
    {
        get { return ResourceManager.GetString("ContextualHelp_Feature_UltraLink", Culture) ?? string.Empty; }
    }

    /// <summary>Recommendation that fits every wheel.</summary>
    public static string ContextualHelp_Hardware_AnyWheel
    {
        get { return ResourceManager.GetString("ContextualHelp_Hardware_AnyWheel", Culture) ?? string.Empty; }
    }

    /// <summary>Recommendation for a wheel with dual clutch paddles.</summary>
    public static string ContextualHelp_Hardware_DualClutch
    {
        get { return ResourceManager.GetString("ContextualHelp_Hardware_DualClutch", Culture) ?? string.Empty; }
    }

    /// <summary>Recommendation for a wheel with LEDs.</summary>
    public static string ContextualHelp_Hardware_Leds
    {
        get { return ResourceManager.GetString("ContextualHelp_Hardware_Leds", Culture) ?? string.Empty; }
    }

    /// <summary>Recommendation for a wheel with push encoders.</summary>
    public static string ContextualHelp_Hardware_PushEncoders
    {
        get { return ResourceManager.GetString("ContextualHelp_Hardware_PushEncoders", Culture) ?? string.Empty; }
    }

    /// <summary>Recommendation for a wheel with a screen.</summary>
    public static string ContextualHelp_Hardware_Screen
    {
        get { return ResourceManager.GetString("ContextualHelp_Hardware_Screen", Culture) ?? string.Empty; }
    }

    /// <summary>Between the last two items of a short listing.</summary>
    public static string ContextualHelp_List_LastSeparator
    {
        get { return ResourceManager.GetString("ContextualHelp_List_LastSeparator", Culture) ?? string.Empty; }
    }

    /// <summary>Between listing items.</summary>
    public static string ContextualHelp_List_Separator
    {
        get { return ResourceManager.GetString("ContextualHelp_List_Separator", Culture) ?? string.Empty; }
    }

    /// <summary>Notice when the recommendation applies.</summary>
    public static string ContextualHelp_Notice_Applies
    {
        get { return ResourceManager.GetString("ContextualHelp_Notice_Applies", Culture) ?? string.Empty; }
    }

    /// <summary>Notice body when the device is disconnected.</summary>
    public static string ContextualHelp_Notice_Disconnected_Body
    {
        get { return ResourceManager.GetString("ContextualHelp_Notice_Disconnected_Body", Culture) ?? string.Empty; }
    }

    /// <summary>Notice title when the device is disconnected.</summary>
    public static string ContextualHelp_Notice_Disconnected_Title
    {
        get { return ResourceManager.GetString("ContextualHelp_Notice_Disconnected_Title", Culture) ?? string.Empty; }
    }

    /// <summary>Does-not-apply notice whose body names the connected wheel.</summary>
    public static string ContextualHelp_Notice_DoesNotApply_Body
    {
        get { return ResourceManager.GetString("ContextualHelp_Notice_DoesNotApply_Body", Culture) ?? string.Empty; }
    }

    /// <summary>Notice title when the recommendation does not apply.</summary>
    public static string ContextualHelp_Notice_DoesNotApply_Title
    {
        get { return ResourceManager.GetString("ContextualHelp_Notice_DoesNotApply_Title", Culture) ?? string.Empty; }
    }

    /// <summary>Notice body when no base is reachable.</summary>
    public static string ContextualHelp_Notice_NoDevice_Body
    {
        get { return ResourceManager.GetString("ContextualHelp_Notice_NoDevice_Body", Culture) ?? string.Empty; }
    }

    /// <summary>Notice title when no device is connected.</summary>
    public static string ContextualHelp_Notice_NoDevice_Title
    {
        get { return ResourceManager.GetString("ContextualHelp_Notice_NoDevice_Title", Culture) ?? string.Empty; }
    }

    /// <summary>Notice title when the feature is not configured.</summary>
    public static string ContextualHelp_Notice_NotConfigured_Title
    {
        get { return ResourceManager.GetString("ContextualHelp_Notice_NotConfigured_Title", Culture) ?? string.Empty; }
    }

    /// <summary>Action of the not-supported notice.</summary>
    public static string ContextualHelp_Notice_NotSupported_Action
    {
        get { return ResourceManager.GetString("ContextualHelp_Notice_NotSupported_Action", Culture) ?? string.Empty; }
    }

    /// <summary>Body of the not-supported notice.</summary>
    public static string ContextualHelp_Notice_NotSupported_Body
    {
        get { return ResourceManager.GetString("ContextualHelp_Notice_NotSupported_Body", Culture) ?? string.Empty; }
    }

    /// <summary>Body of the not-supported notice when no minimum firmware applies.</summary>
    public static string ContextualHelp_Notice_NotSupported_BodyNoMinimum
    {
        get { return ResourceManager.GetString("ContextualHelp_Notice_NotSupported_BodyNoMinimum", Culture) ?? string.Empty; }
    }

    /// <summary>Clause in the notice body when the connected wheel reports no firmware revision.</summary>
    public static string ContextualHelp_Notice_NotSupported_FirmwareUnknown
    {
        get { return ResourceManager.GetString("ContextualHelp_Notice_NotSupported_FirmwareUnknown", Culture) ?? string.Empty; }
    }

    /// <summary>Software-does-not-support notice title.</summary>
    public static string ContextualHelp_Notice_NotSupported_Title
    {
        get { return ResourceManager.GetString("ContextualHelp_Notice_NotSupported_Title", Culture) ?? string.Empty; }
    }

    /// <summary>Automation name of the device selector.</summary>
    public static string ContextualHelp_Selector_AutomationName
    {
        get { return ResourceManager.GetString("ContextualHelp_Selector_AutomationName", Culture) ?? string.Empty; }
    }

    /// <summary>Automation name when no wheel base is connected at all.</summary>
    public static string ContextualHelp_Selector_AutomationNameNoDevice
    {
        get { return ResourceManager.GetString("ContextualHelp_Selector_AutomationNameNoDevice", Culture) ?? string.Empty; }
    }

    /// <summary>Marker for a connected device in the selector.</summary>
    public static string ContextualHelp_Selector_Connected
    {
        get { return ResourceManager.GetString("ContextualHelp_Selector_Connected", Culture) ?? string.Empty; }
    }

    /// <summary>Connected device count in the selector.</summary>
    public static string ContextualHelp_Selector_ConnectedCount
    {
        get { return ResourceManager.GetString("ContextualHelp_Selector_ConnectedCount", Culture) ?? string.Empty; }
    }

    /// <summary>Marker for a disconnected device in the selector.</summary>
    public static string ContextualHelp_Selector_Disconnected
    {
        get { return ResourceManager.GetString("ContextualHelp_Selector_Disconnected", Culture) ?? string.Empty; }
    }

    /// <summary>Firmware line for one connected device.</summary>
    public static string ContextualHelp_Selector_Firmware
    {
        get { return ResourceManager.GetString("ContextualHelp_Selector_Firmware", Culture) ?? string.Empty; }
    }

    /// <summary>Firmware line for a connected device that reports no firmware revision.</summary>
    public static string ContextualHelp_Selector_FirmwareUnknown
    {
        get { return ResourceManager.GetString("ContextualHelp_Selector_FirmwareUnknown", Culture) ?? string.Empty; }
    }

    /// <summary>Header that leads the expanded device list.</summary>
    public static string ContextualHelp_Selector_MenuHeader
    {
        get { return ResourceManager.GetString("ContextualHelp_Selector_MenuHeader", Culture) ?? string.Empty; }
    }

    /// <summary>Expanded-list entry when no device is connected at all.</summary>
    public static string ContextualHelp_Selector_NoDevice
    {
        get { return ResourceManager.GetString("ContextualHelp_Selector_NoDevice", Culture) ?? string.Empty; }
    }

    /// <summary>Action of the UltraLink setting notice.</summary>
    public static string ContextualHelp_Setting_UltraLink_Action
    {
        get { return ResourceManager.GetString("ContextualHelp_Setting_UltraLink_Action", Culture) ?? string.Empty; }
    }

    /// <summary>Body of the UltraLink setting notice.</summary>
    public static string ContextualHelp_Setting_UltraLink_Body
    {
        get { return ResourceManager.GetString("ContextualHelp_Setting_UltraLink_Body", Culture) ?? string.Empty; }
    }

    /// <summary>Definite wording for the wheel.</summary>
    public static string ContextualHelp_Wheel_Definite
    {
        get { return ResourceManager.GetString("ContextualHelp_Wheel_Definite", Culture) ?? string.Empty; }
    }

    /// <summary>Message shown when contextual help is unavailable.</summary>
    public static string Help_ContextUnavailableMessage
    {
        get { return ResourceManager.GetString("Help_ContextUnavailableMessage", Culture) ?? string.Empty; }
    }

    /// <summary>Title shown when contextual help is unavailable.</summary>
    public static string Help_ContextUnavailableTitle
    {
        get { return ResourceManager.GetString("Help_ContextUnavailableTitle", Culture) ?? string.Empty; }
    }

    /// <summary>Message shown when a device section is unavailable.</summary>
    public static string Help_DeviceSectionUnavailableMessage
    {
        get { return ResourceManager.GetString("Help_DeviceSectionUnavailableMessage", Culture) ?? string.Empty; }
    }

    /// <summary>Title shown when a device section is unavailable.</summary>
    public static string Help_DeviceSectionUnavailableTitle
    {
        get { return ResourceManager.GetString("Help_DeviceSectionUnavailableTitle", Culture) ?? string.Empty; }
    }

    /// <summary>Message shown when an editor is unavailable.</summary>
    public static string Help_EditorUnavailableMessage
    {
        get { return ResourceManager.GetString("Help_EditorUnavailableMessage", Culture) ?? string.Empty; }
    }

    /// <summary>Title shown when an editor is unavailable.</summary>
    public static string Help_EditorUnavailableTitle
    {
        get { return ResourceManager.GetString("Help_EditorUnavailableTitle", Culture) ?? string.Empty; }
    }

    /// <summary>List category heading for online articles.</summary>
    public static string List_CategoryOnline
    {
        get { return ResourceManager.GetString("List_CategoryOnline", Culture) ?? string.Empty; }
    }

    /// <summary>List category heading for setup articles.</summary>
    public static string List_CategorySetup
    {
        get { return ResourceManager.GetString("List_CategorySetup", Culture) ?? string.Empty; }
    }

    /// <summary>List category heading for troubleshooting articles.</summary>
    public static string List_CategoryTroubleshooting
    {
        get { return ResourceManager.GetString("List_CategoryTroubleshooting", Culture) ?? string.Empty; }
    }

    /// <summary>List category heading for wheel articles.</summary>
    public static string List_CategoryWheel
    {
        get { return ResourceManager.GetString("List_CategoryWheel", Culture) ?? string.Empty; }
    }

    /// <summary>Button that clears the list search box.</summary>
    public static string List_ClearSearchButton
    {
        get { return ResourceManager.GetString("List_ClearSearchButton", Culture) ?? string.Empty; }
    }

    /// <summary>Help list page empty-state body.</summary>
    public static string List_NoArticlesDescription
    {
        get { return ResourceManager.GetString("List_NoArticlesDescription", Culture) ?? string.Empty; }
    }

    /// <summary>Help list page empty-state title.</summary>
    public static string List_NoArticlesTitle
    {
        get { return ResourceManager.GetString("List_NoArticlesTitle", Culture) ?? string.Empty; }
    }

    /// <summary>Help list page no-search-result body.</summary>
    public static string List_NoResultsDescription
    {
        get { return ResourceManager.GetString("List_NoResultsDescription", Culture) ?? string.Empty; }
    }

    /// <summary>Help list page no-search-result title.</summary>
    public static string List_NoResultsTitle
    {
        get { return ResourceManager.GetString("List_NoResultsTitle", Culture) ?? string.Empty; }
    }

    /// <summary>Help list page descriptive text.</summary>
    public static string List_PageDescription
    {
        get { return ResourceManager.GetString("List_PageDescription", Culture) ?? string.Empty; }
    }

    /// <summary>Help list page title.</summary>
    public static string List_PageTitle
    {
        get { return ResourceManager.GetString("List_PageTitle", Culture) ?? string.Empty; }
    }

    /// <summary>Placeholder shown in the Help and Support list search box.</summary>
    public static string List_SearchPlaceholder
    {
        get { return ResourceManager.GetString("List_SearchPlaceholder", Culture) ?? string.Empty; }
    }

    /// <summary>Help list ticket button.</summary>
    public static string List_TicketButton
    {
        get { return ResourceManager.GetString("List_TicketButton", Culture) ?? string.Empty; }
    }
}
