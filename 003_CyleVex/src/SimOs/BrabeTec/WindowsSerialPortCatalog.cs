/*
 * Lists serial ports by querying WMI for PnP entities of one device class, taking only their Name
 * and PNPDeviceID. Each result is passed to Parse, which keeps entries whose name contains a
 * parenthesised COM port and pulls vendor and product IDs from the device ID. Entries Parse
 * rejects are skipped.
 */
using System.Globalization;
using System.Management;
using System.Text.RegularExpressions;

namespace SimOs.BrabeTec;

public sealed partial class WindowsSerialPortCatalog : ISerialPortCatalog
{
    /// <summary>
    /// Only the two properties read by GetPorts are selected.
    /// </summary>
    private const string PortsQuery =
        "SELECT Name, PNPDeviceID FROM Win32_PnPEntity " +
        "WHERE ClassGuid = '{4d36e978-e325-11ce-bfc1-08002be10318}'";

    public IReadOnlyList<SerialPortInfo> GetPorts()
    {
        List<SerialPortInfo> ports = [];
        using ManagementObjectSearcher searcher = new(PortsQuery);
        using ManagementObjectCollection results = searcher.Get();

        foreach (ManagementBaseObject result in results)
        {
            // Each result is disposed once its properties are read.
            using (result)
            {
                // The "as string" casts turn missing or non-string values into null, which Parse
                // rejects for the name and treats as empty for the device ID.
                SerialPortInfo? port = Parse(result["Name"] as string, result["PNPDeviceID"] as string);
                if (port is not null)
                    ports.Add(port);
            }
        }

        return ports;
    }

    // Win32_PnPEntity.Name for a serial adapter is its Device Manager friendly
    // name, e.g. "USB Serial Device (COM7)" or "Arduino Uno (COM3)". The PNP
    // device ID carries VID_/PID_ for USB adapters; where they are missing the
    // IDs are reported as 0.
    public static SerialPortInfo? Parse(string? name, string? pnpDeviceId)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // The leftmost "(COMn)" is matched case-insensitively and its casing is kept, so "(com3)"
        // yields "com3"; without one the entry is dropped.
        Match portName = PortNamePattern().Match(name);
        if (!portName.Success)
            return null;

        // The match, parentheses included, is cut out and the rest trimmed to form the
        // description.
        string description = name.Remove(portName.Index, portName.Length).Trim();
        // A null device ID becomes empty, so both ID patterns fail and report 0.
        string pnp = pnpDeviceId ?? string.Empty;

        return new SerialPortInfo(
            portName.Groups["port"].Value,
            ReadHex(VendorPattern().Match(pnp)),
            ReadHex(ProductPattern().Match(pnp)),
            description);
    }

    private static int ReadHex(Match match) =>
        match.Success ? int.Parse(match.Groups["id"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture) : 0;

    [GeneratedRegex(@"\((?<port>COM\d+)\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PortNamePattern();

    [GeneratedRegex(@"VID_(?<id>[0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VendorPattern();

    [GeneratedRegex(@"PID_(?<id>[0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ProductPattern();
}
