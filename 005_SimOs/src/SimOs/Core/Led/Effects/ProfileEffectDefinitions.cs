using System.Text.Json.Serialization;
using SimOs.Core.Led.Fonts;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Led.Effects;

/// <summary>
/// How a gradient spreads over LEDs: per group, across all of them, or by position.
/// </summary>
public enum GradientDistribution
{
    PerGroup,
    Continuous,
    PositionBased,
}

public enum GradientAnimationMode
{
    /// <summary>Position-based gradient slides through spatial positions over time.</summary>
    Sweep,

    /// <summary>Colors shift one position per tick.</summary>
    Shift,
}

public enum LedAnchor
{
    /// <summary>Anchor to the LED closest to player-left.</summary>
    Start,

    /// <summary>Anchor to the LED closest to player-right.</summary>
    End,
}

public enum PulseCurve
{
    /// <summary>Linear interpolation between base and peak.</summary>
    Linear,

    /// <summary>Smooth sine curve between base and peak.</summary>
    Sine,
}

public enum RpmBarMode
{
    /// <summary>Auto-scales the RPM range.</summary>
    Auto,

    /// <summary>User-specified RPM range.</summary>
    Manual,
}
