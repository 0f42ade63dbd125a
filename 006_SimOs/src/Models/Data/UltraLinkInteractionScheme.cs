using SimOs.Resources.Strings;

namespace SimOs.Models.Data;

/// <summary>
/// Display captions for the LED-encoder interaction scheme.
/// </summary>
public static class UltraLinkInteractionScheme
{
    /// <summary>
    /// Inverted means rotating alone selects; otherwise the caption describes push-then-rotate
    /// selection.
    /// </summary>
    public static string CaptionFor(bool isInverted) =>
        isInverted
            ? DeviceUltraLinkStrings.Encoder_SchemeRotateSelects
            : DeviceUltraLinkStrings.Encoder_SchemePushRotateSelects;
}
