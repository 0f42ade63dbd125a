/*
 * Identifies boards by USB vendor and product id and lists the matching serial ports from a
 * catalog. Boards still running the application firmware and boards with the updated identity are
 * both listed.
 */
namespace SimOs.BrabeTec;

public static class BrabeTecBoards
{
    public const int VendorId = 0x2341;
    public const int ApplicationProductId = 0x8036;
    public const int BootloaderProductId = 0x0036;

    // After the update the firmware renumbers itself; boards that were never updated keep
    // the identities above.
    public const int UpdatedVendorId = 0x35F9;
    public const int UpdatedProductId = 0x0999;

    public static IReadOnlyList<SerialPortInfo> Find(ISerialPortCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        // The ordinal case-insensitive sort compares text character by character, so "COM10" comes
        // before "COM3".
        return [.. catalog.GetPorts()
            .Where(port => IsApplication(port) || IsUpdated(port))
            .OrderBy(port => port.PortName, StringComparer.OrdinalIgnoreCase)];
    }

    public static bool IsApplication(SerialPortInfo port) =>
        port.VendorId == VendorId && port.ProductId == ApplicationProductId;

    public static bool IsUpdated(SerialPortInfo port) =>
        port.VendorId == UpdatedVendorId && port.ProductId == UpdatedProductId;

    /// <summary>
    /// Any product id under this vendor except the application id counts, not only
    /// BootloaderProductId.
    /// </summary>
    public static bool IsBootloader(SerialPortInfo port) =>
        port.VendorId == VendorId && port.ProductId != ApplicationProductId;
}
