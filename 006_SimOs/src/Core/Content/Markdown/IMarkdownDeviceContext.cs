namespace SimOs.Core.Content.Markdown;

/// <summary>Supplies the connected device to markdown device controls.</summary>
public interface IMarkdownDeviceContext
{
    /// <summary>Gets a value indicating whether a device is present.</summary>
    bool IsConnected { get; }

    /// <summary>Gets the wheel type.</summary>
    string WheelType { get; }

    /// <summary>Gets the device identifier.</summary>
    string DeviceId { get; }

    /// <summary>Gets whether the device supports a named capability.</summary>
    bool HasCapability(string capabilityName);

    /// <summary>Gets the display name of the connected device.</summary>
    string? DisplayName => null;

    /// <summary>Gets whether a control would be enabled with newer device firmware.</summary>
    /// <returns><see langword="false"/> when firmware is not what holds the control back.</returns>
    bool NeedsFirmwareFor(string capabilityName, out string? minimumFirmware)
    {
        // The default reports firmware as never holding a control back, so a context without
        // firmware data leaves this check out.
        minimumFirmware = null;
        return false;
    }
}
