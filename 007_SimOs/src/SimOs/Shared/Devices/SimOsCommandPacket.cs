namespace SimOs.Shared.Devices;

/// <summary>Frames host command packets and recognises the device's replies to them.</summary>
public static class SimOsCommandPacket
{
    /// <summary>The report id a device reply carries in byte 0.</summary>
    public const byte ReportId = SimOsReportProtocol.DeviceReportId;

    private const int PrefixLength = 1;

    public static bool IsReplyTo(ReadOnlySpan<byte> report, byte command) =>
        report.Length > SimOsReportProtocol.ReportCommandOffset
        && report[SimOsReportProtocol.ReportIdOffset] == ReportId
        && report[SimOsReportProtocol.ReportCommandOffset] == command;

    /// <summary>
    /// A 65-byte packet: byte 0 is the platform prefix the transport does not send, then the host
    /// report id, the command and the payload.
    /// </summary>
    public static byte[] Build(byte command, ReadOnlySpan<byte> payload)
    {
        var packet = new byte[SimOsReportProtocol.CommandPacketSize];
        packet[PrefixLength + SimOsReportProtocol.ReportIdOffset] = SimOsReportProtocol.HostReportId;
        packet[PrefixLength + SimOsReportProtocol.ReportCommandOffset] = command;
        payload.CopyTo(packet.AsSpan(PrefixLength + SimOsReportProtocol.ReportCommandOffset + 1));
        return packet;
    }
}
