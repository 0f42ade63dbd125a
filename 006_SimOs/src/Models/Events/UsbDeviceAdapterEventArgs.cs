/*
 * Carries a USB device adapter in an event; the property stays settable after construction.
 */
using SimOs.Core.Devices.Core;

namespace SimOs.Models.Events;

public class UsbDeviceAdapterEventArgs : System.EventArgs
{
    public UsbDeviceAdapterEventArgs(IUsbDeviceAdapter usbDeviceAdapter)
    {
        UsbDevice = usbDeviceAdapter;
    }

    public IUsbDeviceAdapter UsbDevice { get; set; }
}
