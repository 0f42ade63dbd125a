using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.ViewModels;

namespace SimOs.Services;

/// <summary>
/// Generic over the adapter type, so DeviceAdapter hands back the concrete adapter without a cast.
/// </summary>
public interface IDeviceInteractionService<TUsbDeviceAdapter>
    where TUsbDeviceAdapter : IUsbDeviceAdapter
{
    TUsbDeviceAdapter DeviceAdapter { get; }
    Task RequestEnterFirmwareUpdateModeAsync();
}
