using System.Text;

namespace SimOs.Core.Devices.Logging;

/// <summary>
/// Accumulates [FwLog] payload bytes received over generic HID reports and
/// emits a complete log line via LogLineReceived when a newline is seen.
///
/// Report layout:
///   Byte  2     : sequence counter
///   Byte  3     : payload length in this report
///   Bytes 4..4+len-1 : ASCII payload bytes
/// </summary>
public sealed class DeviceLogReader
{
    public event Action<string>? LogLineReceived;

    private const int HeaderSize = 4;
    private const int MaxPayload = 60;

    private readonly StringBuilder _lineBuffer = new();
    private byte _expectedSequence;
    private bool _hasReceivedFirstPacket;

    public void ProcessPacket(byte[] data)
    {
        // Reports shorter than the four header bytes are dropped without touching sequence state.
        if (data.Length < HeaderSize) return;

        var sequenceStart = data[2];

        var payloadLen = data[3];

        // Lengths past 60 or past the report end are dropped whole, so no partial payload is
        // appended.
        if (payloadLen > MaxPayload || HeaderSize + payloadLen > data.Length) return;

        // Detect missing sequence segments — flush any partial line immediately.
        if (_hasReceivedFirstPacket && sequenceStart != _expectedSequence)
            FlushPartialLine();

        _hasReceivedFirstPacket = true;
        // Byte arithmetic wraps, so 255 is followed by 0 without counting as a gap.
        _expectedSequence = (byte)(sequenceStart + 1);

        for (var i = HeaderSize; i < HeaderSize + payloadLen; i++)
        {
            var b = data[i];

            if (b == (byte)'\n')
            {
                EmitLine();
                continue;
            }

            if (b == (byte)'\r')
                continue;

            if (b is (byte)'\t')
            {
                _lineBuffer.Append('\t');
                continue;
            }

            // Non-printable bytes become dots, keeping each emitted line single-line ASCII.
            _lineBuffer.Append(b is >= 32 and <= 126 ? (char)b : '.');
        }
    }

    public void Reset()
    {
        // Any partial line is emitted before state clears, so buffered text is not lost.
        FlushPartialLine();
        _hasReceivedFirstPacket = false;
        _expectedSequence = 0;
    }

    private void EmitLine()
    {
        // Empty lines, such as a newline right after a flush, raise no event.
        if (_lineBuffer.Length == 0)
        {
            return;
        }

        LogLineReceived?.Invoke(_lineBuffer.ToString());
        _lineBuffer.Clear();
    }

    private void FlushPartialLine()
    {
        if (_lineBuffer.Length == 0)
        {
            return;
        }

        LogLineReceived?.Invoke(_lineBuffer.ToString());
        _lineBuffer.Clear();
    }
}
