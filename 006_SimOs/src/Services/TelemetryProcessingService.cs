using System.Collections.ObjectModel;
using SimOs.Core;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Logging;
using SimOs.Models.Interfaces;
using SimOs.ViewModels;

namespace SimOs.Services;

/// <summary>
///     Keeps the per-device telemetry receivers and the telemetry sources in sync with the
///     telemetry toggle, so the two are independent of each other: a source keeps running when the
///     toggle changes, and the toggle still ends up applied after a source has started.
/// </summary>
[ServiceRegistration(ServiceType = typeof(ITelemetryProcessingService))]
public sealed class TelemetryProcessingService : ITelemetryProcessingService, IDisposable
{
    private readonly ApplicationCore _applicationCore;
    private readonly IDeviceManagerService _deviceManagerService;
    private readonly TelemetryDispatcher _telemetryDispatcher;
    private readonly IGameTelemetryManager _gameTelemetryManager;
    private readonly ILoggerAdapter<TelemetryProcessingService> _logger;
    private readonly SemaphoreSlim _applyGate = new(1, 1);
    private bool? _appliedState;

    public TelemetryProcessingService(
        ApplicationCore applicationCore,
        IDeviceManagerService deviceManagerService,
        TelemetryDispatcher telemetryDispatcher = null,
        IGameTelemetryManager gameTelemetryManager = null,
        ILoggerAdapter<TelemetryProcessingService> logger = null)
    {
        _applicationCore = applicationCore ?? throw new ArgumentNullException(nameof(applicationCore));
        _deviceManagerService = deviceManagerService ?? throw new ArgumentNullException(nameof(deviceManagerService));
        _telemetryDispatcher = telemetryDispatcher;
        _gameTelemetryManager = gameTelemetryManager;
        _logger = logger;
    }

    public async Task SetEnabledAsync(bool enabled)
    {
        var configuration = _applicationCore.AppConfiguration;
        if (configuration == null) return;

        // The configuration value is the desired state; a running apply picks it up when it finishes.
        configuration.TelemetryEnabled = enabled;

        // The gate serialises applies, so two quick toggles cannot interleave their adapter work;
        // the later caller re-reads the desired state once it gets in.
        await _applyGate.WaitAsync();
        try
        {
            // Read again after the wait rather than using the argument: if another call changed
            // the desired state meanwhile, this apply converges on the newest value.
            var target = configuration.TelemetryEnabled;
            // Skips work when the reached state already matches; a null applied state never
            // matches, so the first call and any call after a failure always apply.
            if (_appliedState == target) return;

            // A throwing apply must not record a state that was never reached, or the toggle would
            // think it was already applied and never retry (e.g. after a later toggle or a restart).
            _appliedState = null;
            await ApplyAsync(target, configuration.SelectedTelemetryApi);
            _appliedState = target;
        }
        catch (Exception error)
        {
            // Failures are logged and swallowed, so the toggle never throws to its caller; the
            // applied state stays null and the next call retries.
            _logger?.LogError("Applying telemetry processing failed: {Error}", error.Message);
        }
        finally
        {
            _applyGate.Release();
        }
    }

    public void Dispose()
    {
        _applyGate.Dispose();
    }

    private async Task ApplyAsync(bool enabled, string selectedApi)
    {
        _logger?.LogInformation("Telemetry processing turned {State}", enabled ? "on" : "off");

        // The presenters run in response to the dispatched data, so this alone stops the
        // telemetry-driven output without tearing anything else down.
        _telemetryDispatcher?.SetPresentersEnabled(enabled);

        // A null device list is treated as empty, so the presenters switch and the source start
        // still run.
        var devices = _deviceManagerService.Devices ?? new ObservableCollection<DeviceViewModel>();

        // Turning telemetry back on captures the receivers of devices added while it was off; turning
        // it off releases them. An unplugged device's adapter handles this itself when it disposes.
        foreach (var device in devices)
        {
            // Adapters that are not UsbDeviceAdapterBase, or that no longer resolve, have no
            // receivers to manage and are skipped.
            var adapterBase = _deviceManagerService.GetUsbDeviceAdapterById(device.AdapterId) as UsbDeviceAdapterBase;
            if (adapterBase == null) continue;

            if (enabled)
            {
                await adapterBase.CaptureReceiversAsync();
                // Runs only after the receivers are captured, so the LED profile is refreshed
                // against receivers that exist.
                adapterBase.RefreshLedProfile();
            }
            else
            {
                await adapterBase.CleanupReceiversAsync();
            }
        }

        // Starting the selected source is the source's lifecycle, independent of turning processing
        // on or off: its captured data still flows through the configuration's presenters switch.
        if (enabled && _gameTelemetryManager != null && !string.IsNullOrEmpty(selectedApi) && selectedApi != "None")
            if (_gameTelemetryManager.Current == null || (selectedApi != "Auto" && _gameTelemetryManager.Current.Id != selectedApi))
                try
                {
                    // A source failure is logged here and not rethrown, so it cannot undo the
                    // device work above or mark the whole apply as failed.
                    await _gameTelemetryManager.SwitchApiAsync(selectedApi);
                }
                catch (Exception error)
                {
                    _logger?.LogError("Starting telemetry source {Api} failed: {Error}", selectedApi, error.Message);
                }
    }
}
