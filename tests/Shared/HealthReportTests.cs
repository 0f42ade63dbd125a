using System.Buffers.Binary;
using SimOs.Shared.Devices;

namespace SimOs.Tests.Shared;

public class HealthReportTests
{
    /// <summary>A 0xD9 reply fragment whose 32-bit payload field i holds 10 * index + i.</summary>
    internal static byte[] Fragment(int index, ushort sequence = 7)
    {
        var report = new byte[65];
        report[0] = 0x03;
        report[1] = HealthReportProtocol.FrameCommand;
        report[2] = 1;
        report[3] = (byte)index;
        report[4] = HealthReportProtocol.FragmentCount;
        BinaryPrimitives.WriteUInt16LittleEndian(report.AsSpan(5), sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(report.AsSpan(7), 1234);
        for (var field = 0; 11 + field * 4 + 4 <= report.Length; field++)
            BinaryPrimitives.WriteUInt32LittleEndian(report.AsSpan(11 + field * 4), (uint)(10 * index + field));
        if (index == 0) report[52] = 1; // watchdog degraded
        return report;
    }

    [Fact]
    public void Six_fragments_in_any_order_become_one_report()
    {
        var assembler = new HealthReportAssembler();
        Assert.Null(assembler.Accept(Fragment(0, sequence: 6), out _));

        HealthSnapshot? snapshot = null;
        var dropped = new List<bool>();
        foreach (var index in new[] { 5, 3, 1, 0, 2, 4 })
        {
            snapshot = assembler.Accept(Fragment(index), out var droppedIncomplete);
            dropped.Add(droppedIncomplete);
        }

        Assert.Equal([true, false, false, false, false, false], dropped);
        Assert.NotNull(snapshot);
        Assert.Equal(
            "snapshot=7 uptimeMs=1234 failedBoots=10 watchdogDegraded=yes ledMissedSlots=9 missedFrames=13 "
            + "i2cErrors=22 i2cTimeouts=23 ledTransportErrors=35 expanderErrors=192 expandersOffline=4",
            HealthReportFormatter.FormatSummary(snapshot));

        var lines = HealthReportFormatter.Format(snapshot).Split(Environment.NewLine);
        Assert.Equal("Health snapshot 7 at 1234 ms", lines[0]);
        Assert.Equal("Failed boots: 10  Watchdog degraded: yes  LED missed slots: 9", lines[1]);
        Assert.Equal("Settings migration pending: no", lines[2]);
        Assert.Contains("Housekeeping  5                 0               ", lines);
        Assert.Equal("3         56      57     58        59       60              61       ", lines[^1]);
    }

    [Fact]
    public void Foreign_or_misplaced_fragments_are_ignored()
    {
        var assembler = new HealthReportAssembler();
        var wrongCommand = Fragment(0);
        wrongCommand[1] = HealthReportProtocol.SetIntervalCommand;
        Assert.Null(assembler.Accept(wrongCommand, out _));
        Assert.False(HealthReportProtocol.TryParseTaskReport(Fragment(1), out _));
        Assert.False(HealthReportProtocol.TryParseTaskReport(Fragment(0)[..53], out _));
    }
}
