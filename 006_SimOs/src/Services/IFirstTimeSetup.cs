namespace SimOs.Services;

/// <summary>
/// Owns the extra checklist run on the first launch of SimOS. The view asks to start it when its
/// content finishes loading; the driver re-raises that request until the run can begin, because on
/// the first launch nothing is connected and the content is current (so <c>ContentLoaded</c> has
/// already been raised before any device arrives). A device that then connects to an outdated unit
/// raises no <c>UpdateDetected</c>, so nothing else would start the run.
/// </summary>
public interface IFirstTimeSetup
{
    /// <summary>True while SimOS has not yet run the first-time setup.</summary>
    bool IsPending { get; }

    /// <summary>
    /// Runs the first-time setup if it is pending and its preconditions hold, then marks it done so
    /// it never recurs. Returns once the run has completed or is abandoned.
    /// </summary>
    Task RunAsync();
}
