using SimOs.Core.Devices.Persistence;
using System.Diagnostics.CodeAnalysis;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Error is the last member; the states before it run in connection order.
/// </summary>
public enum TelemetryConnectionState
{
    Inactive,
    Polling,
    Connected,
    Error
}

/// <summary>
/// Manages the active game telemetry API; Current is null when no API is active.
/// </summary>
public interface IGameTelemetryManager
{
    IGameTelemetryApi? Current { get; }

    TelemetryConnectionState ConnectionState { get; }

    string? ConnectionStatusMessage { get; }

    bool IsAutoActive { get; }

    string? AutoGameKey { get; }

    Task SwitchApiAsync(string apiKey);

    Task ClearCurrentApiAsync();
}

/// <summary>
/// Lets game telemetry APIs surface connection problems they can only discover during capture.
/// </summary>
public interface ITelemetryApiConnectionReporter
{
    /// <summary>
    /// Raised when an API discovers state the owner should show.
    /// The owner must filter by instance identity and ignore an id it does not own.
    /// </summary>
    event Action<TelemetryConnectionState, string?>? ConnectionStatusChanged;
}
