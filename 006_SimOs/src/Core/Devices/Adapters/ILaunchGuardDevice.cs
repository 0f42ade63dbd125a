using System;
using System.Threading.Tasks;
using SimOs.Models;
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// The controller surface the Launch guard touches. Launch guard is deprecated product behavior.
/// </summary>
/// <remarks>
/// ILaunchGuardDevice declares only the wheel-controller members the Launch guard needs; ISimOsUsbDevice
/// implements it.
/// </remarks>
internal interface ILaunchGuardDevice
{
    /// <summary>
    /// Identifies the device across the guard's lifetime, separate from connection state.
    /// </summary>
    Guid Id { get; }
    bool IsConnected { get; }
    bool LaunchGuardEnabled { get; }
    int LaunchGuardSpeedKmh { get; }
    /// <summary>
    /// The effective clutch snapshot is only meaningful when HasEffectiveClutchState is true.
    /// </summary>
    bool HasEffectiveClutchState { get; }
    ClutchMode? EffectiveClutchSnapshotMode { get; }
    /// <summary>
    /// Refreshes the effective clutch snapshot; the result reports whether the refresh succeeded.
    /// </summary>
    Task<bool> RefreshEffectiveClutchStateAsync();
    ClutchMode? CurrentClutchMode { get; }
    LedSourceMode LedSourceMode { get; }
    LedActiveSource LedActiveSource { get; }
    /// <summary>
    /// Write-only: the guard publishes engagement and force expiry to the device and never reads
    /// them back here.
    /// </summary>
    bool IsLaunchGuardEngaged { set; }
    DateTimeOffset? LaunchGuardForcedUntilUtc { set; }
    Task<UsbCommandResult> SetClutchModeRuntimeAsync(ClutchMode clutchMode);
}
