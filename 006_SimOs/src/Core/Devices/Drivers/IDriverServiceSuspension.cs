namespace SimOs.Core.Devices.Drivers;

/// <summary>
/// Disposable return from <see cref="IDriverMitigationService.SuspendConflictingServicesAsync"/>:
/// releasing it restarts the services this suspension stopped.
/// </summary>
public interface IDriverServiceSuspension : IAsyncDisposable
{
    /// <summary>True when a conflicting service actually had to be stopped.</summary>
    bool AnyServiceStopped { get; }
}
