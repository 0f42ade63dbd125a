namespace SimOs.Shared.Devices;

/// <summary>Canonical fixed-length USB report framing shared by tools and firmware.</summary>
public static class SimOsReportProtocol
{
    public const int CommandPacketSize = 65;
    // The 64-byte payload excludes the platform HID report-ID prefix; 65 bytes
    // is a command packet, not the payload size exposed by device capabilities.
    public const int OutputReportSize = 64;
    /// <summary>
    /// Host-sent and device-sent reports use distinct IDs so each side can tell direction from byte
    /// 0.
    /// </summary>
    public const byte HostReportId = 0x02;
    public const byte DeviceReportId = 0x03;
    public const int ReportIdOffset = 0x00;
    /// <summary>
    /// The command byte follows the report ID, so a command packet is the ID plus the 64-byte
    /// payload.
    /// </summary>
    public const int ReportCommandOffset = 0x01;
}
