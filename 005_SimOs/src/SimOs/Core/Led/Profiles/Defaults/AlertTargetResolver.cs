using SimOs.Core.Conditions;

namespace SimOs.Core.Led.Profiles.Defaults;

/// <summary>
/// Where one driving alert lights: the groups it targets and which LED of them. A placement the
/// map has no group for targets none.
/// </summary>
public sealed record AlertPlacement(RuleTarget Target, AlertLedEdge Edge)
{
    public bool IsResolvable => Target.Ids.Count > 0;
}

/// <summary>
/// Finds the groups of an LED map that show the default driving alerts: the warning group, whose
/// first, second and last LEDs are the triangle, car and fuel symbols, and the left and right
/// flag groups. Groups are found by role or by name.
/// </summary>
public static class AlertTargetResolver
{
    public sealed record Plan(
        AlertPlacement AbsTcLeft, AlertPlacement AbsTcRight, AlertPlacement WarningCar,
        AlertPlacement DrsLeft, AlertPlacement DrsRight,
        AlertPlacement WarningTriangle, AlertPlacement PitLimiter,
        AlertPlacement SpotterLeft, AlertPlacement SpotterRight,
        AlertPlacement WarningFuel, AlertPlacement LowFuel,
        AlertPlacement FlagsBoth);

    public static Plan Resolve(LedMap map)
    {
        string? warning = null, left = null, right = null;
        foreach (var cluster in map.Clusters ?? [])
        {
            foreach (var group in cluster.Groups)
            {
                var name = group.Name ?? string.Empty;
                var id = $"{cluster.Name}.{name}";
                if (group.Role == LedGroupRole.Warning || name.Contains("Warning", StringComparison.OrdinalIgnoreCase))
                    warning ??= id;
                else if (group.Role == LedGroupRole.Flag || name.Contains("Flag", StringComparison.OrdinalIgnoreCase))
                {
                    if (name.Contains("Left", StringComparison.OrdinalIgnoreCase)) left ??= id;
                    else if (name.Contains("Right", StringComparison.OrdinalIgnoreCase)) right ??= id;
                }
            }
        }

        var leftSide = Place(AlertLedEdge.Whole, left);
        var rightSide = Place(AlertLedEdge.Whole, right);
        var both = Place(AlertLedEdge.Mirror, left, right);
        return new Plan(
            leftSide, rightSide, Place(AlertLedEdge.Second, warning),
            leftSide, rightSide,
            Place(AlertLedEdge.First, warning), both,
            leftSide, rightSide,
            Place(AlertLedEdge.Last, warning), both,
            both);
    }

    private static AlertPlacement Place(AlertLedEdge edge, params string?[] ids)
        => new(RuleTarget.Groups(ids.OfType<string>().ToArray()), edge);
}
