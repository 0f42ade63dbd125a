namespace SimOs.Models.Events;

/// <summary>
/// Event args for when a USB device is disconnected.
/// </summary>
public class UsbDeviceDisconnectedEventArgs : System.EventArgs
{
    /// <summary>
    /// The USB instance ID of the device.
    /// </summary>
    public string DeviceId { get; set; }

    /// <summary>
    /// Constructs a new event args with the provided DeviceId.
    /// </summary>
    /// <param name="deviceId">The ID of the disconnected USB device.</param>
    public UsbDeviceDisconnectedEventArgs(string deviceId)
    {
        // Stored as given; the constructor does not check for null or empty.
        DeviceId = deviceId;
    }
}
