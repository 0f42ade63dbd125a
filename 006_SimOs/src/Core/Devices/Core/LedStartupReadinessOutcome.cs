namespace SimOs.Core.Devices.Core;

/// <summary>Startup readiness result; only Ready proves the backend is resolved and usable.</summary>
public enum LedStartupReadinessOutcome
{
    /// <summary>
    /// Unavailable, TimedOut and Canceled all mean the backend is not usable.
    /// </summary>
    NotRequired,
    Ready,
    Unavailable,
    TimedOut,
    Canceled
}
