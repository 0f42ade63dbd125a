namespace SimOs.Core.GameTelemetry.AccBroadcasting;

/// <summary>First byte of an inbound datagram, as numbered by ACC's broadcasting protocol.</summary>
internal enum AccInboundMessageType : byte
{
    RegistrationResult = 1,
    RealtimeUpdate = 2,
    RealtimeCarUpdate = 3,
    EntryList = 4,
    TrackData = 5,
    EntryListCar = 6,
    BroadcastingEvent = 7,
}

/// <summary>First byte of an outbound request, as numbered by ACC's broadcasting protocol.</summary>
internal enum AccOutboundMessageType : byte
{
    RegisterCommandApplication = 1,
    UnregisterCommandApplication = 9,
    RequestEntryList = 10,
    RequestTrackData = 11,
}

internal enum AccCarLocation : byte
{
    None = 0,
    Track = 1,
    Pitlane = 2,
    PitEntry = 3,
    PitExit = 4,
}

internal enum AccBroadcastingClientState
{
    Created,
    Registering,
    Connected,
    Refused,
    Stopped,
}

/// <summary>The identity of one car, sent by ACC after an entry list request.</summary>
internal sealed record AccEntryListCar(
    ushort CarIndex,
    byte CarModel,
    string TeamName,
    int RaceNumber,
    byte CupCategory,
    byte CurrentDriverIndex,
    ushort ClassGuid,
    IReadOnlyList<AccDriverInfo> Drivers) : AccInboundMessage;

internal sealed record AccBroadcastingEvent(byte Type, string Message, int TimeMs, int CarId) : AccInboundMessage;
