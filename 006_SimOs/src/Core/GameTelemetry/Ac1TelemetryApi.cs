/*
 * Registers the Assetto Corsa telemetry source under the key "ac1", handing that key, its logger
 * and its queues to AccTelemetryApiBase and naming itself "Assetto Corsa".
 */
using SimOs.Core.Logging;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry;

[ServiceRegistration(Lifetime.Scoped, ServiceType = typeof(IGameTelemetryApi), Key = "ac1")]
public class Ac1TelemetryApi : AccTelemetryApiBase
{
    public Ac1TelemetryApi(
        ILoggerAdapter<Ac1TelemetryApi> logger,
        IAsyncFrameAwareQueue<TelemetryData> telemetryQueue,
        IFfbFrameQueue ffbQueue = null)
        : base(logger, telemetryQueue, "ac1", ffbQueue)
    {
    }

    public override string GetDisplayName()
    {
        return "Assetto Corsa";
    }
}
