/*
 * Carries the adapter whose gate status may have changed, or null when the dev bypass setting
 * changed.
 */
using SimOs.Core.Devices.Core;

namespace SimOs.Core.Devices.FirmwareGate;

public sealed class FirmwareGateStatusChangedEventArgs : EventArgs
{
    public FirmwareGateStatusChangedEventArgs(IUsbDeviceAdapter? adapter)
    {
        Adapter = adapter;
    }

    public IUsbDeviceAdapter? Adapter { get; }
}
