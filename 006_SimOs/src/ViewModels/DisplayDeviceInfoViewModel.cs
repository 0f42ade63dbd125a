using SimOs.Core.Display;

namespace SimOs.ViewModels;

/// <summary>
/// Thin view model that wraps a display device info record for binding inside the
/// hardware tree. Exposes the device as a plain string label.
/// </summary>
public sealed class DisplayDeviceInfoViewModel
{
  public DisplayDeviceInfoViewModel(UsbTreeWalker.DisplayDeviceInfo info)
    {
        Info        = info;
        // The serial suffix is empty when the device reports no serial, so both label forms simply
        // end without it.
        var serial  = !string.IsNullOrEmpty(info.SerialNumber)
                      ? $" SN:{info.SerialNumber}"
                      : string.Empty;
        // Devices without a name fall back to type plus hex IDs, e.g. vendor 0x1A2B gives
        // "VID:1A2B".
        DisplayName = !string.IsNullOrEmpty(info.DeviceName)
                      ? $"{info.DeviceName} / {info.DevicePath}{serial}"
                      : $"{info.DisplayType} / VID:{info.VendorId:X4} PID:{info.ProductId:X4}{serial}";
    }

    public UsbTreeWalker.DisplayDeviceInfo Info { get; }

    /// <summary>Friendly name including serial number when available.</summary>
    public string DisplayName { get; }

    public override string ToString() => DisplayName;
}
