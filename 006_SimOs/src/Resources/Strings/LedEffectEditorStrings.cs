/*
 * Supplies the LED effect editor's labels, hints, tooltips and validation messages as static
 * properties, each resolved from an embedded resource set every time it is read. All properties
 * route through one helper, which passes the property's own name as the key to a lazily built
 * ResourceManager. The helper uses the culture in Culture or, when that is null, the current UI
 * culture. Because nothing is cached per property, changing Culture affects the next read of every
 * property.
 */
using System.Globalization;
using System.Resources;

namespace SimOs.Resources.Strings;

public static class LedEffectEditorStrings
{
    /// <summary>
    /// Stays null until the first access of ResourceManager or of any string property. The ??= then
    /// stores one instance that every later lookup reuses, together with whatever culture-specific
    /// resource sets it has loaded.
    /// </summary>
    private static ResourceManager? resourceManager;

    /// <summary>
    /// This name, together with this class's assembly, locates the embedded resources. The
    /// constructor loads nothing, so a base name that matches no embedded resource surfaces only
    /// when a string is first requested, as a MissingManifestResourceException from GetString.
    /// </summary>
    public static ResourceManager ResourceManager =>
        resourceManager ??= new ResourceManager("SimOs.Resources.Strings.LedEffectEditorStrings", typeof(LedEffectEditorStrings).Assembly);

    /// <summary>
    /// Setting a culture such as fr-CA makes lookups try fr-CA, then fr, then the neutral
    /// resources. Leaving it null lets ResourceManager use CurrentUICulture, which can differ per
    /// thread.
    /// </summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>
    /// GetString returns null when no culture in the fallback chain has the key, and the coalesce
    /// turns that into an empty string. Callers never receive null, but they may receive blank
    /// text.
    /// </summary>
    private static string Get(string name) => ResourceManager.GetString(name, Culture) ?? string.Empty;

    /// <summary>
    /// Each key comes from nameof on the property's own name, so resource entry names must match
    /// these identifiers exactly. Lookups are case-sensitive by default: a stored key
    /// colors_eyebrow would not be found, and this property would return an empty string.
    /// </summary>
    public static string Colors_Eyebrow => Get(nameof(Colors_Eyebrow));
    public static string FlagColorMap_FlagColors_Label => Get(nameof(FlagColorMap_FlagColors_Label));
    public static string FlagColorMap_IdleColor_Label => Get(nameof(FlagColorMap_IdleColor_Label));
    public static string Flash_OffPhase_Description => Get(nameof(Flash_OffPhase_Description));
    public static string Flash_OnColor_Label => Get(nameof(Flash_OnColor_Label));
    public static string Flash_Period_Label => Get(nameof(Flash_Period_Label));
    public static string Gradient_AddStop_Content => Get(nameof(Gradient_AddStop_Content));
    public static string Gradient_CustomAngleRow_Label => Get(nameof(Gradient_CustomAngleRow_Label));
    public static string Gradient_CustomAngle_Label => Get(nameof(Gradient_CustomAngle_Label));
    public static string Gradient_Direction_BottomToTop => Get(nameof(Gradient_Direction_BottomToTop));
    public static string Gradient_Direction_Custom => Get(nameof(Gradient_Direction_Custom));
    public static string Gradient_Direction_DiagonalBlTr => Get(nameof(Gradient_Direction_DiagonalBlTr));
    public static string Gradient_Direction_DiagonalBrTl => Get(nameof(Gradient_Direction_DiagonalBrTl));
    public static string Gradient_Direction_DiagonalTlBr => Get(nameof(Gradient_Direction_DiagonalTlBr));
    public static string Gradient_Direction_DiagonalTrBl => Get(nameof(Gradient_Direction_DiagonalTrBl));
    public static string Gradient_Direction_Label => Get(nameof(Gradient_Direction_Label));
    public static string Gradient_Direction_LeftToRight => Get(nameof(Gradient_Direction_LeftToRight));
    public static string Gradient_Direction_RightToLeft => Get(nameof(Gradient_Direction_RightToLeft));
    public static string Gradient_Direction_TopToBottom => Get(nameof(Gradient_Direction_TopToBottom));
    public static string Gradient_DistributionHint_Continuous => Get(nameof(Gradient_DistributionHint_Continuous));
    public static string Gradient_DistributionHint_PerGroup => Get(nameof(Gradient_DistributionHint_PerGroup));
    public static string Gradient_DistributionHint_PositionBased => Get(nameof(Gradient_DistributionHint_PositionBased));
    public static string Gradient_Distribution_Label => Get(nameof(Gradient_Distribution_Label));
    public static string Gradient_Position_Label => Get(nameof(Gradient_Position_Label));
    public static string Gradient_RemoveStop_Tooltip => Get(nameof(Gradient_RemoveStop_Tooltip));
    public static string Gradient_StopColor_Label => Get(nameof(Gradient_StopColor_Label));
    public static string Gradient_Stops_Eyebrow => Get(nameof(Gradient_Stops_Eyebrow));
    public static string Gradient_Stops_Label => Get(nameof(Gradient_Stops_Label));
    public static string MatrixGlyph_ColorMode_Label => Get(nameof(MatrixGlyph_ColorMode_Label));
    public static string MatrixGlyph_Color_Label => Get(nameof(MatrixGlyph_Color_Label));
    public static string MatrixGlyph_Font_Label => Get(nameof(MatrixGlyph_Font_Label));
    public static string MatrixGlyph_GradientEndColor_Label => Get(nameof(MatrixGlyph_GradientEndColor_Label));
    public static string MatrixGlyph_SourceProperty_Label => Get(nameof(MatrixGlyph_SourceProperty_Label));
    public static string MatrixGlyph_SourceProperty_Placeholder => Get(nameof(MatrixGlyph_SourceProperty_Placeholder));
    public static string PerLedColors_Anchor_End => Get(nameof(PerLedColors_Anchor_End));
    public static string PerLedColors_Anchor_Label => Get(nameof(PerLedColors_Anchor_Label));
    public static string PerLedColors_Anchor_Start => Get(nameof(PerLedColors_Anchor_Start));
    public static string PerLedColors_Description => Get(nameof(PerLedColors_Description));
    public static string PerLedColors_FlashPeriod_Label => Get(nameof(PerLedColors_FlashPeriod_Label));
    public static string PerLedColors_Heading => Get(nameof(PerLedColors_Heading));
    public static string PerLedColors_Offset_Label => Get(nameof(PerLedColors_Offset_Label));
    /// <summary>
    /// Validation messages are plain stored text like every other property here. This class checks
    /// no values and does not decide when a message applies.
    /// </summary>
    public static string PerLedColors_Offset_ValidationError => Get(nameof(PerLedColors_Offset_ValidationError));
    public static string PerLedColors_SlotCount => Get(nameof(PerLedColors_SlotCount));
    public static string PerLedColors_SlotCount_ValidationError => Get(nameof(PerLedColors_SlotCount_ValidationError));
    public static string Period_Label => Get(nameof(Period_Label));
    public static string Period_ValidationError => Get(nameof(Period_ValidationError));
    public static string Pulse_BaseColor_Label => Get(nameof(Pulse_BaseColor_Label));
    public static string Pulse_Curve_Label => Get(nameof(Pulse_Curve_Label));
    public static string Pulse_PeakColor_Label => Get(nameof(Pulse_PeakColor_Label));
    public static string Pulse_Period_Label => Get(nameof(Pulse_Period_Label));
    public static string RpmBar_AddStop_Content => Get(nameof(RpmBar_AddStop_Content));
    public static string RpmBar_ColorRamp_Eyebrow => Get(nameof(RpmBar_ColorRamp_Eyebrow));
    public static string RpmBar_ColorRamp_Label => Get(nameof(RpmBar_ColorRamp_Label));
    public static string RpmBar_GearThresholds_Eyebrow => Get(nameof(RpmBar_GearThresholds_Eyebrow));
    public static string RpmBar_GearThresholds_Label => Get(nameof(RpmBar_GearThresholds_Label));
    public static string RpmBar_ModeHint_Auto => Get(nameof(RpmBar_ModeHint_Auto));
    public static string RpmBar_ModeHint_Manual => Get(nameof(RpmBar_ModeHint_Manual));
    public static string RpmBar_Mode_Label => Get(nameof(RpmBar_Mode_Label));
    public static string RpmBar_Position_Label => Get(nameof(RpmBar_Position_Label));
    public static string RpmBar_RedlineBlinkPeriod_Label => Get(nameof(RpmBar_RedlineBlinkPeriod_Label));
    public static string RpmBar_RedlineBlink_Label => Get(nameof(RpmBar_RedlineBlink_Label));
    public static string RpmBar_RedlineColor_Label => Get(nameof(RpmBar_RedlineColor_Label));
    public static string RpmBar_RemoveStop_Tooltip => Get(nameof(RpmBar_RemoveStop_Tooltip));
    public static string RpmBar_StopColor_Label => Get(nameof(RpmBar_StopColor_Label));
    public static string RpmBar_ThresholdItem_Label => Get(nameof(RpmBar_ThresholdItem_Label));
    public static string Solid_Color_Label => Get(nameof(Solid_Color_Label));
    public static string StopList_AddStop_Content => Get(nameof(StopList_AddStop_Content));
    /// <summary>
    /// Names ending in Format return their stored text unformatted, so filling placeholders is up
    /// to the caller. An entry missing from the resources comes back empty.
    /// </summary>
    public static string StopList_Chip_AutomationNameFormat => Get(nameof(StopList_Chip_AutomationNameFormat));
    public static string StopList_Color_AutomationNameFormat => Get(nameof(StopList_Color_AutomationNameFormat));
    public static string StopList_CountFormat => Get(nameof(StopList_CountFormat));
    public static string StopList_End_Label => Get(nameof(StopList_End_Label));
    /// <summary>
    /// Fallback runs per key, so a short string such as this suffix can resolve from the neutral
    /// resources while a neighboring label resolves from a specific culture, when only the label
    /// has been translated.
    /// </summary>
    public static string StopList_PercentSuffix => Get(nameof(StopList_PercentSuffix));
    public static string StopList_Percent_AutomationNameFormat => Get(nameof(StopList_Percent_AutomationNameFormat));
    public static string StopList_RemoveStop_Tooltip => Get(nameof(StopList_RemoveStop_Tooltip));
    public static string StopList_Remove_AutomationNameFormat => Get(nameof(StopList_Remove_AutomationNameFormat));
    public static string StopList_Start_Label => Get(nameof(StopList_Start_Label));
    public static string StopList_StopFormat => Get(nameof(StopList_StopFormat));
    public static string StopList_Strip_AutomationName => Get(nameof(StopList_Strip_AutomationName));
    /// <summary>
    /// Unit strings follow the same per-key fallback, so an untranslated unit shows the
    /// neutral-resource text rather than nothing.
    /// </summary>
    public static string Unit_Degrees => Get(nameof(Unit_Degrees));
    public static string Unit_Milliseconds => Get(nameof(Unit_Milliseconds));
    public static string Unit_Rpm => Get(nameof(Unit_Rpm));
}
