using SimOs.Core.Dashboard.Data;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Diagnostics;
using SimOs.Core.Led;
using SimOs.Core.Led.Encoders;
using SimOs.Core.Led.Engine;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.GameTelemetry.Presenters;

/// <summary>
/// Drives one device's LEDs from the telemetry dispatcher: each frame is evaluated against the
/// device's LED profile by the rule engine and queued on the device's LED stream.
/// </summary>
internal sealed class LedGameTelemetryPresenter : IGameTelemetryPresenter, IDisposable
{
    private readonly UsbDeviceAdapterBase _adapter;
    private readonly ILoggerAdapter _logger;
    private readonly TelemetryDispatcher _dispatcher;
    private readonly IProfileManager? _profileManager;
    private readonly LedRuleEngine? _ruleEngine;
    private readonly IDefaultProfileBuilder? _defaultProfileBuilder;
    private readonly BasicLedProfileComposer? _basicComposer;
    private readonly LedMapRegistry? _ledMaps;
    private readonly UltraLinkLightingPreferenceService? _ultraLinkLighting;
    private readonly StartupGuard? _startupGuard;
    private readonly LedFrameStream _stream;
    private readonly object _sync = new();

    private LedProfile? _activeProfile;
    // The inputs the last UltraLink overlay was built from and the overlaid profile; a frame with
    // the same inputs reuses it instead of building the rules again.
    private (object Profile, object? Config, object? Status, Wheel? Wheel, UltraLinkLightingSnapshot? Preference) _overlayInputs;
    private LedProfile? _overlaid;
    private RgbColor[] _output = [];
    private RgbColor[] _layer = [];
    private bool[] _touched = [];
    private bool _enabled = true;
    private bool _disposed;

    public LedGameTelemetryPresenter(
        UsbDeviceAdapterBase adapter,
        ILoggerAdapter logger,
        TelemetryDispatcher dispatcher,
        IProfileManager? profileManager,
        LedRuleEngine? ruleEngine,
        IDefaultProfileBuilder? defaultProfileBuilder,
        TimeProvider? timeProvider,
        BasicLedProfileComposer? basicComposer,
        LedMapRegistry? ledMaps,
        UltraLinkLightingPreferenceService? ultraLinkLighting,
        StartupGuard? startupGuard)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(dispatcher);
        _adapter = adapter;
        _logger = logger;
        _dispatcher = dispatcher;
        _profileManager = profileManager;
        _ruleEngine = ruleEngine;
        _defaultProfileBuilder = defaultProfileBuilder;
        _basicComposer = basicComposer;
        _ledMaps = ledMaps;
        _ultraLinkLighting = ultraLinkLighting;
        _startupGuard = startupGuard;
        _stream = new LedFrameStream(adapter, logger);
        _dispatcher.FrameEmitted += OnTelemetryFrame;
    }

    /// <summary>
    /// Drops the cached profile, so the next frame resolves it again.
    /// </summary>
    public void ResetActiveProfile()
    {
        lock (_sync)
        {
            _activeProfile = null;
        }
    }

    /// <summary>
    /// Renders the profile against an empty frame and sends it as a required write, so the LEDs
    /// show the profile's idle colours without telemetry.
    /// </summary>
    public void ApplyStaticColors(UsbDeviceAdapterBase.LedOutputEpoch? outputEpoch = null)
    {
        if (Render(new TelemetryData { IsNull = true }, null, null) is { } colors)
        {
            _stream.SendRequired(colors, LedWriteRole.Startup, outputEpoch);
        }
    }

    public Task ApplyStaticColorsAsync()
    {
        return Render(new TelemetryData { IsNull = true }, null, null) is { } colors
            ? _stream.SendRequiredAsync(colors)
            : Task.CompletedTask;
    }

    public void TurnOffLeds()
    {
        if (ResolveMap() is { } map)
        {
            _stream.SendRequired(new RgbColor[map.ProfileLedCount], LedWriteRole.Teardown);
        }
    }

    public Task TurnOffLedsAsync()
    {
        return ResolveMap() is { } map
            ? _stream.SendRequiredAsync(new RgbColor[map.ProfileLedCount], LedWriteRole.Teardown)
            : Task.CompletedTask;
    }

    public void DisablePresenter()
    {
        _enabled = false;
        TurnOffLeds();
    }

    public async Task DisablePresenterAsync()
    {
        _enabled = false;
        await TurnOffLedsAsync().ConfigureAwait(false);
    }

    public void EnablePresenter()
    {
        _enabled = true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _dispatcher.FrameEmitted -= OnTelemetryFrame;
        _stream.Dispose();
    }

    private void OnTelemetryFrame(TelemetryData frame, PropertyBag bag, PropertyRegistry registry)
    {
        if (!_enabled || _disposed || !_adapter.IsConnected)
        {
            return;
        }

        try
        {
            if (Render(frame, bag, registry) is { } colors)
            {
                _stream.Submit(colors);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("LED telemetry frame failed for device {DeviceId}: {Message}", _adapter.Id, ex.Message);
        }
    }

    /// <summary>
    /// Returns the rendered colours, or null when the device has no LED map or no profile.
    /// </summary>
    private RgbColor[]? Render(TelemetryData frame, PropertyBag? bag, PropertyRegistry? registry)
    {
        if (_ruleEngine is null || ResolveMap() is not { } map)
        {
            return null;
        }

        lock (_sync)
        {
            var resolved = _activeProfile is null;
            var profile = _activeProfile ??= ResolveProfile(map);
            if (profile is null)
            {
                return null;
            }

            // The UltraLink mode lights follow the encoders' current modes, so the overlay is laid
            // over the cached profile on every render (rebuilt only when its inputs changed).
            profile = WithUltraLinkOverlay(profile, map);
            if (resolved && _profileManager is not null)
            {
                DeviceLedProfileSelector.RecordActivation(_startupGuard, _profileManager, _adapter.Id, profile);
            }

            var count = map.ProfileLedCount;
            if (_output.Length != count)
            {
                _output = new RgbColor[count];
                _layer = new RgbColor[count];
                _touched = new bool[count];
            }

            var state = frame.IsNull ? LedPreviewInputState.Unavailable : LedPreviewInputState.Available;
            _ruleEngine.Apply(profile, map, frame, bag, registry, _output, _layer, _touched, false, null, state, _ => { });
            // A copy, so a render on another thread cannot change the colours being queued.
            return (RgbColor[])_output.Clone();
        }
    }

    /// <summary>
    /// Lays the device's saved UltraLink lighting over the profile; without UltraLink-driven
    /// encoders the profile comes back unchanged.
    /// </summary>
    private LedProfile WithUltraLinkOverlay(LedProfile profile, LedMap map)
    {
        if (_adapter is not SimOsUsbDeviceAdapter adapter)
        {
            return profile;
        }

        var inputs = ((object)profile, (object?)adapter.UltralinkConfig, (object?)adapter.UltralinkStatus, adapter.Wheel,
            _ultraLinkLighting?.GetCachedOrDefault(adapter.LightingPreferenceDeviceId));
        if (_overlaid is not null && inputs.Equals(_overlayInputs))
        {
            return _overlaid;
        }

        _overlayInputs = inputs;
        return _overlaid = UltraLinkLightingOverlay.BuildProfile(
            profile,
            map,
            UltraLinkModeLeds.ResolveDrivenEncoders(map, adapter.UltralinkConfig, adapter.UltralinkStatus, adapter.Wheel),
            adapter.Wheel,
            adapter.LightingPreferenceDeviceId,
            _ultraLinkLighting);
    }

    private LedMap? ResolveMap() => _ledMaps?.TryGetLedMap(_adapter.Wheel?.LedMapKey);

    /// <summary>
    /// The LED page's live profile first, then the basic profile, the selected profile, and the
    /// wheel's default.
    /// </summary>
    private LedProfile? ResolveProfile(LedMap map)
    {
        if (_adapter.CurrentLiveLedProfile.Profile is { } live)
        {
            return live;
        }

        var mapKey = _adapter.Wheel?.LedMapKey;
        if (string.IsNullOrEmpty(mapKey))
        {
            return null;
        }

        var wheelType = _adapter.Wheel?.WheelType;
        if (_adapter.IsBasicLedProfileEnabled && _basicComposer is not null)
        {
            return _adapter.CachedBasicLedProfile ??= _basicComposer.Build(mapKey, map, _adapter.BasicLedProfileSettings, wheelType);
        }

        if (_adapter.SelectedLedProfileId is { } id && _profileManager?.GetProfileById(id) is { } selected)
        {
            return selected;
        }

        return _profileManager?.GetDefaultProfile(mapKey) ?? _defaultProfileBuilder?.Build(mapKey, map, wheelType);
    }
}
