namespace SimOs.Core.Devices;

/// <summary>Exposes the USB product string a device reports.</summary>
public interface IUsbProductStringSource
{
    /// <summary>
    /// The string exactly as the device reports it.
    /// </summary>
    string ProductString { get; }
}
