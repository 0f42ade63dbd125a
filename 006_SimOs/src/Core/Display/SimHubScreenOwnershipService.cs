using System.Collections.Concurrent;
using SimOs.Core.Installer.Services;
using SimOs.Core.Logging;
using SimOs.Models.Enums;
namespace SimOs.Core.Display
{
    /// <summary>
    /// Default screen handoff. Only the screen is taken or returned, never anything else
    /// SimHub exposes — the same narrowing the input handoff does for joystick axes.
    ///
    /// What "the screen" is: SimHub publishes one input device per wheel type keyed by the vendor
    /// product ID, and the wheel's screen is just another interface of that same device. So a
    /// screen handoff is a device handoff against the same per-wheel SimHub device type the
    /// input service already names — no second identity map, and an eIXTADOR wheel resolves with
    /// no special case.
    ///
    /// Disabling the whole SimHub device (rather than some finer "ignore the screen" switch)
    /// is what SimHub offers, and it is the right answer: while SimHub is showing the idle
    /// screen it has no session to enrich, so the screen goes dark anyway, and while nothing
    /// is written to the screen nothing contends for it. Re-enabling is a rescan away.
    /// </summary>
    [ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ISimHubScreenOwnershipService))]
    public class SimHubScreenOwnershipService : ISimHubScreenOwnershipService
    {
        private readonly ISimHubDeviceApi _deviceApi;
        private readonly ISimHubScreenOwnershipStore _store;
        private readonly ILoggerAdapter<SimHubScreenOwnershipService> _logger;

        /// <summary>
        /// The device instances disabled for each screen, so taking is not applied twice and
        /// an owner change can restore exactly what this service took.
        ///
        /// Seeded from the marker files so a restart does not forget it in either direction:
        /// not sending input back to SimHub would leave its idle gear display dark, and
        /// sending it back when SimOS actually still owns the screen would flap.
        /// </summary>
        private readonly ConcurrentDictionary<WheelType, string[]> _instancesDisabledBySimOs;

        public SimHubScreenOwnershipService(
            ISimHubDeviceApi deviceApi,
            ISimHubScreenOwnershipStore store,
            ILoggerAdapter<SimHubScreenOwnershipService> logger)
        {
            _deviceApi = deviceApi;
            _store = store;
            _logger = logger;
            // The in-memory record starts as a copy of every marker on disk, so
            // RestorePriorSessionScreensAsync sees wheels taken by a session that never returned
            // them.
            _instancesDisabledBySimOs = new ConcurrentDictionary<WheelType, string[]>(store.LoadAll());
        }

        /// <summary>
        /// How long to let the wheel's firmware settle before touching the display. Taking the
        /// SimHub device away hands the vendor interface back to SimOS's DeviceManager, which
        /// immediately rebuilds the screen pipeline and enumerates the wheel's capabilities — and
        /// some firmware answers a capability query while the port's BUSY still reads the old
        /// setting, which SimOS then misreads as "DashDisplay not supported" and drops the wheel.
        /// Caught against a live DDU40A. Exposed protected so a test owns the clock it drives.
        /// </summary>
        protected virtual TimeSpan ScreenReleaseSettleDelay => TimeSpan.FromSeconds(2);

        /// <summary>
        /// Suspends SimHub's screen by disabling its device for the same wheel type, when this
        /// instance is the one running. Screens are not shared: whichever instance is
        /// running, decides.
        ///
        /// Does nothing when:
        /// - no SimHub wheel device type is mapped for this wheel,
        /// - SimHub's device list cannot be read (not installed, or its Devices web API off),
        /// - the wheel has no matching SimHub device, or
        /// - SimHub's screen is already disabled.
        /// </summary>
        public async Task<SimHubScreenHandoffOutcome> TakeScreenFromSimHubAsync(
            WheelType wheelType,
            CancellationToken cancellationToken = default)
        {
            // Wheels with no mapped SimHub device type are never touched and leave no record.
            if (!SimHubWheelDeviceMap.TryGetDeviceTypeName(wheelType, out var deviceTypeName))
            {
                return SimHubScreenHandoffOutcome.NotAttempted;
            }

            var devices = await _deviceApi.ListDevicesAsync(cancellationToken).ConfigureAwait(false);
            if (devices == null)
            {
                // Unlike input, there is no fallback to take here: without SimHub's web API
                // there is no safe way to stop it drawing on the wheel, and taking the screen
                // while it is drawing would be a constant fight.
                _logger.LogDebug(
                    "SimHub's local web server did not answer, so its ownership of the {WheelType} screen is unknown. " +
                    "Screen handoff needs SimHub running with its Devices web API enabled.",
                    wheelType);
                return SimHubScreenHandoffOutcome.SimHubUnavailable;
            }

            var matching = new List<SimHubDeviceInstance>();
            foreach (var device in devices)
            {
                // Device type names must match exactly, case included.
                if (string.Equals(device.DeviceTypeName, deviceTypeName, StringComparison.Ordinal))
                {
                    matching.Add(device);
                }
            }
            // SimHub answered but has no instance of this wheel's type, which differs from SimHub
            // being unreachable.
            if (matching.Count == 0)
            {
                _logger.LogInformation(
                    "SimHub reported {Total} device instance(s), none of type {DeviceTypeName}",
                    devices.Count,
                    deviceTypeName);
                return SimHubScreenHandoffOutcome.NoSimHubInstance;
            }

            var disabled = new List<string>();
            var attempted = 0;
            foreach (var device in matching)
            {
                // Only instances reporting true are disabled; false or null ones were not switched
                // off here and are kept out of the record, so a later return never turns them on.
                if (device.IsEnabled != true)
                {
                    if (device.IsEnabled == null)
                    {
                        _logger.LogInformation(
                            "SimHub instance {InstanceId} did not report its enabled state; leaving it as-is",
                            device.InstanceId);
                    }
                    continue;
                }

                // A failed disable is left out of the record, so the return path never tries to
                // re-enable an instance it never switched off.
                attempted++;
                if (await _deviceApi.SetDeviceEnabledAsync(device.InstanceId, enabled: false, cancellationToken).ConfigureAwait(false))
                {
                    disabled.Add(device.InstanceId);
                }
            }

            // Nothing newly disabled means nothing to record or settle; an earlier record for this
            // wheel is left as it was. When every disable failed, SimHub still holds the screen,
            // which counts as SimHubUnavailable, as a total failure does on the return path.
            if (disabled.Count == 0)
            {
                return attempted > 0
                    ? SimHubScreenHandoffOutcome.SimHubUnavailable
                    : SimHubScreenHandoffOutcome.AlreadyReleased;
            }

            // The record is written before the settle delay, so a cancellation during the wait
            // still leaves the instances recorded for restore. Instances still recorded from an
            // earlier take stay in the record, so a later return re-enables them too.
            var recorded = _instancesDisabledBySimOs.TryGetValue(wheelType, out var earlier)
                ? earlier.Union(disabled, StringComparer.Ordinal).ToArray()
                : disabled.ToArray();
            _instancesDisabledBySimOs[wheelType] = recorded;
            _store.Save(wheelType, recorded);
            _logger.LogInformation(
                "Disabled {Count} SimHub instance(s) to take the {WheelType} screen",
                disabled.Count,
                wheelType);
            // Give the firmware a moment to close out the SimHub session before SimOS's DeviceManager,
            // which this disable just nudged, opens the vendor interface and starts managing it.
            await Task.Delay(ScreenReleaseSettleDelay, cancellationToken).ConfigureAwait(false);
            return SimHubScreenHandoffOutcome.Released;
        }

        /// <summary>
        /// Re-enables the instances this service disabled for the screen. It keeps its record
        /// on a failed re-enable, and does nothing at all if it never took the screen — so a
        /// session that opens SimHub's UI without the service in play cannot flip SimHub's
        /// screen back on behind its user's back.
        /// </summary>
        public async Task<SimHubScreenHandoffOutcome> ReturnScreenToSimHubAsync(
            WheelType wheelType,
            CancellationToken cancellationToken = default)
        {
            // TryRemove claims the record before any awaits, so two overlapping returns for one
            // wheel cannot both re-enable the same instances; a failure puts only the leftovers
            // back.
            if (!_instancesDisabledBySimOs.TryRemove(wheelType, out var instanceIds) ||
                instanceIds.Length == 0)
            {
                return SimHubScreenHandoffOutcome.NothingToRestore;
            }

            var stillDisabled = new List<string>();
            foreach (var instanceId in instanceIds)
            {
                if (!await _deviceApi.SetDeviceEnabledAsync(instanceId, enabled: true, cancellationToken).ConfigureAwait(false))
                {
                    stillDisabled.Add(instanceId);
                }
            }

            if (stillDisabled.Count > 0)
            {
                // The record shrinks to just the failed instances, both in memory and on disk, so
                // a retry never re-enables ones already back on.
                _instancesDisabledBySimOs[wheelType] = stillDisabled.ToArray();
                _store.Save(wheelType, stillDisabled);
                _logger.LogWarning(
                    "SimHub did not re-enable {Count} instance(s) for {WheelType}; " +
                    "they stay recorded for a later attempt",
                    stillDisabled.Count,
                    wheelType);
            }
            else
            {
                _store.Clear(wheelType);
            }

            // Only a total failure counts as SimHubUnavailable; one of two instances coming back
            // still reports Restored, with the other kept for a later attempt.
            return stillDisabled.Count == instanceIds.Length
                ? SimHubScreenHandoffOutcome.SimHubUnavailable
                : SimHubScreenHandoffOutcome.Restored;
        }

        /// <summary>
        /// Re-enables whatever screens the service disabled in an earlier session. A stale
        /// marker from a session that crashed or was killed would otherwise keep SimHub dark
        /// until someone deleted it by hand.
        /// </summary>
        public async Task RestorePriorSessionScreensAsync(CancellationToken cancellationToken = default)
        {
            // Keys are snapshotted because each return removes, and may re-add, its entry while
            // the loop runs.
            foreach (var wheelType in _instancesDisabledBySimOs.Keys.ToArray())
            {
                var outcome = await ReturnScreenToSimHubAsync(wheelType, cancellationToken).ConfigureAwait(false);
                _logger.LogInformation(
                    "Restoring the {WheelType} screen from a prior session finished as {Outcome}",
                    wheelType,
                    outcome);
            }
        }
    }
}
