namespace SimOs.Resources.Strings;

public static class DesignGalleryStrings
{
    private static global::System.Resources.ResourceManager? resourceManager;

    public static global::System.Resources.ResourceManager ResourceManager =>
        resourceManager ??= new global::System.Resources.ResourceManager("SimOs.Resources.Strings.DesignGalleryStrings", typeof(DesignGalleryStrings).Assembly);

    public static global::System.Globalization.CultureInfo? Culture { get; set; }

    public static string Anatomy_Description => ResourceManager.GetString("Anatomy_Description", Culture) ?? string.Empty;

    public static string Anatomy_Header => ResourceManager.GetString("Anatomy_Header", Culture) ?? string.Empty;

    public static string AtlasFields_Description => ResourceManager.GetString("AtlasFields_Description", Culture) ?? string.Empty;

    public static string AtlasFields_DisabledLabel => ResourceManager.GetString("AtlasFields_DisabledLabel", Culture) ?? string.Empty;

    public static string AtlasFields_DisabledValue => ResourceManager.GetString("AtlasFields_DisabledValue", Culture) ?? string.Empty;

    public static string AtlasFields_ErrorLabel => ResourceManager.GetString("AtlasFields_ErrorLabel", Culture) ?? string.Empty;

    public static string AtlasFields_ErrorText => ResourceManager.GetString("AtlasFields_ErrorText", Culture) ?? string.Empty;

    public static string AtlasFields_ErrorValue => ResourceManager.GetString("AtlasFields_ErrorValue", Culture) ?? string.Empty;

    public static string AtlasFields_Header => ResourceManager.GetString("AtlasFields_Header", Culture) ?? string.Empty;

    public static string AtlasFields_HintLabel => ResourceManager.GetString("AtlasFields_HintLabel", Culture) ?? string.Empty;

    public static string AtlasFields_HintText => ResourceManager.GetString("AtlasFields_HintText", Culture) ?? string.Empty;

    public static string AtlasFields_HintValue => ResourceManager.GetString("AtlasFields_HintValue", Culture) ?? string.Empty;

    public static string AtlasFields_NormalLabel => ResourceManager.GetString("AtlasFields_NormalLabel", Culture) ?? string.Empty;

    public static string AtlasFields_NormalValue => ResourceManager.GetString("AtlasFields_NormalValue", Culture) ?? string.Empty;

    public static string AtlasFields_NumericLabel => ResourceManager.GetString("AtlasFields_NumericLabel", Culture) ?? string.Empty;

    public static string AtlasFields_NumericValue => ResourceManager.GetString("AtlasFields_NumericValue", Culture) ?? string.Empty;

    public static string AtlasFields_SelectLabel => ResourceManager.GetString("AtlasFields_SelectLabel", Culture) ?? string.Empty;

    public static string AtlasFields_SelectLighting => ResourceManager.GetString("AtlasFields_SelectLighting", Culture) ?? string.Empty;

    public static string AtlasFields_SelectProfile => ResourceManager.GetString("AtlasFields_SelectProfile", Culture) ?? string.Empty;

    public static string AtlasFields_SelectTelemetry => ResourceManager.GetString("AtlasFields_SelectTelemetry", Culture) ?? string.Empty;

    public static string Buttons_Danger => ResourceManager.GetString("Buttons_Danger", Culture) ?? string.Empty;

    public static string Buttons_Description => ResourceManager.GetString("Buttons_Description", Culture) ?? string.Empty;

    public static string Buttons_Disabled => ResourceManager.GetString("Buttons_Disabled", Culture) ?? string.Empty;

    public static string Buttons_Ghost => ResourceManager.GetString("Buttons_Ghost", Culture) ?? string.Empty;

    public static string Buttons_Header => ResourceManager.GetString("Buttons_Header", Culture) ?? string.Empty;

    public static string Buttons_Primary => ResourceManager.GetString("Buttons_Primary", Culture) ?? string.Empty;

    public static string Buttons_Secondary => ResourceManager.GetString("Buttons_Secondary", Culture) ?? string.Empty;

    public static string Buttons_Violet => ResourceManager.GetString("Buttons_Violet", Culture) ?? string.Empty;

    public static string Cards_ActionDescription => ResourceManager.GetString("Cards_ActionDescription", Culture) ?? string.Empty;

    public static string Cards_ActionHeader => ResourceManager.GetString("Cards_ActionHeader", Culture) ?? string.Empty;

    public static string Cards_AdvancedDescription => ResourceManager.GetString("Cards_AdvancedDescription", Culture) ?? string.Empty;

    public static string Cards_AdvancedHeader => ResourceManager.GetString("Cards_AdvancedHeader", Culture) ?? string.Empty;

    public static string Cards_Description => ResourceManager.GetString("Cards_Description", Culture) ?? string.Empty;

    public static string Cards_DisabledDescription => ResourceManager.GetString("Cards_DisabledDescription", Culture) ?? string.Empty;

    public static string Cards_DisabledHeader => ResourceManager.GetString("Cards_DisabledHeader", Culture) ?? string.Empty;

    public static string Cards_Header => ResourceManager.GetString("Cards_Header", Culture) ?? string.Empty;

    public static string Cards_SettingDescription => ResourceManager.GetString("Cards_SettingDescription", Culture) ?? string.Empty;

    public static string Cards_SettingHeader => ResourceManager.GetString("Cards_SettingHeader", Culture) ?? string.Empty;

    public static string Copy_Description => ResourceManager.GetString("Copy_Description", Culture) ?? string.Empty;

    public static string Copy_Header => ResourceManager.GetString("Copy_Header", Culture) ?? string.Empty;

    public static string Copy_RuleFragments => ResourceManager.GetString("Copy_RuleFragments", Culture) ?? string.Empty;

    public static string Copy_RuleGrowth => ResourceManager.GetString("Copy_RuleGrowth", Culture) ?? string.Empty;

    public static string Copy_RuleNoEmDash => ResourceManager.GetString("Copy_RuleNoEmDash", Culture) ?? string.Empty;

    public static string Copy_RuleSentenceCase => ResourceManager.GetString("Copy_RuleSentenceCase", Culture) ?? string.Empty;

    public static string Copy_RuleWhatNotWhy => ResourceManager.GetString("Copy_RuleWhatNotWhy", Culture) ?? string.Empty;

    public static string Feedback_AtlasDescription => ResourceManager.GetString("Feedback_AtlasDescription", Culture) ?? string.Empty;

    public static string Feedback_AtlasErrorMessage => ResourceManager.GetString("Feedback_AtlasErrorMessage", Culture) ?? string.Empty;

    public static string Feedback_AtlasErrorMeta => ResourceManager.GetString("Feedback_AtlasErrorMeta", Culture) ?? string.Empty;

    public static string Feedback_AtlasErrorTitle => ResourceManager.GetString("Feedback_AtlasErrorTitle", Culture) ?? string.Empty;

    public static string Feedback_AtlasHeader => ResourceManager.GetString("Feedback_AtlasHeader", Culture) ?? string.Empty;

    public static string Feedback_AtlasModalApply => ResourceManager.GetString("Feedback_AtlasModalApply", Culture) ?? string.Empty;

    public static string Feedback_AtlasModalCancel => ResourceManager.GetString("Feedback_AtlasModalCancel", Culture) ?? string.Empty;

    public static string Feedback_AtlasModalEyebrow => ResourceManager.GetString("Feedback_AtlasModalEyebrow", Culture) ?? string.Empty;

    public static string Feedback_AtlasModalMessage => ResourceManager.GetString("Feedback_AtlasModalMessage", Culture) ?? string.Empty;

    public static string Feedback_AtlasModalTitle => ResourceManager.GetString("Feedback_AtlasModalTitle", Culture) ?? string.Empty;

    public static string Feedback_AtlasNeutralMessage => ResourceManager.GetString("Feedback_AtlasNeutralMessage", Culture) ?? string.Empty;

    public static string Feedback_AtlasNeutralMeta => ResourceManager.GetString("Feedback_AtlasNeutralMeta", Culture) ?? string.Empty;

    public static string Feedback_AtlasNeutralTitle => ResourceManager.GetString("Feedback_AtlasNeutralTitle", Culture) ?? string.Empty;

    public static string Feedback_AtlasSuccessMessage => ResourceManager.GetString("Feedback_AtlasSuccessMessage", Culture) ?? string.Empty;

    public static string Feedback_AtlasSuccessMeta => ResourceManager.GetString("Feedback_AtlasSuccessMeta", Culture) ?? string.Empty;

    public static string Feedback_AtlasSuccessTitle => ResourceManager.GetString("Feedback_AtlasSuccessTitle", Culture) ?? string.Empty;

    public static string Feedback_AtlasToastMessage => ResourceManager.GetString("Feedback_AtlasToastMessage", Culture) ?? string.Empty;

    public static string Feedback_AtlasToastTitle => ResourceManager.GetString("Feedback_AtlasToastTitle", Culture) ?? string.Empty;

    public static string Feedback_AtlasWarningMessage => ResourceManager.GetString("Feedback_AtlasWarningMessage", Culture) ?? string.Empty;

    public static string Feedback_AtlasWarningMeta => ResourceManager.GetString("Feedback_AtlasWarningMeta", Culture) ?? string.Empty;

    public static string Feedback_AtlasWarningTitle => ResourceManager.GetString("Feedback_AtlasWarningTitle", Culture) ?? string.Empty;

    public static string Feedback_Confirm => ResourceManager.GetString("Feedback_Confirm", Culture) ?? string.Empty;

    public static string Feedback_ConfirmDestructive => ResourceManager.GetString("Feedback_ConfirmDestructive", Culture) ?? string.Empty;

    public static string Feedback_ConfirmMessage => ResourceManager.GetString("Feedback_ConfirmMessage", Culture) ?? string.Empty;

    public static string Feedback_ConfirmTitle => ResourceManager.GetString("Feedback_ConfirmTitle", Culture) ?? string.Empty;

    public static string Feedback_DeleteMessage => ResourceManager.GetString("Feedback_DeleteMessage", Culture) ?? string.Empty;

    public static string Feedback_DeleteTitle => ResourceManager.GetString("Feedback_DeleteTitle", Culture) ?? string.Empty;

    public static string Feedback_Description => ResourceManager.GetString("Feedback_Description", Culture) ?? string.Empty;

    public static string Feedback_Header => ResourceManager.GetString("Feedback_Header", Culture) ?? string.Empty;

    public static string Feedback_InfoBarMessage => ResourceManager.GetString("Feedback_InfoBarMessage", Culture) ?? string.Empty;

    public static string Feedback_InfoBarTitle => ResourceManager.GetString("Feedback_InfoBarTitle", Culture) ?? string.Empty;

    public static string Feedback_Result => ResourceManager.GetString("Feedback_Result", Culture) ?? string.Empty;

    public static string Feedback_ShowInfoBar => ResourceManager.GetString("Feedback_ShowInfoBar", Culture) ?? string.Empty;

    public static string Feedback_ShowSnackbar => ResourceManager.GetString("Feedback_ShowSnackbar", Culture) ?? string.Empty;

    public static string Feedback_SnackbarMessage => ResourceManager.GetString("Feedback_SnackbarMessage", Culture) ?? string.Empty;

    public static string Feedback_SnackbarTitle => ResourceManager.GetString("Feedback_SnackbarTitle", Culture) ?? string.Empty;

    public static string MeasurementUnit_Celsius => ResourceManager.GetString("MeasurementUnit_Celsius", Culture) ?? string.Empty;

    public static string MeasurementUnit_Fahrenheit => ResourceManager.GetString("MeasurementUnit_Fahrenheit", Culture) ?? string.Empty;

    public static string Meters_ClutchLabel => ResourceManager.GetString("Meters_ClutchLabel", Culture) ?? string.Empty;

    public static string Meters_Description => ResourceManager.GetString("Meters_Description", Culture) ?? string.Empty;

    public static string Meters_FirmwareLabel => ResourceManager.GetString("Meters_FirmwareLabel", Culture) ?? string.Empty;

    public static string Meters_Header => ResourceManager.GetString("Meters_Header", Culture) ?? string.Empty;

    public static string Meters_StatusDanger => ResourceManager.GetString("Meters_StatusDanger", Culture) ?? string.Empty;

    public static string Meters_StatusSuccess => ResourceManager.GetString("Meters_StatusSuccess", Culture) ?? string.Empty;

    public static string Meters_StatusViolet => ResourceManager.GetString("Meters_StatusViolet", Culture) ?? string.Empty;

    public static string Meters_StatusWarning => ResourceManager.GetString("Meters_StatusWarning", Culture) ?? string.Empty;

    public static string Page_Description => ResourceManager.GetString("Page_Description", Culture) ?? string.Empty;

    public static string Page_Title => ResourceManager.GetString("Page_Title", Culture) ?? string.Empty;

    public static string Palette_Description => ResourceManager.GetString("Palette_Description", Culture) ?? string.Empty;

    public static string Palette_Header => ResourceManager.GetString("Palette_Header", Culture) ?? string.Empty;

    public static string Spacing_Description => ResourceManager.GetString("Spacing_Description", Culture) ?? string.Empty;

    public static string Spacing_Header => ResourceManager.GetString("Spacing_Header", Culture) ?? string.Empty;

    public static string States_Description => ResourceManager.GetString("States_Description", Culture) ?? string.Empty;

    public static string States_EmptyAction => ResourceManager.GetString("States_EmptyAction", Culture) ?? string.Empty;

    public static string States_EmptyDescription => ResourceManager.GetString("States_EmptyDescription", Culture) ?? string.Empty;

    public static string States_EmptyHeader => ResourceManager.GetString("States_EmptyHeader", Culture) ?? string.Empty;

    public static string States_EmptyTitle => ResourceManager.GetString("States_EmptyTitle", Culture) ?? string.Empty;

    public static string States_ErrorDescription => ResourceManager.GetString("States_ErrorDescription", Culture) ?? string.Empty;

    public static string States_ErrorHeader => ResourceManager.GetString("States_ErrorHeader", Culture) ?? string.Empty;

    public static string States_ErrorTitle => ResourceManager.GetString("States_ErrorTitle", Culture) ?? string.Empty;

    public static string States_Header => ResourceManager.GetString("States_Header", Culture) ?? string.Empty;

    public static string States_LoadingHeader => ResourceManager.GetString("States_LoadingHeader", Culture) ?? string.Empty;

    public static string States_LoadingStatus => ResourceManager.GetString("States_LoadingStatus", Culture) ?? string.Empty;

    public static string Strings_Description => ResourceManager.GetString("Strings_Description", Culture) ?? string.Empty;

    public static string Strings_DeviceCount => ResourceManager.GetString("Strings_DeviceCount", Culture) ?? string.Empty;

    public static string Strings_EnumLabel => ResourceManager.GetString("Strings_EnumLabel", Culture) ?? string.Empty;

    public static string Strings_FormatLabel => ResourceManager.GetString("Strings_FormatLabel", Culture) ?? string.Empty;

    public static string Strings_Header => ResourceManager.GetString("Strings_Header", Culture) ?? string.Empty;

    public static string Strings_StaticLabel => ResourceManager.GetString("Strings_StaticLabel", Culture) ?? string.Empty;

    public static string Typography_Description => ResourceManager.GetString("Typography_Description", Culture) ?? string.Empty;

    public static string Typography_Header => ResourceManager.GetString("Typography_Header", Culture) ?? string.Empty;

    public static string Validation_AdvisoryLabel => ResourceManager.GetString("Validation_AdvisoryLabel", Culture) ?? string.Empty;

    public static string Validation_AdvisoryMessage => ResourceManager.GetString("Validation_AdvisoryMessage", Culture) ?? string.Empty;

    public static string Validation_ComfortableCaption => ResourceManager.GetString("Validation_ComfortableCaption", Culture) ?? string.Empty;

    public static string Validation_DenseCaption => ResourceManager.GetString("Validation_DenseCaption", Culture) ?? string.Empty;

    public static string Validation_Description => ResourceManager.GetString("Validation_Description", Culture) ?? string.Empty;

    public static string Validation_DisabledLabel => ResourceManager.GetString("Validation_DisabledLabel", Culture) ?? string.Empty;

    public static string Validation_Header => ResourceManager.GetString("Validation_Header", Culture) ?? string.Empty;

    public static string Validation_HintText => ResourceManager.GetString("Validation_HintText", Culture) ?? string.Empty;

    public static string Validation_InvalidLabel => ResourceManager.GetString("Validation_InvalidLabel", Culture) ?? string.Empty;

    public static string Validation_NumberCaption => ResourceManager.GetString("Validation_NumberCaption", Culture) ?? string.Empty;

    public static string Validation_RestLabel => ResourceManager.GetString("Validation_RestLabel", Culture) ?? string.Empty;

    public static string Validation_SelectCaption => ResourceManager.GetString("Validation_SelectCaption", Culture) ?? string.Empty;

    public static string Validation_TextCaption => ResourceManager.GetString("Validation_TextCaption", Culture) ?? string.Empty;
}
