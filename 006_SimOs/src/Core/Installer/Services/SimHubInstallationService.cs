/*
 * Installs or updates the app from its latest GitHub release: it reads the release JSON, downloads
 * the first `.zip` asset, extracts it and runs the first `.exe` inside it through the helper
 * process with silent arguments. `IsNeededAsync` looks only at a per-user registry value. It
 * publishes a single `UpdateTarget` in `CheckedTargets` and reports work as needed only when that
 * value is absent. `ExecuteAsync` reports every stage through `progress`. A failed fetch, asset
 * lookup, path resolution or extraction ends in an early return without an exception. A failed
 * installer run throws.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;
using SimOs.Core.Logging;
using SimOs.Core.Network.Rest;
using SimOs.Models;
using SimOs.Services;

namespace SimOs.Core.Installer.Services;

[ServiceRegistration(Lifetime.Transient)]
public class SimHubInstallationService : InstallationStepServiceBase, IUpdateTargetSource
{
    /// <summary>
    /// Relative path handed to `RestClient.Create` against the API base URI built in
    /// `ExecuteAsync`. The JSON it returns must carry `assets` and `tag_name`.
    /// </summary>
    private const string SimHubRepoReleasesApi = "/repos/SHWotever/SimHub/releases/latest";

    /// <summary>
    /// Passed unchanged as `Args` of the `RunInstallerCommand`. The `TASKS` value is quoted so that
    /// its comma list stays one argument.
    /// </summary>
    internal const string SilentInstallArguments =
        "/SP- /VERYSILENT /RESTARTAPPLICATIONS /NOCANCEL /NORESTART /TASKS=\"firewall,redist,desktopicon\"";

    private readonly AsyncDownloader _downloader;
    private readonly SimOs.Services.HelperProcessClient _helperClient;
    private readonly HttpClient _httpClient;
    private readonly string _downloadRootDirectory;

    /// <summary>
    /// Empty until `IsNeededAsync` runs. Each call replaces the list rather than changing it.
    /// </summary>
    public IReadOnlyList<UpdateTarget> CheckedTargets { get; private set; } = [];

    public SimHubInstallationService(
        ILoggerAdapter<SimHubInstallationService> logger,
        AsyncDownloader downloader,
        SimOs.Services.HelperProcessClient helperClient,
        HttpClient httpClient) : base(logger)
    {
        _downloader = downloader;
        _helperClient = helperClient;
        _httpClient = httpClient;
        // `CreateDirectory` does nothing when the folder exists, so building this transient
        // service repeatedly is harmless. It also means later file and folder creation under the
        // root never lacks a parent.
        _downloadRootDirectory = Path.Combine(SimOs.Core.UserDocuments.Folder, "IXTADOR simOS", "Components", "Installer");
        Directory.CreateDirectory(_downloadRootDirectory);
    }

    public override InstallerComponentFlags Flag => InstallerComponentFlags.SimHub;

    public override bool RequiresAdmin => true;

    public override Task<bool> IsNeededAsync(CancellationToken cancellationToken = default)
    {
        var isInstalled = IsSimHubInstalled();

        // An installed copy is marked `UpToDate` without any comparison against the latest
        // release. When nothing is installed, the status is `Unknown` with a null version.
        CheckedTargets = new[]
        {
            new UpdateTarget(
                Flag,
                "SimHub",
                isInstalled ? UpdateTargetStatus.UpToDate : UpdateTargetStatus.Unknown,
                isInstalled ? GetSimHubInstalledVersion() : null)
        };

        // False whenever the registry value exists, even for an older version. Version comparison
        // and updating happen only inside `ExecuteAsync`.
        return Task.FromResult(!isInstalled);
    }

    public override async Task ExecuteAsync(IProgress<ProgressReport> progress, CancellationToken cancellationToken)
    {
        Logger.LogInformation("Starting SimHub installation");

        progress.Report(new ProgressReport(0, 0, "SimHub", "Fetching latest release...", IsIndeterminate: true, RemoveAfterCompletion: true));

        string? downloadUrl = null;
        string? assetName = null;
        var client = new RestClient(new Uri("https://api.github.com"));
        // Goes out through the injected `HttpClient`. Only the response body as a string is used.
        var response = await client.Create(SimHubRepoReleasesApi).ExecuteGetAsync<string>(_httpClient);

        var version = "Unknown";
        // This failure returns normally, so the caller sees completion and only the final progress
        // message signals the problem.
        if (!response.IsSuccessfulWithData || string.IsNullOrWhiteSpace(response.Data))
        {
            Logger.LogError("Could not fetch SimHub release info from GitHub.");
            progress.Report(new ProgressReport(1, 1, "SimHub", "Failed to fetch release info.", IsIndeterminate: false, RemoveAfterCompletion: true));
            return;
        }

        // `GetProperty` throws when `assets`, `name` or `browser_download_url` is missing, and
        // that exception leaves `ExecuteAsync` uncaught.
        using (var doc = JsonDocument.Parse(response.Data))
        {
            var assets = doc.RootElement.GetProperty("assets");
            // A JSON null tag keeps the default `"Unknown"`, which then takes part in the
            // installed-version comparison.
            version = doc.RootElement.GetProperty("tag_name").GetString() ?? version;

            foreach (var asset in assets.EnumerateArray())
            {
                var name = asset.GetProperty("name").GetString();

                // The first `.zip` asset wins, compared case-insensitively. For example, assets
                // `a.exe`, `b.ZIP`, `c.zip` select `b.ZIP`.
                if (name != null && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    downloadUrl = asset.GetProperty("browser_download_url").GetString();
                    assetName = name;
                    break;
                }
            }
        }

        if (downloadUrl is null || assetName is null)
        {
            Logger.LogError("Could not find SimHub installer in the latest release.");
            progress.Report(new ProgressReport(1, 1, "SimHub", "Failed to find installer.", IsIndeterminate: false, RemoveAfterCompletion: true));
            return;
        }

        progress.Report(new ProgressReport(0, 0, "SimHub", "Checking Installation...", IsIndeterminate: true, RemoveAfterCompletion: true));

        // `ForceExecution` skips the version check entirely, so the same version is reinstalled.
        if (!ForceExecution && IsSimHubInstalled())
        {
            var installDir = GetSimHubInstallLocation();
            Logger.LogInformation($"SimHub is already installed at '{installDir}'.");

            var installedVersion = GetSimHubInstalledVersion();
            // Exact case-insensitive text match. Registry `1.2` against tag `1.2` skips the
            // install. Against tag `v1.2` it does not match, so the update proceeds. A missing
            // registry version is compared as an empty string.
            if (string.Equals(installedVersion ?? string.Empty, version, StringComparison.OrdinalIgnoreCase))
            {
                Logger.LogInformation(
                    $"SimHub version {installedVersion ?? "Unknown"} is already installed. Skipping installation.");

                progress.Report(new ProgressReport(1, 1, "SimHub", "Already installed", IsIndeterminate: false,
                    RemoveAfterCompletion: true));

                return;
            }

            Logger.LogInformation(
                "SimHub version {InstalledVersion} is installed, updating to {NewVersion}",
                installedVersion ?? "Unknown",
                version);

            progress.Report(new ProgressReport(0, 1, "SimHub", $"Updating from {installedVersion} to {version}...",
                IsIndeterminate: false,
                RemoveAfterCompletion: true));
        }

        // A null result is treated as an asset name that leaves the download root, and the run is
        // aborted.
        var downloadFilePath = DownloadPath.TryResolve(_downloadRootDirectory, assetName, "SimHub.zip");
        if (downloadFilePath == null)
        {
            Logger.LogError("SimHub installer name resolves outside the download folder.");
            progress.Report(new ProgressReport(1, 1, "SimHub", "Failed to find installer.", IsIndeterminate: false, RemoveAfterCompletion: true));
            return;
        }

        if (File.Exists(downloadFilePath))
        {
            File.Delete(downloadFilePath);
        }

        // The stream is disposed before extraction, so the archive is flushed and closed before
        // `ZipFile` opens it.
        await using (var downloadFileStream = new FileStream(downloadFilePath, FileMode.Create))
        {
            Logger.LogInformation($"Downloading SimHub installer to '{downloadFilePath}'");

            await _downloader.DownloadFileAsync(downloadUrl, downloadFileStream, progress, cancellationToken);
        }

        progress.Report(new ProgressReport(1, 1, "SimHub", "Download complete", IsIndeterminate: false,
            RemoveAfterCompletion: true));
        Logger.LogInformation("SimHub installer download completed");

        progress.Report(new ProgressReport(0, 0, "SimHub", "Extracting...", IsIndeterminate: true,
            RemoveAfterCompletion: true));

        // The extraction folder is named after the archive file: `X.zip` becomes `<root>\X`. It is
        // deleted first because this `ExtractToDirectory` overload throws when a target file
        // already exists.
        var extractFolderPath = Path.Combine(_downloadRootDirectory, Path.GetFileNameWithoutExtension(downloadFilePath));
        if (Directory.Exists(extractFolderPath))
        {
            Directory.Delete(extractFolderPath, true);
        }

        try
        {
            Logger.LogInformation($"Extracting '{downloadFilePath}' to '{extractFolderPath}'");
            ZipFile.ExtractToDirectory(downloadFilePath, extractFolderPath);
            Logger.LogInformation("Extraction complete.");
            progress.Report(new ProgressReport(1, 1, "SimHub", "Extraction complete", IsIndeterminate: false,
                RemoveAfterCompletion: true));
        }
        catch (Exception ex)
        {
            Logger.LogError($"Failed to extract SimHub installer: {ex.Message}");
            progress.Report(new ProgressReport(1, 1, "SimHub", "Extraction failed", IsIndeterminate: false,
                RemoveAfterCompletion: true));
            return;
        }

        // The search includes subfolders. When several executables exist, whichever one `GetFiles`
        // lists first is run.
        var installerPath = Directory
            .GetFiles(extractFolderPath, "*.exe", SearchOption.AllDirectories)
            .FirstOrDefault();

        if (installerPath is null)
        {
            Logger.LogError("No executable found in extracted SimHub package.");

            progress.Report(new ProgressReport(1, 1, "SimHub", "No installer found", IsIndeterminate: false,
                RemoveAfterCompletion: true));
            return;
        }

        progress.Report(new ProgressReport(0, 0, "SimHub", "Installing...", IsIndeterminate: true,
            RemoveAfterCompletion: true));

        var command = new RunInstallerCommand
        {
            ExePath = installerPath,
            ExpectedSha256 = ComputeSha256(installerPath),
            Args = SilentInstallArguments
        };

        // The run is delegated to the helper process client, which receives the same progress sink
        // and cancellation token.
        var result = await _helperClient.ExecuteAsync(command, progress, cancellationToken);
        if (!result.Success)
        {
            Logger.LogError($"SimHub installer failed: {result.Message} (code {result.ErrorCode})");
            // Unlike every earlier failure, this one throws, so callers see an installer failure
            // as an exception rather than a normal return.
            throw new InvalidOperationException($"SimHub installer failed: {result.Message} (code {result.ErrorCode})");
        }

        progress.Report(new ProgressReport(1, 1, "SimHub", "Installation complete", IsIndeterminate: false,
            RemoveAfterCompletion: true));
        Logger.LogInformation("SimHub installation completed");
    }

    /// <summary>
    /// Installed means the `InstallDirectory` value exists and is a string. A value of another
    /// registry type counts as not installed.
    /// </summary>
    private bool IsSimHubInstalled()
    {
        var installPath = GetSimHubInstallLocation();
        return installPath != null;
    }

    /// <summary>
    /// Reads from the current user's hive only. It is virtual, so a subclass can supply the
    /// location without touching the registry.
    /// </summary>
    protected virtual string? GetSimHubInstallLocation()
    {
        return RegistryHelper.GetValue(RegistryHive.CurrentUser, @"SOFTWARE\SimHub", "InstallDirectory",
            null) as string;
    }

    protected virtual string? GetSimHubInstalledVersion()
    {
        return RegistryHelper.GetValue(RegistryHive.CurrentUser, @"SOFTWARE\SimHub", "LastInstalledVersion",
            null) as string;
    }
}
