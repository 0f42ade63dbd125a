namespace SimOs.Core.Display;

/// <summary>
/// Frame-rate choices offered for a display device.
/// </summary>
public static class FrameRateOptions
{
    /// <summary>
    /// A lower tier available on every device.
    /// </summary>
    public const int Low = 30;

    /// <summary>
    /// The higher tier, offered only on devices whose maximum reaches it.
    /// </summary>
    public const int High = 60;

    /// <summary>
    /// Given a saved frame rate and a device's maximum, <see cref="High"/> if the saved rate is above
    /// <see cref="Low"/> and the device offers it, otherwise <see cref="Low"/>.
    /// </summary>
    public static int Snap(int savedFps, int maxFps)
    {
        // Any saved rate above Low counts as a request for High, so 45 becomes 60 when the maximum
        // is at least 60 and 30 otherwise; a saved 30 or less, including 0 or a negative value,
        // always gives Low.
        return savedFps > Low && IsHighAvailable(maxFps) ? High : Low;
    }

    /// <summary>
    /// Whether a device whose maximum is <paramref name="maxFps"/> offers the <see cref="High"/> tier.
    /// </summary>
    public static bool IsHighAvailable(int maxFps) => maxFps >= High;
}
