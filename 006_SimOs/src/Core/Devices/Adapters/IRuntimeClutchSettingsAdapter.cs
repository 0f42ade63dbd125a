using System.Threading.Tasks;
using SimOs.Models;
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// Runtime clutch surface shared by device adapters. Runtime writes apply for the active session;
/// save writes persist to device storage.
/// </summary>
public interface IRuntimeClutchSettingsAdapter
{
    /// <summary>
    /// Applies the clutch mode for the active session without persisting it.
    /// </summary>
    Task<UsbCommandResult> SetClutchModeRuntimeAsync(ClutchMode clutchMode);

    /// <summary>
    /// Applies the bite point for the active session without persisting it. Null clears the
    /// runtime override; the device keeps its persistent value.
    /// </summary>
    Task<UsbCommandResult> SetBitePointRuntimeAsync(double? bitePoint);

    /// <summary>Persists the clutch mode to device storage.</summary>
    Task<UsbCommandResult> SaveClutchModeAsync(ClutchMode clutchMode);

    /// <summary>Persists the bite point to device storage.</summary>
    Task<UsbCommandResult> SaveBitePointAsync(double? bitePoint);
}
