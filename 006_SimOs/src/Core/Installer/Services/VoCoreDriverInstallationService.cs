/*
 * Installs the VoCore display driver when no program named VOCORE is found. It downloads the
 * installer to a fixed file under the user's documents folder and has the helper process run it
 * with silent-install switches. The same installed-by-name check drives both IsNeededAsync and the
 * early exit in ExecuteAsync, which ForceExecution overrides. Each stage reports progress, and a
 * failed helper result is logged and then thrown.
 */
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Services;
using SimOs.Services.Helper;
using SimOs.Shared;

// VoCore display driver. The helper runs the downloaded installer with
// its silent install arguments.
namespace SimOs.Core.Installer.Services;

[ServiceRegistration(Lifetime.Singleton)]
public class VoCoreDriverInstallationService : InstallationStepServiceBase
{
    private readonly AsyncDownloader _downloader;
    private readonly HelperProcessClient _helperClient;
    /// <summary>
    /// The service is registered as a singleton, so this one path is shared by every run and each
    /// download overwrites the last file.
    /// </summary>
    private readonly string _downloadFilePath;

    /// <summary>
    /// This whole string is sent unchanged as the Args of the install command.
    /// </summary>
    internal const string SilentInstallArguments = "/SP- /VERYSILENT /RESTARTAPPLICATIONS /NOCANCEL /NORESTART";
    // The installer the download URL serves; the helper pins the same hash.
    private const string InstallerSha256 = "EE96920EFE9B54EC3DEDBEC544709722992C9134BF4FA2F18ECBAAEFCC2870D3";

    public VoCoreDriverInstallationService(
        ILoggerAdapter<VoCoreDriverInstallationService> logger,
        AsyncDownloader downloader,
        HelperProcessClient helperClient)
        : base(logger)
    {
        _downloader = downloader;
        _helperClient = helperClient;

        var folder = Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "Components", "Installer");
        // The folder is created in the constructor so that opening the FileStream later does not
        // fail on a missing directory; an existing folder is left as it is.
        Directory.CreateDirectory(folder);
        _downloadFilePath = Path.Combine(folder, "VOCOREScreenSetup.exe");
    }

    public override InstallerComponentFlags Flag => InstallerComponentFlags.VoCoreDrivers;

    public override bool RequiresAdmin => true;

    public override Task<bool> IsNeededAsync(
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(!ProgramHelper.IsInstalledByName("VOCORE"));
    }

    public override async Task ExecuteAsync(
        IProgress<ProgressReport> progress,
        CancellationToken cancellationToken)
    {
        Logger.LogInformation("Starting VoCORE driver installation");

        // ForceExecution skips this check, so the download and install run even when a VOCORE
        // program is already reported as installed.
        if (!ForceExecution && ProgramHelper.IsInstalledByName("VOCORE"))
        {
            Logger.LogInformation("VoCORE drivers are already installed. Skipping installation.");
            progress.Report(new ProgressReport(1, 1, "VoCORE Drivers", "Already installed", false, true));
            return;
        }

        progress.Report(new ProgressReport(0, 0, "VoCORE Drivers", "Initializing...", true, true));

        // Step 1: Download the driver installer package
        var downloadUrl = "https://downloads.vendor.example/components/VOCOREScreenSetup.exe";

        // Any leftover file, for example from a cancelled download, is deleted before the fresh
        // copy is written.
        if (File.Exists(_downloadFilePath))
        {
            File.Delete(_downloadFilePath);
        }

        // The stream is disposed at the end of this block, before the helper runs, so the
        // installer on disk is complete and no longer held open.
        await using (var downloadFileStream = new FileStream(_downloadFilePath, FileMode.Create))
        {
            Logger.LogInformation("Downloading VoCORE driver package to '" + _downloadFilePath + "'");
            await _downloader.DownloadFileAsync(downloadUrl, downloadFileStream, progress, cancellationToken);
        }

        // Step 2: Run the installer through the helper
        progress.Report(new ProgressReport(0, 0, "VoCORE Drivers", "Installing...", true, true));

        var installCommand = new RunInstallerCommand
        {
            ExePath = _downloadFilePath,
            ExpectedSha256 = InstallerSha256,
            Args = SilentInstallArguments,
        };

        // The helper receives the path, the expected SHA-256 and the silent arguments, and it
        // shares the caller's progress reporter and cancellation token.
        var result = await _helperClient.ExecuteAsync(installCommand, progress, cancellationToken);
        if (!result.Success)
        {
            Logger.LogError($"VoCORE driver installer failed: {result.Message} (code {result.ErrorCode})");
            // Logging first and then throwing stops the step before the completion report, so the
            // caller sees the message and error code.
            throw new InvalidOperationException($"VoCORE driver installer failed: {result.Message} (code {result.ErrorCode})");
        }

        progress.Report(new ProgressReport(1, 1, "VoCORE Drivers", "Installation complete", false, true));
        Logger.LogInformation("VoCORE driver installation completed");
    }
}
