/*
 * Installs or updates a companion plugin DLL in the host application's install directory, which is
 * read from the current user's registry. IsNeededAsync, GetPresence and GetPresenceAsync look for
 * a leftover superseded DLL first, then for the canonical DLL, and then compare its file version
 * with the "Version" entry of the release feed. ExecuteAsync runs InstallCompanionAsync, which
 * fetches release info, requires a published SHA256, downloads the package, verifies it, extracts
 * it and asks the process coordinator to close the host. It then writes the DLL directly or
 * through the elevated helper, moves the superseded DLL aside, and asks for a host restart in a
 * finally block. Failures other than user cancellation reach callers as
 * ComponentInstallationException. The protected virtual members wrap the registry, file system and
 * helper access.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SimOs.Models;
using SimOs.Models.Exceptions;
using SimOs.Resources.Strings;
using SimOs.Core.IO;
using SimOs.Core.Logging;
using SimOs.Core.Network;
using SimOs.Services;

namespace SimOs.Core.Installer.Services;

[ServiceRegistration]
public class AtsrPluginInstallationService : InstallationStepServiceBase, IUpdateTargetSource
{
    /// <summary>
    /// The file name the downloaded package must contain. It is also the name written into the host
    /// directory, through PluginDllName.
    /// </summary>
    internal const string CompanionPluginDllName = "IXTADOR.simOS.Companion.dll";
    /// <summary>
    /// The older plugin file name. Its presence sends detection down the update path, and
    /// installation moves it aside rather than overwriting it.
    /// </summary>
    internal const string SupersededPluginDllName = "IXTADOR.Companion.dll";

    private const string SimHubRegistryPath = @"SOFTWARE\SimHub";
    private const string SimHubInstallDirectoryValue = "InstallDirectory";
    /// <summary>
    /// Appended to the canonical DLL when a copy is made before overwriting, and to the superseded
    /// DLL when it is moved aside. Both operations overwrite an earlier backup, so only the latest
    /// backup survives.
    /// </summary>
    private const string BackupSuffix = ".ixtador-backup";
    /// <summary>
    /// Starts with a period so it can be appended straight to a status such as "Installed
    /// successfully", giving "Installed successfully. Remove IXTADOR.Companion.dll from SimHub
    /// manually."
    /// </summary>
    private const string SupersededRemovalCaveat =
        ". Remove IXTADOR.Companion.dll from SimHub manually.";

    private readonly IxtadorApiClient _ixtadorApiClient;
    private readonly AsyncDownloader _downloader;
    private readonly ISimHubProcessCoordinator _simHubProcessCoordinator;
    private readonly HelperProcessClient _helperClient;

    /// <summary>
    /// Empty until IsNeededAsync first completes. Each completed call replaces it with a
    /// single-entry list describing the last check.
    /// </summary>
    public IReadOnlyList<UpdateTarget> CheckedTargets { get; private set; } = Array.Empty<UpdateTarget>();

    public AtsrPluginInstallationService(
        ILoggerAdapter<AtsrPluginInstallationService> logger,
        IxtadorApiClient ixtadorApiClient,
        AsyncDownloader downloader,
        ISimHubProcessCoordinator simHubProcessCoordinator,
        HelperProcessClient helperClient)
        : base(logger)
    {
        _ixtadorApiClient = ixtadorApiClient;
        _downloader = downloader;
        _simHubProcessCoordinator = simHubProcessCoordinator;
        _helperClient = helperClient;
    }

    public override InstallerComponentFlags Flag => InstallerComponentFlags.AtsrPlugin;

    public override bool RequiresAdmin => true;

    // The DLL the release archive carries and SimHub loads.
    protected virtual string PluginDllName => CompanionPluginDllName;

    public override async Task<bool> IsNeededAsync(CancellationToken cancellationToken = default)
    {
        var simHubDirectory = GetSimHubInstallDirectory();
        // With no host directory there is nothing to install into, so the result is false even
        // though the status reads NotInstalled.
        if (string.IsNullOrEmpty(simHubDirectory))
        {
            CheckedTargets =
            [
                new UpdateTarget(
                    Flag,
                    "IXTADOR Companion",
                    UpdateTargetStatus.NotInstalled)
            ];
            return false;
        }

        // A leftover superseded plugin takes precedence over the version comparison:
        // it has to be removed even when the canonical plugin is current.
        if (File.Exists(Path.Combine(simHubDirectory, SupersededPluginDllName)))
        {
            CheckedTargets =
            [
                new UpdateTarget(Flag, "IXTADOR Companion", UpdateTargetStatus.Available)
            ];
            return true;
        }

        var pluginPath = Path.Combine(simHubDirectory, PluginDllName);
        // A host without the canonical DLL needs a fresh install. This is the only NotInstalled
        // case that returns true.
        if (!File.Exists(pluginPath))
        {
            CheckedTargets =
            [
                new UpdateTarget(
                    Flag,
                    "IXTADOR Companion",
                    UpdateTargetStatus.NotInstalled)
            ];
            return true;
        }

        var installedVersion = GetInstalledPluginVersion(pluginPath);
        var updateInfo = await FetchUpdateInfoAsync().ConfigureAwait(false);

        string? latestVersion = null;
        // The raw feed string is kept in latestVersion so AvailableVersion shows the version as
        // published rather than its normalized form. It is only shown when it parses.
        var latestKnown = updateInfo is not null
            && updateInfo.TryGetValue("Version", out latestVersion)
            && Version.TryParse(latestVersion, out _);

        // Requires a readable installed version as well as a parseable feed version. A DLL without
        // a file version resource therefore never counts as needing an update.
        var updateNeeded = installedVersion is not null
            && updateInfo is not null
            && updateInfo.TryGetValue("Version", out var latestVersionString)
            && Version.TryParse(latestVersionString, out var latestVersion2)
            && Normalize(installedVersion) < Normalize(latestVersion2);

        // Available wins. UpToDate needs both versions known. Any other mix, such as a missing
        // feed or an unreadable DLL version, is Unknown.
        var status = updateNeeded
            ? UpdateTargetStatus.Available
            : installedVersion is not null && latestKnown
                ? UpdateTargetStatus.UpToDate
                : UpdateTargetStatus.Unknown;

        CheckedTargets =
        [
            new UpdateTarget(
                Flag,
                "IXTADOR Companion",
                status,
                CurrentVersion: installedVersion?.ToString(),
                AvailableVersion: latestKnown ? latestVersion : null)
        ];

        return updateNeeded;
    }

    /// <summary>
    /// Uses the same precedence as IsNeededAsync but touches only the registry and the file system.
    /// It makes no network call and compares no versions.
    /// </summary>
    public AtsrPluginPresence GetPresence()
    {
        var simHubDirectory = GetSimHubInstallDirectory();
        if (string.IsNullOrEmpty(simHubDirectory))
        {
            return AtsrPluginPresence.SimHubNotInstalled;
        }

        if (File.Exists(Path.Combine(simHubDirectory, SupersededPluginDllName)))
        {
            return AtsrPluginPresence.SupersededPluginPresent;
        }

        if (!File.Exists(Path.Combine(simHubDirectory, PluginDllName)))
        {
            return AtsrPluginPresence.NotInstalled;
        }

        return AtsrPluginPresence.Installed;
    }

    // An installed plugin behind the published release is reported as Outdated.
    public async Task<AtsrPluginPresence> GetPresenceAsync()
    {
        var presence = GetPresence();
        if (presence != AtsrPluginPresence.Installed)
        {
            return presence;
        }

        // GetPresence does not hand back the directory, so the registry is read again. If the
        // value has become empty since then, the earlier Installed result is returned unchanged.
        var simHubDirectory = GetSimHubInstallDirectory();
        if (string.IsNullOrEmpty(simHubDirectory))
        {
            return presence;
        }

        var pluginPath = Path.Combine(simHubDirectory, PluginDllName);
        var updateInfo = await FetchUpdateInfoAsync().ConfigureAwait(false);

        // UpdateAvailable is reported only when both the feed version and the file version are
        // readable and the file version is lower. A failed feed query reports Installed.
        return IsInstalledPluginOutdated(pluginPath, updateInfo)
            ? AtsrPluginPresence.UpdateAvailable
            : AtsrPluginPresence.Installed;
    }

    public override async Task ExecuteAsync(IProgress<ProgressReport> progress,
        CancellationToken cancellationToken)
    {
        // The catch clauses are tried in order. An exception that already carries a step-specific
        // message passes through untouched. Any other exception is logged and wrapped with a
        // message chosen by DescribeFailure.
        try
        {
            await InstallCompanionAsync(progress, cancellationToken).ConfigureAwait(false);
        }
        catch (ComponentInstallationException)
        {
            throw;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The user cancelled part-way through: abort, do not report a failure.
            throw;
        }
        catch (Exception ex)
        {
            Logger.LogError("IXTADOR Companion installation failed: {0}", ex.Message);
            throw new ComponentInstallationException(DescribeFailure(ex), ex);
        }
    }

    /// <summary>
    /// Runs the whole install. It detects the host, decides whether work is needed, fetches release
    /// info, downloads and verifies the package, locates the DLL, closes the host, writes the DLL
    /// and retires the superseded copy. The host is closed only after everything that can fail
    /// without touching the installation has succeeded.
    /// </summary>
    private async Task InstallCompanionAsync(IProgress<ProgressReport> progress,
        CancellationToken cancellationToken)
    {
        Logger.LogInformation("Starting IXTADOR Companion installation");
        progress.Report(new ProgressReport(0, 0, "IXTADOR Companion", "Detecting SimHub...",
            IsIndeterminate: true, IsBackgroundTask: true));

        var simHubDirectory = GetSimHubInstallDirectory();
        // Unlike detection, this also checks that the directory exists. A stale registry value
        // ends the step quietly instead of failing the whole installation.
        if (string.IsNullOrEmpty(simHubDirectory) || !Directory.Exists(simHubDirectory))
        {
            Logger.LogWarning("SimHub is not installed; skipping plugin installation.");
            progress.Report(new ProgressReport(1, 1, "IXTADOR Companion", "SimHub not found",
                IsIndeterminate: false, IsBackgroundTask: true));
            return;
        }

        var targetPath = Path.Combine(simHubDirectory, PluginDllName);

        // A forced run installs unconditionally and does not care what is installed.
        // A leftover superseded plugin skips the version check and is handled below.
        Dictionary<string, string>? sharedUpdateInfo = null;
        // Separates "fetched and got null" from "not fetched yet". A feed failure during the
        // version check is then not retried below, and the null fails the release-info check.
        var updateInfoFetched = false;
        // ForceExecution, or a missing canonical DLL, skips this block and goes straight to
        // downloading.
        if (!ForceExecution && File.Exists(targetPath))
        {
            var supersededPluginPresent =
                File.Exists(Path.Combine(simHubDirectory, SupersededPluginDllName));

            if (!supersededPluginPresent)
            {
                progress.Report(new ProgressReport(0, 0, "IXTADOR Companion",
                    "Checking the installed version...",
                    IsIndeterminate: true, IsBackgroundTask: true));

                sharedUpdateInfo = await FetchUpdateInfoAsync().ConfigureAwait(false);
                updateInfoFetched = true;
            }

            // If the feed could not be read, IsInstalledPluginOutdated returns false. An existing
            // install is then reported as already installed rather than failing.
            if (supersededPluginPresent || !IsInstalledPluginOutdated(targetPath, sharedUpdateInfo))
            {
                // An existing canonical plugin with a leftover superseded one is not a
                // no-op: the superseded copy still has to be moved away, and SimHub must
                // be closed for that while it holds the file.
                var existingInstallationRemovalCaveat = string.Empty;
                if (supersededPluginPresent)
                {
                    // A false result means the user left the host running. Nothing is moved, and
                    // the status tells the user to remove the old file by hand.
                    if (!await _simHubProcessCoordinator.RequestCloseAsync().ConfigureAwait(false))
                    {
                        Logger.LogInformation("SimHub was left running; the superseded plugin removal is deferred.");
                        progress.Report(new ProgressReport(1, 1, "IXTADOR Companion",
                            "Already installed. Remove IXTADOR.Companion.dll from SimHub manually.",
                            IsIndeterminate: false, IsBackgroundTask: true));
                        return;
                    }

                    try
                    {
                        existingInstallationRemovalCaveat = await RemoveSupersededPluginAsync(
                            simHubDirectory,
                            cancellationToken).ConfigureAwait(false);
                    }
                    finally
                    {
                        // Runs even if the removal throws, including on cancellation, so a host
                        // closed above is always asked to restart.
                        await _simHubProcessCoordinator.TryRestartAsync().ConfigureAwait(false);
                    }
                }

                Logger.LogInformation("IXTADOR Companion already installed at {Path}.", targetPath);
                progress.Report(new ProgressReport(1, 1, "IXTADOR Companion",
                    $"Already installed{existingInstallationRemovalCaveat}",
                    IsIndeterminate: false, IsBackgroundTask: true));
                return;
            }

            // Falls through to the full download path, which overwrites the outdated DLL.
            Logger.LogInformation(
                "The IXTADOR Companion at {Path} is behind the published release.",
                targetPath);
        }

        progress.Report(new ProgressReport(0, 0, "IXTADOR Companion", "Fetching latest release...",
            IsIndeterminate: true, IsBackgroundTask: true));

        var updateInfo = updateInfoFetched
            ? sharedUpdateInfo
            : await FetchUpdateInfoAsync().ConfigureAwait(false);

        // Both "Link" and "File" must be present and non-blank. A missing entry or a null feed
        // ends the step with the release-info error before anything is downloaded.
        if (updateInfo is null
            || !updateInfo.TryGetValue("Link", out var downloadUrl)
            || !updateInfo.TryGetValue("File", out var updateFile)
            || string.IsNullOrWhiteSpace(downloadUrl)
            || string.IsNullOrWhiteSpace(updateFile))
        {
            Logger.LogError("Could not fetch IXTADOR Companion release info.");
            progress.Report(new ProgressReport(1, 1, "IXTADOR Companion", "Failed to fetch release info",
                IsIndeterminate: false, IsBackgroundTask: true));
            throw new ComponentInstallationException(InstallerStrings.Step_AtsrPlugin_ReleaseInfoError);
        }

        // A release that publishes no SHA256 cannot be verified, and an unverifiable
        // download must not be installed as if it were authentic.
        var publishedChecksum = UpdateChecksumVerifier.ReadPublishedChecksum(updateInfo);
        if (publishedChecksum is null)
        {
            Logger.LogError("IXTADOR Companion release info carried no usable SHA256; the download cannot be verified.");
            progress.Report(new ProgressReport(1, 1, "IXTADOR Companion", "Release info has no checksum",
                IsIndeterminate: false, IsBackgroundTask: true));
            throw new ComponentInstallationException(InstallerStrings.Step_AtsrPlugin_ReleaseInfoError);
        }

        var downloadRoot = GetDownloadRootDirectory();
        Directory.CreateDirectory(downloadRoot);
        // A null result means the feed's file name would land outside downloadRoot. The extension
        // of the resolved path later decides whether ResolvePluginDll extracts it or uses it
        // directly.
        var downloadFilePath = DownloadPath.TryResolve(downloadRoot, updateFile, "IXTADORCompanion.zip");
        if (downloadFilePath is null)
        {
            Logger.LogError("IXTADOR Companion file name resolves outside the download folder.");
            progress.Report(new ProgressReport(1, 1, "IXTADOR Companion", "Failed to fetch release info",
                IsIndeterminate: false, IsBackgroundTask: true));
            throw new ComponentInstallationException(InstallerStrings.Step_AtsrPlugin_ReleaseInfoError);
        }

        progress.Report(new ProgressReport(0, 0, "IXTADOR Companion", "Downloading...",
            IsIndeterminate: true, IsBackgroundTask: true));

        try
        {
            if (File.Exists(downloadFilePath))
            {
                File.Delete(downloadFilePath);
            }

            // The await using scope ends with the try block, so the file is closed before
            // VerifyDownload reads it. Download exceptions are rethrown here and mapped to a
            // message by ExecuteAsync.
            await using var downloadStream = new FileStream(downloadFilePath, FileMode.Create);
            await _downloader.DownloadFileAsync(downloadUrl, downloadStream, progress,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError("Failed to download IXTADOR Companion: {0}", ex.Message);
            progress.Report(new ProgressReport(1, 1, "IXTADOR Companion", "Download failed",
                IsIndeterminate: false, IsBackgroundTask: true));
            throw;
        }

        progress.Report(new ProgressReport(0, 0, "IXTADOR Companion", "Verifying download...",
            IsIndeterminate: true, IsBackgroundTask: true));

        // A mismatch means the download is not the file the release published, so it is
        // discarded and never extracted or loaded.
        if (!UpdateChecksumVerifier.VerifyDownload(
                Logger, "IXTADOR Companion", downloadFilePath, publishedChecksum))
        {
            // The rejected file is deleted before the exception is thrown, so a later run cannot
            // pick up the mismatched download.
            DiscardDownload(downloadFilePath);
            progress.Report(new ProgressReport(1, 1, "IXTADOR Companion",
                "Checksum mismatch. Download rejected.",
                IsIndeterminate: false, IsBackgroundTask: true));
            throw new ComponentInstallationException(
                InstallerStrings.Step_AtsrPlugin_ChecksumMismatchError);
        }

        // Exceptions from extraction are not caught here. They propagate to ExecuteAsync and are
        // wrapped there.
        var sourceDll = ResolvePluginDll(downloadFilePath);
        if (sourceDll is null)
        {
            Logger.LogError("Downloaded IXTADOR Companion package did not contain {DllName}.", PluginDllName);
            progress.Report(new ProgressReport(1, 1, "IXTADOR Companion", "Plugin file missing",
                IsIndeterminate: false, IsBackgroundTask: true));
            throw new ComponentInstallationException(InstallerStrings.Step_AtsrPlugin_PackageContentError);
        }

        // SimHub must be closed before the DLL is copied in: a running SimHub keeps
        // the plugin assembly loaded, so the write would fail. If the user declines,
        // nothing has been written, so the existing installation stays untouched.
        if (!await _simHubProcessCoordinator.RequestCloseAsync().ConfigureAwait(false))
        {
            Logger.LogInformation("SimHub was left running; plugin installation aborted by the user.");
            progress.Report(new ProgressReport(1, 1, "IXTADOR Companion",
                InstallerStrings.TaskDialog_SimHubSkippedStatus,
                IsIndeterminate: false, IsBackgroundTask: true));
            return;
        }

        progress.Report(new ProgressReport(0, 0, "IXTADOR Companion", "Installing...",
            IsIndeterminate: true, IsBackgroundTask: true));

        var removalCaveat = string.Empty;
        // Stays false when InstallPluginDllAsync has already reported its own failure. The step
        // then returns without a success report and without throwing.
        var installed = false;
        try
        {
            installed = await InstallPluginDllAsync(
                sourceDll,
                targetPath,
                progress,
                cancellationToken).ConfigureAwait(false);

            if (installed)
            {
                // Retire the superseded plugin once the new one is in place, while
                // SimHub is still closed.
                removalCaveat = await RemoveSupersededPluginAsync(
                    simHubDirectory,
                    cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // The restart is requested whether the write succeeded, failed or threw. This pairs
            // with the successful RequestCloseAsync above.
            await _simHubProcessCoordinator.TryRestartAsync().ConfigureAwait(false);
        }

        if (!installed)
        {
            return;
        }

        progress.Report(new ProgressReport(1, 1, "IXTADOR Companion", $"Installed successfully{removalCaveat}",
            IsIndeterminate: false, IsBackgroundTask: true));
        Logger.LogInformation("SimHub plugin installation completed");
    }

    private static string DescribeFailure(Exception exception)
    {
        // Maps an exception to a message by type. For example, an HttpRequestException gives the
        // unreachable message, a FileNotFoundException (an IOException) gives the file-access
        // message, and a TaskCanceledException (an OperationCanceledException) gives the timed-out
        // message.
        return exception switch
        {
            OperationCanceledException or TimeoutException =>
                InstallerStrings.Step_AtsrPlugin_TimedOutError,
            HttpRequestException or SocketException =>
                InstallerStrings.Step_AtsrPlugin_UnreachableError,
            IOException or UnauthorizedAccessException =>
                InstallerStrings.Step_AtsrPlugin_FileAccessError,
            _ => InstallerStrings.Step_AtsrPlugin_UnexpectedError
        };
    }

    // Moves the superseded plugin aside with a backup suffix. A directory the process
    // cannot write to is handled by the elevated helper. Returns a caveat to append to
    // the status text when the plugin could not be removed, otherwise an empty string.
    internal async Task<string> RemoveSupersededPluginAsync(
        string simHubDirectory,
        CancellationToken cancellationToken)
    {
        // Without a superseded file there is nothing to do, and no caveat is returned.
        var supersededPath = Path.Combine(simHubDirectory, SupersededPluginDllName);
        if (!File.Exists(supersededPath))
        {
            return string.Empty;
        }

        // The probe decides the route. A directory that is writable is handled with a direct move,
        // and an unwritable one is handled through the elevated helper.
        if (!IsDirectoryWritable(simHubDirectory))
        {
            // Quarantine, not deletion: the backup is what lets the user restore it if the
            // removal was wrong.
            try
            {
                if (await QuarantinePluginViaHelperAsync(
                        supersededPath,
                        cancellationToken).ConfigureAwait(false))
                {
                    Logger.LogInformation(
                        "Moved the superseded plugin at {Path} to {BackupPath} via the elevated helper.",
                        supersededPath, supersededPath + BackupSuffix);
                    return string.Empty;
                }

                Logger.LogWarning(
                    "The elevated helper could not quarantine {Path}.", supersededPath);
                return SupersededRemovalCaveat;
            }
            catch (HelperElevationDeclinedException)
            {
                Logger.LogInformation(
                    "Elevation was declined; the superseded plugin was left in place.");
                return SupersededRemovalCaveat;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the only failure that escapes. Every other outcome is turned
                // into the caveat string, so the removal never fails the installation.
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(
                    "Could not quarantine the superseded plugin through the helper: {Message}",
                    ex.Message);
                return SupersededRemovalCaveat;
            }
        }

        try
        {
            // overwrite: true replaces a backup left by an earlier run instead of throwing.
            File.Move(supersededPath, supersededPath + BackupSuffix, overwrite: true);
            Logger.LogInformation(
                "Removed the superseded plugin at {Path}. A backup is at {BackupPath}.",
                supersededPath,
                supersededPath + BackupSuffix);
            return string.Empty;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(
                "Could not remove the superseded plugin at {Path}: {Message}",
                supersededPath,
                ex.Message);
            return SupersededRemovalCaveat;
        }
    }

    // Returns false when the plugin could not be written; the failure has then been
    // reported through the progress. Cancellation is rethrown.
    internal async Task<bool> InstallPluginDllAsync(
        string sourceDll,
        string targetPath,
        IProgress<ProgressReport> progress,
        CancellationToken cancellationToken)
    {
        var targetDirectory = Path.GetDirectoryName(targetPath);

        // An empty directory name, or a failed write probe, skips the direct attempt entirely.
        if (!string.IsNullOrEmpty(targetDirectory) && IsDirectoryWritable(targetDirectory))
        {
            try
            {
                // Read the package into memory once, so the backup below cannot race the
                // copy out of the extraction directory.
                var content = await File.ReadAllBytesAsync(sourceDll, cancellationToken).ConfigureAwait(false);

                // The current DLL is copied, not moved, so the target stays in place until the
                // atomic write replaces it.
                if (File.Exists(targetPath))
                {
                    File.Copy(targetPath, targetPath + BackupSuffix, overwrite: true);
                }

                // An in-place write would hand SimHub a torn DLL if this process died part-way.
                SafeFile.WriteAllBytesAtomic(targetPath, content);

                Logger.LogInformation("IXTADOR Companion installed to {Path}.", targetPath);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                Logger.LogInformation(
                    "Direct IXTADOR Companion write was denied; routing through the elevated helper.");
            }
            catch (IOException ex)
            {
                Logger.LogError("Failed to install IXTADOR Companion: {0}", ex.Message);
                progress.Report(new ProgressReport(1, 1, "IXTADOR Companion", "Installation failed",
                    IsIndeterminate: false, IsBackgroundTask: true));
                return false;
            }
        }

        // Reached after a failed probe or a denied direct write. The helper copies from sourceDll,
        // so the extracted file must still exist here.
        progress.Report(new ProgressReport(0, 0, "IXTADOR Companion",
            "Requesting elevated permissions...",
            IsIndeterminate: true, IsBackgroundTask: true));

        try
        {
            if (await CopyPluginViaHelperAsync(sourceDll, targetPath, progress, cancellationToken)
                    .ConfigureAwait(false))
            {
                Logger.LogInformation(
                    "IXTADOR Companion installed to {Path} via the elevated helper.", targetPath);
                return true;
            }

            Logger.LogWarning(
                "The elevated helper could not install IXTADOR Companion to {Path}.", targetPath);
            progress.Report(new ProgressReport(1, 1, "IXTADOR Companion", "Needs elevated permissions",
                IsIndeterminate: false, IsBackgroundTask: true));
            return false;
        }
        catch (HelperElevationDeclinedException)
        {
            Logger.LogInformation("Elevation was declined; IXTADOR Companion installation aborted.");
            progress.Report(new ProgressReport(1, 1, "IXTADOR Companion", "Cancelled. Elevation declined.",
                IsIndeterminate: false, IsBackgroundTask: true));
            return false;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.LogError("Failed to install IXTADOR Companion via the helper: {0}", ex.Message);
            progress.Report(new ProgressReport(1, 1, "IXTADOR Companion", "Installation failed",
                IsIndeterminate: false, IsBackgroundTask: true));
            return false;
        }
    }

    // Seam kept as a virtual method so the elevated install path stays testable without
    // spawning the real helper process.
    protected virtual async Task<bool> CopyPluginViaHelperAsync(
        string sourceDll,
        string targetPath,
        IProgress<ProgressReport> progress,
        CancellationToken cancellationToken)
    {
        // Progress is forwarded so the helper can report while it works. Only reply.Success is
        // used, and any error text in the reply is ignored.
        var reply =
            await _helperClient.ExecuteAsync(new CopyFileCommand(sourceDll, targetPath), progress, cancellationToken)
                .ConfigureAwait(false);
        return reply.Success;
    }

    // Moves the superseded plugin aside through the elevated helper.
    protected virtual async Task<bool> QuarantinePluginViaHelperAsync(
        string targetPath,
        CancellationToken cancellationToken)
    {
        // Unlike the copy command, no progress is passed. Callers only log the outcome.
        var reply = await _helperClient
            .ExecuteAsync(new QuarantineFileCommand(targetPath),
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return reply.Success;
    }

    // Probes by attempting a create rather than asking the security API, which is more
    // reliable for protected directories such as Program Files. A random probe name keeps
    // it clear of SimHub's own files, and DeleteOnClose removes it afterwards.
    protected virtual bool IsDirectoryWritable(string directory)
    {
        // A missing directory counts as unwritable, which sends callers to the helper.
        if (!Directory.Exists(directory))
        {
            return false;
        }

        // The name is "." followed by 32 hex digits and ".ixtador-probe". CreateNew throws if the
        // name already exists, which would also be read as unwritable.
        var probePath = Path.Combine(
            directory,
            "." + Guid.NewGuid().ToString("N") + ".ixtador-probe");

        try
        {
            using var stream = new FileStream(
                probePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1,
                FileOptions.DeleteOnClose);

            // The stream is disposed when the method returns, and DeleteOnClose then removes the
            // probe, so a successful check leaves no file behind.
            return true;
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or IOException or SecurityException)
        {
            return false;
        }
    }

    protected virtual string? GetSimHubInstallDirectory()
    {
        // The value is read from the current-user hive. A missing key or a value that is not a
        // string gives null, which every caller treats as "host not installed".
        return RegistryHelper.GetValue(RegistryHive.CurrentUser, SimHubRegistryPath, SimHubInstallDirectoryValue) as string;
    }

    protected virtual string GetDownloadRootDirectory()
    {
        return Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "Components", "Plugin");
    }

    /// <summary>
    /// Best-effort deletion. A failure is only logged, so the checksum exception is still thrown
    /// afterwards.
    /// </summary>
    private void DiscardDownload(string downloadFilePath)
    {
        try
        {
            File.Delete(downloadFilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.LogWarning(
                "Could not delete the rejected download at {Path}: {Message}",
                downloadFilePath,
                ex.Message);
        }
    }

    /// <summary>
    /// The four numeric file-version parts are used, not the FileVersion text. An empty FileVersion
    /// text, a missing file or an unreadable file gives null.
    /// </summary>
    protected virtual Version? GetInstalledPluginVersion(string pluginPath)
    {
        try
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(pluginPath);
            if (string.IsNullOrWhiteSpace(versionInfo.FileVersion))
            {
                return null;
            }

            return new Version(
                versionInfo.FileMajorPart,
                versionInfo.FileMinorPart,
                versionInfo.FileBuildPart,
                versionInfo.FilePrivatePart);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Logger.LogWarning("Could not read the version of {Path}: {Message}", pluginPath, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Any missing piece, such as a null feed, no "Version" entry, an unparseable version or an
    /// unreadable DLL, gives false. Unknown versions are therefore never treated as outdated.
    /// </summary>
    private bool IsInstalledPluginOutdated(string pluginPath, Dictionary<string, string>? updateInfo)
    {
        if (updateInfo is null
            || !updateInfo.TryGetValue("Version", out var latestVersionString)
            || !Version.TryParse(latestVersionString, out var latestVersion))
        {
            return false;
        }

        var installedVersion = GetInstalledPluginVersion(pluginPath);
        if (installedVersion is null)
        {
            return false;
        }

        return Normalize(installedVersion) < Normalize(latestVersion);
    }

    /// <summary>
    /// Version.TryParse("1.3") leaves Build and Revision at -1, which compares lower than 1.3.0.0.
    /// Clamping them to 0 makes a feed "1.3" equal to an installed 1.3.0.0.
    /// </summary>
    private static Version Normalize(Version version)
    {
        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
    }

    /// <summary>
    /// Any failure is logged and turned into null. Callers read null as "latest version unknown"
    /// during detection and as a release-info error during installation.
    /// </summary>
    private async Task<Dictionary<string, string>?> FetchUpdateInfoAsync()
    {
        try
        {
            return await _ixtadorApiClient.GetLatestSimOsPluginVersionAsync(string.Empty).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError("Failed to query the IXTADOR Companion version: {0}", ex.Message);
            return null;
        }
    }

    // The companion ships as a zip whose DLL may sit in a version subdirectory, so an
    // archive is unpacked and the DLL located by name; a bare DLL is used directly.
    private string? ResolvePluginDll(string downloadFilePath)
    {
        if (downloadFilePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            return downloadFilePath;
        }

        if (!downloadFilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // For example, a download named Companion.zip is extracted into a Companion folder inside
        // the download root.
        var extractionDirectory = Path.Combine(
            GetDownloadRootDirectory(),
            Path.GetFileNameWithoutExtension(downloadFilePath));

        if (Directory.Exists(extractionDirectory))
        {
            // Earlier extraction output is removed first, because ExtractToDirectory throws when a
            // file it would write already exists.
            Directory.Delete(extractionDirectory, recursive: true);
        }

        ZipFile.ExtractToDirectory(downloadFilePath, extractionDirectory);

        // The search covers all subdirectories. If several copies match, the first one the
        // enumeration returns is used.
        return Directory
            .GetFiles(extractionDirectory, PluginDllName, SearchOption.AllDirectories)
            .FirstOrDefault();
    }
}
