/*
 * Computes a CRC-32 over bytes, chunk by chunk, using a 256-entry lookup table built once when the
 * class is first used.
 */
namespace SimOs.Content.Sharing;

/// <summary>ISO-HDLC (ZIP) CRC-32 incremental computation.</summary>
internal static class SharePackageCrc32
{
    private static readonly uint[] Table = BuildTable();

    /// <summary>
    /// Start with 0; passing a previous result continues the checksum because the value is
    /// complemented on entry and exit, so Update(Update(0, a), b) equals Update(0, a followed by
    /// b).
    /// </summary>
    internal static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        var current = ~crc;
        foreach (var value in data)
        {
            current = Table[(int)((current ^ value) & 0xFF)] ^ (current >> 8);
        }

        return ~current;
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        // Each entry holds its byte value after eight shift-and-xor steps, letting Update process
        // a whole byte per lookup.
        for (uint entry = 0; entry < 256; entry++)
        {
            var current = entry;
            for (var bit = 0; bit < 8; bit++)
            {
                current = (current & 1) != 0 ? 0xEDB88320u ^ (current >> 1) : current >> 1;
            }

            table[entry] = current;
        }

        return table;
    }
}

/// <summary>Optional catalog provenance: advisory only, never required for transfer and never block-validating.</summary>
public sealed record SharePackageBasedOn(Guid CatalogItemId, int CatalogVersion, string Name, string Handle);
