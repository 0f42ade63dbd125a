namespace SimOs.Models.Data;

/// <summary>
/// The LED idle animation configuration reported by the wheelbase firmware.
/// </summary>
public sealed record FirmwareIdleAnimationConfiguration(
    FirmwareIdleEffect Effect,
    FirmwareIdleColorTheme ColorTheme,
    byte BrightnessStep,
    bool SpatialSupported)
{
    public const byte MinimumBrightnessStep = 1;
    public const byte MaximumBrightnessStep = 10;

    /// <summary>
    /// A brightness of 0 or above 10 makes the configuration invalid, as does an undefined effect
    /// or theme.
    /// </summary>
    public bool IsValid =>
        Enum.IsDefined(Effect)
        && Enum.IsDefined(ColorTheme)
        && BrightnessStep is >= MinimumBrightnessStep and <= MaximumBrightnessStep;

    /// <summary>
    /// Payload bytes: [effect, colorTheme, brightness].
    /// </summary>
    public byte[] GetPayload() =>
        new[] { (byte)Effect, (byte)ColorTheme, BrightnessStep };

    /// <summary>
    /// report(189) = [.., id, effect, colorTheme, spatialSupported, brightness].
    /// </summary>
    public static bool TryParseGetResponse(
        ReadOnlySpan<byte> report,
        out FirmwareIdleAnimationConfiguration? configuration) =>
        TryParseStoredConfigurationResponse(report, out configuration);

    /// <summary>
    /// Parses an applied-configuration response, which uses the same layout
    /// as the get response.
    /// </summary>
    public static bool TryParseAppliedResponse(
        ReadOnlySpan<byte> report,
        out FirmwareIdleAnimationConfiguration? configuration) =>
        TryParseStoredConfigurationResponse(report, out configuration);

    /// <summary>
    /// Brightness is read from byte 5 and spatial support from byte 4, the reverse of the payload
    /// order.
    /// </summary>
    private static bool TryParseStoredConfigurationResponse(
        ReadOnlySpan<byte> report,
        out FirmwareIdleAnimationConfiguration? configuration)
    {
        configuration = null;
        if (report.Length < 6 || report[1] != 189)
        {
            return false;
        }

        var response = new FirmwareIdleAnimationConfiguration(
            (FirmwareIdleEffect)report[2],
            (FirmwareIdleColorTheme)report[3],
            report[5],
            report[4] != 0);
        // Enum casts accept any byte, so values are checked before the configuration is returned.
        if (!response.IsValid)
        {
            return false;
        }

        configuration = response;
        return true;
    }

    /// <summary>
    /// report(191) = [.., id, status, effect, colorTheme, brightness];
    /// a status of 0 means success.
    /// </summary>
    public static bool TryParsePreviewResponse(
        ReadOnlySpan<byte> report,
        out FirmwareIdleAnimationConfiguration? configuration)
    {
        configuration = null;
        // A nonzero status in byte 2 counts as failure even if the rest of the report is well
        // formed.
        if (report.Length < 6
            || report[1] != 191
            || report[2] != 0)
        {
            return false;
        }

        // Preview reports carry no spatial flag, so it is always false here.
        var response = new FirmwareIdleAnimationConfiguration(
            (FirmwareIdleEffect)report[3],
            (FirmwareIdleColorTheme)report[4],
            report[5],
            false);
        if (!response.IsValid)
        {
            return false;
        }

        configuration = response;
        return true;
    }
}
