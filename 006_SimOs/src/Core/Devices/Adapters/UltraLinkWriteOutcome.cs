namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// The truthful outcomes of an Ultra-Link write.
/// </summary>
public enum UltraLinkWriteOutcome
{
    /// <summary>Status 0 with runtime readback matching the request.</summary>
    Accepted,

    /// <summary>The controller stored the value and restarted to apply it.</summary>
    AcceptedRestarting,

    /// <summary>No reply inside the transaction timeout, or a reply malformed past recognition.</summary>
    NotAcknowledged,

    /// <summary>BUSY; the known rejection. Read back and report honestly.</summary>
    Refused,
}
