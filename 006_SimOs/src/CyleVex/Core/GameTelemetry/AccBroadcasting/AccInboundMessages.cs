namespace SimOs.Core.GameTelemetry.AccBroadcasting;

/// <summary>Result of a registration request, as answered by ACC.</summary>
internal sealed record AccRegistrationResult(
    int ConnectionId,
    bool Success,
    bool IsReadOnly,
    string ErrorMessage) : AccInboundMessage;

/// <summary>Periodic realtime session state update broadcast by ACC.</summary>
internal sealed record AccRealtimeUpdate(
    ushort EventIndex,
    ushort SessionIndex,
    byte SessionType,
    byte Phase,
    float SessionTimeMs,
    float SessionEndTimeMs,
    int FocusedCarIndex,
    string ActiveCameraSet,
    string ActiveCamera,
    string CurrentHudPage,
    bool IsReplayPlaying,
    float ReplaySessionTime,
    float ReplayRemainingTime,
    float TimeOfDayMs,
    byte AmbientTemp,
    byte TrackTemp,
    float Clouds,
    float RainLevel,
    float Wetness,
    AccLapInfo BestSessionLap) : AccInboundMessage;
