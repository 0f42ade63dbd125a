/*
 * Turns Intel HEX text into a flat flash image that is bounded by the application area. Parse
 * validates each record through ReadRecord, places data records at their extended addresses in a
 * buffer filled with 0xFF, and trims that buffer after the highest byte written. The constructor
 * then scans the bytes for a USB device descriptor to fill the optional vendor and product ids.
 * LoadBundled and Load only supply the text and a display name to Parse.
 */
using System.Globalization;
using System.Reflection;

namespace SimOs.BrabeTec;

/// <summary>Firmware held as bytes, read from an Intel HEX file or the bundled resource.</summary>
public sealed class FirmwareImage
{
    /// <summary>Flash behind the bootloader: 32 KB less its 4 KB boot section.</summary>
    public const int ApplicationFlashSize = 28_672;

    private const int DescriptorLength = 18;

    private const string BundledResourceName =
        "CyleVex.BrabeTec.Firmware.LED_Firmware_SimhubDevice.hex";

    private readonly byte[] _data;

    private FirmwareImage(byte[] data, string name)
    {
        _data = data;
        Name = name;
        // If no descriptor is found, both USB id properties stay null.
        if (FindUsbIdentity(data) is { } identity)
        {
            UsbVendorId = identity.VendorId;
            UsbProductId = identity.ProductId;
        }
    }

    public string Name { get; }
    public ReadOnlyMemory<byte> Data => _data;

    public int? UsbVendorId { get; }
    public int? UsbProductId { get; }

    public static FirmwareImage LoadBundled()
    {
        Assembly assembly = typeof(FirmwareImage).Assembly;
        using Stream stream = assembly.GetManifestResourceStream(BundledResourceName)
            ?? throw new InvalidOperationException($"The bundled firmware resource {BundledResourceName} is missing.");
        using StreamReader reader = new(stream);
        return Parse(reader.ReadToEnd(), "LED_Firmware_SimhubDevice.hex");
    }

    public static FirmwareImage Load(string path) =>
        Parse(File.ReadAllText(path), Path.GetFileName(path));

    public static (int VendorId, int ProductId)? FindUsbIdentity(ReadOnlySpan<byte> flash)
    {
        // Every byte offset is tried, and the first one that passes is returned.
        for (int pos = 0; pos + DescriptorLength <= flash.Length; pos++)
        {
            ReadOnlySpan<byte> record = flash.Slice(pos, DescriptorLength);
            // The bytes tested are the 18-byte descriptor length, descriptor type 1, USB release
            // 2.00 and a control packet size of 8, 16, 32 or 64.
            bool plausible = record[0] == DescriptorLength &&
                             record[1] == 0x01 &&
                             record[2] == 0x00 &&
                             record[3] == 0x02 &&
                             record[7] is 8 or 16 or 32 or 64;
            if (plausible &&
                record[17] == 1)
            {
                // USB fields are little-endian, so the bytes 0x41 0x23 give 0x2341.
                int vendor = record[8] | (record[9] << 8);
                int product = record[10] | (record[11] << 8);
                return (vendor, product);
            }
        }

        return null;
    }

    public static FirmwareImage Parse(string hex, string name)
    {
        ArgumentNullException.ThrowIfNull(hex);
        // Addresses that no record covers keep the value 0xFF.
        byte[] flash = new byte[ApplicationFlashSize];
        flash.AsSpan().Fill(0xFF);
        int used = 0;
        int upper = 0;
        bool ended = false;
        int lineNumber = 0;

        // Splitting on '\n' followed by Trim accepts both LF and CRLF line endings.
        foreach (string raw in hex.Split('\n'))
        {
            lineNumber++;
            string line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            // Only blank lines may follow the end-of-file record.
            if (ended)
            {
                throw new FormatException($"Line {lineNumber} follows the end-of-file record.");
            }

            byte[] record = ReadRecord(line, lineNumber);
            int length = record[0];
            int address = (record[1] << 8) | record[2];
            byte type = record[3];
            ReadOnlySpan<byte> payload = record.AsSpan(4, length);

            switch (type)
            {
                case 0x00:
                    // An 02 record with segment 0x0100 sets upper to 0x1000, so data at 0x0020
                    // lands at 0x1020.
                    int target = upper + address;
                    if (target + length > ApplicationFlashSize)
                    {
                        throw new FormatException(
                            $"Line {lineNumber} writes past the 0x{ApplicationFlashSize:X4} bytes of application flash.");
                    }
                    payload.CopyTo(flash.AsSpan(target));
                    // Trimming uses the highest end reached and not the count of bytes written, so
                    // gaps inside the image stay 0xFF.
                    used = Math.Max(used, target + length);
                    break;
                case 0x01: ended = true; break;
                case 0x02: upper = ((payload[0] << 8) | payload[1]) << 4; break;
                case 0x04: upper = ((payload[0] << 8) | payload[1]) << 16; break;
                // Start-address records carry no flash data and are skipped.
                case 0x03:
                case 0x05: break;
                default: throw new FormatException($"Line {lineNumber} has unknown record type 0x{type:X2}.");
            }
        }

        if (!ended)
        {
            throw new FormatException("The file has no end-of-file record.");
        }
        if (used == 0)
        {
            throw new FormatException("The file holds no data.");
        }

        return new FirmwareImage(flash[..used], name);
    }

    private static byte[] ReadRecord(string line, int lineNumber)
    {
        // A record needs a colon plus at least five hex byte pairs, which is 11 characters, and
        // the colon makes the total length odd.
        if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
        {
            throw new FormatException($"Line {lineNumber} is not an Intel HEX record.");
        }
        byte[] record = new byte[(line.Length - 1) / 2];
        for (int i = 0; i < record.Length; i++)
        {
            if (!byte.TryParse(
                    line.AsSpan(1 + i * 2, 2),
                    NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture,
                    out record[i]))
            {
                throw new FormatException($"Line {lineNumber} holds a character that is not hexadecimal.");
            }
        }
        // Besides the data, a record holds a count byte, two address bytes, a type byte and a
        // checksum byte.
        if (record.Length != record[0] + 5)
        {
            throw new FormatException($"Line {lineNumber} has a length that does not match its byte count.");
        }
        int sum = 0;
        foreach (byte value in record)
        {
            sum += value;
        }
        // The checksum byte makes the sum of every byte in the record, itself included, a multiple
        // of 256.
        if (sum % 256 != 0)
        {
            throw new FormatException($"Line {lineNumber} fails its checksum.");
        }
        return record;
    }
}
