namespace SimOs.Resources.Strings;

/// <summary>
/// String resources for cross-cutting UI labels shared across features.
/// </summary>
public static class CommonStrings
{
    private static System.Resources.ResourceManager? resourceManager;

    /// <summary>
    /// Gets the cached resource manager for common strings.
    /// </summary>
    public static System.Resources.ResourceManager ResourceManager
        => resourceManager ??= new System.Resources.ResourceManager("SimOs.Resources.Strings.CommonStrings", typeof(CommonStrings).Assembly);

    /// <summary>
    /// Gets or sets the culture used for common string lookup.
    /// </summary>
    public static global::System.Globalization.CultureInfo? Culture { get; set; }

    /// <summary>
    /// Resource lookup helper for add.
    /// </summary>
    public static string Add
        => ResourceManager.GetString("Add", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for apply.
    /// </summary>
    public static string Apply
        => ResourceManager.GetString("Apply", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for back.
    /// </summary>
    public static string Back
        => ResourceManager.GetString("Back", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for cancel.
    /// </summary>
    public static string Cancel
        => ResourceManager.GetString("Cancel", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for close.
    /// </summary>
    public static string Close
        => ResourceManager.GetString("Close", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for color picker hex label.
    /// </summary>
    public static string ColorPicker_HexLabel
        => ResourceManager.GetString("ColorPicker_HexLabel", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for color picker hue label.
    /// </summary>
    public static string ColorPicker_HueLabel
        => ResourceManager.GetString("ColorPicker_HueLabel", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for color picker hue saturation automation name.
    /// </summary>
    public static string ColorPicker_HueSaturationAutomationName
        => ResourceManager.GetString("ColorPicker_HueSaturationAutomationName", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for color picker indeterminate placeholder.
    /// </summary>
    public static string ColorPicker_IndeterminatePlaceholder
        => ResourceManager.GetString("ColorPicker_IndeterminatePlaceholder", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for Coral.
    /// </summary>
    public static string ColorPicker_QuickColor_Coral
        => ResourceManager.GetString("ColorPicker_QuickColor_Coral", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for Green.
    /// </summary>
    public static string ColorPicker_QuickColor_Green
        => ResourceManager.GetString("ColorPicker_QuickColor_Green", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for Pink.
    /// </summary>
    public static string ColorPicker_QuickColor_Pink
        => ResourceManager.GetString("ColorPicker_QuickColor_Pink", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for Purple.
    /// </summary>
    public static string ColorPicker_QuickColor_Purple
        => ResourceManager.GetString("ColorPicker_QuickColor_Purple", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for Teal.
    /// </summary>
    public static string ColorPicker_QuickColor_Teal
        => ResourceManager.GetString("ColorPicker_QuickColor_Teal", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for White.
    /// </summary>
    public static string ColorPicker_QuickColor_White
        => ResourceManager.GetString("ColorPicker_QuickColor_White", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for Yellow.
    /// </summary>
    public static string ColorPicker_QuickColor_Yellow
        => ResourceManager.GetString("ColorPicker_QuickColor_Yellow", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for color picker quick colors header.
    /// </summary>
    public static string ColorPicker_QuickColorsHeader
        => ResourceManager.GetString("ColorPicker_QuickColorsHeader", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for color picker rgb label.
    /// </summary>
    public static string ColorPicker_RgbLabel
        => ResourceManager.GetString("ColorPicker_RgbLabel", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for color picker spectrum automation name.
    /// </summary>
    public static string ColorPicker_SpectrumAutomationName
        => ResourceManager.GetString("ColorPicker_SpectrumAutomationName", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for color picker swatch help format.
    /// </summary>
    public static string ColorPicker_SwatchHelpFormat
        => ResourceManager.GetString("ColorPicker_SwatchHelpFormat", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for color picker swatch name format.
    /// </summary>
    public static string ColorPicker_SwatchNameFormat
        => ResourceManager.GetString("ColorPicker_SwatchNameFormat", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for continue.
    /// </summary>
    public static string Continue
        => ResourceManager.GetString("Continue", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for copy.
    /// </summary>
    public static string Copy
        => ResourceManager.GetString("Copy", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer animation do label.
    /// </summary>
    public static string DashboardDesigner_Animation_DoLabel
        => ResourceManager.GetString("DashboardDesigner_Animation_DoLabel", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer animation do summary prefix.
    /// </summary>
    public static string DashboardDesigner_Animation_DoSummaryPrefix
        => ResourceManager.GetString("DashboardDesigner_Animation_DoSummaryPrefix", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer animation duration label.
    /// </summary>
    public static string DashboardDesigner_Animation_DurationLabel
        => ResourceManager.GetString("DashboardDesigner_Animation_DurationLabel", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer animation duration validation error.
    /// </summary>
    public static string DashboardDesigner_Animation_DurationValidationError
        => ResourceManager.GetString("DashboardDesigner_Animation_DurationValidationError", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer animation easing label.
    /// </summary>
    public static string DashboardDesigner_Animation_EasingLabel
        => ResourceManager.GetString("DashboardDesigner_Animation_EasingLabel", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer animation from label.
    /// </summary>
    public static string DashboardDesigner_Animation_FromLabel
        => ResourceManager.GetString("DashboardDesigner_Animation_FromLabel", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer animation on label.
    /// </summary>
    public static string DashboardDesigner_Animation_OnLabel
        => ResourceManager.GetString("DashboardDesigner_Animation_OnLabel", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer animation on summary prefix.
    /// </summary>
    public static string DashboardDesigner_Animation_OnSummaryPrefix
        => ResourceManager.GetString("DashboardDesigner_Animation_OnSummaryPrefix", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer animation optional placeholder.
    /// </summary>
    public static string DashboardDesigner_Animation_OptionalPlaceholder
        => ResourceManager.GetString("DashboardDesigner_Animation_OptionalPlaceholder", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer animation preview tool tip.
    /// </summary>
    public static string DashboardDesigner_Animation_PreviewToolTip
        => ResourceManager.GetString("DashboardDesigner_Animation_PreviewToolTip", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer animation remove tool tip.
    /// </summary>
    public static string DashboardDesigner_Animation_RemoveToolTip
        => ResourceManager.GetString("DashboardDesigner_Animation_RemoveToolTip", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer animation repeat count validation error.
    /// </summary>
    public static string DashboardDesigner_Animation_RepeatCountValidationError
        => ResourceManager.GetString("DashboardDesigner_Animation_RepeatCountValidationError", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer animation repeat tool tip.
    /// </summary>
    public static string DashboardDesigner_Animation_RepeatToolTip
        => ResourceManager.GetString("DashboardDesigner_Animation_RepeatToolTip", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer animation target label.
    /// </summary>
    public static string DashboardDesigner_Animation_TargetLabel
        => ResourceManager.GetString("DashboardDesigner_Animation_TargetLabel", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer animation to label.
    /// </summary>
    public static string DashboardDesigner_Animation_ToLabel
        => ResourceManager.GetString("DashboardDesigner_Animation_ToLabel", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer canvas visibility tool tip.
    /// </summary>
    public static string DashboardDesigner_CanvasVisibility_ToolTip
        => ResourceManager.GetString("DashboardDesigner_CanvasVisibility_ToolTip", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer composition grid full message.
    /// </summary>
    public static string DashboardDesigner_CompositionGridFull_Message
        => ResourceManager.GetString("DashboardDesigner_CompositionGridFull_Message", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer definition enabled label.
    /// </summary>
    public static string DashboardDesigner_DefinitionEnabled_Label
        => ResourceManager.GetString("DashboardDesigner_DefinitionEnabled_Label", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer font weight black.
    /// </summary>
    public static string DashboardDesigner_FontWeight_Black
        => ResourceManager.GetString("DashboardDesigner_FontWeight_Black", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for bold.
    /// </summary>
    public static string DashboardDesigner_FontWeight_Bold
        => ResourceManager.GetString("DashboardDesigner_FontWeight_Bold", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for light.
    /// </summary>
    public static string DashboardDesigner_FontWeight_Light
        => ResourceManager.GetString("DashboardDesigner_FontWeight_Light", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for medium.
    /// </summary>
    public static string DashboardDesigner_FontWeight_Medium
        => ResourceManager.GetString("DashboardDesigner_FontWeight_Medium", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer font weight regular.
    /// </summary>
    public static string DashboardDesigner_FontWeight_Regular
        => ResourceManager.GetString("DashboardDesigner_FontWeight_Regular", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for semibold.
    /// </summary>
    public static string DashboardDesigner_FontWeight_SemiBold
        => ResourceManager.GetString("DashboardDesigner_FontWeight_SemiBold", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for thin.
    /// </summary>
    public static string DashboardDesigner_FontWeight_Thin
        => ResourceManager.GetString("DashboardDesigner_FontWeight_Thin", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer image choose.
    /// </summary>
    public static string DashboardDesigner_Image_Choose
        => ResourceManager.GetString("DashboardDesigner_Image_Choose", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer image clear.
    /// </summary>
    public static string DashboardDesigner_Image_Clear
        => ResourceManager.GetString("DashboardDesigner_Image_Clear", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer image import failed format.
    /// </summary>
    public static string DashboardDesigner_Image_ImportFailedFormat
        => ResourceManager.GetString("DashboardDesigner_Image_ImportFailedFormat", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer image picker filter.
    /// </summary>
    public static string DashboardDesigner_Image_PickerFilter
        => ResourceManager.GetString("DashboardDesigner_Image_PickerFilter", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer image picker title.
    /// </summary>
    public static string DashboardDesigner_Image_PickerTitle
        => ResourceManager.GetString("DashboardDesigner_Image_PickerTitle", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer live preview tool tip.
    /// </summary>
    public static string DashboardDesigner_LivePreview_ToolTip
        => ResourceManager.GetString("DashboardDesigner_LivePreview_ToolTip", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer rule priority validation error.
    /// </summary>
    public static string DashboardDesigner_Rule_PriorityValidationError
        => ResourceManager.GetString("DashboardDesigner_Rule_PriorityValidationError", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer send to display content.
    /// </summary>
    public static string DashboardDesigner_SendToDisplay_Content
        => ResourceManager.GetString("DashboardDesigner_SendToDisplay_Content", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer send to display tool tip.
    /// </summary>
    public static string DashboardDesigner_SendToDisplay_ToolTip
        => ResourceManager.GetString("DashboardDesigner_SendToDisplay_ToolTip", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer trace history header.
    /// </summary>
    public static string DashboardDesigner_TraceHistory_Header
        => ResourceManager.GetString("DashboardDesigner_TraceHistory_Header", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer trace history samples placeholder.
    /// </summary>
    public static string DashboardDesigner_TraceHistory_SamplesPlaceholder
        => ResourceManager.GetString("DashboardDesigner_TraceHistory_SamplesPlaceholder", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for dashboard designer trace history seconds placeholder.
    /// </summary>
    public static string DashboardDesigner_TraceHistory_SecondsPlaceholder
        => ResourceManager.GetString("DashboardDesigner_TraceHistory_SecondsPlaceholder", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for delete.
    /// </summary>
    public static string Delete
        => ResourceManager.GetString("Delete", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for designer resize limited.
    /// </summary>
    public static string Designer_Resize_Limited
        => ResourceManager.GetString("Designer_Resize_Limited", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for designer selection cleared.
    /// </summary>
    public static string Designer_Selection_Cleared
        => ResourceManager.GetString("Designer_Selection_Cleared", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for designer selection many.
    /// </summary>
    public static string Designer_Selection_Many
        => ResourceManager.GetString("Designer_Selection_Many", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for designer selection one.
    /// </summary>
    public static string Designer_Selection_One
        => ResourceManager.GetString("Designer_Selection_One", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for designer shell status automation name.
    /// </summary>
    public static string Designer_Shell_StatusAutomationName
        => ResourceManager.GetString("Designer_Shell_StatusAutomationName", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for designer zoom automation name.
    /// </summary>
    public static string Designer_Zoom_AutomationName
        => ResourceManager.GetString("Designer_Zoom_AutomationName", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for disable.
    /// </summary>
    public static string Disable
        => ResourceManager.GetString("Disable", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for edit.
    /// </summary>
    public static string Edit
        => ResourceManager.GetString("Edit", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for enable.
    /// </summary>
    public static string Enable
        => ResourceManager.GetString("Enable", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for error retry description.
    /// </summary>
    public static string Error_RetryDescription
        => ResourceManager.GetString("Error_RetryDescription", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for error title.
    /// </summary>
    public static string Error_Title
        => ResourceManager.GetString("Error_Title", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for finish.
    /// </summary>
    public static string Finish
        => ResourceManager.GetString("Finish", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for guides head active status.
    /// </summary>
    public static string Guides_HeadActiveStatus
        => ResourceManager.GetString("Guides_HeadActiveStatus", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for guides head tooltip.
    /// </summary>
    public static string Guides_HeadTooltip
        => ResourceManager.GetString("Guides_HeadTooltip", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for guides horizontal description.
    /// </summary>
    public static string Guides_HorizontalDescription
        => ResourceManager.GetString("Guides_HorizontalDescription", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for guides no target hint.
    /// </summary>
    public static string Guides_NoTargetHint
        => ResourceManager.GetString("Guides_NoTargetHint", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for guides vertical description.
    /// </summary>
    public static string Guides_VerticalDescription
        => ResourceManager.GetString("Guides_VerticalDescription", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for install.
    /// </summary>
    public static string Install
        => ResourceManager.GetString("Install", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for loading.
    /// </summary>
    public static string Loading
        => ResourceManager.GetString("Loading", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for next.
    /// </summary>
    public static string Next
        => ResourceManager.GetString("Next", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for no.
    /// </summary>
    public static string No
        => ResourceManager.GetString("No", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for off.
    /// </summary>
    public static string Off
        => ResourceManager.GetString("Off", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for on.
    /// </summary>
    public static string On
        => ResourceManager.GetString("On", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for open.
    /// </summary>
    public static string Open
        => ResourceManager.GetString("Open", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for refresh.
    /// </summary>
    public static string Refresh
        => ResourceManager.GetString("Refresh", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for remove.
    /// </summary>
    public static string Remove
        => ResourceManager.GetString("Remove", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for Rename.
    /// </summary>
    public static string Rename
        => ResourceManager.GetString("Rename", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for retry.
    /// </summary>
    public static string Retry
        => ResourceManager.GetString("Retry", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for revert.
    /// </summary>
    public static string Revert
        => ResourceManager.GetString("Revert", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for rule threshold fraction scale.
    /// </summary>
    public static string RuleThreshold_FractionScale
        => ResourceManager.GetString("RuleThreshold_FractionScale", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for rule threshold notation automation name.
    /// </summary>
    public static string RuleThreshold_Notation_AutomationName
        => ResourceManager.GetString("RuleThreshold_Notation_AutomationName", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for rule threshold notation fraction.
    /// </summary>
    public static string RuleThreshold_Notation_Fraction
        => ResourceManager.GetString("RuleThreshold_Notation_Fraction", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for rule threshold notation percent.
    /// </summary>
    public static string RuleThreshold_Notation_Percent
        => ResourceManager.GetString("RuleThreshold_Notation_Percent", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for save.
    /// </summary>
    public static string Save
        => ResourceManager.GetString("Save", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for telemetry off title.
    /// </summary>
    public static string TelemetryOff_Title
        => ResourceManager.GetString("TelemetryOff_Title", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for telemetry off toggle label.
    /// </summary>
    public static string TelemetryOff_ToggleLabel
        => ResourceManager.GetString("TelemetryOff_ToggleLabel", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for update.
    /// </summary>
    public static string Update
        => ResourceManager.GetString("Update", Culture) ?? string.Empty;

    /// <summary>
    /// Resource lookup helper for yes.
    /// </summary>
    public static string Yes
        => ResourceManager.GetString("Yes", Culture) ?? string.Empty;
}
