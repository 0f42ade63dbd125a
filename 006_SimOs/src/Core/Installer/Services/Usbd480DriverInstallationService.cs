/*
 * Installs the USBD480 display driver when no program named USBD480 is found. It downloads the
 * installer to a fixed file under the user's documents folder and asks the helper process to run
 * it silently. IsNeededAsync and ExecuteAsync use the same installed-by-name check. Progress is
 * reported at each stage, and a failed helper result is logged and rethrown as an exception.
 */
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Services;
using SimOs.Services.Helper;
using SimOs.Shared;

// USBD480 dashboard display driver. The helper runs the downloaded
// installer with its silent install arguments.
namespace SimOs.Core.Installer.Services;

[ServiceRegistration(Lifetime.Singleton)]
public class Usbd480DriverInstallationService : InstallationStepServiceBase
{
    private readonly AsyncDownloader _downloader;
    private readonly HelperProcessClient _helperClient;
    /// <summary>
    /// The path is fixed for each instance, and the service is a singleton, so every run reuses the
    /// same file and each download replaces the previous one.
    /// </summary>
    private readonly string _downloadFilePath;

    internal const string SilentInstallArguments = "/S";
    // The installer the download URL serves; the helper pins the same hash.
    private const string InstallerSha256 = "D36D9FEC31234EAD865E6BD1CBB2A77AC77E377C63994692D4FC952270E0E2F3";

    public Usbd480DriverInstallationService(
        ILoggerAdapter<Usbd480DriverInstallationService> logger,
        AsyncDownloader downloader,
        HelperProcessClient helperClient)
        : base(logger)
    {
        _downloader = downloader;
        _helperClient = helperClient;

        var folder = Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "Components", "Installer");
        // The folder is created up front so the FileStream in ExecuteAsync can open the path;
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(folder);
        _downloadFilePath = Path.Combine(folder, "USBD480ScreenSetup.exe");
    }

    public override InstallerComponentFlags Flag => InstallerComponentFlags.Usbd480Drivers;

    public override bool RequiresAdmin => true;

    public override Task<bool> IsNeededAsync(
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(!ProgramHelper.IsInstalledByName("USBD480"));
    }

    public override async Task ExecuteAsync(
        IProgress<ProgressReport> progress,
        CancellationToken cancellationToken)
    {
        Logger.LogInformation("Starting USBD480 driver installation");

        // When ForceExecution is set, the installed check is bypassed, so the installer is
        // downloaded and run even if USBD480 is present.
        if (!ForceExecution && ProgramHelper.IsInstalledByName("USBD480"))
        {
            Logger.LogInformation("USBD480 drivers are already installed. Skipping installation.");
            progress.Report(new ProgressReport(1, 1, "USBD480 Drivers", "Already installed", false, true));
            return;
        }

        progress.Report(new ProgressReport(0, 0, "USBD480 Drivers", "Initializing...", true, true));

        // Step 1: Download the driver installer package
        var downloadUrl = "https://downloads.vendor.example/components/USBD480_installer_win10.exe";

        // A partial file left by an earlier cancelled or failed download is removed here before
        // the new one is written.
        if (File.Exists(_downloadFilePath))
        {
            File.Delete(_downloadFilePath);
        }

        // The await using block closes the stream before the helper is asked to run the file, so
        // the installer is fully written and released first.
        await using (var downloadFileStream = new FileStream(_downloadFilePath, FileMode.Create))
        {
            Logger.LogInformation("Downloading USBD480 driver package to '" + _downloadFilePath + "'");
            await _downloader.DownloadFileAsync(downloadUrl, downloadFileStream, progress, cancellationToken);
        }

        // Step 2: Run the installer through the helper
        progress.Report(new ProgressReport(0, 0, "USBD480 Drivers", "Installing...", true, true));

        var installCommand = new RunInstallerCommand
        {
            ExePath = _downloadFilePath,
            ExpectedSha256 = InstallerSha256,
            Args = SilentInstallArguments,
        };

        // The command carries the path, the expected SHA-256 and the arguments, and the same
        // progress reporter and cancellation token are passed on to the helper.
        var result = await _helperClient.ExecuteAsync(installCommand, progress, cancellationToken);
        if (!result.Success)
        {
            Logger.LogError($"USBD480 driver installer failed: {result.Message} (code {result.ErrorCode})");
            // Throwing after logging surfaces the failure to the caller, and the final
            // "Installation complete" report is never sent.
            throw new InvalidOperationException($"USBD480 driver installer failed: {result.Message} (code {result.ErrorCode})");
        }

        progress.Report(new ProgressReport(1, 1, "USBD480 Drivers", "Installation complete", false, true));
        Logger.LogInformation("USBD480 driver installation completed");
    }
}
