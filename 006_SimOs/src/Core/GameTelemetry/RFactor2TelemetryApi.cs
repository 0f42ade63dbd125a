/*
 * Marked for registration as a singleton IGameTelemetryApi keyed "rFactor2"; passes its logger,
 * telemetry queue, optional FFB queue and that key to the shared base.
 */
namespace SimOs.Core.GameTelemetry;

[ServiceRegistration(SimOs.Lifetime.Singleton, false, null, null, ServiceType = typeof(IGameTelemetryApi), Key = "rFactor2")]
public class RFactor2TelemetryApi : RFactor2TelemetryApiBase
{
    public RFactor2TelemetryApi(
        SimOs.Core.Logging.ILoggerAdapter<RFactor2TelemetryApi> logger,
        SimOs.Core.IAsyncFrameAwareQueue<SimOs.Models.TelemetryData> telemetryQueue,
        SimOs.Core.IFfbFrameQueue? ffbQueue = null)
        : base(logger, telemetryQueue, "rFactor2", ffbQueue)
    {
    }

    /// <summary>
    /// Display name has a space, unlike the registration key.
    /// </summary>
    public override string GetDisplayName() => "rFactor 2";
}
