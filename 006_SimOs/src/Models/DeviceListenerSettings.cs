namespace SimOs.Models;

/// <summary>
/// The "DeviceListener" section of the app's settings, bound at start. It holds no options yet.
/// </summary>
public sealed class DeviceListenerSettings
{
}
