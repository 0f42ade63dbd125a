/*
 * Immutable LED effect settings for a gradient, built from a required stop list and direction,
 * with an optional custom angle, a nullable animation mode, a distribution and group anchors.
 */
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Led.Effects;

public sealed record GradientEffect : ILedEffect
{
    public required IReadOnlyList<GradientStop> Stops { get; init; }

    public required GradientDirection Direction { get; init; }

    public double CustomAngleDegrees { get; init; }
    public GradientAnimationMode? AnimationMode { get; init; }
    public GradientDistribution Distribution { get; init; }
    public IReadOnlyDictionary<string, GradientGroupAnchor> GroupAnchors { get; init; }
}
