/*
 * Wraps one UnifiedControllerUsbDeviceAdapter for device interaction. It copies the serial number
 * of the adapter's device once at construction and passes requests to enter firmware update mode
 * to the adapter's SetEnterDfu.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Devices.Adapters;

namespace SimOs.Services;

public class UnifiedControllerDeviceInteractionService : ObservableObject, IDeviceInteractionService<UnifiedControllerUsbDeviceAdapter>
{
    public UnifiedControllerDeviceInteractionService(UnifiedControllerUsbDeviceAdapter unifiedControllerUsbDeviceAdapter)
    {
        DeviceAdapter = unifiedControllerUsbDeviceAdapter;
        // Read once here, so the adapter's Device must already be available when the service is
        // built.
        SerialNumber = DeviceAdapter.Device.SerialNumber;
    }
    
    public string SerialNumber { get; }

    public UnifiedControllerUsbDeviceAdapter DeviceAdapter { get; }
    
    public Task RequestEnterFirmwareUpdateModeAsync()
    {
        return DeviceAdapter.SetEnterDfu();
    }
}
