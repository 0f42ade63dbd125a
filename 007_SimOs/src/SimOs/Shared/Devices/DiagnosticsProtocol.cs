/*
 * Parses replies to the fixed diagnostic commands. Each reply is a byte span whose byte 0 is the
 * SimOS report id and whose byte 1 echoes the command byte. Each TryParse method first checks that
 * header with IsResponse, then checks a per-reply minimum length, then reads fixed little-endian
 * fields at constant offsets into a diagnostics record. On any mismatch it returns false with a
 * null result, and it never throws for a short or foreign report.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace SimOs.Shared.Devices;

/// <summary>Pure parsers for native HID diagnostics; caller owns transport and health state.</summary>
public static class DiagnosticsProtocol
{
    public const byte GetBuildCommand = 0xd0;
    public const byte GetWatchdogCommand = 0xd6;
    public const byte GetCrashCommand = 0xd7;
    public const byte GetTimingCommand = 0xd1;
    public const byte GetI2cCommand = 0xd2;
    public const byte GetUsbCommand = 0xd3;
    public const byte GetLedCommand = 0xd4;
    public const byte GetStackCommand = 0xd5;

    /// <summary>
    /// Build reply layout: firmware version in bytes 2 to 4, release byte 5, TinyUSB version 6 to
    /// 8, FreeRTOS version 9 to 11, profile 12, a 32-bit reset reason 13 to 16, then the id length
    /// at 17 and the id text from 18.
    /// </summary>
    private const int BuildFirmwareOffset = 2;
    private const int BuildReleaseOffset = 5;
    private const int BuildTinyUsbOffset = 6;
    private const int BuildFreeRtosOffset = 9;
    private const int BuildProfileOffset = 12;
    private const int BuildResetReasonOffset = 13;
    private const int BuildIdLengthOffset = 17;
    private const int BuildIdOffset = 18;
    /// <summary>
    /// The minimum of 18 covers everything up to the id length byte, so a reply may carry an empty
    /// id.
    /// </summary>
    private const int MinimumBuildResponseLength = 18;

    private const int WatchdogRefreshesOffset = 2;
    private const int WatchdogMissesOffset = 6;
    private const int MinimumWatchdogResponseLength = 10;

    private const int CrashValidOffset = 2;
    private const int CrashProgramCounterOffset = 3;
    private const int CrashLinkRegisterOffset = 7;
    private const int CrashCfsrOffset = 11;
    private const int CrashHfsrOffset = 15;
    /// <summary>
    /// This is a valid flag byte plus four 32-bit words: 3 + 4 × 4 = 19.
    /// </summary>
    private const int MinimumCrashResponseLength = 19;

    private const int TimingAcquisitionCyclesOffset = 2;
    private const int TimingDeadlineMissesOffset = 6;
    private const int TimingAcquisitionMaxOffset = 10;
    private const int TimingUptimeOffset = 14;
    private const int MinimumTimingResponseLength = 18;

    private const int I2cTransactionsOffset = 2;
    private const int I2cErrorsOffset = 6;
    private const int I2cRecoveriesOffset = 10;
    private const int I2cLastStatusOffset = 14;
    /// <summary>
    /// This is three 32-bit counters plus a one-byte last status at 14: 14 + 1 = 15.
    /// </summary>
    private const int MinimumI2cResponseLength = 15;

    private const int UsbReportsOffset = 2;
    private const int UsbDropsOffset = 6;
    private const int UsbTimeoutsOffset = 10;
    private const int UsbMaxLatencyOffset = 14;
    private const int MinimumUsbResponseLength = 18;

    private const int LedFramesOffset = 2;
    private const int LedDropsOffset = 6;
    private const int LedMaxRenderOffset = 10;
    /// <summary>
    /// A 14-byte LED reply holds only the three base counters. ScreenCountersLedResponseLength
    /// marks the longer form with three more 32-bit counters at 14, 18 and 22.
    /// </summary>
    private const int MinimumLedResponseLength = 14;
    private const int LedScreenSwitchOnsOffset = 14;
    private const int LedDropsAfterScreenSwitchOnOffset = 18;
    private const int LedRefusedPacketsOffset = 22;
    private const int ScreenCountersLedResponseLength = 26;

    private const int StackFirstTaskOffset = 2;
    private const int StackTaskCount = 6;
    /// <summary>
    /// Six 16-bit task words after the two header bytes give 2 + 6 × 2 = 14 bytes.
    /// </summary>
    private const int MinimumStackResponseLength = StackFirstTaskOffset + StackTaskCount * sizeof(ushort);

    public static bool TryParseBuildResponse(ReadOnlySpan<byte> report, [NotNullWhen(true)] out BuildDiagnostics? diagnostics)
    {
        diagnostics = null;
        if (!IsResponse(report, GetBuildCommand) || report.Length < MinimumBuildResponseLength) return false;
        // The declared id length is clamped to the bytes actually present. For example, a length
        // byte of 40 in a 30-byte report reads only 12 bytes, so the slice never runs past the
        // end.
        int messageLength = Math.Min(report[BuildIdLengthOffset], report.Length - BuildIdOffset);
        // The id is decoded as ASCII, and trailing NUL padding is trimmed so that a zero-filled id
        // field becomes an empty string.
        string id = Encoding.ASCII.GetString(report.Slice(BuildIdOffset, messageLength)).TrimEnd('\0');
        diagnostics = new BuildDiagnostics(
            new Version(report[BuildFirmwareOffset], report[BuildFirmwareOffset + 1], report[BuildFirmwareOffset + 2]),
            report[BuildReleaseOffset],
            new Version(report[BuildTinyUsbOffset], report[BuildTinyUsbOffset + 1], report[BuildTinyUsbOffset + 2]),
            new Version(report[BuildFreeRtosOffset], report[BuildFreeRtosOffset + 1], report[BuildFreeRtosOffset + 2]),
            report[BuildProfileOffset],
            BinaryPrimitives.ReadUInt32LittleEndian(report[BuildResetReasonOffset..]),
            id);
        return true;
    }

    public static bool TryParseWatchdogResponse(ReadOnlySpan<byte> report, [NotNullWhen(true)] out WatchdogDiagnostics? diagnostics)
    {
        diagnostics = null;
        if (!IsResponse(report, GetWatchdogCommand) || report.Length < MinimumWatchdogResponseLength) return false;
        diagnostics = new WatchdogDiagnostics(
            BinaryPrimitives.ReadUInt32LittleEndian(report[WatchdogRefreshesOffset..]),
            BinaryPrimitives.ReadUInt32LittleEndian(report[WatchdogMissesOffset..]));
        return true;
    }

    public static bool TryParseCrashResponse(ReadOnlySpan<byte> report, [NotNullWhen(true)] out CrashDiagnostics? diagnostics)
    {
        diagnostics = null;
        if (!IsResponse(report, GetCrashCommand) || report.Length < MinimumCrashResponseLength) return false;
        diagnostics = new CrashDiagnostics(
            report[CrashValidOffset] != 0,
            BinaryPrimitives.ReadUInt32LittleEndian(report[CrashProgramCounterOffset..]),
            BinaryPrimitives.ReadUInt32LittleEndian(report[CrashLinkRegisterOffset..]),
            BinaryPrimitives.ReadUInt32LittleEndian(report[CrashCfsrOffset..]),
            BinaryPrimitives.ReadUInt32LittleEndian(report[CrashHfsrOffset..]));
        return true;
    }

    public static bool TryParseTimingResponse(ReadOnlySpan<byte> report, [NotNullWhen(true)] out TimingDiagnostics? diagnostics)
    {
        diagnostics = null;
        if (!IsResponse(report, GetTimingCommand) || report.Length < MinimumTimingResponseLength) return false;
        diagnostics = new TimingDiagnostics(
            BinaryPrimitives.ReadUInt32LittleEndian(report[TimingAcquisitionCyclesOffset..]),
            BinaryPrimitives.ReadUInt32LittleEndian(report[TimingDeadlineMissesOffset..]),
            BinaryPrimitives.ReadUInt32LittleEndian(report[TimingAcquisitionMaxOffset..]),
            BinaryPrimitives.ReadUInt32LittleEndian(report[TimingUptimeOffset..]));
        return true;
    }

    public static bool TryParseI2cResponse(ReadOnlySpan<byte> report, [NotNullWhen(true)] out I2cDiagnostics? diagnostics)
    {
        diagnostics = null;
        if (!IsResponse(report, GetI2cCommand) || report.Length < MinimumI2cResponseLength) return false;
        diagnostics = new I2cDiagnostics(
            BinaryPrimitives.ReadUInt32LittleEndian(report[I2cTransactionsOffset..]),
            BinaryPrimitives.ReadUInt32LittleEndian(report[I2cErrorsOffset..]),
            BinaryPrimitives.ReadUInt32LittleEndian(report[I2cRecoveriesOffset..]),
            report[I2cLastStatusOffset]);
        return true;
    }

    public static bool TryParseUsbResponse(ReadOnlySpan<byte> report, [NotNullWhen(true)] out UsbDiagnostics? diagnostics)
    {
        diagnostics = null;
        if (!IsResponse(report, GetUsbCommand) || report.Length < MinimumUsbResponseLength) return false;
        diagnostics = new UsbDiagnostics(
            BinaryPrimitives.ReadUInt32LittleEndian(report[UsbReportsOffset..]),
            BinaryPrimitives.ReadUInt32LittleEndian(report[UsbDropsOffset..]),
            BinaryPrimitives.ReadUInt32LittleEndian(report[UsbTimeoutsOffset..]),
            BinaryPrimitives.ReadUInt32LittleEndian(report[UsbMaxLatencyOffset..]));
        return true;
    }

    public static bool TryParseLedResponse(ReadOnlySpan<byte> report, [NotNullWhen(true)] out LedDiagnostics? diagnostics)
    {
        diagnostics = null;
        if (!IsResponse(report, GetLedCommand) || report.Length < MinimumLedResponseLength) return false;
        diagnostics = new LedDiagnostics(
            BinaryPrimitives.ReadUInt32LittleEndian(report[LedFramesOffset..]),
            BinaryPrimitives.ReadUInt32LittleEndian(report[LedDropsOffset..]),
            BinaryPrimitives.ReadUInt32LittleEndian(report[LedMaxRenderOffset..]));
        // The screen counters are read only when all 26 bytes are present. A reply of 14 to 25
        // bytes keeps those three properties as the constructor left them, and the call still
        // succeeds.
        if (report.Length >= ScreenCountersLedResponseLength)
        {
            // The with expression copies the base record and fills in only the three extended
            // counters, leaving the frame, drop and render values unchanged.
            diagnostics = diagnostics with
            {
                ScreenSwitchOns = BinaryPrimitives.ReadUInt32LittleEndian(report[LedScreenSwitchOnsOffset..]),
                DropsAfterScreenSwitchOn = BinaryPrimitives.ReadUInt32LittleEndian(report[LedDropsAfterScreenSwitchOnOffset..]),
                RefusedLedPackets = BinaryPrimitives.ReadUInt32LittleEndian(report[LedRefusedPacketsOffset..])
            };
        }
        return true;
    }

    public static bool TryParseStackResponse(ReadOnlySpan<byte> report, [NotNullWhen(true)] out StackDiagnostics? diagnostics)
    {
        diagnostics = null;
        if (!IsResponse(report, GetStackCommand) || report.Length < MinimumStackResponseLength) return false;
        // Tasks are read in fixed order 0 to 5, matching the six slots that
        // MinimumStackResponseLength already proved are present.
        diagnostics = new StackDiagnostics(
            ReadTaskWords(report, 0), ReadTaskWords(report, 1), ReadTaskWords(report, 2),
            ReadTaskWords(report, 3), ReadTaskWords(report, 4), ReadTaskWords(report, 5));
        return true;
    }

    /// <summary>
    /// Task n sits at offset 2 + 2n, so task 3 is read from bytes 8 and 9.
    /// </summary>
    private static ushort ReadTaskWords(ReadOnlySpan<byte> report, int task) =>
        BinaryPrimitives.ReadUInt16LittleEndian(report[(StackFirstTaskOffset + task * sizeof(ushort))..]);

    /// <summary>
    /// The length check comes first so that a zero- or one-byte report cannot index past its end.
    /// The exact minimum sizes are checked later by each caller.
    /// </summary>
    private static bool IsResponse(ReadOnlySpan<byte> report, byte command) =>
        report.Length > 1 && report[0] == SimOsCommandPacket.ReportId && report[1] == command;
}
