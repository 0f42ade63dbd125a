using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Expo;
using SimOs.Core.Logging;
using SimOs.Core.Network;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Models.Exceptions;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.ViewModels;
using Wpf.Ui.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core;

public class SimOsFirmwareUpdateManager(
    ILoggerAdapter<SimOsFirmwareUpdateManager> logger,
    IDeviceManagerService deviceManagerService,
    IThreadContextAwareSnackbarService snackbarService,
    ApplicationCore applicationCore,
    IxtadorApiClient ixtadorApiClient,
    AsyncDownloader asyncDownloader,
    TimeProvider? timeProvider = null)
    : ObservableObject, IUpdateManager, IDisposable {

    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    private readonly ApplicationCore _applicationCore = applicationCore;
    private readonly AsyncDownloader _asyncDownloader = asyncDownloader;
    private readonly IDeviceManagerService _deviceManagerService = deviceManagerService;
    private readonly IxtadorApiClient _ixtadorApiClient = ixtadorApiClient;
    private readonly ILoggerAdapter<SimOsFirmwareUpdateManager> _logger = logger;
    private readonly PostFlashWheelVerifier _postFlashWheelVerifier = new(deviceManagerService, logger, timeProvider ?? TimeProvider.System);
    private readonly IThreadContextAwareSnackbarService _snackbarService = snackbarService;
    private readonly SemaphoreSlim _checkLock = new(initialCount: 1, maxCount: 1);

    private CancellationToken _cancellationToken;
    // The host-supplied external token (caller's abort) that the derived _cancellationToken is linked to, retained so the cancel
    // path can tell a host abort from an operator cancel.
    private CancellationToken _externalCancellationToken;
    private CancellationTokenSource? _cancellationTokenSource = new();
    private FlashTarget? _deviceInteractionService;
    private IProgress<ProgressReport>? _progress;

    private Version? _referenceVersion;
    private bool _isUpdateAvailable;
    private bool _isUpdating;
    private bool _displayDfuHelp;
    private Dictionary<string, string>? _updateInfo;
    private Version? _currentVersion;
    private Version? _newVersion;
    private string _currentReleaseType = null!;
    private string _newReleaseType = null!;
    private bool _isWritingFirmware;

    /// <summary>
    /// Upper bound for waiting for the device to re-enumerate as a DFU (bootloader) device after a firmware-update request.
    /// <para>The wait ends the moment the matching DFU device appears, so this is a worst-case budget for a bootloader to enumerate, not a fixed dwell.</para>
    /// </summary>
    internal TimeSpan DfuAppearBudget { get; set; } = DefaultDfuAppearBudget;

    private static readonly TimeSpan DefaultDfuAppearBudget = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Upper bound for the DFU adapter <c>ConnectAsync</c> retry path inside the <c>while</c> loop
    /// in <see cref="FlashFileAsync"/>. Restarts whenever the DFU adapter instance is replaced.
    /// </summary>
    internal TimeSpan DfuConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Absolute wall-clock cap on the DFU-connect phase across the whole loop, including any
    /// time spent waiting for a DFU device to (re)appear. Distinct from <see cref="DfuConnectTimeout"/>,
    /// which restarts whenever the DFU adapter instance is replaced.
    /// </summary>
    internal TimeSpan DfuConnectOverallBudget { get; set; } = TimeSpan.FromMinutes(2);

    public Version? ReferenceVersion {
        get => _referenceVersion;
        set => SetField(ref _referenceVersion, value);
    }

    /// <summary>True when the most recent check saw at least one candidate firmware release.</summary>
    public bool LastCheckHadRelease { get; private set; }

    /// <summary>True when the most recent check fully evaluated the candidate release versions.</summary>
    public bool LastCheckComplete { get; private set; }

    /// <summary>True when the most recent check was actually allowed to query firmware endpoints.</summary>
    public bool LastCheckEligible { get; private set; }

    public async Task<bool> HasUpdateAvailableAsync(
        string identifier = "0",
        ReleaseType releaseType = ReleaseType.Stable,
        UpdateCheckTrigger trigger = UpdateCheckTrigger.Automatic)
        => await HasUpdateAvailableAsync(identifier, releaseType, trigger, CancellationToken.None);

    public async Task<bool> HasUpdateAvailableAsync(
        string identifier,
        ReleaseType releaseType,
        UpdateCheckTrigger trigger,
        CancellationToken cancellationToken) {
        // Checks are serialised because the core check mutates shared result state. If the wait is
        // cancelled, it throws before the try, so Release is never called for a lock that was not
        // taken.
        await _checkLock.WaitAsync(cancellationToken);

        try {
            return await CheckVersionCoreAsync(identifier, releaseType, trigger, cancellationToken);
        }
        finally {
            _checkLock.Release();
        }
    }

    public async Task<UpdateVersionCheck> CheckVersionAsync(
        string identifier,
        ReleaseType releaseType,
        UpdateCheckTrigger trigger,
        CancellationToken cancellationToken) {
        await _checkLock.WaitAsync(cancellationToken);

        try {
            var hasUpdate = await CheckVersionCoreAsync(identifier, releaseType, trigger, cancellationToken);
            return new UpdateVersionCheck(
                LastCheckEligible,
                hasUpdate,
                LastCheckHadRelease,
                !LastCheckEligible || LastCheckComplete,
                LastCheckHadRelease ? CurrentVersion : null,
                LastCheckHadRelease ? CurrentReleaseType : null,
                hasUpdate ? NewVersion : null,
                hasUpdate ? NewReleaseType : null);
        }
        finally {
            _checkLock.Release();
        }
    }

    /// <summary>
    /// Queries the release channels for the newest firmware and decides whether it is an update for the device.
    /// The trigger is passed to <see cref="FirmwareUpdateCheckPolicy"/>, which may suppress an automatic check.
    /// </summary>
    private async Task<bool> CheckVersionCoreAsync(
        string identifier,
        ReleaseType releaseType,
        UpdateCheckTrigger trigger,
        CancellationToken cancellationToken) {
        // The results of the previous check are cleared before any early return, so a skipped or
        // failed check never reports stale versions.
        cancellationToken.ThrowIfCancellationRequested();

        _logger.LogInformation("Checking for firmware update...");
        LastCheckHadRelease = false;
        LastCheckComplete = false;
        LastCheckEligible = false;
        NewVersion = null;
        NewReleaseType = string.Empty;

        // Build policy decides first, so a build that runs no checks reports the check as
        // ineligible.
        if (!ExpoBuild.FirmwareUpdateCheckRuns(ExpoBuild.IsExpoBuild, trigger)) {
            _logger.LogInformation("Skipping firmware update check: this build runs no automatic checks.");
            return false;
        }

        // An alpha app never queries firmware endpoints, whatever the trigger.
        if (ApplicationCore.IsRunningAlpha) {
            _logger.LogInformation("Skipping firmware update check: app is running an alpha build.");
            IsUpdateAvailable = false;
            return false;
        }

        // The policy receives the reference version and the trigger. It may suppress an automatic
        // check, but not a manual one.
        if (FirmwareUpdateCheckPolicy.SuppressesAutomaticCheck(ReferenceVersion, trigger)) {
            _logger.LogInformation("Skipping automatic firmware update check: the device runs a developer build.");
            IsUpdateAvailable = false;

            return false;
        }

        LastCheckEligible = true;

        var settings = _applicationCore.AppConfiguration;
        _logger.LogDebug(
            "ReferenceVersion={0}, releaseType={1}, preferRelease={2}",
            ReferenceVersion,
            releaseType,
            settings.FirmwarePreferReleaseChannel);

        ReferenceVersion ??= new Version(0, 0, 0, 0);
        var currentChannel = (ReleaseType)ReferenceVersion.Revision;

        CurrentVersion = new Version(ReferenceVersion.Major, ReferenceVersion.Minor, ReferenceVersion.Build);
        CurrentReleaseType = ApplicationCore.GetReleaseTypeName((int)currentChannel);

        // Requesting Stable always forces the release preference, so only the stable channel is
        // queried in that case.
        var preferReleaseChannel =
            settings.FirmwarePreferReleaseChannel ||
            releaseType == ReleaseType.Stable;

        // A minimum firmware version applies only when the app itself is not a stable build.
        var minimumVersion = ApplicationCore.GetAppReleaseType() == ReleaseType.Stable
          ? null
          : Devices.FirmwareGate.FirmwareGate.MinimumFirmware;

        // Without the release preference, both Stable and the requested channel are queried and
        // the best candidate wins.
        var channelsToCheck = preferReleaseChannel
          ? [releaseType]
          : new List<ReleaseType> { ReleaseType.Stable, releaseType };

        Version? bestBase = null;
        ReleaseType? bestChannel = null;
        Dictionary<string, string>? bestInfo = null;
        var queryFailed = false;

        // Distinct keeps a channel from being queried twice when both entries name the same
        // channel. Stable is queried first, which matters for the equal-version tie-break.
        foreach (var channel in channelsToCheck.Distinct()) {
            try {
                var versionInfo = await _ixtadorApiClient
                  .GetFirmwareVersionAsync(identifier, ((int)channel).ToString())
                  .WaitAsync(cancellationToken)
                  .ConfigureAwait(false);

                // A missing response or a missing "Version" key marks the check incomplete, but
                // the remaining channels are still queried.
                if (versionInfo is null
                    || !versionInfo.TryGetValue("Version", out var versionString)) {
                    queryFailed = true;
                    continue;
                }

                // Version.Parse throws on a malformed string. The general catch below records that
                // as a failed query rather than ending the check.
                var candidateBase = Version.Parse(versionString);

                var candidateVersion = new Version(
                    candidateBase.Major,
                    candidateBase.Minor,
                    candidateBase.Build);

                var replace = false;

                if (bestBase is null || candidateVersion > bestBase) {
                    replace = true;
                }
                else if (candidateVersion == bestBase && !preferReleaseChannel) {

                    // On a version tie, the numerically lower channel wins. This matches the
                    // tie-break in CompareVersionForUpdate. With the release preference only one
                    // channel is queried, so ties cannot arise.
                    if (!bestChannel.HasValue || channel < bestChannel.Value) {
                        replace = true;
                    }
                }

                if (!replace) {
                    continue;
                }

                bestBase = candidateVersion;
                bestChannel = channel;
                bestInfo = versionInfo;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                throw;
            }
            catch (Exception exception) {
                queryFailed = true;
                _logger.LogError(
                    $"Failed to check for firmware update for release type {channel}: {exception.Message}");
            }
        }

        var updateAvailable = false;
        cancellationToken.ThrowIfCancellationRequested();

        // A release was seen if any channel parsed, even when others failed.
        LastCheckHadRelease = bestBase is not null;
        // A check is complete only when at least one release was seen and no channel query failed.
        // A single failed channel leaves it incomplete even if another channel answered.
        LastCheckComplete = bestBase is not null && !queryFailed;

        if (bestBase is not null && bestChannel.HasValue) {
            updateAvailable = CompareVersionForUpdate(
                CurrentVersion,
                currentChannel,
                bestBase,
                bestChannel.Value,
                releaseType,
                preferReleaseChannel,
                minimumVersion);

            if (updateAvailable) {
                NewVersion = bestBase;
                NewReleaseType = ApplicationCore.GetReleaseTypeName((int)bestChannel.Value);
                UpdateInfo = bestInfo;
            }
        }

        _logger.LogDebug(
            "Firmware compare: current={0} (channel={1}), server={2} (channel={3}), preferRelease={4}, minimum={5}, update={6}",
            CurrentVersion,
            currentChannel,
            bestBase,
            bestChannel,
            preferReleaseChannel,
            minimumVersion,
            updateAvailable);

        _logger.LogInformation($"Firmware update available: {updateAvailable}");
        IsUpdateAvailable = updateAvailable;
        return IsUpdateAvailable;
    }

    /// <summary>
    /// Presents the operator-chosen firmware build as this manager's current update instead of the
    /// mechanically-selected one. The chosen entry is applied as an available update directly rather than
    /// re-running the release-channel comparison, which would otherwise veto flashing an older chosen build.
    /// </summary>
    internal void UseChosenVersion(FirmwareVersionInfo chosen) {
        // The chosen build is applied without running CompareVersionForUpdate, so an older build
        // can be flashed.
        UpdateInfo = ChosenFirmwareVersion.ToUpdateInfo(chosen);
        NewVersion = ChosenFirmwareVersion.ParseVersion(chosen);
        NewReleaseType = chosen.ReleaseType;
        IsUpdateAvailable = true;
    }

    public string DialogTitle => DeviceFirmwareStrings.Update_DialogTitle;

    public bool IsUpdateAvailable {
        get => _isUpdateAvailable;
        private set => SetField(ref _isUpdateAvailable, value);
    }

    public bool IsUpdating {
        get => _isUpdating;
        private set {
            if (SetField(ref _isUpdating, value)) {
                // CanAbort depends on IsUpdating, so its change is raised together with a real
                // change of IsUpdating.
                OnPropertyChanged(nameof(CanAbort));
            }
        }
    }

    public bool CanAbort => IsUpdating && !IsWritingFirmware;

    public bool DisplayDfuHelp {
        get => _displayDfuHelp;
        private set => SetField(ref _displayDfuHelp, value);
    }

    public void SetProgress(IProgress<ProgressReport> progress) {
        _progress = progress;
    }

    public Dictionary<string, string>? UpdateInfo {
        get => _updateInfo;
        private set => SetField(ref _updateInfo, value);
    }

    public Version? CurrentVersion {
        get => _currentVersion;
        set => SetField(ref _currentVersion, value);
    }

    public Version? NewVersion {
        get => _newVersion;
        private set => SetField(ref _newVersion, value);
    }

    public string CurrentReleaseType {
        get => _currentReleaseType;
        private set => SetProperty(ref _currentReleaseType, value);
    }

    public string NewReleaseType {
        get => _newReleaseType;
        private set => SetField(ref _newReleaseType, value);
    }

    private bool IsWritingFirmware {
        get => _isWritingFirmware;
        set {
            if (_isWritingFirmware == value)
                return;

            _isWritingFirmware = value;
            // IsWritingFirmware also feeds CanAbort, so the change notification goes out for
            // CanAbort rather than for this private property.
            OnPropertyChanged(nameof(CanAbort));
        }
    }

    /// <summary>
    /// Downloads and flashes the update resolved by the last version check.
    /// <para>Throws <see cref="FirmwareUpdateException"/> when no update is available, no device is bound or connected,
    /// the file name is unusable, no checksum is published, the download fails or its checksum does not match,
    /// the flash fails, or the update is cancelled.</para>
    /// </summary>
    public async Task StartUpdateAsync() {
        // A source cancelled by an earlier abort cannot be reused, so it is replaced. Otherwise
        // every later update would start out already cancelled.
        if (_cancellationTokenSource is null || _cancellationTokenSource.IsCancellationRequested)
            _cancellationTokenSource = new CancellationTokenSource();

        _cancellationToken = _cancellationTokenSource.Token;
        // This path has no host token, so a cancel always surfaces as an operator-cancelled
        // FirmwareUpdateException.
        _externalCancellationToken = CancellationToken.None;

        if (!IsUpdateAvailable || UpdateInfo is null) {
            _logger.LogError("Requested an update but update is not available or no update information found.");
            throw new FirmwareUpdateException(DeviceFirmwareStrings.FlashFailure_NoUpdate);
        }

        // With no bound device there is nothing to talk to.
        if (_deviceInteractionService is null) {
            _logger.LogError("Update cannot continue: no actionable device.");
            throw new FirmwareUpdateException(DeviceFirmwareStrings.FlashFailure_NoDevice);
        }

        // The bound device must still be connected before a write targets it.
        ThrowIfNotConnected(_deviceInteractionService.DeviceAdapter);

        // Update-in-progress is raised only after the precondition checks. Every failure after
        // this point clears it before throwing.
        IsUpdating = true;

        _logger.LogInformation("Preparing to download update...");

        _progress?.Report(new ProgressReport(0, 0, DeviceFirmwareStrings.Update_Initializing, "", true));

        var updateFolder = Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "Components", "Firmware");
        Directory.CreateDirectory(updateFolder);

        // The file name comes from the version-check response. Resolving it (rather than joining with
        // Path.Combine) ensures a hostile name cannot escape the firmware folder before it is downloaded or written.
        var downloadFilename = DownloadPath.TryResolve(updateFolder, UpdateInfo["File"], "firmware.hex");
        if (downloadFilename is null) {
            _logger.LogError("Firmware file name resolves outside the download folder; aborting update.");
            _progress?.Report(new ProgressReport(0, 0, DeviceFirmwareStrings.Update_DownloadFailed, "", false));
            IsUpdating = false;
            throw new FirmwareUpdateException(DeviceFirmwareStrings.Update_DownloadFailed);
        }

        var versionLink = UpdateInfo["Link"];

        // A firmware release with no checksum offers nothing to verify the image against, so refuse it rather than
        // flash unverified firmware.
        var publishedChecksum = UpdateChecksumVerifier.ReadPublishedChecksum(UpdateInfo);
        // A null checksum refuses the update before the download begins, so nothing is written to
        // disk.
        if (publishedChecksum is null) {
            _logger.LogError("Firmware release info carried no usable SHA256; aborting update.");
            _progress?.Report(new ProgressReport(0, 0, DeviceFirmwareStrings.Update_DownloadFailed, DeviceFirmwareStrings.Update_NoChecksumPublished, false));
            IsUpdating = false;
            throw new FirmwareUpdateException(DeviceFirmwareStrings.FlashFailure_NoChecksum);
        }

        _progress?.Report(new ProgressReport(0, 1, DeviceFirmwareStrings.Update_Downloading, "", false));

        FirmwareDownloadOutcome downloadOutcome;
        try {
            downloadOutcome = await DownloadFirmwareFileAsync(versionLink, downloadFilename, publishedChecksum, _cancellationToken)
                .ConfigureAwait(false);
        } catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested) {
            IsUpdating = false;
            throw Canceled();
        } catch (Exception) {
            IsUpdating = false;
            DeletePartialDownload(downloadFilename);
            throw;
        }

        // Any outcome other than success ends the update before the device is asked to enter DFU
        // mode, so a failed download never touches the device.
        if (downloadOutcome != FirmwareDownloadOutcome.Succeeded) {
            _logger.LogError("Firmware download failed its integrity check; aborting update.");
            _progress?.Report(new ProgressReport(0, 0, DeviceFirmwareStrings.Update_DownloadFailed, DescribeFailure(downloadOutcome), false));
            IsUpdating = false;
            throw new FirmwareUpdateException(string.Format(CultureInfo.CurrentCulture, DeviceFirmwareStrings.FlashFailure_Download_Format, DescribeFailure(downloadOutcome)));
        }

        // NewVersion is the version the post-flash check expects the wheel to report.
        await FlashFileAsync(downloadFilename, NewVersion).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads the firmware image to <paramref name="destinationPath"/> and verifies it against
    /// the release's published checksum. The integrity decision is delegated to <see cref="UpdateChecksumVerifier"/>.
    /// A file that fails the check, or whose download is cancelled, is deleted.
    /// </summary>
    internal async Task<FirmwareDownloadOutcome> DownloadFirmwareFileAsync(
        string url,
        string destinationPath,
        string publishedChecksum,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // FileMode.Create truncates any earlier image at this path. The stream is scoped to
            // the try, so it is closed before the checksum reads the file and before a rejected
            // file is deleted.
            await using var downloadFileStream = new FileStream(destinationPath, FileMode.Create);

            if (!await _asyncDownloader
                .DownloadFileAsync(url, downloadFileStream, _progress, cancellationToken)
                .ConfigureAwait(false))
            {
                return FirmwareDownloadOutcome.DownloadFailed;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Don't keep a partial image.
            DeletePartialDownload(destinationPath);
            // The partial file is deleted before rethrowing, so a cancelled download leaves no
            // image behind.
            throw;
        }

        if (UpdateChecksumVerifier.VerifyDownload(_logger, "Firmware", destinationPath, publishedChecksum))
        {
            return FirmwareDownloadOutcome.Succeeded;
        }

        // A file that fails verification is deleted, so a later flash cannot pick up a mismatched
        // image from the folder.
        DeletePartialDownload(destinationPath);

        return FirmwareDownloadOutcome.ChecksumMismatch;
    }

    /// <summary>
    /// Every outcome other than a checksum mismatch is described as a generic download error.
    /// </summary>
    private static string DescribeFailure(FirmwareDownloadOutcome outcome) => outcome switch
    {
        FirmwareDownloadOutcome.ChecksumMismatch => DeviceFirmwareStrings.Update_ChecksumMismatch,
        _ => DeviceFirmwareStrings.Update_DownloadError,
    };

    /// <summary>
    /// Updates a device using a firmware file bundled with the existing app installation.
    /// <para>Performs no version check: it binds the adapter's device-interaction service and runs the flash.
    /// When the firmware file is missing it logs the problem and returns without flashing. Throws
    /// <see cref="FirmwareUpdateException"/> when the adapter is not connected or the flash fails or is cancelled.</para>
    /// </summary>
    /// <param name="adapter">The USB device adapter bound to the device being updated.</param>
    /// <param name="firmwareFilePath">Local path to the firmware file packaged with the installation.</param>
    /// <param name="cancellationToken">
    /// Cancels the update in the same way as <see cref="AbortUpdate"/>. Defaults to <see cref="CancellationToken.None"/>.
    /// </param>
    /// <exception cref="ArgumentNullException">The adapter is <see langword="null"/>.</exception>
    /// <exception cref="FirmwareUpdateException">
    /// The device is not connected, the write or post-flash verification fails, or the update was cancelled.
    /// </exception>
    public async Task StartBundledUpdateAsync(SimOsUsbDeviceAdapter adapter, string firmwareFilePath, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentException.ThrowIfNullOrWhiteSpace(firmwareFilePath);

        // A missing file returns before update-in-progress is raised, without throwing.
        if (!File.Exists(firmwareFilePath)) {
            _logger.LogError("Bundled firmware update aborted: file not found at {0}.", firmwareFilePath);
            return;
        }
        ThrowIfNotConnected(adapter);

        // Create the device-interaction service the flash path needs if the adapter has none yet.
        if (adapter.DeviceInteractionService is null)
            adapter.DeviceInteractionService = new SimOsDeviceInteractionService(adapter);

        SetDeviceInteractionService(adapter.DeviceInteractionService);

        if (_cancellationTokenSource is null || _cancellationTokenSource.IsCancellationRequested)
            _cancellationTokenSource = new CancellationTokenSource();

        // The host token is linked into the internal source. A token that is already cancelled
        // runs the callback at once, so the flash path sees the cancel at its first check. The
        // registration is released when this method returns.
        using var cancellationRegistration = cancellationToken.Register(state => ((CancellationTokenSource)state!).Cancel(), _cancellationTokenSource);

        _cancellationToken = _cancellationTokenSource.Token;
        // The host token is kept so that Canceled can tell a host abort from an operator abort.
        _externalCancellationToken = cancellationToken;
        IsUpdating = true;

        _logger.LogInformation("Starting bundled firmware update from {0}.", firmwareFilePath);

        _progress?.Report(new ProgressReport(0, 0, DeviceFirmwareStrings.Update_Initializing, "", true));

        // The bundled path does no version check, so there is no target version to verify the device runs afterwards.
        await FlashFileAsync(firmwareFilePath, null).ConfigureAwait(false);
    }

    /// <summary>
    /// Refuses the operation when the adapter is not connected, before update-in-progress is raised.
    /// </summary>
    private void ThrowIfNotConnected(IUsbDeviceAdapter adapter) {
        if (adapter.IsConnected)
            return;

        _logger.LogError("Update cannot start: wheel adapter {0} is not connected.", adapter.Id);
        throw new FirmwareUpdateException(DeviceFirmwareStrings.FlashFailure_NoDevice);
    }

    /// <summary>
    /// Upper bound for <see cref="PostFlashWheelVerifier"/>'s reconnect wait. Internal so tests can
    /// shorten it.
    /// </summary>
    internal TimeSpan PostFlashReconnectBudget {
        get => _postFlashWheelVerifier.ReconnectBudget;
        set => _postFlashWheelVerifier.ReconnectBudget = value;
    }

    /// <summary>
    /// Upper bound for the post-reconnect wheel-version readback. Separate from
    /// <see cref="PostFlashReconnectBudget"/>, which only bounds the reconnect search itself. Internal so tests can
    /// shorten it.
    /// </summary>
    internal TimeSpan PostFlashVersionReadbackBudget {
        get => _postFlashWheelVerifier.VersionReadbackBudget;
        set => _postFlashWheelVerifier.VersionReadbackBudget = value;
    }

    /// <summary>
    /// Flashes the firmware at <paramref name="firmwareFilePath"/> onto the bound device and resets the update state
    /// on success. Update-in-progress is cleared in the finally, whether the flash succeeds or throws.
    /// </summary>
    private async Task FlashFileAsync(string firmwareFilePath, Version? writtenVersion) {
        try {
            await FlashFileCoreAsync(firmwareFilePath, writtenVersion).ConfigureAwait(false);
            // Update state is cleared only after a successful flash. When the flash throws, the
            // resolved update stays in place.
            Init();
        }
        finally {
            IsUpdating = false;
        }
    }

    /// <summary>
    /// Drives the DFU flash state machine for <paramref name="firmwareFilePath"/>. Throws one
    /// <see cref="FirmwareUpdateException"/> per recognised failure mode (carrying the message the
    /// operator sees on the update screen), or the cancel exception when the update is cancelled.
    /// </summary>
    private async Task FlashFileCoreAsync(string firmwareFilePath, Version? writtenVersion) {
        if (_deviceInteractionService is null) {
            _logger.LogError("FlashFileAsync invoked without a device-interaction service.");
            throw new FirmwareUpdateException(DeviceFirmwareStrings.FlashFailure_NoDevice);
        }

        var serialNumber = _deviceInteractionService.SerialNumber;

        // Capture the bound wheel before the operation mutates anything, for the post-flash verification.
        var flashedWheel = FlashedWheel.Capture(_deviceInteractionService.DeviceAdapter, serialNumber);

        DisplayDfuHelp = false;

        // These progress steps are indeterminate, 0 of 0, until the write reports its own
        // progress.
        _progress?.Report(new ProgressReport(0, 0, DeviceFirmwareStrings.Update_PreparingDevice, DeviceFirmwareStrings.Update_RequestDfu, true));

        await _deviceInteractionService.RequestEnterFirmwareUpdateModeAsync().ConfigureAwait(false);

        _progress?.Report(new ProgressReport(0, 0, DeviceFirmwareStrings.Update_PreparingDevice, DeviceFirmwareStrings.Update_WaitForDfu, true));

        var deviceAdaptorFound = false;
        DeviceViewModel? deviceViewMode = null;

        // The wait ends as soon as the matching DFU device appears; DfuAppearBudget only bounds the worst case.
        var waitStart = _timeProvider.GetTimestamp();

        // One unmatched-device message per device id, not per ~100 ms poll.
        var skippedDeviceIds = new HashSet<string>();

        _logger.LogInformation("Waiting up to {0:F0}s for a '{1}' device whose id contains serial '{2}'.",
            DfuAppearBudget.TotalSeconds, "Device in DFU Mode", serialNumber);
        do {
            // An empty serial would be contained in every DFU device id, so it is allowed to match
            // none.
            if (string.IsNullOrEmpty(serialNumber)) {
                // An empty serial would match any DFU device id, so it matches nothing.
                deviceViewMode = null;
            }
            else {
                // The scan runs over a snapshot, so a device list that changes during enumeration
                // cannot break the scan.
                foreach (var device in _deviceManagerService.Devices.ToArray()) {
                    if (device.Name != "Device in DFU Mode")
                        continue;

                    if (device.DeviceId?.Contains(serialNumber, StringComparison.OrdinalIgnoreCase) == true) {
                        deviceViewMode = device;
                        break;
                    }

                    // A DFU device with a null id is recorded as the empty string, so it is still
                    // logged only once.
                    if (skippedDeviceIds.Add(device.DeviceId ?? string.Empty)) {
                        _logger.LogInformation("Skipping DFU device '{0}': its id does not contain serial '{1}'.",
                            device.DeviceId, serialNumber);
                    }
                }
            }

            if (deviceViewMode != null)
                deviceAdaptorFound = true;

            var waitElapsed = _timeProvider.GetElapsedTime(waitStart);

            // The DFU help appears once the wait passes 10 s, even though the budget is longer.
            if (waitElapsed.TotalSeconds >= 10)
                DisplayDfuHelp = true;

            // Only the matched-serial check ends the wait: another wheel's DFU device may appear within the budget.
            if (!deviceAdaptorFound && waitElapsed >= DfuAppearBudget) {
                _logger.LogError("No DFU device for serial '{0}' appeared within {1:F0}s of the enter-DFU request. No firmware was written.",
                    serialNumber, waitElapsed.TotalSeconds);
                throw Fail(DeviceFirmwareStrings.Update_FailedDfuNeverAppeared, DeviceFirmwareStrings.FlashFailure_DfuNeverAppeared);
            }

            try {
                // The poll uses the injected TimeProvider, so the 100 ms delay and the
                // DfuAppearBudget run on the same clock.
                await Task.Delay(TimeSpan.FromMilliseconds(100), _timeProvider, _cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException) {
                // The loop condition ends the wait on cancellation.
            }
        } while (!_cancellationToken.IsCancellationRequested && !deviceAdaptorFound);

        if (deviceAdaptorFound) {
            DisplayDfuHelp = false;
        }

        // Cancellation is checked after the wait. If the device was found and a cancel arrived in
        // the same pass, the cancel wins.
        if (_cancellationToken.IsCancellationRequested) {
            throw Canceled();
        }

        // Re-resolve the DFU adapter by Id on every iteration, since the adapter instance can be replaced mid-flash.
        var initialAdapter = _deviceManagerService.GetUsbDeviceAdapterById(deviceViewMode!.AdapterId);
        if (initialAdapter is null) {
            throw Fail(DeviceFirmwareStrings.Update_Failed, DeviceFirmwareStrings.FlashFailure_DfuAdapterMissing);
        }

        // An adapter of another type means the device came back in normal mode instead of DFU, so
        // no write is attempted.
        if (initialAdapter is not DfuUsbDeviceAdapter deviceAdapter) {
            throw LeftUpdateMode(deviceViewMode.AdapterId, initialAdapter);
        }

        _progress?.Report(new ProgressReport(0, 0, DeviceFirmwareStrings.Update_PreparingDevice, DeviceFirmwareStrings.Update_ConnectingToDfu, true));

        // connectWatch restarts whenever the adapter is swapped or goes missing. overallWatch
        // never restarts, which caps the whole phase at DfuConnectOverallBudget even across
        // repeated swaps.
        var connectWatch = Stopwatch.StartNew();
        var overallWatch = Stopwatch.StartNew();
        var sawUpdateModeDevice = false;
        while (!deviceAdapter.IsConnected && !_cancellationToken.IsCancellationRequested) {
            try {
                // This delay uses real time, not the TimeProvider, and so do the two Stopwatches.
                // A cancel breaks out, and the check after the loop turns it into the cancel
                // exception.
                await Task.Delay(500, _cancellationToken).ConfigureAwait(false);
            } catch (TaskCanceledException) {
                break;
            }

            // Re-query by Id each iteration so a driver-layer adapter swap is picked up
            var currentAdapter = _deviceManagerService.GetUsbDeviceAdapterById(deviceViewMode!.AdapterId);
            // A null adapter is tolerated as re-enumeration. A non-DFU adapter means the device
            // has left update mode.
            if (currentAdapter is not null && currentAdapter is not DfuUsbDeviceAdapter) {
                throw LeftUpdateMode(deviceViewMode.AdapterId, currentAdapter);
            }

            if (currentAdapter is DfuUsbDeviceAdapter currentDfu) {
                sawUpdateModeDevice = true;
            }

            // The overall budget is checked before any timer restart, so a swap or a missing
            // adapter cannot push the phase past it.
            if (overallWatch.Elapsed >= DfuConnectOverallBudget) {
                throw DfuConnectBudgetExhausted(overallWatch.Elapsed, sawUpdateModeDevice);
            }

            if (currentAdapter is DfuUsbDeviceAdapter currentDfuSwapped && !ReferenceEquals(currentDfuSwapped, deviceAdapter)) {
                _logger.LogInformation("DFU adapter was replaced during connection (likely driver mitigation). Switching to new adapter.");
                deviceAdapter = currentDfuSwapped;
                connectWatch.Restart();
            } else if (currentAdapter is not DfuUsbDeviceAdapter) {
                _logger.LogDebug("DFU adapter not found, device may be re-enumerating...");
                connectWatch.Restart();
                continue;
            }

            // This timeout is per adapter. It counts only from the last swap or from the last time
            // an adapter reappeared.
            if (connectWatch.Elapsed >= DfuConnectTimeout) {
                _logger.LogError("Timed out waiting for DFU device to connect.");
                throw Fail(DeviceFirmwareStrings.Update_FailedDeviceDidNotConnect, string.Format(CultureInfo.CurrentCulture, DeviceFirmwareStrings.FlashFailure_DfuConnectTimeout_Format, DfuConnectTimeout.TotalSeconds));
            }

            if (!deviceAdapter.IsConnected) {
                _logger.LogDebug("DFU device not yet connected, retrying ConnectAsync...");
                // ConnectAsync is retried about every 500 ms until the adapter reports connected
                // or one of the budgets runs out.
                await deviceAdapter.ConnectAsync().ConfigureAwait(false);
            }
        }

        connectWatch.Stop();
        overallWatch.Stop();

        if (_cancellationToken.IsCancellationRequested) {
            throw Canceled();
        }

        if (!deviceAdapter.IsConnected) {
            _logger.LogError("DFU device failed to connect.");
            throw Fail(DeviceFirmwareStrings.Update_FailedCouldNotConnectToDfu, DeviceFirmwareStrings.FlashFailure_DfuNotConnected);
        }

        // This is the time since the last restart of connectWatch, not the total connect time.
        _logger.LogInformation("DFU device connected after {0:F1}s.", connectWatch.Elapsed.TotalSeconds);

        _progress?.Report(new ProgressReport(0, 0, DeviceFirmwareStrings.Update_PreparingUpdate, DeviceFirmwareStrings.Update_VerifyFirmware, true));

        // The adapter reads the file path here, so the file has to exist until the write finishes.
        await deviceAdapter.SetFirmwareFile(firmwareFilePath).ConfigureAwait(false);

        // Progress is handed to the adapter after the file is set, so the write can report
        // byte-level progress.
        deviceAdapter.SetProgress(_progress);

        // The firmware file must be set before readiness is checked, because IsReadyToFlash
        // reflects the file the adapter accepted.
        if (!deviceAdapter.IsReadyToFlash) {
            throw Fail(DeviceFirmwareStrings.Update_Failed, DeviceFirmwareStrings.FlashFailure_FirmwareFileRejected);
        }

        _progress?.Report(new ProgressReport(0, 0, DeviceFirmwareStrings.Update_UpdatingDevice, DeviceFirmwareStrings.Update_RequestWrite, true));

        await WriteFirmwareOrThrowAsync(deviceAdapter).ConfigureAwait(false);

        _progress?.Report(new ProgressReport(0, 0, DeviceFirmwareStrings.Update_UpdatingDevice, DeviceFirmwareStrings.Update_WaitingForRestart, true));

        // The cancel token is passed on, so an abort during the reconnect wait is still honoured
        // after the write.
        await WaitForWheelAfterFlashAsync(flashedWheel, writtenVersion, _cancellationToken).ConfigureAwait(false);

        _progress?.Report(new ProgressReport(1, 1, DeviceFirmwareStrings.Update_Complete, "", false));
    }

    /// <summary>
    /// Writes the firmware to the device, marking the write as in progress so the update cannot be aborted meanwhile.
    /// </summary>
    internal async Task WriteFirmwareAsync(IUsbDeviceAdapter deviceAdapter) {
        ArgumentNullException.ThrowIfNull(deviceAdapter);

        // CanAbort reports false while this flag is set. FlashDevice is given no cancellation
        // token, so the write runs to its end.
        IsWritingFirmware = true;
        try {
            await deviceAdapter.FlashDevice(true).ConfigureAwait(false);
        }
        finally {
            IsWritingFirmware = false;
        }
    }

    /// <summary>
    /// Runs the write; any failure is logged, reported as a failed update and rethrown as a
    /// <see cref="FirmwareUpdateException"/> carrying the operator-facing reason.
    /// </summary>
    internal async Task WriteFirmwareOrThrowAsync(IUsbDeviceAdapter deviceAdapter) {
        try {
            await WriteFirmwareAsync(deviceAdapter).ConfigureAwait(false);
        } catch (Exception writeException) {
            _logger.LogError("Flash failed: {0}", writeException.Message);
            _progress?.Report(new ProgressReport(1, 1, DeviceFirmwareStrings.Update_Failed, "", false));
            // The original failure is kept as the inner exception, while the message carries the
            // operator-facing reason.
            throw new FirmwareUpdateException(DescribeFlashFailure(writeException, deviceAdapter), writeException);
        }
    }

    /// <summary>
    /// The operator-facing reason a flash write failed. A DFU adapter that recorded its last write failure composes
    /// the message itself; otherwise the failure is described by <see cref="DfuStatusText.AsSentence"/>, followed by
    /// the device identity and recovery advice. <paramref name="failure"/> must be non-null; <paramref name="deviceAdapter"/>
    /// may be null.
    /// </summary>
    internal static string DescribeFlashFailure(Exception failure, IUsbDeviceAdapter? deviceAdapter) {
        ArgumentNullException.ThrowIfNull(failure);

        var serial = deviceAdapter?.Device?.SerialNumber;
        // The identity sentence names the serial only when the adapter's device reports a
        // non-blank one.
        var identity = string.IsNullOrWhiteSpace(serial)
            ? DeviceFirmwareStrings.FlashFailure_StillInUpdateMode
            : string.Format(CultureInfo.CurrentCulture, DeviceFirmwareStrings.FlashFailure_StillInUpdateMode_Serial_Format, serial);

        // An adapter that recorded its last write failure builds the whole message itself. The
        // identity sentence is then passed in, not appended.
        if (deviceAdapter is DfuUsbDeviceAdapter dfuAdapter && dfuAdapter.LastWriteFailure is not null) {
            return dfuAdapter.ComposeFailureMessage(identity);
        }

        return string.Join(" ", DfuStatusText.AsSentence(failure), identity, DeviceFirmwareStrings.FlashFailure_TryAgainOrRecover);
    }

    /// <summary>
    /// Waits for the wheel to come back after a flash and verifies it, turning a cancellation into the
    /// update's cancel exception.
    /// </summary>
    internal async Task WaitForWheelAfterFlashAsync(FlashedWheel flashedWheel, Version? writtenVersion = null, CancellationToken cancellationToken = default) {
        try {
            await _postFlashWheelVerifier.WaitForWheelAsync(flashedWheel, writtenVersion, _progress, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) {
            throw Canceled();
        }
    }

    private FirmwareUpdateException Fail(string progressText, string reason) {
        // Fail reports a terminal 1-of-1 progress step with the failure flag set and returns the
        // exception, so callers write "throw Fail(...)".
        _progress?.Report(new ProgressReport(1, 1, progressText, "", false, true));
        return new FirmwareUpdateException(reason);
    }

    private FirmwareUpdateException LeftUpdateMode(Guid adapterId, IUsbDeviceAdapter adapter) {
        _logger.LogError("Adapter {0} left firmware update mode before the write started and re-enumerated as {1}. The wheel's firmware version is unverified.", adapterId, adapter.GetType().Name);
        return Fail(DeviceFirmwareStrings.Update_Failed, DeviceFirmwareStrings.FlashFailure_DfuDeviceLeftUpdateMode);
    }

    private FirmwareUpdateException DfuConnectBudgetExhausted(TimeSpan elapsed, bool sawUpdateModeDevice) {
        _logger.LogError("DFU connect wait ran out of its {0:F0}s budget after {1:F1}s. Update device listed during the wait: {2}. No firmware was written.",
            DfuConnectOverallBudget.TotalSeconds, elapsed.TotalSeconds, sawUpdateModeDevice);

        var reason = sawUpdateModeDevice
            ? DeviceFirmwareStrings.FlashFailure_DfuNeverSettled_Format
            : DeviceFirmwareStrings.FlashFailure_DfuNeverFound_Format;

        return Fail(DeviceFirmwareStrings.Update_FailedDeviceDidNotConnect, string.Format(CultureInfo.CurrentCulture, reason, DfuConnectOverallBudget.TotalSeconds));
    }

    /// <summary>
    /// Shows the "Update canceled" snackbar and builds the cancel exception: an <see cref="OperationCanceledException"/>
    /// when the host's token (<see cref="_externalCancellationToken"/>) was cancelled, otherwise an operator-cancelled
    /// <see cref="FirmwareUpdateException"/>.
    /// </summary>
    private Exception Canceled() {
        ShowUpdateCancelledSnackbar();
        // A host abort surfaces as OperationCanceledException carrying the host token. An operator
        // abort surfaces as FirmwareUpdateException. In both cases the snackbar is shown.
        return _externalCancellationToken.IsCancellationRequested
            ? new OperationCanceledException(_externalCancellationToken)
            : new FirmwareUpdateException(DeviceFirmwareStrings.FlashFailure_Canceled);
    }

    /// <summary>
    /// Signals the operation to end early by cancelling its token, unless it is already cancelled.
    /// </summary>
    public void AbortUpdate() {
        // When no source is present or it is already cancelled, this does nothing.
        var tokenSource = _cancellationTokenSource;

        // Cancel(false) runs the registered callbacks without stopping at the first exception.
        if (tokenSource is { IsCancellationRequested: false })
            _cancellationTokenSource!.Cancel(false);
    }

    private void ShowUpdateCancelledSnackbar() {
        _snackbarService.Show(DeviceFirmwareStrings.Update_CanceledTitle, DeviceFirmwareStrings.Update_CanceledMessage, ControlAppearance.Info, null, TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// The bound service is replaced, not merged, and the next flash targets this service's device.
    /// </summary>
    public void SetDeviceInteractionService(SimOsDeviceInteractionService deviceInteractionService) {
        _deviceInteractionService = new FlashTarget(deviceInteractionService.SerialNumber, deviceInteractionService.DeviceAdapter, deviceInteractionService.RequestEnterFirmwareUpdateModeAsync);
    }

    /// <summary>The bound device: its short serial, its adapter and how it is asked into DFU mode.</summary>
    private protected sealed record FlashTarget(string SerialNumber, IUsbDeviceAdapter DeviceAdapter, Func<Task> RequestEnterFirmwareUpdateModeAsync);

    private protected void SetFlashTarget(FlashTarget target) => _deviceInteractionService = target;

    /// <summary>
    /// Decides whether candidate update <paramref name="candidateVersion"/> (on
    /// <paramref name="candidateChannel"/>) is an update over the device's current version.
    /// <para>A candidate below <paramref name="minimumVersion"/> is never an update. When the release channel is
    /// preferred and requested while the device runs a non-stable build, any different version is offered; otherwise
    /// a newer version is required, and without the release preference an equal version on a lower channel also counts.</para>
    /// </summary>
    internal static bool CompareVersionForUpdate(
        Version currentVersion,
        ReleaseType currentChannel,
        Version candidateVersion,
        ReleaseType candidateChannel,
        ReleaseType requestedChannel,
        bool preferReleaseChannel,
        Version? minimumVersion = null) {
        // A firmware below the minimum must never be offered.
        if (minimumVersion is not null && candidateVersion < minimumVersion) {
            return false;
        }

        if (preferReleaseChannel) {
            if (requestedChannel == ReleaseType.Stable) {
                if (currentChannel is not ReleaseType.Stable) {
                    return candidateVersion != currentVersion;
                }
                return candidateVersion > currentVersion;
            }

            return candidateVersion > currentVersion;
        }

        if (candidateVersion > currentVersion) {
            return true;
        }

        // This tie-break applies only without the release preference. An equal version counts as
        // an update only on a numerically lower channel. For example, 1.2.3 on (ReleaseType)0
        // against 1.2.3 on (ReleaseType)2 gives true, and the reverse gives false.
        return candidateVersion == currentVersion
            && candidateChannel != currentChannel
            && candidateChannel < currentChannel;
    }

    /// <summary>
    /// The current and new versions and the update info are cleared, so a finished update is not
    /// offered again until the next check.
    /// </summary>
    private void Init() {
        IsUpdateAvailable = false;

        UpdateInfo = null;

        CurrentVersion = null;
        NewVersion = null;
    }

    /// <summary>
    /// CallerMemberName supplies the property name, so each setter raises its own change.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) {
        // Assigning an equal value raises nothing and returns false. IsUpdating relies on this
        // return value to decide whether to raise CanAbort.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The disposing path frees the token source and the check lock. The finalizer path frees
    /// nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (disposing) {
            _cancellationTokenSource?.Dispose();
            _checkLock.Dispose();
        }
    }

    /// <summary>
    /// Removes a partially downloaded or rejected firmware image, if present.
    /// </summary>
    private static void DeletePartialDownload(string path) {
        if (File.Exists(path)) {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Dispose(false) releases nothing, so this finalizer has no effect on resources.
    /// </summary>
    ~SimOsFirmwareUpdateManager() => Dispose(false);
}
