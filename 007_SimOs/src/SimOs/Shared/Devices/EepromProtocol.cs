/*
 * Builds the three-byte request for one user-EEPROM read and validates its reply. A read asks for
 * 1 to 56 bytes at a 16-bit address. The reply parser accepts only a successful reply whose byte
 * count is in that same range and is fully present, and it copies the bytes out.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace SimOs.Shared.Devices;

/// <summary>Pure parser for SimOS's bounded user-EEPROM diagnostic read.</summary>
public static class EepromProtocol
{
    public const byte ReadCommand = 0xe1;
    public const byte MaximumChunkLength = 56;
    public const byte StatusOk = 0;

    private const int StatusOffset = 2;
    private const int AddressOffset = 3;
    private const int CountOffset = 5;
    private const int DataOffset = 6;

    /// <summary>
    /// The payload is the address in little-endian order followed by the count. For example,
    /// address 0x0120 with count 16 gives bytes 0x20, 0x01, 0x10.
    /// </summary>
    public static byte[] BuildReadPayload(ushort address, byte count)
    {
        if (count == 0 || count > MaximumChunkLength) throw new ArgumentOutOfRangeException(nameof(count), count, $"A read covers 1 to {MaximumChunkLength} bytes.");
        var payload = new byte[3];
        BinaryPrimitives.WriteUInt16LittleEndian(payload, address);
        payload[2] = count;
        return payload;
    }

    public static bool TryParseReadResponse(ReadOnlySpan<byte> report, out ushort address,
        [NotNullWhen(true)] out byte[]? data, out byte status)
    {
        address = 0;
        data = null;
        // Status starts at 0xff, so a report that is not a reply to ReadCommand, or is too short
        // to hold a status byte, never reports StatusOk.
        status = 0xff;
        if (!SimOsCommandPacket.IsReplyTo(report, ReadCommand) || report.Length <= StatusOffset) return false;
        status = report[StatusOffset];
        // A non-OK status returns false but leaves the device's status code in the out value for
        // the caller to inspect.
        if (status != StatusOk || report.Length < DataOffset) return false;
        address = BinaryPrimitives.ReadUInt16LittleEndian(report[AddressOffset..]);
        int count = report[CountOffset];
        // The count is checked against the same 1 to 56 bounds as the request and against the
        // actual report length. The data is then copied with ToArray, so it does not refer to the
        // caller's buffer.
        if (count == 0 || count > MaximumChunkLength || report.Length < DataOffset + count) return false;
        data = report.Slice(DataOffset, count).ToArray();
        return true;
    }
}
