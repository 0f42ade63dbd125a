using System;
using AssettoCorsaSharedMemory;
using SimOs.Core.Logging;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Telemetry provider for Assetto Corsa Rally. AC Rally reuses the ACC
/// shared memory layout, so this provider reads the same mappings through the
/// ACC base.
///
/// Deviations handled here: fluid and tire/brake temperatures arrive in
/// Kelvin rather than Celsius, and the static page can arrive blank on the
/// first frames and is re-published later in the session.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IGameTelemetryApi), Key = "acrally")]
public class AcRallyTelemetryApi : AccTelemetryApiBase
{
    /// <summary>
    /// Example: 363.15 K gives 90 °C.
    /// </summary>
    private const float KelvinOffset = 273.15f;

    // Celsius readings stay below this, while Kelvin readings sit above
    // 273.15, so values over it are treated as Kelvin.
    private const float KelvinThreshold = 200f;

    /// <summary>
    /// Within 15 s of the last PacketId change the game reads as paused; after that, as off.
    /// </summary>
    private static readonly TimeSpan StallWindow = TimeSpan.FromSeconds(15);

    private readonly TimeProvider _timeProvider;

    private AssettoCorsaSharedMemory.StaticInfo _lastPopulatedStatic;
    private bool _hasPopulatedStatic;

    private int? _lastPacketId;
    private long _lastPacketTimestamp;

    public AcRallyTelemetryApi(
        ILoggerAdapter<AcRallyTelemetryApi> logger,
        IAsyncFrameAwareQueue<TelemetryData> telemetryQueue,
        IFfbFrameQueue? ffbQueue = null,
        TimeProvider? timeProvider = null)
        : base(logger, telemetryQueue, "acrally", ffbQueue)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public override string GetDisplayName() => "Assetto Corsa Rally";

    /// <summary>
    /// AC Rally's graphics page carries the extended fields.
    /// </summary>
    protected override bool HasExtendedGraphicsPage => true;

    public override System.Threading.Tasks.Task InitializeAsync()
    {
        // A new connection may deliver a fresh static page for a different
        // car or track before its first populated sample arrives.
        _hasPopulatedStatic = false;
        // Without this reset, a blank page on a new connection would re-apply the car and track
        // from the previous session.
        _lastPopulatedStatic = default;
        _lastPacketId = null;
        return base.InitializeAsync();
    }

    protected override void ProcessPhysicsData(AssettoCorsaSharedMemory.Physics physics, TelemetryData data)
    {
        base.ProcessPhysicsData(physics, data);

        // Converted after the base mapping, which has already filled these fields from raw Kelvin
        // values.
        data.WaterTemp = ToCelsius(data.WaterTemp);
        data.TireTempFrontLeft = ToCelsius(data.TireTempFrontLeft);
        data.TireTempFrontRight = ToCelsius(data.TireTempFrontRight);
        data.TireTempRearLeft = ToCelsius(data.TireTempRearLeft);
        data.TireTempRearRight = ToCelsius(data.TireTempRearRight);
        data.BrakeTempFrontLeft = ToCelsius(data.BrakeTempFrontLeft);
        data.BrakeTempFrontRight = ToCelsius(data.BrakeTempFrontRight);
        data.BrakeTempRearLeft = ToCelsius(data.BrakeTempRearLeft);
        data.BrakeTempRearRight = ToCelsius(data.BrakeTempRearRight);
    }

    /// <summary>
    /// The static page can be blank on early frames; re-apply the last
    /// populated copy until a fresh one arrives.
    /// </summary>
    protected override void ProcessStaticInfo(AssettoCorsaSharedMemory.StaticInfo staticInfo, TelemetryData data)
    {
        if (IsStaticPopulated(staticInfo))
        {
            _lastPopulatedStatic = staticInfo;
            _hasPopulatedStatic = true;
            base.ProcessStaticInfo(staticInfo, data);
            return;
        }

        // Before any populated page arrives, the static fields stay as the base left them.
        if (_hasPopulatedStatic)
        {
            base.ProcessStaticInfo(_lastPopulatedStatic, data);
        }
    }

    /// <summary>
    /// AC Rally keeps memory mapped between sessions with frozen pages, so
    /// the documented AC_OFF state is unreliable: a frame whose physics
    /// PacketId does not advance marks the snapshot stale (returned as Paused
    /// while within the stall window) and the game as off after the stall
    /// window.
    /// </summary>
    protected override AssettoCorsaSharedMemory.AC_STATUS ResolveStatus(Graphics graphics, AssettoCorsaSharedMemory.Physics physics)
    {
        // The first frame after initialisation always counts as live and starts the stall clock.
        if (_lastPacketId is not int last || physics.PacketId != last)
        {
            _lastPacketId = physics.PacketId;
            _lastPacketTimestamp = _timeProvider.GetTimestamp();
            return AssettoCorsaSharedMemory.AC_STATUS.AC_LIVE;
        }

        // Uses the monotonic timestamp, so wall-clock changes cannot shorten or stretch the
        // window.
        return _timeProvider.GetElapsedTime(_lastPacketTimestamp) < StallWindow
            ? AssettoCorsaSharedMemory.AC_STATUS.AC_PAUSE
            : AssettoCorsaSharedMemory.AC_STATUS.AC_OFF;
    }

    private static float ToCelsius(float value) => value > KelvinThreshold ? value - KelvinOffset : value;

    /// <summary>
    /// Any one of max rpm, max fuel or car model is enough to count the page as populated.
    /// </summary>
    private static bool IsStaticPopulated(AssettoCorsaSharedMemory.StaticInfo staticInfo) =>
        staticInfo.MaxRpm > 0 || staticInfo.MaxFuel > 0f || !string.IsNullOrEmpty(staticInfo.CarModel);
}
