/*
 * Decodes the fragmented health telemetry reply to command 0xD9 and builds the two-byte payload
 * for the 0xD8 interval command. TryParseFrame reads the 11-byte header at the start of every
 * fragment: a reply prefix in bytes 0 and 1, then version, fragment index, fragment count, a
 * 16-bit sequence and a 32-bit sample time, all little-endian. Each section parser runs
 * TryParseFrame again, requires one fragment index and a minimum length, then reads fields at
 * fixed offsets just after the header. Indices 0 to 3 carry the task, acquisition, I2C and LED
 * sections, and 4 and 5 each carry two of the four expanders.
 */
namespace SimOs.Shared.Devices;

/// <summary>A bounded health telemetry snapshot produced by the device firmware.</summary>
/// <param name="Sequence">Monotonically increasing snapshot generation counter.</param>
/// <param name="SampledAtMilliseconds">Firmware monotonic time sampled immediately before the bounded report tasks yield.</param>
/// <param name="Tasks">Collected runtime-task telemetry.</param>
/// <param name="Acquisition">Collected acquisition-task telemetry.</param>
/// <param name="I2c">Collected I2C-transaction telemetry.</param>
/// <param name="Leds">Collected LED-transport telemetry.</param>
/// <param name="Expanders">Connected KT2012A expanders in wire order.</param>
public sealed record HealthSnapshot(
    ushort Sequence,
    uint SampledAtMilliseconds,
    HealthTaskReport Tasks,
    HealthAcquisitionReport Acquisition,
    HealthI2cReport I2c,
    HealthLedTransportReport Leds,
    IReadOnlyList<HealthExpanderReport> Expanders);

/// <summary>Implements the fragmented health-telemetry SimOsCommand 0xD9/0xD8 exchange used by simos-doctor.</summary>
public static class HealthReportProtocol
{
    /// <summary>
    /// Command byte that sets the telemetry interval; BuildIntervalPayload produces its payload.
    /// </summary>
    public const byte SetIntervalCommand = 0xD8;
    public const byte FrameCommand = 0xD9;
    public const ushort MinimumIntervalMilliseconds = 100;
    public const int TaskCount = 6;
    public const int FragmentCount = 6;
    public const int ExpanderCount = 4;
    /// <summary>
    /// Section numbers equal the fragment index each parser requires, but the task, acquisition,
    /// I2C and LED parsers compare against the literals 0 to 3 rather than these constants, so
    /// renumbering a section means changing both places.
    /// </summary>
    public const byte TaskSection = 0;
    public const byte AcquisitionSection = 1;
    public const byte I2cSection = 2;
    public const byte LedTransportSection = 3;
    public const byte FirstExpanderPairSection = 4;
    public const byte SecondExpanderPairSection = 5;
    /// <summary>
    /// Header layout: bytes 0 and 1 belong to the reply check, byte 2 is the version, 3 the
    /// fragment index, 4 the fragment count, 5 and 6 the sequence, and 7 to 10 the sample time.
    /// </summary>
    private const int VersionOffset = 2;
    private const int FragmentIndexOffset = 3;
    private const int FragmentCountOffset = 4;
    private const int SequenceOffset = 5;
    private const int SampledAtOffset = 7;
    /// <summary>
    /// 7 + 4 = 11, so the header is 11 bytes and every section payload starts at byte 11.
    /// </summary>
    private const int MinimumFrameLength = SampledAtOffset + sizeof(uint);
    private const int FragmentPayloadOffset = MinimumFrameLength;
    private const int HeartbeatsOffset = FragmentPayloadOffset;
    /// <summary>
    /// Six 4-byte heartbeats fill bytes 11 to 34, so the six 2-byte stack-word values start at 35
    /// and end at 46.
    /// </summary>
    private const int StackWordsOffset = HeartbeatsOffset + TaskCount * sizeof(uint);
    private const int LedMissedSlotsOffset = StackWordsOffset + TaskCount * sizeof(ushort);
    private const int FailedBootsOffset = LedMissedSlotsOffset + sizeof(uint);
    private const int WatchdogDegradedOffset = FailedBootsOffset + sizeof(byte);
    private const int SettingsMigrationPendingOffset = WatchdogDegradedOffset + sizeof(byte);
    /// <summary>
    /// Bytes 47 to 50 hold missed LED slots, then one byte each for failed boots (51), watchdog
    /// degraded (52) and settings migration pending (53), giving a minimum of 54.
    /// </summary>
    private const int MinimumTaskReportLength = SettingsMigrationPendingOffset + sizeof(byte);
    private const int AcquisitionFieldCount = 9;
    /// <summary>
    /// Nine u32 fields after the header need 11 + 36 = 47 bytes; the I2C section has the same size,
    /// and the six-field LED section needs 11 + 24 = 35.
    /// </summary>
    private const int MinimumAcquisitionReportLength = FragmentPayloadOffset + AcquisitionFieldCount * sizeof(uint);
    private const int I2cFieldCount = 9;
    private const int MinimumI2cReportLength = FragmentPayloadOffset + I2cFieldCount * sizeof(uint);
    private const int LedTransportFieldCount = 6;
    private const int MinimumLedTransportReportLength = FragmentPayloadOffset + LedTransportFieldCount * sizeof(uint);
    private const int ExpanderFieldCount = 6;
    private const int ExpanderStride = ExpanderFieldCount * sizeof(uint);
    private const int ExpandersPerFragment = 2;
    /// <summary>
    /// Two 24-byte expander records after the header need 11 + 48 = 59 bytes.
    /// </summary>
    private const int MinimumExpanderPairReportLength = FragmentPayloadOffset + ExpandersPerFragment * ExpanderStride;

    /// <summary>Builds a firmware-storable telemetry interval command payload.</summary>
    public static byte[] BuildIntervalPayload(ushort intervalMilliseconds)
    {
        // The interval is written as two little-endian bytes, so 250 ms becomes 0xFA 0x00.
        var payload = new byte[sizeof(ushort)];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(payload, intervalMilliseconds);
        return payload;
    }

    /// <summary>Parses one health report SimOsCommand frame.</summary>
    public static bool TryParseFrame(ReadOnlySpan<byte> report, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out HealthReportFrame? frame)
    {
        frame = null;
        // A reply to another command or one shorter than 11 bytes returns false with frame still
        // null, so no header byte is read out of range.
        if (!SimOsCommandPacket.IsReplyTo(report, FrameCommand) || report.Length < MinimumFrameLength)
        {
            return false;
        }

        // Version and fragment count are copied as received and not compared with any expected
        // value here.
        frame = new HealthReportFrame(
            report[VersionOffset],
            report[FragmentIndexOffset],
            report[FragmentCountOffset],
            System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(report[SequenceOffset..]),
            System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(report[SampledAtOffset..]));
        return true;
    }

    /// <summary>Decodes a task-heartbeat and reset/health fragment.</summary>
    public static bool TryParseTaskReport(ReadOnlySpan<byte> report, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out HealthTaskReport? taskReport)
    {
        taskReport = null;
        // Parsing the header again rejects foreign replies and fragments for other sections.
        // frame! holds because TryParseFrame returns true only after it assigns frame.
        if (!TryParseFrame(report, out var frame)
            || frame!.FragmentIndex != 0
            || report.Length < MinimumTaskReportLength)
        {
            return false;
        }

        var heartbeats = new uint[TaskCount];
        var stackWords = new ushort[TaskCount];
        // Task i reads its heartbeat at 11 + 4i and its stack words at 35 + 2i, so task 5 uses
        // bytes 31 to 34 and 45 to 46.
        for (var task = 0; task < TaskCount; task++)
        {
            heartbeats[task] = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(report[(HeartbeatsOffset + task * sizeof(uint))..]);
            stackWords[task] = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(report[(StackWordsOffset + task * sizeof(ushort))..]);
        }

        // Each of the two flag bytes becomes true for any nonzero value, not just for 1.
        taskReport = new HealthTaskReport(
            heartbeats,
            stackWords,
            System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(report[LedMissedSlotsOffset..]),
            report[FailedBootsOffset],
            report[WatchdogDegradedOffset] != 0,
            report[SettingsMigrationPendingOffset] != 0);
        return true;
    }

    /// <summary>Decodes an acquisition-task fragment.</summary>
    public static bool TryParseAcquisitionReport(ReadOnlySpan<byte> report, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out HealthAcquisitionReport? acquisition)
    {
        acquisition = null;
        if (!TryParseFrame(report, out var frame)
            || frame!.FragmentIndex != 1
            || report.Length < MinimumAcquisitionReportLength)
        {
            return false;
        }

        // Field i sits at 11 + 4i. Field 8 takes bytes 43 to 46, which is why 47 bytes are
        // required, and the arguments follow wire order.
        acquisition = new HealthAcquisitionReport(
            ReadFieldU32(report, 0),
            ReadFieldU32(report, 1),
            ReadFieldU32(report, 2),
            ReadFieldU32(report, 3),
            ReadFieldU32(report, 4),
            ReadFieldU32(report, 5),
            ReadFieldU32(report, 6),
            ReadFieldU32(report, 7),
            ReadFieldU32(report, 8));
        return true;
    }

    /// <summary>Decodes an I2C-transaction fragment.</summary>
    public static bool TryParseI2cReport(ReadOnlySpan<byte> report, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out HealthI2cReport? i2c)
    {
        i2c = null;
        if (!TryParseFrame(report, out var frame)
            || frame!.FragmentIndex != 2
            || report.Length < MinimumI2cReportLength)
        {
            return false;
        }

        // The layout matches the acquisition section, nine consecutive u32 values with field i at
        // 11 + 4i, and only the required fragment index 2 differs.
        i2c = new HealthI2cReport(
            ReadFieldU32(report, 0),
            ReadFieldU32(report, 1),
            ReadFieldU32(report, 2),
            ReadFieldU32(report, 3),
            ReadFieldU32(report, 4),
            ReadFieldU32(report, 5),
            ReadFieldU32(report, 6),
            ReadFieldU32(report, 7),
            ReadFieldU32(report, 8));
        return true;
    }

    /// <summary>Decodes an LED-transport fragment.</summary>
    public static bool TryParseLedTransportReport(ReadOnlySpan<byte> report, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out HealthLedTransportReport? leds)
    {
        leds = null;
        if (!TryParseFrame(report, out var frame)
            || frame!.FragmentIndex != 3
            || report.Length < MinimumLedTransportReportLength)
        {
            return false;
        }

        // Six u32 fields fill bytes 11 to 34, and any bytes after them are ignored.
        leds = new HealthLedTransportReport(
            ReadFieldU32(report, 0),
            ReadFieldU32(report, 1),
            ReadFieldU32(report, 2),
            ReadFieldU32(report, 3),
            ReadFieldU32(report, 4),
            ReadFieldU32(report, 5));
        return true;
    }

    /// <summary>Decodes one pair of KT2012A expander health records.</summary>
    public static bool TryParseExpanderPairReport(ReadOnlySpan<byte> report, byte expectedFragmentIndex, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IReadOnlyList<HealthExpanderReport>? expanders)
    {
        expanders = null;
        // The caller supplies the index to match, unlike in the fixed-index parsers, so this one
        // routine decodes either expander-pair section.
        if (!TryParseFrame(report, out var frame)
            || frame!.FragmentIndex != expectedFragmentIndex
            || report.Length < MinimumExpanderPairReportLength)
        {
            return false;
        }

        var records = new HealthExpanderReport[ExpandersPerFragment];
        for (var i = 0; i < ExpandersPerFragment; i++)
        {
            // Record 0 starts at byte 11 and record 1 at byte 35, and the six fields of a record
            // sit at +0, +4 and so on up to +20 within its 24-byte stride.
            var offset = FragmentPayloadOffset + i * ExpanderStride;
            records[i] = new HealthExpanderReport(
                System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(report[offset..]),
                System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(report[(offset + 4)..]),
                System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(report[(offset + 8)..]),
                System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(report[(offset + 12)..]),
                System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(report[(offset + 16)..]),
                System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(report[(offset + 20)..]));
        }

        expanders = records;
        return true;
    }

    /// <summary>
    /// Reads payload field fieldIndex as a little-endian u32 at 11 + 4 × fieldIndex. Callers check
    /// the length first, because the slice or the read throws on a span that is too short.
    /// </summary>
    private static uint ReadFieldU32(ReadOnlySpan<byte> report, int fieldIndex)
        => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(report[(FragmentPayloadOffset + fieldIndex * sizeof(uint))..]);
}
