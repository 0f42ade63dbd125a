// Stand-in for LibUsbDfu: opening a DFU device through LibUsbDotNet. The device lists here are empty,
// so no DFU device is opened and none is invented.
using LibUsbDotNet.Main;

namespace LibUsbDfu;

public sealed class Device : DeviceProgramming.Dfu.Device
{
    private Device()
    {
    }

    /// <summary>Opens the first device of the list with the ids given; null when there is none.</summary>
    public static Device? OpenFirst(UsbRegDeviceList registries, int vid, int pid) =>
        registries.FindAll(new UsbDeviceFinder(vid, pid)).Select(Open).FirstOrDefault(device => device is not null);

    /// <summary>Opens the device of a registry entry.</summary>
    public static bool TryOpen(UsbRegistry registry, out Device device)
    {
        device = Open(registry)!;
        return device is not null;
    }

    public bool IsOpen() => false;

    public override void DownloadFirmware(DeviceProgramming.Memory.RawMemory memory) => throw NotOpen();

    public override void Manifest() => throw NotOpen();

    public override void ResetToIdle() => throw NotOpen();

    /// <summary>No USB driver is reached here, so no registry entry opens.</summary>
    private static Device? Open(UsbRegistry registry) => null;

    private static InvalidOperationException NotOpen() => new("No DFU device is open.");
}
