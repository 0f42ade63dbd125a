/*
 * Immutable description of one port: name, vendor and product IDs, and descriptive text.
 */
namespace SimOs.BrabeTec;

public sealed record SerialPortInfo(string PortName, int VendorId, int ProductId, string Description);
