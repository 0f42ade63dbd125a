namespace SimOs.Models;

/// <summary>
/// One USB identity the device listener watches for, and how an arrival that matches it is opened.
/// A null ProductId matches every product of the vendor.
/// </summary>
public sealed record DeviceListenerFilterDefinition(
    int? VendorId,
    int? ProductId,
    string? SerialNumber,
    string? Label,
    string? InterfaceName,
    bool RequiresCommandCollection,
    int? ReportId,
    bool IsDeviceProgrammer,
    bool HasSubInterface)
{
    /// <summary>Whether a device instance id or path names this filter's vendor and product.</summary>
    public bool Matches(string deviceInstanceId) =>
        (VendorId is not { } vendorId || deviceInstanceId.Contains($"vid_{vendorId:x4}", StringComparison.OrdinalIgnoreCase))
        && (ProductId is not { } productId || deviceInstanceId.Contains($"pid_{productId:x4}", StringComparison.OrdinalIgnoreCase))
        && (SerialNumber is null || deviceInstanceId.Contains(SerialNumber, StringComparison.OrdinalIgnoreCase));
}
