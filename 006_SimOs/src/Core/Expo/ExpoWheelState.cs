using SimOs.Core.Devices.Core;
using SimOs.Core.GameTelemetry.Feeds;
using SimOs.Services;

namespace SimOs.Core.Expo;

// What the dial knows about one wheel. A head carries one of these for each wheel on the bus.
public sealed class ExpoWheelState
{
    public ExpoWheelState(IUsbDeviceAdapter adapter, TelemetryFeed feed)
    {
        Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        Feed = feed;
        Serial = adapter.Device?.SerialNumber ?? string.Empty;
        PortPath = adapter.UsbTreePath ?? string.Empty;

        // The key is the short form of the resolved serial, else the port path, else the
        // adapter's id.
        var serial = DeviceSerialNumber.Resolve(adapter);
        // HasSerial comes from the resolved serial, which may differ from the raw device serial
        // stored in Serial.
        HasSerial = !string.IsNullOrEmpty(serial);
        // Example: with no serial and no port path, the key falls back to the adapter id, so two
        // such wheels still get distinct keys.
        Key = HasSerial ? DeviceSerialNumber.ToShortForm(serial) : PortPath.Length > 0 ? PortPath : adapter.Id.ToString();
    }

    public IUsbDeviceAdapter Adapter { get; }

    public TelemetryFeed Feed { get; }

    public string Model => Adapter.Wheel?.Name ?? string.Empty;

    public string Serial { get; }

    public string Key { get; }

    public string PortPath { get; }

    public bool HasSerial { get; }

    public string LedMapKey => Adapter.Wheel?.LedMapKey ?? string.Empty;

    // The layout this wheel is on; null until one is chosen for it.
    public string? LayoutId { get; set; }

    public bool SameWheelAs(ExpoWheelState other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Any single match makes the two the same wheel: the same adapter, the same key, or the
        // same port where either lacks a serial.
        return Adapter.Id == other.Adapter.Id
            || string.Equals(Key, other.Key, StringComparison.OrdinalIgnoreCase)
            // Port path is the fallback only where a serial is absent.
            || ((!HasSerial || !other.HasSerial)
                && PortPath.Length > 0
                && string.Equals(PortPath, other.PortPath, StringComparison.OrdinalIgnoreCase));
    }
}
