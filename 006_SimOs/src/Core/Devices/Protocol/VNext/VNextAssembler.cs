/*
 * Rebuilds one message from a sequence of 63-byte reports, each holding a header, index, count,
 * fragment size, total size and CRC, followed by up to 36 payload bytes from offset 27. Accept
 * checks each report on its own, then against the first fragment's header, count, size and CRC,
 * and requires strictly increasing indexes. Any failure resets all state. After the last fragment
 * the CRC over header and payload is checked, and Complete turns true until TakeMessage or Reset.
 */
namespace SimOs.Core.Devices.Protocol.VNext;

/// <summary>Bounded incremental assembler for the 63-byte fragment reports.</summary>
public sealed class VNextAssembler
{
    private readonly byte[] _payload = new byte[864];
    private VNextHeader _expectedHeader;
    private uint _expectedCrc;
    private int _payloadSize;
    private byte _expectedCount;
    private byte _nextFragment;
    private bool _assembling;
    private bool _complete;

    public bool Complete => _complete;

    public void Reset()
    {
        _expectedHeader = default;
        _expectedCrc = 0;
        _payloadSize = 0;
        _expectedCount = 0;
        _nextFragment = 0;
        _assembling = false;
        _complete = false;
    }

    public VNextCodecResult Accept(ReadOnlySpan<byte> report)
    {
        // One untrusted report owns at most one in-flight message: replacement
        // is rejected instead of allowing partial sequences to grow or ping-pong.
        if (report.Length != 63) { Reset(); return VNextCodecResult.BadFragment; }
        byte index = report[18];
        byte count = report[19];
        byte fragmentSize = report[20];
        int totalSize = VNextWire.ReadUInt16(report, 21);
        // 864 is 24 fragments of 36 bytes. FragmentCountFor must then agree with the count byte.
        if (totalSize > 864) { Reset(); return VNextCodecResult.TooLarge; }
        int expectedCount = VNextWire.FragmentCountFor(totalSize);
        if (!VNextWire.HeaderIsValid(report) || count == 0 || count > 24 || index >= count ||
            count != expectedCount || fragmentSize > 36)
        {
            Reset();
            return VNextCodecResult.BadFragment;
        }
        // Every fragment except the last carries exactly 36 bytes, and the last carries the
        // remainder. For example, a total of 100 gives fragments of 36, 36 and 28.
        int remaining = index + 1 == count ? totalSize - (index * 36) : 36;
        if (fragmentSize != remaining || !PaddingIsZero(report, fragmentSize)) { Reset(); return VNextCodecResult.BadFragment; }
        uint crc = VNextWire.ReadUInt32(report, 23);
        VNextHeader header = VNextWire.HeaderFrom(report);
        if (!_assembling)
        {
            // A message must start at index 0, and a completed message must be taken or reset
            // before another can begin.
            if (_complete || index != 0) { Reset(); return VNextCodecResult.BadFragment; }
            _expectedHeader = header;
            _payloadSize = totalSize;
            _expectedCrc = crc;
            _expectedCount = count;
            _assembling = true;
        }
        else if (index != _nextFragment || count != _expectedCount || crc != _expectedCrc || totalSize != _payloadSize || header != _expectedHeader)
        {
            Reset();
            return VNextCodecResult.BadFragment;
        }

        // Each fragment lands at index × 36, so in-order fragments fill the payload without gaps.
        report.Slice(27, fragmentSize).CopyTo(_payload.AsSpan(index * 36));
        _nextFragment = (byte)(index + 1);
        if (_nextFragment == _expectedCount)
        {
            if (VNextWire.MessageCrc(in _expectedHeader, _payload.AsSpan(0, _payloadSize)) != _expectedCrc)
            {
                Reset();
                return VNextCodecResult.BadFragment;
            }
            _assembling = false;
            _complete = true;
        }
        return VNextCodecResult.Ok;
    }

    public VNextMessage TakeMessage()
    {
        // The payload is copied out, so the message does not share the reusable buffer that Reset
        // prepares for the next message.
        var message = new VNextMessage { Header = _expectedHeader, Payload = _payload.AsSpan(0, _payloadSize).ToArray() };
        Reset();
        return message;
    }

    private static bool PaddingIsZero(ReadOnlySpan<byte> report, byte fragmentSize)
    {
        // Everything from offset 27 + fragmentSize to the end of the report must be zero; a full
        // 36-byte fragment leaves no padding.
        var padding = report[(27 + fragmentSize)..];
        for (int i = 0; i < padding.Length; i++)
        {
            if (padding[i] != 0) return false;
        }
        return true;
    }
}
