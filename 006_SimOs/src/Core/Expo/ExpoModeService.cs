/*
 * Runs as a hosted service that takes every connected wheel off live telemetry and drives it from
 * an expo feed instead. StartAsync clears the live API, prepares the optional recording library,
 * builds the layout picker and rotations from config, starts a five-minute reload timer and
 * watches the device manager's collection. A device whose adapter can host presenters and has a
 * resolved wheel gets a WheelSession keyed by adapter id. StartWheelAsync checks participation,
 * writes a picked layout, takes a feed from the resolver, starts it at a random offset and
 * publishes a state tile. End-of-clip events, clip rotation, operator picks and folder switches
 * all pass through RunSwitchAsync, which runs one step per wheel at a time while the session still
 * owns that feed. Every shared collection is guarded by _gate, and background work is registered
 * through Track so StopAsync and WaitForPendingWorkAsync can await it.
 */
using Microsoft.Extensions.Hosting;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Display.Profiles;
using SimOs.Core.GameTelemetry;
using SimOs.Core.GameTelemetry.Feeds;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Services;
using SimOs.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core.Expo
{
    /// <summary>
    /// Hosted expo orchestrator. Each connected wheel is switched out of live telemetry
    /// into a looping recording feed. The randomly drawn layout is persisted as the
    /// wheel's active profile layout, so the display service re-selects it on reconnect.
    /// </summary>
    public sealed class ExpoModeService : IHostedService, IExpoWheelDirectory, IExpoBoothControl, IDisposable
    {
        /// <summary>
        /// Used as both the first delay and the repeat period of the reload timer created in
        /// StartAsync.
        /// </summary>
        private static readonly TimeSpan ConfigReloadPeriod = TimeSpan.FromMinutes(5);

        private readonly ExpoModeOptions _options;
        private readonly IDeviceManagerService _deviceManager;
        private readonly ExpoFeedResolver _feedResolver;
        private readonly IDashboardManager _dashboardManager;
        private readonly IDevicePersistence _devicePersistence;
        private readonly IGameTelemetryManager _telemetryManager;
        private readonly ApplicationCore _applicationCore;
        private readonly Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;
        private readonly ILoggerAdapter<ExpoModeService> _logger;
        private readonly TimeProvider _timeProvider;
        private readonly Random _random;
        private readonly IExpoRecordingLibrary? _recordings;
        /// <summary>
        /// One lock guards every collection below, the per-session flags and the Random draw in
        /// NextOffset. No await happens while it is held, and Changed is raised only after it is
        /// released.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Live sessions keyed by adapter id. An entry exists from Evaluate until Release or
        /// StopAsync removes it. Release also sets Released, so work already in flight sees the
        /// change at its next check.
        /// </summary>
        private readonly Dictionary<Guid, WheelSession> _sessions = new();
        /// <summary>
        /// Viewmodels whose PropertyChanged this service has subscribed to. Watch and Unwatch
        /// consult it so a device is never subscribed twice or unsubscribed twice.
        /// </summary>
        private readonly List<DeviceViewModel> _watched = new();
        /// <summary>
        /// Records which adapter id each viewmodel last created or confirmed a session for. This
        /// lets a viewmodel release only the session it owns, even when a replacement viewmodel has
        /// taken over the same wheel.
        /// </summary>
        private readonly Dictionary<DeviceViewModel, Guid> _evaluated = new();
        /// <summary>
        /// Fire-and-forget tasks registered by Track. Finished entries are pruned on each add and
        /// in WaitForPendingWorkAsync.
        /// </summary>
        private readonly List<Task> _pending = new();
        /// <summary>
        /// State tiles exposed through Wheels. Attach and AttachIdle first remove any tile that
        /// SameWheelAs matches, then add the new one.
        /// </summary>
        private readonly List<ExpoWheelState> _wheels = new();
        /// <summary>
        /// Event log exposed through Events. Entries are only ever appended here.
        /// </summary>
        private readonly List<ExpoWheelEvent> _events = new();
        /// <summary>
        /// Adapter ids the operator set to replay their current clip at end of clip instead of
        /// moving on to the next one. RestartAsync reads this set.
        /// </summary>
        private readonly HashSet<Guid> _looping = new();
        /// <summary>
        /// In-memory participation flags per device id. A missing entry means the device
        /// participates. ParticipatesAsync fills an entry from persisted settings the first time it
        /// is asked.
        /// </summary>
        private readonly Dictionary<Guid, bool> _participation = new();
        /// <summary>
        /// Its token goes to persistence, recording and feed calls so they abort once StopAsync
        /// cancels it. The resulting OperationCanceledExceptions are swallowed by the callers.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();
        /// <summary>
        /// The config currently in effect. It starts as the options' config, and ReloadConfig
        /// replaces it only when the serialized form differs.
        /// </summary>
        private ExpoConfig _config;
        /// <summary>
        /// Null until StartAsync runs; Rebuild later swaps it. Layouts and WriteLayoutAsync both
        /// handle the null case.
        /// </summary>
        private ExpoLayoutPicker _picker = null!;
        /// <summary>
        /// Null before StartAsync. Every use goes through a null-conditional or a null check.
        /// </summary>
        private ExpoLayoutRotation? _rotation;
        /// <summary>
        /// Stays null when the config's ClipRotationMinutes is zero or negative, which disables
        /// timed clip switches.
        /// </summary>
        private ExpoClipRotation? _clipRotation;
        /// <summary>
        /// Created in StartAsync, and disposed and cleared in both StopAsync and Dispose.
        /// </summary>
        private ITimer? _configReload;

        public ExpoModeService(
            ExpoModeOptions options,
            IDeviceManagerService deviceManager,
            ExpoFeedResolver feedResolver,
            IDashboardManager dashboardManager,
            IDevicePersistence devicePersistence,
            IGameTelemetryManager telemetryManager,
            ApplicationCore applicationCore,
            Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
            ILoggerAdapter<ExpoModeService> logger,
            TimeProvider timeProvider,
            Random random,
            IExpoRecordingLibrary? recordings = null)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            _feedResolver = feedResolver ?? throw new ArgumentNullException(nameof(feedResolver));
            _dashboardManager = dashboardManager ?? throw new ArgumentNullException(nameof(dashboardManager));
            _devicePersistence = devicePersistence ?? throw new ArgumentNullException(nameof(devicePersistence));
            _telemetryManager = telemetryManager ?? throw new ArgumentNullException(nameof(telemetryManager));
            _applicationCore = applicationCore ?? throw new ArgumentNullException(nameof(applicationCore));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
            _random = random ?? throw new ArgumentNullException(nameof(random));
            // A null library switches off every clip feature. ClipsFor returns an empty list,
            // SelectClipAsync returns without doing anything, and SwitchClipCoreAsync only
            // restarts the current source.
            _recordings = recordings;
            _config = _options.Config;
        }

        /// <summary>
        /// Raised after the change is made, on whatever thread made it. That can be the reload
        /// timer's thread or a pooled continuation, because awaits here use ConfigureAwait(false).
        /// </summary>
        public event EventHandler? Changed;

        public bool IsActive => true;

        public string Folder => _options.Folder;

        public IReadOnlyList<ExpoWheelState> Wheels
        {
            get
            {
                lock (_gate)
                {
                    // Returns a copy taken under the lock, so callers can enumerate it while
                    // sessions change.
                    return [.. _wheels];
                }
            }
        }

        public IReadOnlyList<ExpoWheelEvent> Events
        {
            get
            {
                lock (_gate)
                {
                    // Same copy-under-lock snapshot as Wheels.
                    return [.. _events];
                }
            }
        }

        public IExpoBoothControl Control => this;

        public IReadOnlyList<ExpoLayoutOption> Layouts
        {
            get
            {
                // Reads _picker without the lock and gives an empty list before StartAsync. Each
                // call builds a fresh list of id and name pairs from the current pool.
                if (_picker == null)
                {
                    return Array.Empty<ExpoLayoutOption>();
                }

                var layouts = new List<ExpoLayoutOption>();

                foreach (var layout in _picker.Pool)
                {
                    layouts.Add(new ExpoLayoutOption(layout.Id, layout.Name));
                }

                return layouts;
            }
        }

        /// <summary>
        /// Lists clip file names for one wheel. The wheel's own current recording comes first,
        /// followed by every library recording not playing on another wheel, all compared
        /// case-insensitively. Example: the library holds A, B and C, this wheel plays B and
        /// another wheel plays C. The result is B, then A.
        /// </summary>
        public IReadOnlyList<string> ClipsFor(Guid deviceId)
        {
            if (_recordings == null)
            {
                return Array.Empty<string>();
            }

            string? active = null;
            var busy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            lock (_gate)
            {
                foreach (var (wheelId, session) in _sessions)
                {
                    // Sessions on lap simulation or parked have no recording folder. They neither
                    // block a clip nor count as this wheel's active one.
                    var recording = (session.Feed?.Source as IExpoClipSource)?.RecordingFolder;
                    if (recording == null)
                    {
                        continue;
                    }

                    if (wheelId == deviceId)
                    {
                        active = recording;
                    }
                    else
                    {
                        busy.Add(recording);
                    }
                }
            }

            var clips = new List<string>();
            if (active != null)
            {
                // The wheel's current clip is listed even if the library no longer contains it.
                // Only the file name part of each path is returned.
                clips.Add(Path.GetFileName(active));
            }

            foreach (var recording in _recordings.Recordings)
            {
                if (!busy.Contains(recording) && !string.Equals(recording, active, StringComparison.OrdinalIgnoreCase))
                {
                    clips.Add(Path.GetFileName(recording));
                }
            }

            return clips;
        }

        public async Task SelectClipAsync(Guid deviceId, string clipName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(clipName);

            if (_recordings == null)
            {
                return;
            }

            string? recording = null;
            // The first library recording whose file name matches, ignoring case, is used. No
            // match returns silently.
            foreach (var candidate in _recordings.Recordings)
            {
                if (string.Equals(Path.GetFileName(candidate), clipName, StringComparison.OrdinalIgnoreCase))
                {
                    recording = candidate;
                    break;
                }
            }

            if (recording == null)
            {
                return;
            }

            IUsbDeviceAdapter adapter;
            TelemetryFeed feed;
            lock (_gate)
            {
                // Parked or released wheels, and ids with no session, are ignored. Adapter and
                // feed are captured here, and RunSwitchAsync re-checks that the session still
                // holds this exact feed once it has the switching lock.
                if (!_sessions.TryGetValue(deviceId, out var session) || session.Released
                    || session.Feed is not { } active)
                {
                    return;
                }

                adapter = session.Adapter;
                feed = active;
            }

            try
            {
                await SwitchClipAsync(adapter, feed, recording).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // A failed pick is only logged. The session stays attached, which differs from
                // RestartAsync, where a failure releases it.
                _logger.LogError("Expo clip pick failed for device {DeviceId}: {Message}", deviceId, ex.Message);
            }
        }

        public async Task SelectLayoutAsync(Guid deviceId, string layoutId)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(layoutId);

            IUsbDeviceAdapter? adapter;
            lock (_gate)
            {
                // Only running sessions qualify, meaning not released and holding a feed. A parked
                // wheel's layout cannot be picked here.
                adapter = _sessions.TryGetValue(deviceId, out var session) && session is { Released: false, Feed: not null }
                    ? session.Adapter
                    : null;
            }

            if (adapter == null)
            {
                return;
            }

            try
            {
                // The id is persisted exactly as given; this method does not check it against the
                // picker's pool.
                await _devicePersistence.UpdateDeviceSettingsAsync(deviceId, settings =>
                {
                    DisplayProfileCatalog.SetActiveDashboardLayout(settings, layoutId);
                }, _lifetime.Token).ConfigureAwait(false);

                // Runs only after the write succeeds, so a failed write leaves the tile, the
                // dispatcher and the rotation timer unchanged.
                OnLayoutRotated(deviceId, layoutId);

                // Restarting the rotation makes the picked layout stay up for a full cycle before
                // the next automatic switch.
                _rotation?.Restart(adapter, layoutId);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Expo layout pick failed for device {DeviceId}: {Message}", deviceId, ex.Message);
            }
        }

        public bool IsLooping(Guid deviceId)
        {
            lock (_gate)
            {
                return _looping.Contains(deviceId);
            }
        }

        /// <summary>
        /// Only flips the flag, and the id needs no session. The change takes effect the next time
        /// this wheel's source raises Looped and RestartAsync runs.
        /// </summary>
        public void SetLooping(Guid deviceId, bool looping)
        {
            lock (_gate)
            {
                if (looping)
                {
                    _looping.Add(deviceId);
                }
                else
                {
                    _looping.Remove(deviceId);
                }
            }
        }

        public bool TryGetRotation(Guid deviceId, out ExpoRotationStatus status)
        {
            status = default;

            // The rotation is read without the lock. It returns false when there is no rotation
            // yet or no schedule for this device.
            var rotation = _rotation;
            if (rotation == null || !rotation.TryGetSchedule(deviceId, out var shownAt, out var switchAt, out var layout))
            {
                return false;
            }

            var now = _timeProvider.GetUtcNow();
            var cycle = switchAt - shownAt;
            var remaining = switchAt > now ? switchAt - now : TimeSpan.Zero;
            // Dividing one TimeSpan by another yields a double. Example: shown at 10:00, switching
            // at 10:05, now 10:02. That gives a 5-minute cycle, 3 minutes remaining and progress
            // 0.4. After the switch time, remaining is zero and progress clamps to 1; a
            // zero-length cycle reports 0.
            var progress = cycle > TimeSpan.Zero ? (now - shownAt) / cycle : 0;

            status = new ExpoRotationStatus(
                Math.Clamp(progress, 0, 1),
                remaining,
                layout?.Name ?? string.Empty);

            return true;
        }

        public bool IsParticipating(Guid deviceId)
        {
            lock (_gate)
            {
                // Devices without an entry count as participating.
                return !_participation.TryGetValue(deviceId, out var participating) || participating;
            }
        }

        public async Task SetParticipatingAsync(Guid deviceId, bool participating)
        {
            WheelSession? session;
            lock (_gate)
            {
                // Setting the value already stored returns without a write, a start or park, or a
                // Changed event. With no entry yet, even true proceeds, so the default gets
                // persisted.
                if (_participation.TryGetValue(deviceId, out var current) && current == participating)
                {
                    return;
                }

                _participation[deviceId] = participating;
                // The session is captured now. Its Released flag is checked only after the
                // persistence await, so a release that happened meanwhile skips the start or park.
                _sessions.TryGetValue(deviceId, out session);
            }

            // The switch is immediate and in memory; the settings write is best-effort.
            // Untagged wheels are expo participants by default, so an unsaved switch is
            // a switch that reverts when the app restarts.
            try
            {
                await _devicePersistence
                    .UpdateDeviceSettingsAsync(
                        deviceId,
                        settings => { settings.ExpoParticipationEnabled = participating; },
                        _lifetime.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Expo participation write failed for device {DeviceId}: {Message}", deviceId, ex.Message);
            }

            // Starting a wheel that already has a feed does nothing, because StartWheelAsync
            // returns early. Parking a wheel with no feed only re-attaches its idle tile.
            if (session is { Released: false })
            {
                if (participating)
                {
                    await StartWheelAsync(session.Adapter).ConfigureAwait(false);
                }
                else
                {
                    await ParkAsync(session).ConfigureAwait(false);
                }
            }

            _logger.LogInformation(
                "Expo participation for device {DeviceId} set to {Participating}",
                deviceId,
                participating);

            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Re-reads the config tree from disk and applies it when it changed.
        /// Reloads happen on a timer, so editing the config takes effect without
        /// restarting the app. No effect when nothing changed, and a read failure
        /// keeps the previous config.
        /// </summary>
        public bool ReloadConfig()
        {
            // Read from the configured folder on every call. A status other than Loaded or a null
            // config leaves everything as it was and returns false.
            var result = ExpoConfigReader.Read(_options.Folder);
            // A status other than Loaded or a null config keeps the current config; only Unreadable is
            // logged.
            if (result.Status != ExpoConfigReadStatus.Loaded || result.Config == null)
            {
                if (result.Status == ExpoConfigReadStatus.Unreadable)
                {
                    _logger.LogWarning("Expo config reload failed: {Message}", result.ErrorMessage);
                }

                return false;
            }

            var fresh = result.Config;
            // Compares serialized forms, so a change to any serialized field triggers a full
            // Rebuild, even a field that nothing here reads.
            if (!Differs(fresh, _config))
            {
                return false;
            }

            // Both folders are resolved before _config is replaced, so the old and new values can
            // be compared.
            var previousRecordings = ResolveRecordingsFolder(_config);
            var freshRecordings = ResolveRecordingsFolder(fresh);

            _config = fresh;

            // The folder switch is tracked rather than awaited. ReloadConfig returns before the
            // library has moved to the new folder.
            if (_recordings != null && !string.Equals(previousRecordings, freshRecordings, StringComparison.OrdinalIgnoreCase))
            {
                Track(SwitchRecordingsFolderAsync(freshRecordings));
            }

            // A null picker means StartAsync has not run yet. The fresh config is only stored, and
            // StartAsync will build from it.
            if (_picker != null)
            {
                Rebuild(fresh);
            }

            return true;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // Live telemetry is turned off first. A failure to clear the current API is logged and
            // startup continues.
            _applicationCore.AppConfiguration.SelectedTelemetryApi = "None";

            try
            {
                await _telemetryManager.ClearCurrentApiAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Expo mode could not clear the live telemetry source: {Message}", ex.Message);
            }

            if (_recordings != null)
            {
                try
                {
                    await _recordings.PrepareAsync(_lifetime.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Every wheel falls back to lap simulation, as if no folder were configured.
                    _logger.LogWarning("Expo mode could not read the clip folder: {Message}", ex.Message);
                }
            }

            // The picker is built after the library is prepared. It must exist before the
            // rotation, which is constructed with it.
            _picker = BuildPicker(_config);
            _rotation = BuildRotation(_config, _picker);
            _clipRotation = BuildClipRotation(_config);

            _logger.LogInformation(
                "Expo mode started from {Folder} with {LayoutCount} layout(s) in rotation",
                _options.Folder,
                _picker.Pool.Count);

            // The callback runs on a timer thread. ReloadFromDisk swallows exceptions, so a failed
            // reload never reaches the timer.
            _configReload = _timeProvider.CreateTimer(
                _ => ReloadFromDisk(),
                null,
                ConfigReloadPeriod,
                ConfigReloadPeriod);

            // The handler is subscribed before the existing devices are enumerated. A device added
            // in between can reach Watch twice, and Watch's _watched check absorbs the duplicate.
            _deviceManager.Devices.CollectionChanged += OnDevicesChanged;

            foreach (var device in _deviceManager.Devices.ToArray())
            {
                Watch(device);
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // No new devices or reloads should arrive during teardown, so both sources are
            // disconnected first.
            _deviceManager.Devices.CollectionChanged -= OnDevicesChanged;

            _configReload?.Dispose();
            _configReload = null;

            DeviceViewModel[] devices;
            WheelSession[] active;
            // Sessions are removed from the map rather than marked Released. Work in flight looks
            // the session up by id, so it stops at its next check.
            lock (_gate)
            {
                devices = _watched.ToArray();
                _watched.Clear();
                _evaluated.Clear();
                active = _sessions.Values.ToArray();
                _sessions.Clear();
            }

            foreach (var device in devices)
            {
                device.PropertyChanged -= OnDevicePropertyChanged;
            }

            foreach (var session in active)
            {
                DetachLoop(session);
                _rotation?.Release(session.Adapter);
                _clipRotation?.Release(session.Adapter);
                // Each removed tile logs a Disconnected event and raises Changed.
                Detach(session.Adapter);
            }

            // Cancelling before waiting ends awaits that are parked on persistence, recordings or
            // the switching semaphore.
            await _lifetime.CancelAsync().ConfigureAwait(false);

            await WaitForPendingWorkAsync().ConfigureAwait(false);

            // The resolver is disposed last, after every tracked task, including feed releases,
            // has finished.
            await _feedResolver.DisposeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Only the timer and the token source are disposed here. Session teardown happens in
        /// StopAsync.
        /// </summary>
        public void Dispose()
        {
            _configReload?.Dispose();
            _configReload = null;

            _lifetime.Dispose();
        }

        /// <summary>
        /// Waits for every teardown started up to this point - unplug handlers,
        /// config-tree switches and failure recoveries. Teardown work is
        /// deliberately fire-and-forget, so tests wait on it explicitly.
        /// </summary>
        internal async Task WaitForPendingWorkAsync()
        {
            // Loops because awaited work can register more work. For example, a failed
            // StartWheelAsync calls Release, which tracks ReleaseFeedAsync. The method returns
            // only when a snapshot finds nothing still running.
            while (true)
            {
                Task[] tasks;
                lock (_gate)
                {
                    _pending.RemoveAll(task => task.IsCompleted);
                    tasks = _pending.ToArray();
                }

                if (tasks.Length == 0)
                {
                    return;
                }

                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
        }

        private string ResolveRecordingsFolder(ExpoConfig config)
        {
            // Empty or whitespace config values fall back to a recordings subfolder. An absolute
            // config value is returned unchanged by Path.Combine. Example: Folder "booth" with no
            // Recordings value resolves to booth/recordings.
            return Path.Combine(
                _options.Folder,
                string.IsNullOrWhiteSpace(config.Recordings) ? "recordings" : config.Recordings);
        }

        /// <summary>
        /// Points the recording library at the new folder while the loop keeps
        /// playing, then moves wheels still on lap simulation to a clip.
        /// </summary>
        private async Task SwitchRecordingsFolderAsync(string folder)
        {
            try
            {
                // Not null here, because ReloadConfig tracks this method only when the library
                // exists.
                await _recordings!.UseFolderAsync(folder, _lifetime.Token).ConfigureAwait(false);

                _logger.LogInformation("Expo recordings folder switched to {Folder}", folder);

                // Runs only after the folder switch succeeds. A failed switch leaves every wheel
                // on its current source.
                MoveLapSimulationWheelsToClips();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Expo recordings folder switch failed for {Folder}: {Message}", folder, ex.Message);
            }
        }

        /// <summary>
        /// Wheels are lap simulation by default: when a clip library appears,
        /// the synthetic sources move to the clip folder instead of waiting for
        /// an operator click. A clip the operator picked by hand stays put - only
        /// a wheel still on simulation is swapped.
        /// </summary>
        private void MoveLapSimulationWheelsToClips()
        {
            var recordings = _recordings;
            // An empty library gives lap-simulation wheels nothing to move to.
            if (recordings is not { Recordings.Count: > 0 })
            {
                return;
            }

            var simulated = new List<(IUsbDeviceAdapter Adapter, TelemetryFeed Feed)>();
            lock (_gate)
            {
                foreach (var session in _sessions.Values)
                {
                    // Parked sessions have no feed and are skipped. Wheels already on any clip
                    // keep it.
                    if (session is { Released: false, Feed: { } feed } && feed.Source is not IExpoClipSource)
                    {
                        simulated.Add((session.Adapter, feed));
                    }
                }
            }

            foreach (var (adapter, feed) in simulated)
            {
                // Each wheel is switched as its own tracked task, so one slow or failing wheel
                // does not hold up the rest.
                Track(MoveToListedClipAsync(adapter, feed));
            }
        }

        private async Task MoveToListedClipAsync(IUsbDeviceAdapter adapter, TelemetryFeed feed)
        {
            try
            {
                // The source is re-checked under the switching lock, because another switch may
                // have moved this wheel to a clip while it waited.
                await RunSwitchAsync(adapter, feed, () => feed.Source is IExpoClipSource
                    ? Task.CompletedTask
                    : SwitchClipCoreAsync(adapter, feed)).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError("Expo clip switch failed for device {DeviceId}: {Message}", adapter.Id, ex.Message);
            }
        }

        private static bool Differs(ExpoConfig left, ExpoConfig right)
        {
            // Ordinal comparison of the writer's serialized text. Equal output means no change.
            return !string.Equals(
                ExpoConfigWriter.Serialize(left),
                ExpoConfigWriter.Serialize(right),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Ordinal id match against the current pool. A null id is never in the pool.
        /// </summary>
        private static bool InPool(ExpoLayoutPicker picker, string? layoutId)
        {
            if (layoutId == null)
            {
                return false;
            }

            foreach (var layout in picker.Pool)
            {
                if (string.Equals(layout.Id, layoutId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private ExpoLayoutPicker BuildPicker(ExpoConfig config)
        {
            // The pool comes from the dashboard layouts available when the picker is built, which
            // happens only in StartAsync and Rebuild.
            return new ExpoLayoutPicker(
                config,
                DashboardLayoutVariants.Expand(_dashboardManager.AvailableLayouts),
                new LoggerAdapter<ExpoLayoutPicker>(_loggerFactory),
                _random);
        }

        private ExpoLayoutRotation BuildRotation(ExpoConfig config, ExpoLayoutPicker picker)
        {
            // OnLayoutRotated is passed as the callback, so each automatic switch updates the
            // wheel's tile and its dispatcher's layout id.
            return new ExpoLayoutRotation(
                config,
                picker,
                _devicePersistence,
                _timeProvider,
                new LoggerAdapter<ExpoLayoutRotation>(_loggerFactory),
                _random,
                OnLayoutRotated);
        }

        private ExpoClipRotation? BuildClipRotation(ExpoConfig config)
        {
            // Zero or negative minutes disables clip rotation, and Rebuild then arms nothing.
            if (config.ClipRotationMinutes <= 0)
            {
                return null;
            }

            return new ExpoClipRotation(
                TimeSpan.FromMinutes(config.ClipRotationMinutes),
                _timeProvider,
                deviceId => Track(RotateClipAsync(deviceId)),
                _random);
        }

        private void ReloadFromDisk()
        {
            try
            {
                // Exceptions from reading or applying the config are logged here, so the timer
                // callback never throws.
                ReloadConfig();
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Expo config reload failed: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Applies a reloaded config to the machinery and to every wheel already
        /// running. Layout rotations that no longer fit the new pool pick a
        /// fresh layout immediately; the rest keep their current layout.
        /// </summary>
        private void Rebuild(ExpoConfig config)
        {
            // The new machinery is built outside the lock and swapped in under it, together with a
            // snapshot of the sessions and the layout each tile shows.
            var picker = BuildPicker(config);
            var rotation = BuildRotation(config, picker);
            var clipRotation = BuildClipRotation(config);

            Dictionary<Guid, string?> shown = new();
            ExpoLayoutRotation? previousRotation;
            ExpoClipRotation? previousClipRotation;
            WheelSession[] active;
            lock (_gate)
            {
                previousRotation = _rotation;
                previousClipRotation = _clipRotation;
                active = _sessions.Values.ToArray();

                foreach (var wheel in _wheels)
                {
                    // Layouts are taken from the tiles. A session without a tile gets no entry,
                    // reads null below, and gets a fresh pick.
                    shown[wheel.Adapter.Id] = wheel.LayoutId;
                }

                _picker = picker;
                _rotation = rotation;
                _clipRotation = clipRotation;
            }

            foreach (var session in active)
            {
                // Every session is released from the old rotations first, including parked ones,
                // so old timers stop firing. Only running sessions are armed on the new ones.
                previousRotation?.Release(session.Adapter);
                previousClipRotation?.Release(session.Adapter);

                if (session is not { Released: false, Feed: { } feed })
                {
                    continue;
                }

                // ApplyRates reads _config, which ReloadConfig has already set to this config.
                ApplyRates(session.Adapter, feed);

                var layoutId = shown.GetValueOrDefault(session.Adapter.Id);
                if (InPool(picker, layoutId))
                {
                    // A layout still in the pool keeps showing, and the new rotation only
                    // schedules its next switch.
                    rotation.Arm(session.Adapter, layoutId!);
                }
                else
                {
                    // WriteLayoutAsync reads _picker, which already holds the new picker.
                    Track(ShowPickedLayoutAsync(session.Adapter));
                }

                clipRotation?.Arm(session.Adapter);
            }

            _logger.LogInformation(
                "Expo config reloaded from {Folder} with {LayoutCount} layout(s) in rotation",
                _options.Folder,
                picker.Pool.Count);

            Changed?.Invoke(this, EventArgs.Empty);
        }

        private async Task ShowPickedLayoutAsync(IUsbDeviceAdapter adapter)
        {
            // Null means the pool was empty or the write failed. In that case neither the tile nor
            // the rotation changes.
            var layoutId = await WriteLayoutAsync(adapter).ConfigureAwait(false);
            if (layoutId == null)
            {
                return;
            }

            OnLayoutRotated(adapter.Id, layoutId);
            // _rotation is read after the await, so it is the rotation current at that moment.
            _rotation?.Restart(adapter, layoutId);
        }

        private void OnDevicesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // A Reset carries no old items, so every watched device is unwatched, releasing its
            // session, and the current collection is watched again. Every wheel restarts.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                DeviceViewModel[] watched;
                lock (_gate)
                {
                    watched = _watched.ToArray();
                }

                foreach (var device in watched)
                {
                    Unwatch(device);
                }

                foreach (var device in _deviceManager.Devices.ToArray())
                {
                    Watch(device);
                }

                return;
            }

            // Old items are handled before new ones. A device listed in both is unwatched and then
            // watched again, which releases and restarts its session.
            foreach (var device in e.OldItems?.OfType<DeviceViewModel>() ?? Array.Empty<DeviceViewModel>())
            {
                Unwatch(device);
            }

            foreach (var device in e.NewItems?.OfType<DeviceViewModel>() ?? Array.Empty<DeviceViewModel>())
            {
                Watch(device);
            }
        }

        private void Watch(DeviceViewModel device)
        {
            lock (_gate)
            {
                if (_watched.Contains(device))
                {
                    return;
                }

                _watched.Add(device);
            }

            // Subscribed outside the lock. Evaluate runs at once, so a device that is already
            // connected starts without waiting for a property change.
            device.PropertyChanged += OnDevicePropertyChanged;

            Evaluate(device);
        }

        private void Unwatch(DeviceViewModel device)
        {
            lock (_gate)
            {
                if (!_watched.Remove(device))
                {
                    return;
                }
            }

            device.PropertyChanged -= OnDevicePropertyChanged;

            // Releases the session this viewmodel owns, then the one under its current adapter id.
            // The second call does nothing if the first already removed that session.
            ReleaseEvaluated(device);

            Release(device.AdapterId);
        }

        private void OnAdapterPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A HID wheel's model resolves after its USB link is up.
            if (sender is not IUsbDeviceAdapter adapter || e.PropertyName != nameof(IUsbDeviceAdapter.Wheel))
            {
                return;
            }

            bool updated = false;
            lock (_gate)
            {
                if (!_sessions.TryGetValue(adapter.Id, out var session) || session.Released)
                {
                    return;
                }

                var model = adapter.Wheel?.Name ?? string.Empty;
                var ledMapKey = adapter.Wheel?.LedMapKey ?? string.Empty;

                // Model or LED map key changing counts as an update. An Identified event is logged
                // only when the wheel also has a tile.
                updated = !string.Equals(session.Model, model, StringComparison.Ordinal) ||
                          !string.Equals(session.LedMapKey, ledMapKey, StringComparison.Ordinal);

                session.Model = model;
                session.LedMapKey = ledMapKey;

                if (updated)
                {
                    var state = _wheels.Find(wheel => wheel.Adapter.Id == adapter.Id);
                    if (state != null)
                    {
                        _events.Add(new ExpoWheelEvent(
                            _timeProvider.GetUtcNow(),
                            ExpoWheelEventKind.Identified,
                            model,
                            state.Serial,
                            state.Key,
                            string.Empty));
                    }
                }
            }

            // Changed is raised only when something actually changed.
            if (updated)
            {
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only connection and adapter id changes can create, move or end a session.
            if (sender is not DeviceViewModel device || e.PropertyName is not nameof(DeviceViewModel.Connected) and not nameof(DeviceViewModel.AdapterId))
            {
                return;
            }

            Evaluate(device);
        }

        private void Evaluate(DeviceViewModel device)
        {
            if (!device.Connected)
            {
                // Releases the session this viewmodel owned and any session under its current
                // adapter id.
                ReleaseEvaluated(device);
                Release(device.AdapterId);
                return;
            }

            // No session is made while the adapter is unknown, cannot host presenters, or has no
            // resolved wheel. A later Connected or AdapterId change on the viewmodel evaluates
            // again.
            if (device.AdapterId == Guid.Empty ||
                _deviceManager.GetUsbDeviceAdapterById(device.AdapterId) is not { CanHostPresenters: true, Wheel: { } } adapter)
            {
                return;
            }

            // If this viewmodel previously owned a session for a different adapter, that session
            // is released first.
            ReleaseSuperseded(device, adapter.Id);

            // Runs before the session exists, so ParticipatesAsync in StartWheelAsync already sees
            // the inherited flag.
            InheritParticipation(device, adapter.Id);

            lock (_gate)
            {
                _evaluated[device] = adapter.Id;

                // An existing session, for example one a replacement viewmodel reached after a
                // flap, is only claimed. It is not started a second time.
                if (_sessions.ContainsKey(adapter.Id))
                {
                    return;
                }

                _sessions[adapter.Id] = new WheelSession
                {
                    Adapter = adapter,
                    Model = adapter.Wheel?.Name ?? string.Empty,
                    LedMapKey = adapter.Wheel?.LedMapKey ?? string.Empty
                };
            }

            // Subscribed once per new session, and Release unsubscribes it.
            adapter.PropertyChanged += OnAdapterPropertyChanged;

            Track(StartWheelAsync(adapter));
        }

        private void Release(Guid adapterId)
        {
            WheelSession session;
            lock (_gate)
            {
                // A second Release for the same id finds no entry and returns.
                if (!_sessions.Remove(adapterId, out session!))
                {
                    return;
                }

                // Set under the lock so StartWheelAsync, RestartAsync and RunSwitchAsync fail
                // their next check for this session.
                session.Released = true;
            }

            DetachLoop(session);
            session.Adapter.PropertyChanged -= OnAdapterPropertyChanged;
            _rotation?.Release(session.Adapter);
            _clipRotation?.Release(session.Adapter);

            Detach(session.Adapter);

            // Feed release is asynchronous and tracked. The tile and rotations are already gone by
            // the time it runs.
            Track(ReleaseFeedAsync(session.Adapter));
        }

        /// <summary>
        /// The card viewmodels flap - unplug and replug builds a fresh viewmodel
        /// before the old one reports unplugged. The wheel's session belongs to
        /// the viewmodel that evaluated it; a flap must not release the live
        /// session under its replacement.
        /// </summary>
        private void ReleaseSuperseded(DeviceViewModel device, Guid adapterId)
        {
            Guid evaluated;
            lock (_gate)
            {
                // Nothing to release when this viewmodel owned no session, or owned the same
                // adapter it now reports.
                if (!_evaluated.TryGetValue(device, out evaluated) || evaluated == adapterId)
                {
                    return;
                }

                _evaluated.Remove(device);
            }

            Release(evaluated);
        }

        private void ReleaseEvaluated(DeviceViewModel device)
        {
            Guid adapterId;
            lock (_gate)
            {
                if (!_evaluated.Remove(device, out adapterId))
                {
                    return;
                }
            }

            Release(adapterId);
        }

        /// <summary>
        /// A flapping wheel rebuilds its adapter under a fresh connection
        /// identity; the keyed participation cache must follow - otherwise a
        /// single flap resurrects the last stored value and re-enables a wheel
        /// the operator dragged out.
        /// </summary>
        private void InheritParticipation(DeviceViewModel device, Guid adapterId)
        {
            var persistentId = device.PersistentId;
            // Nothing happens without a persistent id, or when that id already equals the adapter
            // id.
            if (persistentId is not { } persistent || persistent == adapterId)
            {
                return;
            }

            lock (_gate)
            {
                // Copies only an existing entry and overwrites any entry under the new id.
                // Example: persistent id P holds false and the new adapter id is A. A becomes
                // false, and StartWheelAsync holds the wheel back.
                if (_participation.TryGetValue(persistent, out var participating))
                {
                    _participation[adapterId] = participating;
                }
            }
        }

        private async Task<bool> ParticipatesAsync(Guid deviceId)
        {
            lock (_gate)
            {
                if (_participation.TryGetValue(deviceId, out var participating))
                {
                    return participating;
                }
            }

            // A missing stored value counts as participating.
            var stored = true;
            try
            {
                // Missing settings or a failed read leave the default of true, which is not
                // persisted.
                var settings = await _devicePersistence.LoadDeviceSettingsAsync(deviceId, _lifetime.Token).ConfigureAwait(false);
                stored = settings?.ExpoParticipationEnabled ?? true;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Expo participation read failed for device {DeviceId}: {Message}", deviceId, ex.Message);
            }

            lock (_gate)
            {
                // A value set during the await, for example by SetParticipatingAsync, wins over
                // what was read from storage.
                if (_participation.TryGetValue(deviceId, out var participating))
                {
                    return participating;
                }

                _participation[deviceId] = stored;
                return stored;
            }
        }

        /// <summary>
        /// Drag-out: telemetry stops, LEDs and the display go dark, and the feed
        /// is handed back to the resolver. The adapter and its state tile stay.
        /// </summary>
        private async Task ParkAsync(WheelSession session)
        {
            var adapter = session.Adapter;

            // Must run before Feed is cleared below, because DetachLoop reads the session's feed
            // and handler.
            DetachLoop(session);

            TelemetryFeed? feed;
            lock (_gate)
            {
                feed = session.Feed;
                session.Feed = null;
                session.LoopHandler = null;
            }

            _rotation?.Release(adapter);
            _clipRotation?.Release(adapter);

            if (feed != null)
            {
                try
                {
                    // Presenters are disabled before the feed goes back to the resolver. A failure
                    // here is logged and the release still happens.
                    await feed.Dispatcher.DisableAllPresentersAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Expo output teardown failed for device {DeviceId}: {Message}", adapter.Id, ex.Message);
                }

                await ReleaseFeedAsync(adapter).ConfigureAwait(false);
            }

            // Replaces the tile with a feedless one. No Connected event is logged when a tile
            // already existed.
            AttachIdle(adapter);
        }

        private async Task StartWheelAsync(IUsbDeviceAdapter adapter)
        {
            try
            {
                lock (_gate)
                {
                    // Proceeds only for a live session without a feed, so a second start for a
                    // running wheel returns here.
                    if (!_sessions.TryGetValue(adapter.Id, out var session) || session is not { Released: false, Feed: null })
                    {
                        return;
                    }
                }

                if (!await ParticipatesAsync(adapter.Id).ConfigureAwait(false))
                {
                    // A wheel held back still gets an idle tile, so the booth can show it and
                    // switch it back on.
                    AttachIdle(adapter);

                    _logger.LogInformation("Expo feed held back for device {DeviceId}", adapter.Id);

                    return;
                }

                // May return null, when the pool is empty or the write failed. The feed still
                // starts without a layout id.
                var layoutId = await WriteLayoutAsync(adapter).ConfigureAwait(false);

                var feed = _feedResolver.FeedFor(adapter);
                feed.Dispatcher.FeedLayoutId = layoutId;

                ApplyRates(adapter, feed);

                // The handler captures this adapter and feed. It is stored on the session so
                // DetachLoop and SwitchClipCoreAsync can find it and move it.
                void OnLoopedHandler(object? sender, EventArgs e) =>
                    Track(RestartAsync(adapter, feed));

                feed.Source.Looped += OnLoopedHandler;

                bool registered;
                lock (_gate)
                {
                    // The session may have been released during the awaits above. In that case the
                    // handler is unhooked and the method returns.
                    registered = _sessions.TryGetValue(adapter.Id, out var session) && !session.Released;
                    if (registered)
                    {
                        session!.Feed = feed;
                        session.LoopHandler = OnLoopedHandler;
                    }
                }

                if (!registered)
                {
                    // The device vanished while the feed acquisition was awaiting.
                    feed.Source.Looped -= OnLoopedHandler;
                    return;
                }

                // The start position is a random point inside the source's duration; see
                // NextOffset.
                var offset = NextOffset(feed.Source.Duration);

                await feed.StartAsync(offset, _lifetime.Token).ConfigureAwait(false);

                // Rotations are armed only after the feed has started.
                _rotation?.Arm(adapter, layoutId);
                _clipRotation?.Arm(adapter);

                // The tile is published last, once the feed is running, and always logs a
                // Connected event.
                Attach(adapter, feed, layoutId);

                _logger.LogInformation(
                    "Expo feed started for device {DeviceId} at {Offset} of {Duration}",
                    adapter.Id,
                    offset,
                    feed.Source.Duration);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError("Expo feed failed for device {DeviceId}: {Message}", adapter.Id, ex.Message);

                // A failed start releases the whole session. The wheel comes back only when it is
                // evaluated again.
                Release(adapter.Id);
            }
        }

        private async Task RestartAsync(IUsbDeviceAdapter adapter, TelemetryFeed feed)
        {
            bool looping;
            WheelSession session;

            lock (_gate)
            {
                if (!_sessions.TryGetValue(adapter.Id, out var current) || current.Released)
                {
                    return;
                }

                session = current;
                // The looping flag is read once, so toggling it during a restart affects only the
                // next end of clip.
                looping = _looping.Contains(adapter.Id);

                // Drops Looped events that arrive while a restart for this session is still
                // running.
                if (session.Restarting)
                {
                    return;
                }

                session.Restarting = true;
            }

            try
            {
                if (looping)
                {
                    // A looping wheel replays its own source instead of taking the next pooled
                    // recording.
                    await RunSwitchAsync(adapter, feed, () => RestartLoopedClipAsync(adapter, feed)).ConfigureAwait(false);
                }
                else
                {
                    await SwitchClipAsync(adapter, feed).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError("Expo clip restart failed for device {DeviceId}: {Message}", adapter.Id, ex.Message);

                // A failed restart releases the session, unlike a failed rotation or pick, which
                // are only logged.
                Release(adapter.Id);
            }
            finally
            {
                lock (_gate)
                {
                    // Cleared on the captured session object, so a session that was released
                    // meanwhile is cleared too, harmlessly.
                    session.Restarting = false;
                }
            }
        }

        private async Task RestartLoopedClipAsync(IUsbDeviceAdapter adapter, TelemetryFeed feed)
        {
            // A looping wheel still on lap simulation moves to a clip once the library has
            // recordings.
            if (feed.Source is not IExpoClipSource &&
                _recordings is { Recordings.Count: > 0 })
            {
                await SwitchClipCoreAsync(adapter, feed).ConfigureAwait(false);
                return;
            }

            // Restarts from the beginning only if the source has stopped. A running source is left
            // alone.
            if (!feed.Source.IsRunning)
            {
                await feed.Source.StartAsync(TimeSpan.Zero, _lifetime.Token).ConfigureAwait(false);

                _logger.LogInformation("Expo clip looped for device {DeviceId}", adapter.Id);
            }
        }

        private async Task RotateClipAsync(Guid deviceId)
        {
            // The wheel stays attached: only its current source is swapped for the next
            // pooled recording, while the display keeps running its current layout.
            IUsbDeviceAdapter adapter;
            TelemetryFeed feed;
            lock (_gate)
            {
                if (!_sessions.TryGetValue(deviceId, out var session) || session.Released ||
                    session.Feed is not { } active)
                {
                    return;
                }

                adapter = session.Adapter;
                feed = active;
            }

            try
            {
                await SwitchClipAsync(adapter, feed).ConfigureAwait(false);

                _logger.LogInformation("Expo clip rotated for device {DeviceId}", deviceId);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // A failed rotation is logged and the session stays attached.
                _logger.LogError("Expo clip rotation failed for device {DeviceId}: {Message}", deviceId, ex.Message);
            }
        }

        /// <summary>
        /// Runs one clip lifecycle step per wheel at a time, under the session's switching
        /// lock, and only while the session still has the feed - a teardown or another
        /// switch may have finished first.
        /// </summary>
        private async Task RunSwitchAsync(IUsbDeviceAdapter adapter, TelemetryFeed feed, Func<Task> work)
        {
            SemaphoreSlim switching;
            lock (_gate)
            {
                // Checked before waiting, so no wait happens on a session that is already gone or
                // has a different feed.
                if (!_sessions.TryGetValue(adapter.Id, out var session) || session.Released || !ReferenceEquals(session.Feed, feed))
                {
                    return;
                }

                switching = session.Switching;
            }

            // One holder per session. Cancellation surfaces as OperationCanceledException, which
            // every caller swallows.
            await switching.WaitAsync(_lifetime.Token).ConfigureAwait(false);
            try
            {
                lock (_gate)
                {
                    // Checked again after acquiring the lock, because a teardown, a park or
                    // another switch may have finished while this call waited.
                    if (!_sessions.TryGetValue(adapter.Id, out var session) || session.Released || !ReferenceEquals(session.Feed, feed))
                    {
                        return;
                    }
                }

                await work().ConfigureAwait(false);
            }
            finally
            {
                // The semaphore is released only once it was acquired, because the try starts
                // after the wait.
                switching.Release();
            }
        }

        /// <summary>
        /// Swaps the feed's clip source for a pooled recording, or for the given one.
        /// The successor starts from the beginning.
        /// </summary>
        private Task SwitchClipAsync(IUsbDeviceAdapter adapter, TelemetryFeed feed, string? recording = null)
        {
            return RunSwitchAsync(adapter, feed, () => SwitchClipCoreAsync(adapter, feed, recording));
        }

        private async Task SwitchClipCoreAsync(IUsbDeviceAdapter adapter, TelemetryFeed feed, string? recording = null)
        {
            // Without a library, with an empty library, or with one recording already playing, a
            // switch that is not a pick restarts the current source. Example: a single-recording
            // library with the feed on that clip gets the same clip at a new random offset.
            if (_recordings == null ||
                recording == null && (_recordings.Recordings.Count == 0 ||
                                      _recordings.Recordings.Count == 1 && feed.Source is IExpoClipSource))
            {
                // One clip plays again at a random offset - switching the feed to an
                // equivalent source would only rebuild its presenters mid-air -
                // and a library with only lap simulation in it keeps driving the
                // feed lap by lap. A picked recording is always switched to.
                var offset = NextOffset(feed.Source.Duration);
                await feed.Source.StartAsync(offset, _lifetime.Token).ConfigureAwait(false);

                _logger.LogInformation("Expo clip restarted for device {DeviceId} at {Offset}", adapter.Id, offset);
                return;
            }

            var currentFolder = (feed.Source as IExpoClipSource)?.RecordingFolder;

            // A picked recording is created directly. Otherwise the library creates a pooled
            // source and is given the folder now playing.
            var next = recording == null
                ? _recordings.CreateSource(feed.Queue, _timeProvider, currentFolder)
                : _recordings.CreateSourceFor(recording, feed.Queue, _timeProvider);

            EventHandler? loopHandler;
            lock (_gate)
            {
                _sessions.TryGetValue(adapter.Id, out var session);
                // Looked up fresh, because the handler belongs to the session, not to the source.
                loopHandler = session?.LoopHandler;
            }

            // ReplaceSource returns the source that was playing until now.
            var previous = feed.ReplaceSource(next);

            // The end-of-clip handler moves from the old source to the new one. Without this, the
            // new source's Looped would never reach RestartAsync.
            if (loopHandler != null)
            {
                previous.Looped -= loopHandler;
                next.Looped += loopHandler;
            }

            // The new source starts from zero before the old one is disposed.
            await next.StartAsync(TimeSpan.Zero, _lifetime.Token).ConfigureAwait(false);

            await previous.DisposeAsync().ConfigureAwait(false);

            // An empty name means the new source is not a clip source. It is logged as lap
            // simulation and the event carries an empty clip.
            var clipName = next is IExpoClipSource clip ? Path.GetFileName(clip.RecordingFolder) : string.Empty;

            _logger.LogInformation(
                "Expo clip switched for device {DeviceId} to {Recording}",
                adapter.Id,
                clipName.Length > 0 ? clipName : "lap simulation");

            lock (_gate)
            {
                // The tile may be missing. The event then has an empty serial and key.
                var state = _wheels.Find(wheel => wheel.Adapter.Id == adapter.Id);

                _events.Add(new ExpoWheelEvent(
                    _timeProvider.GetUtcNow(),
                    ExpoWheelEventKind.ClipSwitched,
                    adapter.Wheel?.Name ?? string.Empty,
                    state?.Serial ?? string.Empty,
                    state?.Key ?? string.Empty,
                    clipName));
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }

        private async Task ReleaseFeedAsync(IUsbDeviceAdapter adapter)
        {
            try
            {
                // Errors are logged rather than thrown, so tracked releases complete without
                // faulting.
                await _feedResolver.ReleaseAsync(adapter).ConfigureAwait(false);

                _logger.LogInformation("Expo feed stopped for device {DeviceId}", adapter.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError("Expo feed teardown failed for device {DeviceId}: {Message}", adapter.Id, ex.Message);
            }
        }

        private void ApplyRates(IUsbDeviceAdapter adapter, TelemetryFeed feed)
        {
            // Rates come from the current config for the wheel's name, which is null while the
            // wheel is unidentified.
            var rates = _config.RatesFor(adapter.Wheel?.Name);

            feed.Rates.LedRateHz = rates.LedRateHz;
            feed.Rates.DisplayRateHz = rates.DisplayRateHz;

            _logger.LogInformation(
                "Expo feed rates for device {DeviceId}: LED {LedRateHz} Hz, display {DisplayRateHz} Hz",
                adapter.Id,
                rates.LedRateHz,
                rates.DisplayRateHz);
        }

        private async Task<string?> WriteLayoutAsync(IUsbDeviceAdapter adapter)
        {
            // The picker is captured once, so a Rebuild during the await cannot change which pool
            // this pick uses. An empty pool returns null without any write.
            var picker = _picker;
            if (picker is not { Pool.Count: > 0 })
            {
                return null;
            }

            try
            {
                var settings = await _devicePersistence.UpdateDeviceSettingsAsync(
                    adapter.Id,
                    settings =>
                    {
                        // Pick receives the layout key currently stored for the device, and its
                        // choice becomes the active layout.
                        var layout = picker.Pick(DisplayProfileCatalog.ActiveDashboardLayoutKey(settings));
                        DisplayProfileCatalog.SetActiveDashboardLayout(settings, layout.Id);
                    },
                    _lifetime.Token).ConfigureAwait(false);

                _logger.LogInformation(
                    "Expo layout {LayoutId} written for device {DeviceId}",
                    DisplayProfileCatalog.ActiveDashboardLayoutKey(settings),
                    adapter.Id);

                // Returns the key read back from the updated settings rather than the picked
                // layout directly.
                return DisplayProfileCatalog.ActiveDashboardLayoutKey(settings);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Expo layout write failed for device {DeviceId}: {Message}", adapter.Id, ex.Message);
                // Any failure, including cancellation, yields null, and the wheel starts without a
                // layout.
                return null;
            }
        }

        private void Attach(IUsbDeviceAdapter adapter, TelemetryFeed feed, string? layoutId)
        {
            var state = new ExpoWheelState(adapter, feed) { LayoutId = layoutId };

            lock (_gate)
            {
                // Replaces any matching tile. Every feed start logs Connected, including a start
                // after being parked.
                _wheels.RemoveAll(state.SameWheelAs);
                _wheels.Add(state);

                _events.Add(new ExpoWheelEvent(
                    _timeProvider.GetUtcNow(),
                    ExpoWheelEventKind.Connected,
                    state.Model,
                    state.Serial,
                    state.Key,
                    string.Empty));
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void AttachIdle(IUsbDeviceAdapter adapter)
        {
            var state = new ExpoWheelState(adapter, null);

            lock (_gate)
            {
                // Connected is logged only when no tile existed for this adapter id, so parking
                // does not log a second connect.
                var existing = _wheels.Exists(wheel => wheel.Adapter.Id == adapter.Id);

                _wheels.RemoveAll(state.SameWheelAs);
                _wheels.Add(state);

                if (!existing)
                {
                    _events.Add(new ExpoWheelEvent(
                        _timeProvider.GetUtcNow(),
                        ExpoWheelEventKind.Connected,
                        state.Model,
                        state.Serial,
                        state.Key,
                        string.Empty));
                }
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void Detach(IUsbDeviceAdapter adapter)
        {
            lock (_gate)
            {
                var index = _wheels.FindIndex(existing => existing.Adapter.Id == adapter.Id);
                // A wheel without a tile needs nothing removed, and no event or Changed is raised.
                if (index < 0)
                {
                    return;
                }

                var state = _wheels[index];
                _wheels.RemoveAt(index);

                _events.Add(new ExpoWheelEvent(
                    _timeProvider.GetUtcNow(),
                    ExpoWheelEventKind.Disconnected,
                    state.Model,
                    state.Serial,
                    state.Key,
                    string.Empty));
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void OnLayoutRotated(Guid deviceId, string layoutId)
        {
            lock (_gate)
            {
                var state = _wheels.Find(existing => existing.Adapter.Id == deviceId);
                // Without a tile there is nothing to update, and Changed is not raised.
                if (state == null)
                {
                    return;
                }

                state.LayoutId = layoutId;

                if (state.Feed != null)
                {
                    // The dispatcher's layout id follows every rotation and pick.
                    state.Feed.Dispatcher.FeedLayoutId = layoutId;
                }
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unsubscribes the per-connection end-of-clip handler.
        /// </summary>
        private void DetachLoop(WheelSession? session)
        {
            // Tolerates a null session and missing fields. The session's Feed and LoopHandler are
            // left in place.
            var feed = session?.Feed;
            var loopHandler = session?.LoopHandler;
            if (feed != null && loopHandler != null)
            {
                feed.Source.Looped -= loopHandler;
            }
        }

        private TimeSpan NextOffset(TimeSpan duration)
        {
            // Zero or negative durations start at zero.
            if (duration <= TimeSpan.Zero)
            {
                return TimeSpan.Zero;
            }

            lock (_gate)
            {
                // NextDouble is in [0, 1), so the offset is always shorter than the duration.
                // Example: a 90 s source and a draw of 0.5 give 45 s. The lock is held because a
                // System.Random instance is not thread-safe.
                return TimeSpan.FromTicks((long)(duration.Ticks * _random.NextDouble()));
            }
        }

        private void Track(Task work)
        {
            lock (_gate)
            {
                // Completed tasks are pruned on each add, so the list holds only recent work.
                _pending.RemoveAll(task => task.IsCompleted);
                _pending.Add(work);
            }
        }

        /// <summary>
        /// Per-wheel session state.
        /// </summary>
        private sealed class WheelSession
        {
            /// <summary>
            /// The adapter this session was created for. The session map is keyed by its id.
            /// </summary>
            public required IUsbDeviceAdapter Adapter { get; init; }
            /// <summary>
            /// Model and LedMapKey start from the wheel at Evaluate and are refreshed by
            /// OnAdapterPropertyChanged.
            /// </summary>
            public string Model { get; set; } = string.Empty;
            public string LedMapKey { get; set; } = string.Empty;
            /// <summary>
            /// Null while parked, held back or still starting. RunSwitchAsync compares it by
            /// reference to detect a stale feed.
            /// </summary>
            public TelemetryFeed? Feed { get; set; }
            /// <summary>
            /// The end-of-clip handler now subscribed to the feed's source.
            /// </summary>
            public EventHandler? LoopHandler { get; set; }
            /// <summary>
            /// Set once by Release and never reset. A reconnect creates a new session object.
            /// </summary>
            public bool Released { get; set; }
            /// <summary>
            /// Guarded by _gate and set only while RestartAsync runs for this session.
            /// </summary>
            public bool Restarting { get; set; }
            /// <summary>
            /// Initial and maximum count of one, so only one clip switch runs per wheel at a time.
            /// </summary>
            public SemaphoreSlim Switching { get; } = new(1, 1);
        }
    }
}
