/*
 * Builds a map from 16-bit vendor id to vendor name out of a usb.ids-style text stream. Only
 * unindented lines of four hex digits, whitespace and a name count. Comment, blank and indented
 * lines are skipped, reading stops at the first section-marker line, and a repeated id keeps its
 * first name.
 */
namespace SimOs.Core.Diagnostics.UsbIds;

internal static class UsbIdsParser
{
    private static readonly string[] SectionMarkers = ["C ", "AT ", "HID ", "R ", "PHY ", "BIAS ", "HUT ", "L ", "HCC ", "VT "];

    public static Dictionary<ushort, string> Parse(Stream stream)
    {
        var vendors = new Dictionary<ushort, string>();
        using var reader = new StreamReader(stream, System.Text.Encoding.GetEncoding("iso-8859-1"));
        while (reader.ReadLine() is { } rawLine)
        {
            if (rawLine.Length == 0 || rawLine[0] == '#') continue;
            if (IsNonVendorSection(rawLine)) break;
            var line = rawLine.AsSpan().TrimEnd();
            if (line.IsEmpty || char.IsWhiteSpace(line[0])) continue;
            // Needs four hex digits, a separator and at least one name character, as in "1234 A".
            if (line.Length < 4 + 2) continue;
            if (!char.IsWhiteSpace(line[4])) continue;
            if (!ushort.TryParse(line[..4], System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var id)) continue;
            var name = line[4..].Trim().ToString();
            if (name.Length > 0) vendors.TryAdd(id, name);
        }
        return vendors;
    }

    private static bool IsNonVendorSection(string line)
    {
        foreach (var prefix in SectionMarkers)
            if (line.StartsWith(prefix, StringComparison.Ordinal)) return true;
        return false;
    }
}
