namespace SimOs.Core.Devices.Core;

/// <summary>
/// Shared LED startup readiness timing for SimOS device connections.
/// </summary>
public static class LedStartupReadiness
{
    /// <summary>
    /// Upper bound callers pass to WaitForLedStartupAsync when they have no timeout of their own.
    /// </summary>
    public static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(6);
}
