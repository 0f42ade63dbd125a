using System;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Devices.Core;

namespace SimOs.Core.Devices.FirmwareGate;

/// <summary>
/// Evaluates device firmware state and raises StatusChanged for adapters it tracks.
/// </summary>
public interface IFirmwareGate
{
    /// <summary>
    /// Synchronous evaluation of the device's current firmware state.
    /// </summary>
    FirmwareGateStatus Evaluate(IUsbDeviceAdapter adapter);

    /// <summary>
    /// Awaits the device's readiness, then evaluates.
    /// </summary>
    Task<FirmwareGateStatus> EvaluateAsync(IUsbDeviceAdapter adapter, CancellationToken cancellationToken = default);

    /// <summary>
    /// Raised only for adapters passed to Track and not yet removed by Untrack.
    /// </summary>
    event EventHandler<FirmwareGateStatusChangedEventArgs>? StatusChanged;

    /// <summary>Starts tracking the adapter's firmware state.</summary>
    void Track(IUsbDeviceAdapter adapter);

    /// <summary>
    /// Stops tracking so no further StatusChanged arises for this adapter.
    /// </summary>
    void Untrack(IUsbDeviceAdapter adapter);
}
