// Stand-in for HidApiAdapter: the HID device search and the device calls the legacy wheel API makes.
// No native hidapi is reached here, so searches find nothing: no device is invented.
namespace HidApiAdapter;

public sealed class HidDeviceManager
{
    private static readonly HidDeviceManager Manager = new();

    private HidDeviceManager()
    {
    }

    public static HidDeviceManager GetManager() => Manager;

    /// <summary>Every HID collection present: none found.</summary>
    public List<HidDevice> SearchDevices() => [];

    /// <summary>The HID collections with the ids given: none found.</summary>
    public List<HidDevice> SearchDevices(int vendorId, int productId) => [];
}

/// <summary>A HID collection. None is ever found here, so none is connected: reads and writes fail.</summary>
public sealed class HidDevice
{
    private const string NotConnected = "The HID device is not connected.";

    private HidDevice()
    {
    }

    public int VendorId { get; }

    public int ProductId { get; }

    public bool IsConnected => false;

    public string Path() => string.Empty;

    public string Product() => string.Empty;

    public string SerialNumber() => string.Empty;

    public bool Connect() => false;

    public void Disconnect()
    {
    }

    /// <summary>Reads one report; -1 on failure.</summary>
    public int Read(byte[] buffer, int timeoutMilliseconds) => -1;

    /// <summary>Writes one report; -1 on failure.</summary>
    public int Write(ReadOnlySpan<byte> report) => -1;

    /// <summary>Writes the bytes as they are; -1 on failure.</summary>
    public int WriteRaw(ReadOnlySpan<byte> report) => -1;

    public string GetLastError() => NotConnected;
}
