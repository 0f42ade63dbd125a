namespace SimOs.Core.Display.Touchpad;

/// <summary>
/// User-tunable touchpad behaviour. Distances are in external touch-panel pixels.
/// </summary>
public sealed record TouchpadTuning
{
    /// <summary>
    /// Shared instance; records are immutable, so callers derive variants with a with-expression.
    /// </summary>
    public static TouchpadTuning Default { get; } = new();

    /// <summary>A contact at or under this many milliseconds is a tap.</summary>
    public int TapMaxMilliseconds { get; init; } = 200;

    /// <summary>A contact moving at most this far, in touch pixels, may still be a tap.</summary>
    public int TapMaxDistancePixels { get; init; } = 8;

    /// <summary>A contact held at least this long before lifting is a right click, when enabled.</summary>
    public int LongPressMilliseconds { get; init; } = 600;

    /// <summary>Two simultaneous contacts released at most this long after the first is a right click.</summary>
    public int TwoFingerTapMaxMilliseconds { get; init; } = 300;

    /// <summary>Scroll wheel notches per touch pixel averaged across two-finger contacts.</summary>
    public double ScrollWheelUnitsPerTouchPixel { get; init; } = 4;

    /// <summary>A relative contact must move at least this far, in touch pixels, from its landing place before the pointer moves.</summary>
    public int DeadZonePixels { get; init; } = 2;

    /// <summary>One physical touch-panel width, as a fraction of the desktop width, gives unity speed.</summary>
    public double DesktopFractionPerTouchWidth { get; init; } = 0.25;

    /// <summary>Relative-mode speed multiplier.</summary>
    public double Speed { get; init; } = 1.0;

    /// <summary>Relative-mode acceleration begins above this speed, in touch pixels per second.</summary>
    public double AccelerationSlowPixelsPerSecond { get; init; } = 200;

    /// <summary>Relative-mode acceleration reaches its maximum at or above this speed, in touch pixels per second.</summary>
    public double AccelerationFastPixelsPerSecond { get; init; } = 1200;

    /// <summary>Relative-mode acceleration multiplier at the fast boundary.</summary>
    public double AccelerationMaximum { get; init; } = 2.5;
}
