namespace SimOs.Services;

/// <summary>
/// What to do about starting a helper process.
/// </summary>
internal enum HelperLaunchAction
{
    /// <summary>Start it now.</summary>
    Launch,
    /// <summary>Wait before deciding again.</summary>
    Wait,
    /// <summary>Stop trying.</summary>
    GiveUp,
}
