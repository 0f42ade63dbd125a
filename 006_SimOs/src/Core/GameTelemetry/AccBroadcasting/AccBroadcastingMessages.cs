/*
 * Base record for decoded inbound messages, and the lap record that realtime and car updates
 * embed.
 */
namespace SimOs.Core.GameTelemetry.AccBroadcasting;

internal abstract record AccInboundMessage;

internal sealed record AccLapInfo(
    int? LapTimeMs,
    ushort CarIndex,
    ushort DriverIndex,
    IReadOnlyList<int?> SplitsMs,
    bool IsInvalid,
    bool IsValidForBest,
    bool IsOutLap,
    bool IsInLap);
