using System.Collections.ObjectModel;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.ViewModels;

namespace SimOs.Services;

public interface IDeviceManagerService
{
    /// <summary>
    /// This collection is bound to the UI, so change it on the UI thread.
    /// </summary>
    ObservableCollection<DeviceViewModel> Devices { get; }

    /// <summary>Fires with the post-DFU device handle to auto-select the current wheel type in the flow.</summary>
    event Action<SimOsUsbDeviceAdapter>? WheelDetectedPostDfu;

    /// <summary>
    /// TriggerAutomaticNavigation.
    /// </summary>
    event Action TriggerAutomaticNavigation;

    /// <summary>A device found stranded as a bootloader.</summary>
    event Action<RecoveryArrival>? WheelArrivedInRecovery;

    /// <summary>
    /// Returns null when no adapter has this id, for example once the device has gone.
    /// </summary>
    IUsbDeviceAdapter? GetUsbDeviceAdapterById(Guid adapterId);
    /// <summary>
    /// Maps a navigation menu item back to its device. Returns null when none matches.
    /// </summary>
    DeviceViewModel? GetUsbDeviceViewModelByMenuItemId(string navigationViewItemId);

    /// <summary>
    /// One-shot: arms a wheel type trigger that fires WheelDetectedPostDfu on the next SimOS USB
    /// handle creation. Separate from the navigate-away observable so flow state isn't disturbed.
    /// </summary>
    void ArmPostDfuWheelTypeTrigger();

    /// <summary>Records where to land once a given device comes (back) into service.</summary>
    void ArmDeviceReturn(Guid? persistentId, Views.Pages.Device.DevicePageSection section);

    /// <summary>
    /// Hard-closes and disposes any current device that is in DFU bootloader mode so its USB device
    /// handle is released before an update/install workflow runs (DFU-unaware workflows can't tear
    /// the handle down themselves). No-op when no DFU device is present.
    /// </summary>
    Task CleanupDfuDevicesAsync();

    /// <summary>
    /// Forgets a device whose hardware has been physically removed: its per-PC record is dropped and
    /// it is taken out of the list, so it is forgotten now rather than when the next launch finds it
    /// missing. The caller has already confirmed this is what the user wants.
    /// </summary>
    Task ForgetDeviceAsync(Guid persistentId);
    /// <summary>
    /// Powers down every device this service holds.
    /// </summary>
    Task PowerDownDevicesAsync();
}
