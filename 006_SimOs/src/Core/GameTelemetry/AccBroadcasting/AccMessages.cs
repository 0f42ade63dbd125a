/*
 * Declares record shapes for ACC broadcasting data (driver details, per-car realtime updates, the
 * entry list and track data), with every record except the driver one deriving from
 * AccInboundMessage.
 */
using System.Collections.Generic;

namespace SimOs.Core.GameTelemetry.AccBroadcasting;

internal sealed record AccDriverInfo(
    string FirstName,
    string LastName,
    string ShortName,
    byte Category,
    ushort Nationality);

internal sealed record AccRealtimeCarUpdate(
    ushort CarIndex,
    ushort DriverIndex,
    byte DriverCount,
    int Gear,
    float WorldPosX,
    float WorldPosY,
    float Yaw,
    AccCarLocation CarLocation,
    ushort Kmh,
    ushort Position,
    ushort CupPosition,
    ushort TrackPosition,
    float SplinePosition,
    ushort Laps,
    int DeltaMs,
    AccLapInfo BestSessionLap,
    AccLapInfo LastLap,
    AccLapInfo CurrentLap) : AccInboundMessage;

/// <summary>
/// Generated record equality compares CarIndexes by the list's own Equals, which for common list
/// types means same instance rather than same contents.
/// </summary>
internal sealed record AccEntryList(int ConnectionId, IReadOnlyList<ushort> CarIndexes) : AccInboundMessage;

internal sealed record AccTrackData(int ConnectionId, string TrackName, int TrackId, int TrackMeters)
    : AccInboundMessage;
