namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// Three truthful outcomes for a button-modes write. The restart class means the controller accepted the staged
/// value and began restarting to apply it, so the value persists and is reported rather than erased.
/// </summary>
public enum ButtonModesWriteOutcome
{
    /// <summary>The controller stored the value.</summary>
    Accepted,
    /// <summary>The controller accepted the staged value and restarted to apply it.</summary>
    AcceptedRestarting,
    /// <summary>
    /// The controller refused the write. The caller surfaces RemappingStatusHintText and retries later.
    /// </summary>
    NotAccepted
}
