using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Components;

/// <summary>
/// A line or marker drawn on one edge of a component; the domain twin of JsonZoneMarkerDefinition.
/// </summary>
public sealed record ZoneMarkerDefinition
{
    public ZoneMarkerEdge Edge { get; init; } = ZoneMarkerEdge.Top;
    public ArgbColor Color { get; init; }
    public string? ColorToken { get; init; }
    public double Thickness { get; init; } = 1.0;
    public string? MarkerPath { get; init; }
    public double? MarkerWidth { get; init; }
    public double? MarkerHeight { get; init; }
    public ZoneMarkerPlacement MarkerPlacement { get; init; } = ZoneMarkerPlacement.Start;
    public IReadOnlyList<ConditionalRule>? Rules { get; init; }
}
