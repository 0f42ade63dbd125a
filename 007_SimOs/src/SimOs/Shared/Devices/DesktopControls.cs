namespace SimOs.Shared.Devices;

/// <summary>
/// Semantic source attribution shared by the firmware, host tools, UI, and telemetry.
/// Values stay stable because logs and configuration records may outlive a build.
/// </summary>
public enum DesktopSourceKind
{
    /// <summary>
    /// New kinds take new numbers; renumbering would misattribute sources in existing logs and
    /// settings.
    /// </summary>
    NativeButton = 0,
    FunkyTilt = 1,
    UltraLink = 2,
}

/// <summary>
/// Semantic Desk Pad tilt directions. Wire values remain the existing explicit
/// 0–3 ordering used by settings, reports, and firmware storage.
/// </summary>
public enum DesktopFunkyDirection
{
    /// <summary>
    /// Order runs clockwise from Up; changing a value remaps stored tilt settings.
    /// </summary>
    Up = 0,
    Right = 1,
    Down = 2,
    Left = 3,
}
