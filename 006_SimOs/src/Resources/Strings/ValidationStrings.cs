/*
 * Supplies localized validation and advisory messages from the embedded
 * SimOs.Resources.Strings.ValidationStrings resources, looked up by property name each time a
 * property is read.
 */
using System.Globalization;
using System.Resources;

namespace SimOs.Resources.Strings;

public static class ValidationStrings
{
    private static ResourceManager? resourceManager;

    /// <summary>
    /// Built once on first use and then reused; the base name must equal the embedded resource's
    /// name.
    /// </summary>
    public static ResourceManager ResourceManager =>
        resourceManager ??= new ResourceManager("SimOs.Resources.Strings.ValidationStrings", typeof(ValidationStrings).Assembly);

    /// <summary>
    /// Null means CurrentUICulture at lookup time; this Culture is independent of the ones on the
    /// other string classes.
    /// </summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>
    /// A key missing from every culture yields an empty string, so a validation message can come
    /// out blank rather than throwing.
    /// </summary>
    private static string Get(string name) => ResourceManager.GetString(name, Culture) ?? string.Empty;

    public static string Advisory_UnknownEventName => Get(nameof(Advisory_UnknownEventName));
    public static string Advisory_UnknownTelemetryPath => Get(nameof(Advisory_UnknownTelemetryPath));
    public static string AllowList_NotAllowed => Get(nameof(AllowList_NotAllowed));
    public static string FontWeight_Invalid => Get(nameof(FontWeight_Invalid));
    public static string HexColor_Invalid => Get(nameof(HexColor_Invalid));
    public static string Identifier_Invalid => Get(nameof(Identifier_Invalid));
    public static string IntegerList_Invalid => Get(nameof(IntegerList_Invalid));
    public static string LedMapEditor_Save_BlockedByInvalidIndices => Get(nameof(LedMapEditor_Save_BlockedByInvalidIndices));
    public static string LedMapEditor_Send_DeviceMapKeyMismatchFormat => Get(nameof(LedMapEditor_Send_DeviceMapKeyMismatchFormat));
    public static string LedMapEditor_Send_NoCompatibleDeviceSelected => Get(nameof(LedMapEditor_Send_NoCompatibleDeviceSelected));
    public static string LedProfileStudio_LedCount_Invalid => Get(nameof(LedProfileStudio_LedCount_Invalid));
    public static string LedProfileStudio_RedlineBlinkInterval_Invalid => Get(nameof(LedProfileStudio_RedlineBlinkInterval_Invalid));
    public static string Overlay_MaxBelowMin => Get(nameof(Overlay_MaxBelowMin));
    public static string Overlay_MinAboveMax => Get(nameof(Overlay_MinAboveMax));
    public static string Range_NotANumber => Get(nameof(Range_NotANumber));
    /// <summary>
    /// The Format keys are returned raw for the caller to fill with string.Format, which throws if
    /// the text references more arguments than are passed.
    /// </summary>
    public static string Range_OutOfRangeFormat => Get(nameof(Range_OutOfRangeFormat));
    public static string Range_OutOfRangeWithUnitFormat => Get(nameof(Range_OutOfRangeWithUnitFormat));
    public static string RequiredText_Missing => Get(nameof(RequiredText_Missing));
    public static string RgbColor_Invalid => Get(nameof(RgbColor_Invalid));
    /// <summary>
    /// Each property reads through Get with its own name as the key, so renaming one breaks the
    /// link to its resource entry.
    /// </summary>
    public static string Scope_InvalidFieldsFormat => Get(nameof(Scope_InvalidFieldsFormat));
    public static string Scope_OneInvalidField => Get(nameof(Scope_OneInvalidField));
    public static string StepValue_Zero => Get(nameof(StepValue_Zero));
    public static string Threshold_EndBelowStart => Get(nameof(Threshold_EndBelowStart));
    public static string Threshold_StartAboveEnd => Get(nameof(Threshold_StartAboveEnd));
}
