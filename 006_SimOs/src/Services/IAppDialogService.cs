/*
 * Modal prompts that device and update code awaits. Only the reboot-required dialog returns a
 * plain Task, so it gives the caller no answer to act on.
 */
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Drivers;

namespace SimOs.Services;

public interface IAppDialogService
{
    Task<bool> ShowUpdatePromptAsync(SimOs.Core.IUpdateManager updateManager);
    Task<bool> ShowWheelTypeUpdateAsync(SimOsUsbDeviceAdapter simOsUsbDeviceAdapter);
    Task<bool> ShowDriverConflictDialogAsync(DriverConflictInfo conflictInfo);
    Task ShowRebootRequiredDialogAsync();

    /// <summary>Asks for the final go-ahead before a device is forgotten.</summary>
    Task<bool> ShowForgetDeviceConfirmationAsync(string deviceName);
}
