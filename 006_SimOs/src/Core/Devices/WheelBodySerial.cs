/*
 * Converts between a 24-byte serial field and a trimmed printable ASCII string. Decode reads up to
 * the first 0x00 or 0xFF byte and returns null for any unprintable byte or a blank result.
 * TryEncode writes the text into a fresh 24-byte array, so shorter text is followed by zero bytes
 * that Decode treats as the end.
 */
using System.Buffers.Binary;
using System.Text;

namespace SimOs.Core.Devices;

/// <summary>
/// BELLEREL CPU serial number: 24 byte ASCII START 0x21–0x7E (33–126), END 0x00, 0xFF.
/// </summary>
public static class WheelBodySerial
{
    public const int Length = 24;

    private const byte FirstPrintable = 0x21; // '!'
    private const byte LastPrintable = 0x7E;  // '~'

    public static string? Decode(ReadOnlySpan<byte> field)
    {
        if (field.Length > Length)
            field = field[..Length];

        int end = field.IndexOfAny((byte)0x00, (byte)0xFF);
        var body = end < 0 ? field : field[..end];

        foreach (var b in body)
        {
            // Spaces are accepted here, while TryEncode refuses any character below '!', including
            // an inner space.
            if (b is not ((>= FirstPrintable and <= LastPrintable) or 0x20))
                return null;
        }

        var text = Encoding.ASCII.GetString(body).Trim();
        return text.Length > 0 ? text : null;
    }

    public static bool TryEncode(string? serial, out byte[] field)
    {
        field = [];
        var text = serial?.Trim() ?? string.Empty;
        if (text.Length is 0 or > Length)
            return false;

        foreach (var c in text)
        {
            if (c is < (char)FirstPrintable or > (char)LastPrintable)
                return false;
        }

        field = new byte[Length];
        Encoding.ASCII.GetBytes(text.AsSpan(), field);
        return true;
    }
}
