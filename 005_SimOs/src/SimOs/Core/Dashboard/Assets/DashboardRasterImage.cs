/*
 * Reads an image's format and pixel size from its leading bytes without decoding it. TryReadHeader
 * tests PNG, JPEG, WebP, GIF and BMP signatures in turn and reads the size inline or through a
 * per-format helper. MediaType and IsWithinLimits then serve callers that act on the result.
 */
using System.Buffers.Binary;

namespace SimOs.Core.Dashboard.Assets;

public static class DashboardRasterImage
{
    private static ReadOnlySpan<byte> PngSignature => [137, 80, 78, 71, 13, 10, 26, 10];

    public static bool TryReadHeader(ReadOnlySpan<byte> bytes, out DashboardRasterFormat format, out int width, out int height)
    {
        // Format only means something when true is returned; with no signature match it stays Png.
        format = DashboardRasterFormat.Png;
        width = 0;
        height = 0;
        // IHDR must come first, so width and height sit big-endian at offsets 16 and 20, which 24
        // bytes covers.
        if (bytes.Length >= 24 && bytes.StartsWith(PngSignature) && bytes.Slice(12, 4).SequenceEqual("IHDR"u8))
        {
            format = DashboardRasterFormat.Png;
            return TryInt(BinaryPrimitives.ReadUInt32BigEndian(bytes[16..]), out width)
                && TryInt(BinaryPrimitives.ReadUInt32BigEndian(bytes[20..]), out height);
        }
        if (bytes.Length >= 4 && bytes[0] == 0xFF && bytes[1] == 0xD8)
        {
            format = DashboardRasterFormat.Jpeg;
            return TryReadJpeg(bytes, out width, out height);
        }
        if (bytes.Length >= 16 && bytes.Slice(0, 4).SequenceEqual("RIFF"u8) && bytes.Slice(8, 4).SequenceEqual("WEBP"u8))
        {
            format = DashboardRasterFormat.WebP;
            return TryReadWebP(bytes, out width, out height);
        }
        if (bytes.Length >= 10 && (bytes.StartsWith("GIF87a"u8) || bytes.StartsWith("GIF89a"u8)))
        {
            format = DashboardRasterFormat.Gif;
            width = BinaryPrimitives.ReadUInt16LittleEndian(bytes[6..]);
            height = BinaryPrimitives.ReadUInt16LittleEndian(bytes[8..]);
            return width > 0 && height > 0;
        }
        // 26 bytes lets TryReadBmp read a height ending at offset 26 without its own bounds
        // checks.
        if (bytes.Length >= 26 && bytes[0] == (byte)'B' && bytes[1] == (byte)'M')
        {
            format = DashboardRasterFormat.Bmp;
            return TryReadBmp(bytes, out width, out height);
        }
        return false;
    }

    public static string MediaType(DashboardRasterFormat format) => format switch
    {
        DashboardRasterFormat.Png  => "image/png",
        DashboardRasterFormat.Jpeg => "image/jpeg",
        DashboardRasterFormat.Gif  => "image/gif",
        DashboardRasterFormat.Bmp  => "image/bmp",
        _ => "image/webp"
    };

    /// <summary>
    /// Both bounds are inclusive: 2048 passes, 2049 or 0 fails.
    /// </summary>
    public static bool IsWithinLimits(int width, int height)
        => width > 0 && height > 0 && width <= 2048 && height <= 2048;

    private static bool TryInt(uint value, out int result)
    {
        // Example: 0x80000000 exceeds int.MaxValue, giving 0 and false; zero also fails.
        result = value > int.MaxValue ? 0 : (int)value;
        return value > 0 && value <= int.MaxValue;
    }

    private static bool TryReadJpeg(ReadOnlySpan<byte> bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        var offset = 2;
        while (offset + 4 <= bytes.Length)
        {
            if (bytes[offset] != 0xFF) { return false; }
            var marker = bytes[offset + 1];
            // A repeated 0xFF is fill padding, so advance one byte and retest.
            if (marker == 0xFF) { offset++; continue; }
            // These standalone markers have no length field, so only the two marker bytes are
            // skipped.
            if (marker is >= 0xD0 and <= 0xD7 or 0x01) { offset += 2; continue; }
            // Reaching end of image or start of scan before a frame header means no size can be
            // found.
            if (marker is 0xD9 or 0xDA) { return false; }
            var length = BinaryPrimitives.ReadUInt16BigEndian(bytes[(offset + 2)..]);
            if (length < 2) { return false; }
            // Start-of-frame markers, minus three codes in this range that are other segment
            // types; after the length and a precision byte, height is at offset+5 and width at
            // offset+7.
            if (marker >= 0xC0 && marker <= 0xCF && marker is not 0xC4 and not 0xC8 and not 0xCC)
            {
                if (offset + 9 > bytes.Length) { return false; }
                height = BinaryPrimitives.ReadUInt16BigEndian(bytes[(offset + 5)..]);
                width = BinaryPrimitives.ReadUInt16BigEndian(bytes[(offset + 7)..]);
                return width > 0 && height > 0;
            }
            // The length counts its own two bytes but not the marker, so length 16 moves the
            // offset 18 bytes.
            offset += 2 + length;
        }
        return false;
    }

    private static bool TryReadWebP(ReadOnlySpan<byte> bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        var chunk = bytes.Slice(12, 4);
        if (chunk.SequenceEqual("VP8 "u8) && bytes.Length >= 30 && bytes[23] == 0x9D && bytes[24] == 1 && bytes[25] == 0x2A)
        {
            // The mask keeps the 14-bit size and drops the top two bits.
            width = BinaryPrimitives.ReadUInt16LittleEndian(bytes[26..]) & 0x3FFF;
            height = BinaryPrimitives.ReadUInt16LittleEndian(bytes[28..]) & 0x3FFF;
        }
        else if (chunk.SequenceEqual("VP8L"u8) && bytes.Length >= 25 && bytes[20] == 0x2F)
        {
            var bits = BinaryPrimitives.ReadUInt32LittleEndian(bytes[21..]);
            // Sizes are stored minus one in 14-bit fields: low bits of 799 give width 800.
            width = (int)(bits & 0x3FFF) + 1;
            height = (int)((bits >> 14) & 0x3FFF) + 1;
        }
        else if (chunk.SequenceEqual("VP8X"u8) && bytes.Length >= 30)
        {
            // Canvas sizes are 24-bit little-endian values stored minus one.
            width = 1 + (bytes[24] | (bytes[25] << 8) | (bytes[26] << 16));
            height = 1 + (bytes[27] | (bytes[28] << 8) | (bytes[29] << 16));
        }
        return width > 0 && height > 0;
    }

    private static bool TryReadBmp(ReadOnlySpan<byte> bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        // Header size picks the layout: 12 means 16-bit dimensions, 40 or more signed 32-bit ones;
        // other sizes return false.
        var dibHeader = BinaryPrimitives.ReadUInt32LittleEndian(bytes[14..]);
        if (dibHeader == 12)
        {
            width = BinaryPrimitives.ReadUInt16LittleEndian(bytes[18..]);
            height = BinaryPrimitives.ReadUInt16LittleEndian(bytes[20..]);
        }
        else if (dibHeader >= 40)
        {
            var rawHeight = BinaryPrimitives.ReadInt32LittleEndian(bytes[22..]);
            width = BinaryPrimitives.ReadInt32LittleEndian(bytes[18..]);
            // A negative height marks a top-down bitmap, so -600 becomes 600; int.MinValue maps to
            // 0 because Math.Abs would throw on it.
            height = rawHeight == int.MinValue ? 0 : Math.Abs(rawHeight);
        }
        return width > 0 && height > 0;
    }
}
