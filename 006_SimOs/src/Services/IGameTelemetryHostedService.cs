namespace SimOs.Services;

/// <summary>
/// The hosted service that stops and disposes the telemetry dispatcher when the host stops.
/// </summary>
public interface IGameTelemetryHostedService
{
}
