/*
 * Checks connected devices for firmware updates and installs them as an installer step.
 * IsNeededAsync takes a snapshot of devices in app mode and asks each SimOS or unified-controller
 * adapter's update manager for a version check. It stores one UpdateTarget per device in
 * CheckedTargets and returns whether any update is available. ExecuteAsync goes through the same
 * kind of devices again, waits for each one's data, checks again and starts the update, reporting
 * progress throughout. Errors for one device are collected instead of stopping the loop, and after
 * the loop they come out as a single exception.
 */
#region Using Directives

using System.Globalization;
using System.Windows.Threading;

using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.State;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Models.Exceptions;
using SimOs.Resources.Strings;
using SimOs.ViewModels;
using SimOs.Services;
using Wpf.Ui;

#endregion

namespace SimOs.Core.Installer.Services;

/// <summary>
/// Service responsible for updating firmware on connected SimOS devices.
/// </summary>
[ServiceRegistration(Lifetime.Transient)]
public class FirmwareUpdateInstallationService : InstallationStepServiceBase, IUpdateTargetSource
{
    private readonly ApplicationCore _applicationCore;
    private readonly IContentDialogService _contentDialogService;
    private readonly IDeviceManagerService _deviceManagerService;
    /// <summary>
    /// Replaced as a whole at the end of each IsNeededAsync run; it starts empty, so CheckedTargets
    /// is not null before the first check.
    /// </summary>
    private IReadOnlyList<UpdateTarget> _checkedTargets = [];

    public FirmwareUpdateInstallationService(
        ILoggerAdapter<FirmwareUpdateInstallationService> logger,
        IDeviceManagerService deviceManagerService,
        ApplicationCore applicationCore,
        IContentDialogService contentDialogService)
        : base(logger)
    {
        _deviceManagerService = deviceManagerService;
        _applicationCore = applicationCore;
        _contentDialogService = contentDialogService;
    }

    public override InstallerComponentFlags Flag => InstallerComponentFlags.FirmwareUpdate;

    public IReadOnlyList<UpdateTarget> CheckedTargets => _checkedTargets;

    /// <summary>
    /// Returns true if at least one device reports an available update. The detail for each device
    /// goes to CheckedTargets, not to the return value, so callers that want statuses read that
    /// property after this completes.
    /// </summary>
    public override async Task<bool> IsNeededAsync(CancellationToken cancellationToken = default)
    {
        // A missing application core or configuration falls back to the default ReleaseType
        // instead of throwing.
        ReleaseType releaseChannel = _applicationCore?.AppConfiguration?.FirmwareReleaseChannel ?? default;
        List<UpdateTarget> targets = [];
        bool anyAvailable = false;
        // Null when there is no current WPF Application, in which case the device list is read on
        // the calling thread.
        Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;

        // Off the dispatcher thread, the filter runs through InvokeAsync so the device collection
        // is enumerated on that thread. ToArray takes a snapshot, so the loop below, which awaits,
        // does not enumerate the live collection.
        DeviceViewModel[] connectedDevices = dispatcher is not null && !dispatcher.CheckAccess()
            ? await dispatcher.InvokeAsync(() => _deviceManagerService.Devices
                .Where(device => device.ConnectionState == DeviceConnectionState.ConnectedAppMode)
                .ToArray(), DispatcherPriority.Normal, cancellationToken)
            : _deviceManagerService.Devices
                .Where(device => device.ConnectionState == DeviceConnectionState.ConnectedAppMode)
                .ToArray();

        foreach (DeviceViewModel device in connectedDevices)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The snapshot can go stale across the awaits in this loop, so the connection state is
            // checked again for each device.
            if (device.ConnectionState != DeviceConnectionState.ConnectedAppMode)
            {
                continue;
            }

            IUsbDeviceAdapter adapter = _deviceManagerService.GetUsbDeviceAdapterById(device.AdapterId);

            // Only adapters of these two types that expose an update manager produce a target; any
            // other device adds nothing, which can leave targets empty.
            if (adapter is SimOsUsbDeviceAdapter simOsAdapter &&
                simOsAdapter.SimOsFirmwareUpdateManager is { } updateManager)
            {
                // With no reference version the manager has nothing to compare against, so the
                // device is recorded as Unknown and marked complete without a version
                // check.
                if (updateManager.ReferenceVersion is null)
                {
                    targets.Add(new UpdateTarget(
                        Flag,
                        "Firmware",
                        UpdateTargetStatus.Unknown,
                        DeviceId: device.AdapterId.ToString(),
                        DeviceName: device.DisplayName,
                        CheckComplete: true));
                    continue;
                }

                // Uses the Automatic trigger here, while ExecuteAsync uses UserRequested for its
                // own check.
                UpdateVersionCheck versionCheck = await updateManager
                    .CheckVersionAsync("2", releaseChannel, UpdateCheckTrigger.Automatic, cancellationToken);

                // Accumulated with OR: one Available device makes the method return true.
                // Availability is taken on its own here, so a device whose status is Ineligible
                // but which reports Available still sets it.
                anyAvailable |= versionCheck.Available;

                // Eligibility wins over availability. A device that is eligible with no update and
                // no release found is reported as Unknown, not UpToDate.
                UpdateTargetStatus status = !versionCheck.Eligible
                    ? UpdateTargetStatus.Ineligible
                    : versionCheck.Available
                        ? UpdateTargetStatus.Available
                        : versionCheck.HadRelease
                            ? UpdateTargetStatus.UpToDate
                            : UpdateTargetStatus.Unknown;

                // Example: current version 1.4.0 with release-type text T gives "1.4.0 T"; Trim
                // removes the joining space if that text is empty. No current version gives null.
                string currentVersion = versionCheck.CurrentVersion is null
                    ? null
                    : $"{versionCheck.CurrentVersion} {versionCheck.CurrentReleaseType}".Trim();

                // A new version is filled in only when an update is available, so UpToDate,
                // Ineligible and Unknown targets carry null here.
                string newVersion = versionCheck.Available && versionCheck.NewVersion is not null
                    ? $"{versionCheck.NewVersion} {versionCheck.NewReleaseType}".Trim()
                    : null;

                // Positional order: current version, new version, device id, device name, then
                // whether the check finished.
                targets.Add(new UpdateTarget(
                    Flag,
                    "Firmware",
                    status,
                    currentVersion,
                    newVersion,
                    device.AdapterId.ToString(),
                    device.DisplayName,
                    versionCheck.Complete));
            }
            else if (adapter is UnifiedControllerUsbDeviceAdapter ucAdapter &&
                     ucAdapter.SimOsFirmwareUpdateManager is { } ucUpdateManager)
            {
                // Same rules as the SimOS branch, applied to unified-controller adapters.
                if (ucUpdateManager.ReferenceVersion is null)
                {
                    targets.Add(new UpdateTarget(
                        Flag,
                        "Firmware",
                        UpdateTargetStatus.Unknown,
                        DeviceId: device.AdapterId.ToString(),
                        DeviceName: device.DisplayName,
                        CheckComplete: true));

                    continue;
                }

                UpdateVersionCheck ucVersionCheck = await ucUpdateManager
                    .CheckVersionAsync("2", releaseChannel, UpdateCheckTrigger.Automatic, cancellationToken);

                anyAvailable |= ucVersionCheck.Available;

                UpdateTargetStatus ucStatus = !ucVersionCheck.Eligible
                    ? UpdateTargetStatus.Ineligible
                    : ucVersionCheck.Available
                        ? UpdateTargetStatus.Available
                        : ucVersionCheck.HadRelease
                            ? UpdateTargetStatus.UpToDate
                            : UpdateTargetStatus.Unknown;

                string ucCurrentVersion = ucVersionCheck.CurrentVersion is null
                    ? null
                    : $"{ucVersionCheck.CurrentVersion} {ucVersionCheck.CurrentReleaseType}".Trim();

                string ucNewVersion = ucVersionCheck.Available && ucVersionCheck.NewVersion is not null
                    ? $"{ucVersionCheck.NewVersion} {ucVersionCheck.NewReleaseType}".Trim()
                    : null;

                targets.Add(new UpdateTarget(
                    Flag,
                    "Firmware",
                    ucStatus,
                    ucCurrentVersion,
                    ucNewVersion,
                    device.AdapterId.ToString(),
                    device.DisplayName,
                    ucVersionCheck.Complete));
            }
        }

        // Always emit at least one target
        if (targets.Count == 0)
        {
            // The placeholder carries no device id or name and is marked Ineligible and complete.
            targets.Add(new UpdateTarget(
                Flag,
                "Firmware",
                UpdateTargetStatus.Ineligible,
                CheckComplete: true));
        }

        // Assigned only after the loop finishes, so a cancellation or exception partway through
        // leaves the previous targets in place.
        _checkedTargets = targets;
        return anyAvailable;
    }

    /// <summary>
    /// Unlike IsNeededAsync, this reads the device list on the calling thread. The token reaches
    /// the device wait but not the update check or update calls.
    /// </summary>
    public override async Task ExecuteAsync(IProgress<ProgressReport> progress, CancellationToken cancellationToken)
    {
        Logger.LogInformation("Starting firmware update check for connected devices");

        progress.Report(new ProgressReport(
            0,
            0,
            DeviceFirmwareStrings.FirmwareCheck_Title,
            DeviceFirmwareStrings.FirmwareCheck_Scanning,
            true,
            true));

        // Get all connected devices that support firmware updates (SimOS or UC)
        List<DeviceViewModel> connectedDevices = _deviceManagerService.Devices
            .Where(d => d.ConnectionState == DeviceConnectionState.ConnectedAppMode)
            .Where(d => _deviceManagerService.GetUsbDeviceAdapterById(d.AdapterId) is SimOsUsbDeviceAdapter
                or UnifiedControllerUsbDeviceAdapter)
            .ToList();

        // An empty list ends the step normally with a 1 of 1 report; nothing is thrown.
        if (connectedDevices.Count == 0)
        {
            Logger.LogInformation("No devices connected for firmware update check");
            progress.Report(new ProgressReport(
                1,
                1,
                DeviceFirmwareStrings.FirmwareCheck_Title,
                DeviceFirmwareStrings.FirmwareCheck_NoDevices,
                false,
                true));
            return;
        }

        Logger.LogInformation($"Found {connectedDevices.Count} device(s) to check for firmware updates");

        // currentDevice becomes 1-based once incremented, matching the "device n of total" text.
        int currentDevice = 0;
        int totalDevices = connectedDevices.Count;
        int updatedCount = 0;
        List<string> failures = [];
        List<string> reconnectWarnings = [];

        foreach (DeviceViewModel deviceViewModel in connectedDevices)
        {
            // Cancellation here breaks out and falls through to the summary below, so the final
            // report shows totalDevices of totalDevices even though later devices were not
            // visited.
            if (cancellationToken.IsCancellationRequested)
            {
                Logger.LogInformation("Firmware update cancelled by user");
                break;
            }

            // Incremented before the adapter lookup, so a skipped device still advances the
            // progress count.
            currentDevice++;
            string deviceName = deviceViewModel.DisplayName;

            progress.Report(new ProgressReport(
                currentDevice,
                totalDevices,
                DeviceFirmwareStrings.FirmwareCheck_Title,
                string.Format(CultureInfo.CurrentCulture, DeviceFirmwareStrings.FirmwareCheck_Checking_Format,
                    deviceName, currentDevice, totalDevices),
                false,
                true));

            IUsbDeviceAdapter adapter = _deviceManagerService.GetUsbDeviceAdapterById(deviceViewModel.AdapterId);
            // The adapter is looked up again after filtering; a missing one is logged and skipped,
            // not counted as a failure.
            if (adapter is null)
            {
                Logger.LogWarning($"Could not get adapter for device {deviceName}");
                continue;
            }

            try
            {
                // Read inside the try: a null configuration raises an exception that lands in the
                // general catch and is recorded as this device's failure.
                ReleaseType releaseChannel = _applicationCore.AppConfiguration.FirmwareReleaseChannel;

                // If the adapter passed the type filter but exposes no update manager, neither
                // branch runs and the device is passed over without a log entry.
                if (adapter is SimOsUsbDeviceAdapter simOsAdapter &&
                    simOsAdapter.SimOsFirmwareUpdateManager is { } updateManager)
                {
                    // A false result, from timeout or cancellation, skips the device without
                    // recording a failure.
                    if (!await WaitForDeviceReadyAsync(simOsAdapter, () => updateManager.ReferenceVersion,
                            deviceName, progress, currentDevice, totalDevices, cancellationToken))
                    {
                        continue;
                    }

                    // Availability is checked again here with the UserRequested trigger,
                    // independent of any earlier IsNeededAsync result.
                    if (await updateManager.HasUpdateAvailableAsync(
                            "2", releaseChannel, UpdateCheckTrigger.UserRequested))
                    {
                        Logger.LogInformation(
                            $"Firmware update available for {deviceName}: {updateManager.CurrentVersion} -> {updateManager.NewVersion}");

                        progress.Report(new ProgressReport(
                            currentDevice,
                            totalDevices,
                            DeviceFirmwareStrings.FirmwareCheck_Title,
                            string.Format(CultureInfo.CurrentCulture,
                                DeviceFirmwareStrings.FirmwareCheck_Updating_Format, deviceName),
                            false,
                            true));

                        // Create device interaction service
                        SimOsDeviceInteractionService deviceInteractionService = new SimOsDeviceInteractionService(simOsAdapter);
                        // The interaction service and the progress sink are attached before the
                        // update starts, since StartUpdateAsync is passed as a method group and
                        // gets no arguments of its own.
                        updateManager.SetDeviceInteractionService(deviceInteractionService);
                        updateManager.SetProgress(progress);

                        await ContentDialogHostRejectionScope.RunAsync(
                            _contentDialogService,
                            updateManager.StartUpdateAsync);
                        // Counted only if StartUpdateAsync returns normally; an exception skips
                        // this line and goes to the catch blocks below.
                        updatedCount++;

                        Logger.LogInformation($"Firmware update completed for {deviceName}");
                    }
                    else
                    {
                        Logger.LogInformation($"Firmware is up to date for {deviceName}");
                    }
                }
                else if (adapter is UnifiedControllerUsbDeviceAdapter ucAdapter &&
                         ucAdapter.SimOsFirmwareUpdateManager is { } ucUpdateManager)
                {
                    // Mirrors the SimOS branch, using the unified-controller interaction service.
                    if (!await WaitForDeviceReadyAsync(ucAdapter, () => ucUpdateManager.ReferenceVersion,
                            deviceName, progress, currentDevice, totalDevices, cancellationToken))
                    {
                        continue;
                    }

                    if (await ucUpdateManager.HasUpdateAvailableAsync(
                            "2", releaseChannel, UpdateCheckTrigger.UserRequested))
                    {
                        Logger.LogInformation(
                            $"Firmware update available for {deviceName} (UC): {ucUpdateManager.CurrentVersion} -> {ucUpdateManager.NewVersion}");

                        progress.Report(new ProgressReport(
                            currentDevice,
                            totalDevices,
                            DeviceFirmwareStrings.FirmwareCheck_Title,
                            string.Format(CultureInfo.CurrentCulture,
                                DeviceFirmwareStrings.FirmwareCheck_Updating_Format, deviceName),
                            false,
                            true));

                        UnifiedControllerDeviceInteractionService ucDeviceInteractionService = new UnifiedControllerDeviceInteractionService(ucAdapter);
                        ucUpdateManager.SetDeviceInteractionService(ucDeviceInteractionService);
                        ucUpdateManager.SetProgress(progress);

                        await ContentDialogHostRejectionScope.RunAsync(
                            _contentDialogService,
                            ucUpdateManager.StartUpdateAsync);
                        updatedCount++;

                        Logger.LogInformation($"Firmware update completed for {deviceName}");
                    }
                    else
                    {
                        Logger.LogInformation($"Firmware is up to date for {deviceName}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown, so it ends the whole step instead of being logged as a
                // device failure, and the summary reports below are skipped. TaskCanceledException
                // derives from this type and is rethrown too.
                throw;
            }
            catch (WheelReconnectNotObservedException ex)
            {
                // The firmware was written but the device did not come back; this goes into a
                // separate warnings list, not into failures.
                Logger.LogWarning($"Firmware written to {deviceName}, but it did not reconnect: {ex.Message}");
                reconnectWarnings.Add($"{deviceName}: {ex.Message}");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to update firmware for {deviceName}: {ex.Message}");
                failures.Add($"{deviceName}: {ex.Message}");
            }
        }

        // Failures take precedence. The thrown message joins failures and then reconnect warnings
        // with single spaces: ["A: x"] and ["B: y"] become "A: x B: y".
        if (failures.Count > 0)
        {
            progress.Report(new ProgressReport(
                totalDevices,
                totalDevices,
                DeviceFirmwareStrings.FirmwareCheck_Title,
                DeviceFirmwareStrings.FirmwareCheck_Failed,
                false,
                true));

            throw new FirmwareUpdateException(string.Join(" ", failures.Concat(reconnectWarnings)));
        }

        // With only reconnect warnings the step still throws, but with the reconnect-specific type
        // instead of FirmwareUpdateException.
        if (reconnectWarnings.Count > 0)
        {
            progress.Report(new ProgressReport(
                totalDevices,
                totalDevices,
                DeviceFirmwareStrings.FirmwareCheck_Title,
                DeviceFirmwareStrings.FlashWarning_ReconnectWheel,
                false,
                true));

            throw new WheelReconnectNotObservedException(string.Join(" ", reconnectWarnings));
        }

        // Devices skipped for a timeout or a missing adapter are not counted, so a run that
        // updated nothing reports all up to date even if some devices were never checked.
        string completionStatus = updatedCount > 0
            ? string.Format(CultureInfo.CurrentCulture, DeviceFirmwareStrings.FirmwareCheck_Updated_Format, updatedCount)
            : DeviceFirmwareStrings.FirmwareCheck_AllUpToDate;

        progress.Report(new ProgressReport(
            totalDevices,
            totalDevices,
            DeviceFirmwareStrings.FirmwareCheck_Title,
            completionStatus,
            false,
            true));

        Logger.LogInformation($"Firmware update check completed. {completionStatus}");
    }

    /// <summary>
    /// Returns true once the adapter has a non-empty firmware version and a wheel and the manager
    /// has a reference version. The reference is read through a delegate, so each poll sees its
    /// current value. Returns false on timeout or cancellation and never throws for cancellation.
    /// </summary>
    private async Task<bool> WaitForDeviceReadyAsync(
        UsbDeviceAdapterBase adapter,
        Func<Version> getReferenceVersion,
        string deviceName,
        IProgress<ProgressReport> progress,
        int currentDevice,
        int totalDevices,
        CancellationToken cancellationToken)
    {
        // Fast path: when everything is already present, no waiting message is reported.
        if (!string.IsNullOrEmpty(adapter.FirmwareVersion)
            && adapter.Wheel is not null
            && getReferenceVersion() is not null)
        {
            return true;
        }

        Logger.LogInformation($"Waiting for device data for {deviceName}...");
        progress.Report(new ProgressReport(
            currentDevice, totalDevices,
            DeviceFirmwareStrings.FirmwareCheck_Title,
            string.Format(CultureInfo.CurrentCulture,
                DeviceFirmwareStrings.FirmwareCheck_WaitingForData_Format, deviceName),
            false, true));

        // Polls every 250 ms for up to 10 s, about 40 checks before giving up.
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        while (!cancellationToken.IsCancellationRequested)
        {
            if (!string.IsNullOrEmpty(adapter.FirmwareVersion)
                && adapter.Wheel is not null
                && getReferenceVersion() is not null)
            {
                Logger.LogDebug(
                    "Device data ready for {DeviceName} after {Elapsed:F1}s: FW={FirmwareVersion}, Wheel={Wheel}, Ref={ReferenceVersion}",
                    deviceName, stopwatch.Elapsed.TotalSeconds,
                    adapter.FirmwareVersion, adapter.Wheel?.Name, getReferenceVersion());
                return true;
            }

            // Checked after the readiness test, so data that arrives on the last poll still
            // counts.
            if (stopwatch.Elapsed.TotalSeconds >= 10)
            {
                Logger.LogWarning("Timed out waiting for device data for {DeviceName}: FW={HasFw}, Wheel={HasWheel}, Ref={HasRef}",
                    deviceName, !string.IsNullOrEmpty(adapter.FirmwareVersion),
                    adapter.Wheel is not null, getReferenceVersion() is not null);
                return false;
            }

            try
            {
                // ConfigureAwait(false) lets later polls run off the original context, so the
                // adapter properties may then be read on a pool thread.
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                // Cancellation during the delay returns false; ExecuteAsync then moves on, and the
                // check at the top of its loop breaks out.
                return false;
            }
        }

        // Reached only when the token was already cancelled at the loop condition.
        return false;
    }
}
