/*
 * Asks for each newly eligible wheel's LED owner through a single pump. Start hooks the device
 * list and each device's connection changes, and every change calls Schedule, which runs the pump
 * on the UI dispatcher or inline. The pump first marks the wheels already handled by the
 * first-time setup. It then repeatedly takes the first eligible wheel that is neither completed
 * nor deferred, asks the question, applies the answer and waits for the check to finish. Completed
 * ids live in the configuration, deferred ids in an in-memory set, and all shared state sits
 * behind one lock.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using SimOs.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Expo;
using SimOs.Core.Troubleshooting;
using SimOs.Core.Installer;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.ViewModels;
using SimOs.Views.Pages;
using Wpf.Ui;

namespace SimOs.Services;

/// <summary>
/// Sets up newly connected wheels: it asks which application should drive the wheel's LEDs, switches the
/// wheel's LED output to that application and then opens the troubleshooter for it. Each wheel is asked once;
/// a wheel answered with "decide later" is asked again only after it has left app mode and come back.
/// Wheels that are already set up are not asked again.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(INewWheelSetup))]
public sealed class NewWheelSetup : INewWheelSetup
{
    private readonly ISetupTroubleshooter _troubleshooter;
    private readonly ILedSourceSwitcher _switcher;
    private readonly INavigationService _navigationService;
    private readonly ISetupEnvironment _environment;
    private readonly IDeviceManagerService _deviceManagerService;
    private readonly IDevicePersistence _devicePersistence;
    private readonly IComponentUpdateService _componentUpdateService;
    private readonly ITelemetryProcessingService _telemetryProcessing;
    /// <summary>
    /// Evaluated once, in Start; when it returns true nothing is hooked and no wheel is asked.
    /// </summary>
    private readonly Func<bool> _isSuppressed;
    private readonly Func<DateTime?> _firstTimeSetupCompletedUtc;
    private readonly ILoggerAdapter<NewWheelSetup>? _logger;
    private readonly Lock _gate = new();
    /// <summary>
    /// Devices whose PropertyChanged is already subscribed, so a device seen both at Start and in a
    /// collection change is hooked once.
    /// </summary>
    private readonly HashSet<DeviceViewModel> _watched = [];
    /// <summary>
    /// Wheel ids not to ask for now, after "decide later", a failed switch or a thrown setup; each
    /// is kept only while its wheel stays eligible.
    /// </summary>
    private readonly HashSet<Guid> _deferred = [];
    /// <summary>
    /// Null when Start ran off the UI thread or without an application; Schedule then always runs
    /// the pump inline.
    /// </summary>
    private System.Windows.Threading.Dispatcher? _dispatcher;
    /// <summary>
    /// Counts pump starts so that RunPump stores its task in _pump only if no newer pump started
    /// meanwhile.
    /// </summary>
    private int _generation;
    private bool _started;
    private bool _firstTimeSetupWheelsMarked;
    private bool _running;
    /// <summary>
    /// Set when Schedule is called during a run; the running pump then scans once more before
    /// stopping.
    /// </summary>
    private bool _rescan;
    private Task _pump = Task.CompletedTask;

    public NewWheelSetup(
        ISetupTroubleshooter troubleshooter,
        ILedSourceSwitcher switcher,
        INavigationService navigationService,
        ISetupEnvironment environment,
        IDeviceManagerService deviceManagerService,
        IDevicePersistence devicePersistence,
        IComponentUpdateService componentUpdateService,
        ITelemetryProcessingService telemetryProcessing,
        ApplicationCore? applicationCore = null,
        ManufacturingModeSetting? manufacturingMode = null,
        ExpoModeOptions? expoOptions = null,
        ILoggerAdapter<NewWheelSetup>? logger = null)
        : this(troubleshooter, switcher, navigationService, environment, deviceManagerService,
            devicePersistence, componentUpdateService, telemetryProcessing,
            () => expoOptions is not null || (manufacturingMode ?? new ManufacturingModeSetting(null, null)).IsEnabled,
            () => applicationCore?.FirstTimeSetupCompletedUtc(),
            logger)
    {
    }

    /// <summary>
    /// Constructor with the gating and the first-time setup completion time as seams of their own.
    /// </summary>
    internal NewWheelSetup(
        ISetupTroubleshooter troubleshooter,
        ILedSourceSwitcher switcher,
        INavigationService navigationService,
        ISetupEnvironment environment,
        IDeviceManagerService deviceManagerService,
        IDevicePersistence devicePersistence,
        IComponentUpdateService componentUpdateService,
        ITelemetryProcessingService telemetryProcessing,
        Func<bool> isSuppressed,
        Func<DateTime?> firstTimeSetupCompletedUtc,
        ILoggerAdapter<NewWheelSetup>? logger)
    {
        _troubleshooter = troubleshooter;
        _switcher = switcher;
        _navigationService = navigationService;
        _environment = environment;
        _deviceManagerService = deviceManagerService;
        _devicePersistence = devicePersistence;
        _componentUpdateService = componentUpdateService;
        _telemetryProcessing = telemetryProcessing;
        _isSuppressed = isSuppressed;
        _firstTimeSetupCompletedUtc = firstTimeSetupCompletedUtc;
        _logger = logger;
    }

    /// <summary>The scan that wheels already connected at launch need has run after this returns.</summary>
    internal Task WhenIdle
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _pump;
            }
        }
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_started)
            {
                return;
            }

            // _started is set before the suppression check, so a suppressed service stays off even
            // if Start is called again.
            _started = true;
        }

        if (_isSuppressed())
        {
            _logger?.LogInformation("New wheel setup is off in manufacturing and Expo mode");
            return;
        }

        _dispatcher = System.Windows.Application.Current?.Dispatcher is { } dispatcher
            && dispatcher.CheckAccess()
                ? dispatcher
                : null;
        _deviceManagerService.Devices.CollectionChanged += OnDevicesChanged;
        foreach (DeviceViewModel device in _deviceManagerService.Devices.ToArray())
        {
            Watch(device);
        }

        // This first run covers wheels already connected at launch, which raise no collection
        // change.
        Schedule();
    }

    /// <summary>
    /// The user's answer to the first-time setup's LED source question. For SimHub the wheels the
    /// first-time setup already switched count as set up; for any other answer the eligible wheels are
    /// deferred until they are connected again.
    /// </summary>
    public void CompleteFirstTimeSetup(LedSourceOnboardingAnswer answer)
    {
        switch (answer)
        {
            case LedSourceOnboardingAnswer.SimHub:
                foreach (Guid wheelId in _environment.Configuration.LedSourceOnboardingAppliedWheels)
                {
                    MarkDone(wheelId);
                }

                break;
            default:
                using (_gate.EnterScope())
                {
                    // Defers only the wheels eligible at this moment; NextWheel drops an id once
                    // its wheel is no longer eligible.
                    _deferred.UnionWith(_troubleshooter.GetEligibleWheels().Select(wheel => wheel.Id));
                }

                break;
        }
    }

    private void Schedule()
    {
        if (_dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            // Off the UI thread the pump is posted to the dispatcher and Schedule returns without
            // waiting.
            _ = dispatcher.InvokeAsync(RunPump);
        }
        else
        {
            RunPump();
        }
    }

    private void RunPump()
    {
        int generation;
        lock (_gate)
        {
            if (_running)
            {
                // Only one pump runs at a time; this flag makes the running one loop again so the
                // change is not missed.
                _rescan = true;
                return;
            }

            _running = true;
            _rescan = false;
            generation = ++_generation;
        }

        // PumpAsync runs synchronously up to its first await and can finish right here when
        // nothing is left, so another RunPump may already have started; the generation check below
        // detects that.
        Task pump = PumpAsync();
        lock (_gate)
        {
            if (generation == _generation)
            {
                _pump = pump;
            }
        }
    }

    private async Task PumpAsync()
    {
        try
        {
            // A failure is logged and the loop still runs; because the flag is set before the
            // work, marking is not retried.
            await MarkFirstTimeSetupWheelsOnceAsync();
        }
        catch (Exception exception)
        {
            _logger?.LogWarning("Marking the first-time setup wheels as set up failed: {0}", exception.Message);
        }

        while (true)
        {
            ISetupWheel? wheel = NextWheel();
            if (wheel is null)
            {
                lock (_gate)
                {
                    // Clearing _running under the same lock as the flag check means a concurrent
                    // Schedule either sets _rescan for this pump or starts a new one.
                    if (!_rescan)
                    {
                        _running = false;
                        return;
                    }

                    _rescan = false;
                    continue;
                }
            }

            try
            {
                await SetUpAsync(wheel);
            }
            catch (Exception exception)
            {
                lock (_gate)
                {
                    // Deferring keeps the loop from picking the same failing wheel again right
                    // away.
                    _deferred.Add(wheel.Id);
                }

                _logger?.LogWarning("New wheel setup for {0} failed: {1}", wheel.DisplayName, exception.Message);
            }
        }
    }

    /// <summary>
    /// Runs once: every wheel whose LED switch the first-time setup applied and that was first seen before
    /// the first-time setup completed counts as set up.
    /// </summary>
    private async Task MarkFirstTimeSetupWheelsOnceAsync()
    {
        lock (_gate)
        {
            if (_firstTimeSetupWheelsMarked)
            {
                return;
            }

            _firstTimeSetupWheelsMarked = true;
        }

        if (_firstTimeSetupCompletedUtc() is not { } completedUtc)
        {
            return;
        }

        HashSet<Guid> applied = [.. _environment.Configuration.LedSourceOnboardingAppliedWheels];
        foreach (DeviceIdentity identity in await _devicePersistence.LoadDeviceIdentitiesAsync())
        {
            // Example: an applied wheel first seen an hour before completion is marked done; one
            // first seen after it is not marked and goes through the normal question.
            if (applied.Contains(identity.PersistentId) && identity.FirstSeen <= completedUtc)
            {
                MarkDone(identity.PersistentId);
            }
        }
    }

    private ISetupWheel? NextWheel()
    {
        IReadOnlyList<ISetupWheel> wheels = _troubleshooter.GetEligibleWheels();
        HashSet<Guid> done = [.. _environment.Configuration.NewWheelSetupCompletedWheels];
        lock (_gate)
        {
            // A wheel can leave while its question is being asked
            _deferred.IntersectWith(wheels.Select(wheel => wheel.Id));
            // Returns the first wheel, in the troubleshooter's order, that is neither completed
            // nor deferred, or null when none is left.
            return wheels.FirstOrDefault(wheel => !done.Contains(wheel.Id) && !_deferred.Contains(wheel.Id));
        }
    }

    private async Task SetUpAsync(ISetupWheel wheel)
    {
        _logger?.LogInformation("New wheel {0}: asking which app drives it", wheel.DisplayName);
        // Continuations run asynchronously, so whoever completes the answer does not run the rest
        // of this setup inside its own call.
        TaskCompletionSource<LedOwner?> answered = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _navigationService.Navigate(typeof(TroubleshooterPage), new LedOwnerQuestion(answered, wheel.DisplayName));
        // A null answer means "decide later": the wheel stays deferred until it leaves app mode or
        // stops being eligible.
        if (await answered.Task is not { } owner)
        {
            lock (_gate)
            {
                _deferred.Add(wheel.Id);
            }

            _logger?.LogInformation("New wheel {0}: decide later", wheel.DisplayName);
            return;
        }

        // A false result means the wheel was gone; it is deferred rather than marked done.
        if (!await _switcher.SwitchAsync(wheel.Id, SetupCheckBase.ForceModeFor(owner)))
        {
            lock (_gate)
            {
                _deferred.Add(wheel.Id);
            }

            _logger?.LogWarning("New wheel {0}: the wheel was gone before {1} was applied", wheel.DisplayName, owner);
            return;
        }

        if (owner == LedOwner.SimHub)
        {
            // For SimHub the pump waits for the SimHub, plugin and device profile components; any
            // other owner turns telemetry processing on instead.
            await _componentUpdateService.RunBlockingAsync(
                InstallerComponentFlags.SimHub | InstallerComponentFlags.AtsrPlugin | InstallerComponentFlags.AtsrDeviceProfiles);
        }
        else
        {
            await _telemetryProcessing.SetEnabledAsync(true);
        }

        TaskCompletionSource checkCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _navigationService.Navigate(typeof(TroubleshooterPage), new TroubleshooterRequest(wheel.Id, owner, null, checkCompleted));
        // The wheel counts as set up once its check is opened, and the pump waits for that check
        // before asking about the next wheel.
        MarkDone(wheel.Id);
        _logger?.LogInformation("New wheel {0}: set up for {1}", wheel.DisplayName, owner);
        await checkCompleted.Task;
    }

    private void MarkDone(Guid wheelId)
    {
        AppConfiguration configuration = _environment.Configuration;
        lock (_gate)
        {
            if (!configuration.NewWheelSetupCompletedWheels.Contains(wheelId))
            {
                // The list is replaced by a new one with the id appended instead of being changed
                // in place; the Contains check keeps ids unique.
                configuration.NewWheelSetupCompletedWheels = [.. configuration.NewWheelSetupCompletedWheels, wheelId];
            }
        }
    }

    private void OnDevicesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // NewItems is null for removals and resets, which then only reschedule.
        foreach (DeviceViewModel device in e.NewItems?.OfType<DeviceViewModel>() ?? [])
        {
            Watch(device);
        }

        Schedule();
    }

    private void Watch(DeviceViewModel device)
    {
        using (_gate.EnterScope())
        {
            if (!_watched.Add(device))
            {
                return;
            }
        }

        device.PropertyChanged += OnDevicePropertyChanged;
    }

    private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DeviceViewModel.ConnectionState)
            || sender is not DeviceViewModel device)
        {
            return;
        }

        // Any state other than ConnectedAppMode removes the deferral keyed by the device's
        // AdapterId, so the wheel is asked again after it returns.
        if (device.ConnectionState != Core.Devices.State.DeviceConnectionState.ConnectedAppMode)
        {
            // A wheel that left and came back is a wheel that was just connected again, it gets asked again
            using (_gate.EnterScope())
            {
                _deferred.Remove(device.AdapterId);
            }
        }

        // Every connection change reschedules, since a wheel may have become eligible or
        // ineligible.
        Schedule();
    }
}
