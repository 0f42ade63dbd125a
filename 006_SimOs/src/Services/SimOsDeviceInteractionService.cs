/*
 * Wraps a SimOS USB device adapter for the UI. It exposes a shortened serial number and passes the
 * firmware update mode request on to the adapter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Devices.Adapters;

namespace SimOs.Services;

public class SimOsDeviceInteractionService : ObservableObject, IDeviceInteractionService<SimOsUsbDeviceAdapter>
{
    public SimOsDeviceInteractionService(SimOsUsbDeviceAdapter simOsUsbDeviceAdapter)
    {
        DeviceAdapter = simOsUsbDeviceAdapter;

        try
        {
            // Keeps the first six characters of the shortened serial. If shortening or the cut
            // throws, for example on non-hex digits or a result under six characters, the raw
            // serial is used.
            SerialNumber = GetShortSerialFromUsb(DeviceAdapter.Device.SerialNumber).Substring(0, 6);
        }
        catch
        {
            SerialNumber = DeviceAdapter.Device.SerialNumber;
        }
    }

    public string SerialNumber { get; }

    public SimOsUsbDeviceAdapter DeviceAdapter { get; }

    public Task RequestEnterFirmwareUpdateModeAsync()
    {
        return DeviceAdapter.SetEnterDfuAsync();
    }

    public static string GetShortSerialFromUsb(string serial)
    {
        serial = serial?.Trim().ToUpperInvariant() ?? string.Empty;

        // already short / displayable serial
        if (serial.Length == 12)
            return serial;

        // 24-hex USB descriptor serial format
        if (serial.Length == 24)
        {
            uint part1 = Convert.ToUInt32(serial.Substring(0, 8), 16);
            uint part2 = Convert.ToUInt32(serial.Substring(8, 8), 16);
            uint part3 = Convert.ToUInt32(serial.Substring(16, 8), 16);

            // For example, "000000010000ABCD00000002" gives part1 1, part2 0xABCD and part3 2.
            // That makes sum 3 and tail 0, which produces "000000030000".
            uint sum = part1 + part3;
            ushort tail = (ushort)(part2 >> 16);

            return $"{sum:X8}{tail:X4}";
        }

        return serial;
    }
}
