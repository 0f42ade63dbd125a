using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SimOs.Core.Diagnostics;
using SimOs.Models;
using SimOs.Models.Enums;
using ByteSizeSystem = SimOs.Models.Enums.ByteSizeSystem;
using ByteSizeMode = SimOs.Models.Enums.ByteSizeMode;
using Strings = SimOs.Resources.Strings.DeviceFirmwareStrings;
using System.Windows.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Expo;
using SimOs.Core.Installer;
using SimOs.Core.Logging;
using SimOs.Core.Network;
using SimOs.Services;
using SimOs.Resources.Strings;
using System.Threading;

namespace SimOs.Core;


public class AppUpdateManager(
    ILoggerAdapter<AppUpdateManager> logger,
    IServiceProvider serviceProvider
) : ObservableObject, IUpdateManager, IDisposable {
    private readonly ILoggerAdapter<AppUpdateManager> _logger = logger;

    /// <summary>
    /// Serializes concurrent update checks, so that a second call cannot observe a torn
    /// state mid-way and corrupt the published UpdateInfo.
    /// </summary>
    private readonly SemaphoreSlim _checkLock = new(1, 1);

    private ApplicationCore _applicationCore = null!;
    private readonly IServiceProvider _serviceProvider = serviceProvider;

    private CancellationTokenSource _cancellationTokenSource = new();

    public ApplicationCore ApplicationCore {
        get => _applicationCore;
        set => SetField(ref _applicationCore, value);
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// UI title shown in the application update dialog.
    /// </summary>
    public string DialogTitle => Strings.AppUpdate_DialogTitle;

    /// <summary>
    /// Indicates whether an update for the app is available.
    /// </summary>
    public bool IsUpdateAvailable {
        get;
        private set => SetField(ref field, value);
    } = false;

    /// <summary>
    /// Indicates whether an update process is currently running.
    /// </summary>
    public bool IsUpdating {
        get;
        private set => SetField(ref field, value);
    } = false;

    public bool CanAbort => true;
    public bool DisplayDfuHelp => false;

    public Dictionary<string, string>? UpdateInfo {
        get;
        private set => SetField(ref field, value);
    } = null;

    public Version? CurrentVersion {
        get;
        private set => SetField(ref field, value);
    } = null;

    public Version? NewVersion {
        get;
        private set => SetField(ref field, value);
    } = null;

    public string? CurrentReleaseType {
        get;
        private set => SetProperty(ref field, value);
    } = null;

    public string? NewReleaseType {
        get;
        private set => SetField(ref field, value);
    } = null;

    public bool LastCheckHadRelease { get; private set; }
    public bool LastCheckComplete { get; private set; }
    public bool LastCheckEligible { get; private set; }

    /// <summary>
    /// Checks if an update for the app is available.
    /// </summary>
    /// <returns>True if an update is available; otherwise, false.</returns>
    public Task<bool> HasUpdateAvailableAsync(
        string identifier = "0",
        ReleaseType releaseType = ReleaseType.Stable,
        UpdateCheckTrigger trigger = UpdateCheckTrigger.Automatic
    ) => HasUpdateAvailableAsync(identifier, releaseType, trigger, CancellationToken.None);

    public async Task<bool> HasUpdateAvailableAsync(
        string identifier,
        ReleaseType releaseType,
        UpdateCheckTrigger trigger,
        CancellationToken cancellationToken
    ) {
        // The wait sits outside the try, so the semaphore is released only after it was actually
        // acquired. A cancelled wait throws without taking the lock.
        await _checkLock.WaitAsync(cancellationToken);
        try {
            return await CheckVersionCoreAsync(identifier, releaseType, trigger, cancellationToken);
        } finally {
            _checkLock.Release();
        }
    }

    /// <summary>
    /// This returns a snapshot of the check. It is built while the lock is still held, so another
    /// check cannot overwrite the LastCheck flags or the versions before they are read.
    /// </summary>
    public async Task<UpdateVersionCheck> CheckVersionAsync(
        string identifier,
        ReleaseType releaseType,
        UpdateCheckTrigger trigger,
        CancellationToken cancellationToken
    ) {
        await _checkLock.WaitAsync(cancellationToken);
        try {
            bool hasUpdate = await CheckVersionCoreAsync(identifier, releaseType, trigger, cancellationToken);
            return new UpdateVersionCheck(
                LastCheckEligible,
                hasUpdate,
                LastCheckHadRelease,
                !LastCheckEligible || LastCheckComplete,
                LastCheckHadRelease ? CurrentVersion : null,
                LastCheckHadRelease ? CurrentReleaseType : null,
                hasUpdate ? NewVersion : null,
                hasUpdate ? NewReleaseType : null
            );
        } finally {
            _checkLock.Release();
        }
    }

    private async Task<bool> CheckVersionCoreAsync(
        string identifier,
        ReleaseType releaseType,
        UpdateCheckTrigger trigger,
        CancellationToken cancellationToken
    ) {
        cancellationToken.ThrowIfCancellationRequested();
        _logger.LogInformation("Checking for app update...");
        // These flags and the new version are reset before any early return, so a skipped or
        // failed check never reports the previous check's result.
        LastCheckHadRelease = false;
        LastCheckComplete = false;
        LastCheckEligible = false;
        NewVersion = null;
        NewReleaseType = string.Empty;
        // Builds that are configured not to check for app updates skip the check entirely.
        if (!ExpoBuild.AppUpdateCheckRuns(ExpoBuild.IsExpoBuild)) {
            _logger.LogInformation("Skipping app update check: this build does not check for app updates.");
            return false;
        }

        // A machine policy turns off the self-update per launch. Skip the check, since this
        // session couldn't apply an update either.
        if (SelfUpdatePolicy.IsSelfUpdateDisabled) {
            _logger.LogInformation("Skipping app update check: a machine policy turns off the self-update.");
            return false;
        }

        // Alpha builds never self-update.
        if (releaseType == ReleaseType.Alpha) return false;
        // Only checks that pass the build, policy and alpha gates above are marked eligible.
        // CheckVersionAsync depends on this to tell "not checked" apart from "no update".
        LastCheckEligible = true;

        // Get the version (and download link) with the highest number in the latest stable branch
        var ixtadorApiClient = _serviceProvider.GetRequiredService<IxtadorApiClient>();

        // Preferred release channel (if set)
        
        var config = _applicationCore.AppConfiguration;
        var preferReleaseChannel = config.AppPreferReleaseChannel;
        var preferredChannel = config.AppReleaseChannel;

        // Fallback for legacy config values
        if (preferredChannel == ReleaseType.Stable) {
            // A stored Stable channel always counts as a pinned preference. Stable users therefore
            // query only the stable channel, whatever the preference flag says.
            preferReleaseChannel = true;
            // leave it stable
        }

        var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
        // The revision packs channel and build as channel * 10000 + build. For example, revision
        // 10042 gives channel 1 and build 42, and revision 7 gives channel 0 and build 7.
        int currentChannel = current.Revision / 10000;
        int currentBuild = current.Revision % 10000;

        // Only the first three parts are compared as the version. The channel and build break ties
        // separately.
        var currentVersionLocal = new Version(current.Major, current.Minor, current.Build);
        var currentReleaseTypeLocal = ApplicationCore.GetBuildTypeString(currentChannel, currentBuild, true);

        // These properties raise change notifications for the UI. After a ConfigureAwait(false)
        // this method may be running on a pool thread, so they are set through the dispatcher.
        Application.Current.Dispatcher.Invoke(() => {
            CurrentVersion = currentVersionLocal;
            CurrentReleaseType = currentReleaseTypeLocal;
        });

        // Determine which update channel to check.
        // If the user selected release channel, only use that.
        // Otherwise, use the legacy dual-channel logic.
        List<ReleaseType> channelsToQuery =
            preferReleaseChannel
            ? new List<ReleaseType> { preferredChannel }
            : new List<ReleaseType>
            {
                ReleaseType.Stable,
                releaseType
            };

        Version? bestBase = null;
        ReleaseType? bestChannel = null;
        int bestBuild = -1;
        Dictionary<string, string>? bestInfo = null;
        bool queryFailed = false;
        // Channels are queried in order, and each one can only replace the current best under the
        // rules below. With equal base versions and no pinned channel, the more stable channel
        // wins.
        foreach (var ch in channelsToQuery) {
            Dictionary<string, string>? info;
            try {
                info = await ixtadorApiClient.GetLatestAppVersionAsync(((int)ch).ToString())
                    .WaitAsync(cancellationToken)
                    .ConfigureAwait(false);
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                throw;
            } catch (Exception ex) {
                queryFailed = true;
                _logger.LogError($"Failed to check for app update for release type {ch}: {ex.Message}");
                continue;
            }
            // A missing reply or a reply without a "Version" entry counts as a failed query. It
            // does not mean there is no release.
            if (info is null || !info.TryGetValue("Version", out var versionString)) {
                queryFailed = true;
                continue;
            }

            // A malformed version string throws here. It is not caught and ends the whole check.
            var v = new Version(versionString);
            var baseVersion = new Version(v.Major, v.Minor, v.Build);
            int channel = v.Revision / 10000;
            int build = v.Revision % 10000;

            bool better = false;

            if (bestBase is null || baseVersion > bestBase) {
                better = true;
            } else if (baseVersion == bestBase) {
                if (!preferReleaseChannel) {
                    // Auto: prefer the more stable channel
                    if (bestChannel is null || channel < (int)bestChannel.Value) {
                        better = true;
                    } else if (bestChannel is not null && channel == (int)bestChannel.Value && build > bestBuild) {
                        better = true;
                    }
                } else {
                    // Explicit user release channel
                    // Only accept builds that are actually from that channel
                    if (channel == (int)preferredChannel && build > bestBuild) {
                        better = true;
                    }
                }
            }

            if (better) {
                bestBase = baseVersion;
                bestChannel = (ReleaseType)channel;
                bestBuild = build;
                bestInfo = info;
            }
        }

        // Determine if update is newer
        bool update = false;

        cancellationToken.ThrowIfCancellationRequested();

        // A release was seen if any channel answered. The result is complete only if every queried
        // channel also answered without error.
        LastCheckHadRelease = bestBase is not null;
        LastCheckComplete = bestBase is not null && !queryFailed;

        if (bestBase is not null && bestChannel is not null) {
            if (preferReleaseChannel) {
                // Channel preference enabled
                // Only stable users may skip beyond stable.
                if (preferredChannel == ReleaseType.Stable) {
                    // A user pinned to Stable who runs a Beta or Alpha build is always offered the
                    // stable release, even one with a lower version, to move back onto Stable.
                    if (currentChannel != (int)ReleaseType.Stable) {
                        // Beta/Alpha must prefer moving to stable
                        update = true;
                    } else {
                        update = bestBase > CurrentVersion ||
                               (bestBase == CurrentVersion && bestBuild > currentBuild);
                    }
                } else {
                    // Beta/Alpha/Preview are hard-locked to selected channel.
                    update = bestChannel == preferredChannel &&
                        (bestBase > CurrentVersion ||
                         (bestBase == CurrentVersion && bestBuild > currentBuild));
                }
            } else {
                // Channel preference not enabled
                // A newer base version is always an update
                if (bestBase > CurrentVersion) {
                    update = true;
                }
                // Same base version, but different channel/build
                else if (bestBase == CurrentVersion) {
                    // Prefer more stable channels (Stable < Beta < Alpha)
                    if ((int)bestChannel.Value < currentChannel) {
                        update = true;
                    }
                    // Same channel, but newer build
                    else if ((int)bestChannel.Value == currentChannel && bestBuild > currentBuild) {
                        update = true;
                    }
                }
            }

            if (update) {
                var newVersionLocal = bestBase;
                var newReleaseTypeLocal = ApplicationCore.GetBuildTypeString((int)bestChannel.Value, bestBuild, true);
                var updateInfoLocal = bestInfo;
                // The token is checked again on the UI thread, so a check cancelled while the
                // dispatcher call was queued does not publish its target.
                Application.Current.Dispatcher.Invoke(() => {
                    if (!cancellationToken.IsCancellationRequested) {
                        NewVersion = newVersionLocal;
                        NewReleaseType = newReleaseTypeLocal;
                        UpdateInfo = updateInfoLocal;
                    }
                });
            }
        }

        _logger.LogInformation($"App update available: {update}");

        if (update) {
            _logger.LogInformation($"Update target: {NewVersion} [{NewReleaseType}]");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Availability is published last, after the target details, so anything that reacts to
        // IsUpdateAvailable already sees NewVersion and UpdateInfo.
        Application.Current.Dispatcher.Invoke(() => {
            if (!cancellationToken.IsCancellationRequested) {
                IsUpdateAvailable = update;
            }
        });

        return IsUpdateAvailable;
    }


    /// <summary>
    /// Sets the progress reporter for the update process.
    /// </summary>
    public void SetProgress(IProgress<ProgressReport> progress) => _progress = progress;

    IProgress<ProgressReport>? _progress = null;
    /// <summary>
    /// Offers an application update to the user and initiates the prompt.
    /// </summary>
    /// <param name="appDialogService">The dialog service used to display update prompts.</param>
    /// <param name="progress">A progress reporter for update progress.</param>
    /// <returns>True if the user initiated an update; otherwise, false.</returns>
    public async Task<bool> OfferUpdateAsync(IAppDialogService appDialogService, IProgress<ProgressReport> progress) {
        SetProgress(progress);

        // The prompt receives this manager so it can bind to the version and release type
        // properties.
        bool doUpdate = await appDialogService.ShowUpdatePromptAsync(this);

        if (doUpdate) {
            await StartUpdateAsync();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Starts the process of downloading and installing an app update.
    /// </summary>
    public async Task StartUpdateAsync() {
        // A machine policy can turn the self-update off, and nothing should begin
        // downloading and launching the installer in that case, whatever path got here.
        if (SelfUpdatePolicy.IsSelfUpdateDisabled) {
            _logger.LogWarning("Refusing to start an app update: a machine policy turns off the self-update.");
            return;
        }

        // Recreate the cancellation source if a previous attempt completed or was aborted, so the
        // user can retry without restarting the application.
        if (_cancellationTokenSource == null || _cancellationTokenSource.IsCancellationRequested) {
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = new CancellationTokenSource();
        }
        var cancellationToken = _cancellationTokenSource.Token;

        // Check if an update is available
        if (!IsUpdateAvailable || UpdateInfo == null) {
            _logger.LogError("Requested an update but update is not available or no update information found.");
            return;
        }

        IsUpdating = true;
        _logger.LogInformation("Preparing to download update...");

        _progress?.Report(new ProgressReport(0, 1, Strings.Update_Initializing, "", true, true));
        // Ensure the download directory exists
        var downloadRootDirectory = GetDownloadRootDirectory();
        Directory.CreateDirectory(downloadRootDirectory);

        // Delete previously downloaded installers
        DeleteDownloadedInstallers();

        // Resolve the download target inside the download folder. A corrupted or
        // compromised update feed could otherwise carry a traversal segment
        // into "File" and make File.Create / Process.Start touch
        // an arbitrary location outside the folder.
        string? downloadFilename = DownloadPath.TryResolve(downloadRootDirectory, UpdateInfo["File"], "update.exe");
        if (downloadFilename == null) {
            _logger.LogError("App update file name resolves outside the download folder; aborting update.");
            _progress?.Report(new ProgressReport(0, 0, Strings.Update_DownloadFailed, "", false, true));
            IsUpdating = false;
            return;
        }
        string downloadSourceLocation = UpdateInfo["Link"];
        // The update stops unless the release info carries a usable SHA256. An unverifiable
        // installer is never downloaded.
        var publishedChecksum = UpdateChecksumVerifier.ReadPublishedChecksum(UpdateInfo);
        if (publishedChecksum is null) {
            _logger.LogError("App release info carried no usable SHA256; aborting update.");
            _progress?.Report(new ProgressReport(0, 0, Strings.Update_DownloadFailed, Strings.Update_NoChecksumPublished, false, true));
            IsUpdating = false;
            return;
        }

        _progress?.Report(new ProgressReport(0, 1, Strings.Update_Downloading, "", false, true));
        var downloader = _serviceProvider.GetRequiredService<AsyncDownloader>();

        try {
            // FileMode.Create truncates any existing file. Because of the await using, the stream
            // is closed before the checksum is read below.
            await using FileStream downloadFileStream = new(downloadFilename, FileMode.Create);
            await downloader.DownloadFileAsync(
                url: downloadSourceLocation,
                downloadFileStream,
                progress: _progress,
                cancellationToken
            ).ConfigureAwait(false);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            DeletePartialDownload(downloadFilename);
            _progress?.Report(new ProgressReport(0, 0, Strings.AppUpdate_Aborted, "", false, true));
            IsUpdating = false;
            return;
        } catch (Exception ex) {
            _logger.LogError($"App update download failed: {ex.Message}");
            DeletePartialDownload(downloadFilename);
            _progress?.Report(new ProgressReport(0, 0, Strings.Update_DownloadFailed, "", false, true));
            IsUpdating = false;
            return;
        }

        // Verify the published checksum before the installer is handed to the system.
        if (!UpdateChecksumVerifier.VerifyDownload(_logger, "App update", downloadFilename, publishedChecksum)) {
            DeletePartialDownload(downloadFilename);
            _progress?.Report(new ProgressReport(0, 0, Strings.Update_DownloadFailed, Strings.Update_ChecksumMismatch, false, true));
            IsUpdating = false;
            return;
        }

        _progress?.Report(new ProgressReport(0, 1, Strings.AppUpdate_Preparing, string.Empty, true, true));

        // The arguments ask the installer to run silently without a cancel option or a reboot, and
        // to close running instances of the app itself.
        ProcessStartInfo startJoystickHideInfo = new(downloadFilename) {
            CreateNoWindow = true,
            UseShellExecute = false,
            Arguments = "/SP- /SILENT /NOCANCEL /NORESTART /CLOSEAPPLICATIONS"
        };

        _logger.LogDebug("Starting {0} with the following arguments: {1}", startJoystickHideInfo.FileName, startJoystickHideInfo.Arguments);
        Process startNewVersionProcess = new() {
            StartInfo = startJoystickHideInfo
        };
        startNewVersionProcess.Start();
        // The app is about to shut down into the installer, so the exit reason is recorded now.
        _serviceProvider.GetService<ExitReasonRecorder>()?.Record(ExitReason.AppUpdate);

        // Exit the current application
        Application.Current.Dispatcher.Invoke(() => {
            // Shutdown must run on the UI thread, and this point may be reached on a pool thread
            // after ConfigureAwait(false).
            Application.Current.Shutdown();
        });
        IsUpdating = false;
        Init();
    }

    /// <summary>
    /// Returns the App download folder
    /// </summary>
    protected virtual string GetDownloadRootDirectory() =>
        Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "Components", "App");

    /// <summary>
    /// Deletes all App installers in download directory
    /// </summary>
    public void DeleteDownloadedInstallers() {
        var downloadRootDirectory = this.GetDownloadRootDirectory();
        if (!Directory.Exists(downloadRootDirectory)) return;

        foreach (var file in Directory.EnumerateFiles(downloadRootDirectory)) {
            try {
                File.Delete(file);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                // A leftover installer cannot justify failing a full software update.
                _logger.LogWarning($"Could not delete downloaded installer '{file}': {e.Message}");
            }
        }
    }

    /// <summary>
    /// Aborts current file download
    /// </summary>
    public void AbortUpdate() {
        // Cancel is called only once. Calling AbortUpdate again, or when no download is running,
        // changes nothing.
        if (_cancellationTokenSource?.IsCancellationRequested == false) {
            _cancellationTokenSource.Cancel();
        }
    }

    /// <summary>
    /// Decides whether a candidate version from one update channel beats the best one
    /// found so far. Versions compare by base version first, and the channel/build only
    /// break ties between builds of the same base version.
    /// </summary>
    /// <remarks>
    /// Mirrors the qualification in <see cref="CheckVersionCoreAsync"/>.
    /// </remarks>
    internal static bool IsBetterCandidate(
        Version candidateBase, int candidateChannel, int candidateBuild,
        Version? bestBase, ReleaseType? bestChannel, int bestBuild,
        bool preferReleaseChannel, ReleaseType preferredChannel
    ) {
        // This follows the same rules as the selection loop. An equal build in the same channel is
        // never better, so querying a channel twice cannot change the result.
        if (bestBase is null || candidateBase > bestBase) return true;
        if (candidateBase == bestBase) {
            if (!preferReleaseChannel) {
                if (bestChannel is null || candidateChannel < (int)bestChannel.Value) return true;
                if (bestChannel is not null && candidateChannel == (int)bestChannel.Value && candidateBuild > bestBuild) return true;
            } else {
                if (candidateChannel == (int)preferredChannel && candidateBuild > bestBuild) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Decides whether the newest candidate found across the queried channels is an update
    /// over the running build, given the channel preference.
    /// </summary>
    /// <remarks>
    /// Kept separate from the candidate collection loop so the decision is checkable without I/O.
    /// </remarks>
    internal static bool ShouldUpdate(
        Version? bestBase, ReleaseType bestChannel, int bestBuild,
        Version? currentVersion, int currentChannel, int currentBuild,
        bool preferReleaseChannel, ReleaseType preferredChannel
    ) {
        if (preferReleaseChannel) {
            if (preferredChannel == ReleaseType.Stable) {
                // A Beta or Alpha build is always moved onto Stable. Within Stable itself
                // (currentChannel is also 0 when the running build is unknown), only a
                // strictly newer Stable version counts.
                if (currentChannel != (int)ReleaseType.Stable) return true;
                // Equal base and build gives false, so reinstalling the same stable build is never
                // offered.
                return bestBase > currentVersion || (bestBase == currentVersion && bestBuild > currentBuild);
            }
            // Pinned Beta or Alpha users are only moved within their own channel, never onto
            // another one.
            return bestChannel == preferredChannel && (bestBase > currentVersion || (bestBase == currentVersion && bestBuild > currentBuild));
        }
        if (bestBase > currentVersion) return true;
        if (bestBase == currentVersion) {
            if ((int)bestChannel < currentChannel) return true;
            if ((int)bestChannel == currentChannel && bestBuild > currentBuild) return true;
        }
        return false;
    }

    /// <summary>
    /// Splits a four-part version into its base version, build channel (the revision
    /// divided by 10000) and build number (the last four digits of the revision).
    /// </summary>
    internal static (Version baseVersion, int channel, int build) ParseVersion(Version fullVersion) {
        var baseVersion = new Version(fullVersion.Major, fullVersion.Minor, fullVersion.Build);
        int channel = fullVersion.Revision / 10000;
        int build = fullVersion.Revision % 10000;
        return (baseVersion, channel, build);
    }

    /// <summary>
    /// The update channels to query for a candidate version, in order. When the user has
    /// pinned a release channel it is the only one queried; otherwise the stable channel is
    /// queried first, followed by the current release type.
    /// </summary>
    internal static List<ReleaseType> GetChannelsToQuery(bool preferReleaseChannel, ReleaseType preferredChannel, ReleaseType currentReleaseType) {
        // Stable comes first so that, at equal base versions, it becomes the best candidate before
        // the other channel is looked at. If the current type is Stable, it is queried twice.
        return preferReleaseChannel
            ? [preferredChannel]
            : [ReleaseType.Stable, currentReleaseType];
    }


    /// <summary>
    /// Resets the state of the update manager.
    /// </summary>
    private void Init() {
        // CurrentVersion is cleared as well. The next check fills it in again from the running
        // assembly.
        IsUpdateAvailable = false;
        UpdateInfo = null;
        CurrentVersion = null;
        NewVersion = null;
    }

    private static void DeletePartialDownload(string path) {
        if (File.Exists(path)) File.Delete(path);
    }

    protected virtual void Dispose(bool disposing) {
        // A second Dispose does nothing, so the token source and semaphore are never disposed
        // twice.
        if (_disposed) return;
        if (disposing) {
            _cancellationTokenSource?.Dispose();
            _checkLock.Dispose();
        }

        _disposed = true;
    }

    /// <summary>
    /// Sets the backing field and raises a property change notification when the value differs.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null) {
        // Equal values raise no notification, which avoids needless UI refreshes on repeated
        // checks.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private bool _disposed;
}
