/*
 * Contract for a telemetry source; the manager calls InitializeAsync before StartListing, and the
 * display name defaults to Id.
 */
using SimOs.Core;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry;

public interface IGameTelemetryApi
{
    string Id { get; }

    string GetDisplayName() => Id;

    IAsyncFrameAwareQueue<TelemetryData> TelemetryQueue { get; }

    Task InitializeAsync();

    Task StartListing();

    Task<TelemetryData?> ReadTelemetryDataAsync();
}
