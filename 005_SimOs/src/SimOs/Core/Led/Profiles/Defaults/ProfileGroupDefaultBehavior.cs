namespace SimOs.Core.Led.Profiles.Defaults;

/// <summary>
/// Role a LED group plays, used to pick its default behavior.
/// </summary>
public enum LedGroupRole
{
    Generic,
    Rpm,
    GearMatrix,
    Matrix,
    Flag,
    Shift,
    Button,
    Encoder,
    PitLimiter,
    Drs,
    Warning,
}

/// <summary>
/// Same choices as PlacementLight under different member names.
/// </summary>
public enum AlertLedEdge
{
    Whole,
    First,
    Second,
    Last,
    /// <summary>The whole of the groups on both sides.</summary>
    Mirror,
}
