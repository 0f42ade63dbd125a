
namespace SimOs.Services;

/// <summary>
/// Bridges the TelemetryDecoder (Core) and TelemetryBus (SimOS app) so live telemetry flows on demand.
/// </summary>
/// <remarks>
/// Decoding telemetry is not cheap: it validates the CRC on every datagram and deserialises the
/// interleaved companion JSON. SimHub emits the 23-byte packet at up to 300 Hz and the JSON at
/// 30 Hz whenever a visualiser is running, so this work runs on SimHub's cadence regardless of
/// whether anything in this application wants it. It is switched on while the game owns the wheel,
/// and the last decoded value is left in TelemetryBus when it switches off.
/// </remarks>
public interface ITelemetryProcessingService
{
    /// <summary>
    /// Starts or stops decoding SimHub datagrams into TelemetryBus. A no-op when already in the
    /// requested state, so it may be called on every wheel detection.
    /// </summary>
    Task SetEnabledAsync(bool enabled);
}
