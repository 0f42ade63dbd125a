namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Reports the plugin ownership and install state for a single supported sim.
/// </summary>
public enum PluginStatus
{
    /// <summary>No SimOS plugin detected. Offer to install.</summary>
    NotInstalled,

    /// <summary>
    /// SimOS plugin installed. No UI action required.
    /// </summary>
    Ours,

    /// <summary>
    /// A SimHub plugin is present.
    /// </summary>
    SimHub,

    /// <summary>
    /// Something is present in the plugin location but no supported identity matched.
    /// </summary>
    Unknown,

    /// <summary>Sim is not plugin-managed by SimOS.</summary>
    NotApplicable,
}
