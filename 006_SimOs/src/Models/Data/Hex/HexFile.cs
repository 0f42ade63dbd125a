using System.Globalization;
using SimOs.Models.Exceptions;

namespace SimOs.Models.Data.Hex;

/// <summary>
/// A firmware image read from an Intel HEX file: byte address to byte.
/// </summary>
public sealed class HexFile
{
    private readonly Dictionary<uint, byte> _bytes = new();

    public HexFile(string filePath)
    {
        uint upperAddress = 0;
        foreach (var rawLine in File.ReadLines(filePath))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
                continue;
            if (line[0] != ':' || line.Length < 11)
                throw new HexFileException($"Invalid hex record: {line}");

            byte[] record;
            try
            {
                record = Convert.FromHexString(line.AsSpan(1));
            }
            catch (FormatException ex)
            {
                throw new HexFileException($"Invalid hex record: {line}", ex);
            }

            int count = record[0];
            if (record.Length != count + 5 || record.Aggregate(0, (sum, b) => sum + b) % 256 != 0)
                throw new HexFileException($"Bad length or checksum: {line}");

            var offset = (uint)(record[1] << 8 | record[2]);
            switch (record[3])
            {
                case 0x00:
                    for (var i = 0; i < count; i++)
                        _bytes[upperAddress + offset + (uint)i] = record[4 + i];
                    break;
                case 0x01:
                    return;
                case 0x02:
                    upperAddress = (uint)(record[4] << 8 | record[5]) << 4;
                    break;
                case 0x04:
                    upperAddress = (uint)(record[4] << 8 | record[5]) << 16;
                    break;
            }
        }
    }

    /// <summary>
    /// The bytes of a device memory region; addresses count in units of bytesPerAddress bytes and
    /// bytes the file leaves out read as 0xFF.
    /// </summary>
    public byte[] GetMemoryRegion(uint address, uint size, byte bytesPerAddress)
    {
        var data = new byte[size * bytesPerAddress];
        var start = address * bytesPerAddress;
        for (uint i = 0; i < data.Length; i++)
            data[i] = _bytes.TryGetValue(start + i, out var b) ? b : (byte)0xFF;
        return data;
    }
}
