// Stand-in for LibUsbDotNet: the USB device registry lists the app searches. No USB driver is
// reached here, so every list is empty: the stand-in finds no device and invents none.
using System.Collections;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public static class UsbDevice
    {
        /// <summary>Raised when a USB call fails; none is made here.</summary>
        public static event EventHandler<UsbError>? UsbErrorEvent
        {
            add { }
            remove { }
        }

        /// <summary>The USB devices present: none found.</summary>
        public static UsbRegDeviceList AllDevices => new();
    }

    public class UsbError : EventArgs
    {
        public UsbError(string description) => Description = description;

        public string Description { get; }

        public override string ToString() => Description;
    }

    namespace Info
    {
        /// <summary>Anchors the namespace that app files import.</summary>
        internal static class NamespaceAnchor
        {
        }
    }

    namespace DeviceNotify
    {
        internal static class NamespaceAnchor
        {
        }

        namespace Info
        {
            internal static class NamespaceAnchor
            {
            }
        }
    }
}

namespace LibUsbDotNet.Main
{
    /// <summary>A USB device known to the system, by its device path.</summary>
    public abstract class UsbRegistry
    {
        public abstract string DevicePath { get; }
    }

    /// <summary>Matches devices by vendor and product id.</summary>
    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }

        public int Vid { get; }

        public int Pid { get; }
    }

    /// <summary>A list of USB devices; the lists here are empty.</summary>
    public class UsbRegDeviceList : IEnumerable<UsbRegistry>
    {
        private readonly List<UsbRegistry> _registries = [];

        /// <summary>The devices of the list that match: none, as the list is empty.</summary>
        public UsbRegDeviceList FindAll(UsbDeviceFinder finder) => new();

        public IEnumerator<UsbRegistry> GetEnumerator() => _registries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace LibUsbDotNet.WinUsb
{
    public abstract class WinUsbRegistry : UsbRegistry
    {
        /// <summary>The WinUSB devices of an interface class: none found, so false and an empty list.</summary>
        public static bool GetWinUsbRegistryList(Guid deviceInterfaceGuid, out List<WinUsbRegistry> deviceRegistryList)
        {
            deviceRegistryList = [];
            return false;
        }
    }
}
