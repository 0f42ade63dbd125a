namespace SimOs.Models.EventArgs;

/// <summary>
/// Event args for the DeviceChanged event.
/// </summary>
public class DeviceChangedEventArgs : System.EventArgs
{
    /// <summary>
    /// Constructs a new <see cref="DeviceChangedEventArgs"/>
    /// </summary>
    public DeviceChangedEventArgs(string deviceName, DeviceListenerFilterDefinition matchingDefinition, string deviceInstanceId)
    {
        // All three values are stored as given and stay settable afterwards.
        DeviceName = deviceName;
        DeviceDefinition = matchingDefinition;
        DeviceInstanceId = deviceInstanceId;
    }

    public string DeviceName { get; set; }
    public DeviceListenerFilterDefinition DeviceDefinition { get; set; }
    public string DeviceInstanceId { get; set; }
}
