using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core.Devices.Drivers;

/// <summary>
/// Orchestrates driver conflict detection and clearance: read primitives for the UI thread, and the
/// writer that clears a conflict.
/// </summary>
public interface IDriverMitigationService
{
    /// <summary>
    /// Conflict clearance may need elevation, so callers check IsRunningAsAdmin first.
    /// </summary>
    bool IsRunningAsAdmin { get; }
    /// <summary>
    /// Returns null when no conflict is found for the hardware id.
    /// </summary>
    Task<DriverConflictInfo?> DetectConflictAsync(string hardwareId);
    Task<DriverMitigationResult> ResolveConflictAsync(string hardwareId);

    /// <summary>
    /// Clears the historical attempt record for one device context.
    /// </summary>
    void ResetMitigationHistory(string hardwareId);

    /// <summary>
    /// True while a suspension journal exists — a prior run stopped services and did not
    /// finish restoring them (crash, kill, or timeout).
    /// </summary>
    bool HasInterruptedSuspension { get; }

    /// <summary>
    /// Stops every running conflicting service and returns the disposable that brings back the
    /// ones this run stopped.
    /// </summary>
    Task<IDriverServiceSuspension> SuspendConflictingServicesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>Restores anything a prior interrupted run left stopped; returns services restored.</summary>
    Task<int> RecoverInterruptedSuspensionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Finds a driver package inf file by name.
    /// </summary>
    string? FindInfInDriverStore(string infFileName);
}
