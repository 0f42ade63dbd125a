namespace SimOs.Core.Devices.State;

/// <summary>
/// One place that decides whether recovery-mode wheels get a reboot button.
/// </summary>
/// <remarks>
/// The answer lives here instead of on each control, and tests can override it.
/// The override is held in an <see cref="AsyncLocal{T}"/> so that it follows the
/// asynchronous flow across <c>await</c> and thread switches, which a static
/// field would not.
/// </remarks>
public static class RecoveryRebootAvailability
{
    /// <summary>
    /// The build-wide answer is off, so the reboot button appears only where an override sets it
    /// for the current flow.
    /// </summary>
    private static bool IsAvailableInBuild => false;

    private static readonly AsyncLocal<bool?> FlowOverride = new();

    /// <summary>
    /// True only when the current flow enabled it for the duration of a scope.
    /// </summary>
    public static bool IsAvailable => FlowOverride.Value ?? IsAvailableInBuild;

    /// <summary>
    /// Sets the answer for the rest of the current asynchronous flow; disposing the
    /// returned scope restores the value that was in effect before.
    /// </summary>
    internal static IDisposable OverrideForCurrentFlow(bool isAvailable)
    {
        // The previous value is captured so nested scopes unwind correctly when each is disposed
        // in reverse order.
        var previous = FlowOverride.Value;
        FlowOverride.Value = isAvailable;
        return new RestoreScope(previous);
    }

    private sealed class RestoreScope(bool? previous) : IDisposable
    {
        public void Dispose()
        {
            // Restores the value from before, which may be null, meaning no override, rather than
            // forcing false.
            FlowOverride.Value = previous;
        }
    }
}
