using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects;

/// <summary>
/// Renders an RPM bar using a percent-driven threshold curve and trigger colors.
/// </summary>
public sealed record RpmBarEffect : ILedEffect
{
    public required RpmBarMode Mode { get; init; }
    public RgbColor RedlineColor { get; init; } = new(255, 0, 0);
    /// <summary>
    /// Defaults to 250, the redline blink period in milliseconds when none is set.
    /// </summary>
    public int RedlineBlinkPeriodMs { get; init; } = 250;

    /// <summary>
    /// Optional per-gear RPM thresholds. When provided, these override the global RPM range per gear.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<int>>? GearThresholds { get; init; }

    /// <summary>
    /// Optional per-LED colors; when provided, per-LED coloring overrides the auto color ramp.
    /// </summary>
    public IReadOnlyList<RgbColor>? PerLedColors { get; init; }

    /// <summary>
    /// Optional color ramp used when PerLedColors is not provided.
    /// </summary>
    public IReadOnlyList<RgbColor>? AutoColorRamp { get; init; }

    /// <summary>
    /// Optional percent positions (0-100) to align auto color ramp stops to specific LED indices.
    /// </summary>
    public IReadOnlyList<double>? ColorRampPositions { get; init; }
}
