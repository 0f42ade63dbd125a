/*
 * Keeps a local copy of the data folder from one branch of an upstream repository current by
 * downloading the branch zipball through the GitHub REST API and extracting only its data subtree.
 * IsNeededAsync decides whether a sync is due and records the outcome in CheckedTargets. It
 * checks, in order, for a legacy git clone, for missing local JSON data, for a poll within the
 * six-hour cooldown, and finally compares the stored commit SHA with the branch head. ExecuteAsync
 * removes any legacy clone and resolves the head SHA again. It downloads only when the data or the
 * SHA differ, then writes the SHA with the poll time to latest_commit.json. That file and the data
 * folder are the state the two calls share, and the file is what lets later checks skip the
 * network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimOs.Core.IO;
using SimOs.Core.Logging;
using SimOs.Models;

namespace SimOs.Core.Installer.Services;

/// <summary>
/// Synchronizes lovely-car-data from the upstream GitHub branch (zip download).
/// Replaces the legacy git clone — tracks a commit SHA; idempotent when already current.
/// </summary>
[ServiceRegistration(Lifetime.Singleton)]
public class LovelyCarDataSyncService : InstallationStepServiceBase, IUpdateTargetSource
{
    private const string TargetBranch = "v2.0.0";
    private const string ApiBaseAddress = "https://api.github.com/repos/Lovely-Sim-Racing/lovely-car-data/";
    /// <summary>
    /// Checks within this window of the last recorded poll trust the stored SHA without calling the
    /// API; the window restarts only when ExecuteAsync writes the commit file.
    /// </summary>
    private static readonly TimeSpan PollingCooldown = TimeSpan.FromHours(6);

    private readonly HttpClient _httpClient;
    private readonly string _repoDirectory;
    private readonly string _dataDirectory;
    private readonly string _commitFilePath;

    public LovelyCarDataSyncService(ILoggerAdapter<LovelyCarDataSyncService> logger, HttpClient httpClient)
        : this(
            logger,
            httpClient,
            Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "Components", "lovely-car-data"))
    {
    }

    /// <summary>Update status from the last <see cref="IsNeededAsync"/> check.</summary>
    public IReadOnlyList<UpdateTarget> CheckedTargets { get; private set; } = Array.Empty<UpdateTarget>();

    /// <summary>
    /// Takes the install folder directly, so the service can be pointed at another location; the
    /// public constructor passes a folder under the user's documents.
    /// </summary>
    internal LovelyCarDataSyncService(
        ILoggerAdapter<LovelyCarDataSyncService> logger,
        HttpClient httpClient,
        string repoDirectory)
        : base(logger)
    {
        _httpClient = httpClient;
        // The GitHub API rejects requests with no User-Agent; the header goes into the injected
        // client's defaults only when absent, so building a second instance on the same client
        // adds no duplicate.
        if (!_httpClient.DefaultRequestHeaders.Contains("User-Agent"))
        {
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "IXTADOR-simOS");
        }

        _repoDirectory = repoDirectory;
        _dataDirectory = Path.Combine(_repoDirectory, "data");
        _commitFilePath = Path.Combine(_repoDirectory, "latest_commit.json");

        // Only the parent folder is created here; the repo folder itself is created by
        // DownloadAndExtractDataAsync or WriteCommitFile.
        Directory.CreateDirectory(Path.GetDirectoryName(_repoDirectory)!);
    }

    public override InstallerComponentFlags Flag => InstallerComponentFlags.LoveCarDataProfiles;

    public override async Task<bool> IsNeededAsync(CancellationToken cancellationToken = default)
    {
        if (LovelyCarDataLegacyCleanup.HasLegacyGitClone(_repoDirectory))
        {
            CheckedTargets = new[]
            {
                new UpdateTarget(Flag, "Lovely Car Data", UpdateTargetStatus.Available)
            };
            Logger.LogInformation("Legacy lovely-car-data git clone detected. Migration needed.");
            return true;
        }

        if (!HasLocalData())
        {
            CheckedTargets = new[]
            {
                new UpdateTarget(Flag, "Lovely Car Data", UpdateTargetStatus.NotInstalled)
            };
            Logger.LogInformation("Lovely-car-data not present locally. Sync needed.");
            return true;
        }

        var local = ReadCommitFile();
        // Skips the network when a SHA is stored and the last poll is recent: with the six-hour
        // cooldown, a LastPoll two hours ago is later than now minus six hours, so the cached SHA
        // is reported and false returned. A missing or unreadable commit file gives null and falls
        // through to the API check.
        if (local?.Sha != null && DateTime.UtcNow - PollingCooldown < local.LastPoll)
        {
            CheckedTargets = new[]
            {
                new UpdateTarget(Flag, "Lovely Car Data", UpdateTargetStatus.Cached, local.Sha)
            };
            return false;
        }

        var upstreamSha = await GetUpstreamShaAsync(cancellationToken);
        // A failed API lookup is not a reason to sync; the status becomes Unknown and the existing
        // data is kept.
        if (string.IsNullOrWhiteSpace(upstreamSha))
        {
            CheckedTargets = new[]
            {
                new UpdateTarget(Flag, "Lovely Car Data", UpdateTargetStatus.Unknown, local?.Sha)
            };
            return false;
        }

        // SHAs compare case-insensitively, so the same hex hash in different letter case counts as
        // up to date.
        var isNeeded = local?.Sha == null
            || !string.Equals(local.Sha, upstreamSha, StringComparison.OrdinalIgnoreCase);

        CheckedTargets = new[]
        {
            new UpdateTarget(
                Flag,
                "Lovely Car Data",
                isNeeded ? UpdateTargetStatus.Available : UpdateTargetStatus.UpToDate,
                local?.Sha,
                upstreamSha)
        };

        return isNeeded;
    }

    public override async Task ExecuteAsync(
        IProgress<ProgressReport> progress,
        CancellationToken cancellationToken)
    {
        // Runs before any download so the zip-based layout replaces the legacy clone; a failure
        // here is only logged and the sync goes on.
        MigrateLegacyGitClone();

        // The head is resolved again rather than taken from IsNeededAsync, so this method also
        // works without a prior check.
        var upstreamSha = await GetUpstreamShaAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(upstreamSha))
        {
            Logger.LogWarning("Could not resolve upstream lovely-car-data commit; skipping sync.");
            return;
        }

        var local = ReadCommitFile();
        var needsDownload = !HasLocalData()
            || local?.Sha == null
            || !string.Equals(local.Sha, upstreamSha, StringComparison.OrdinalIgnoreCase);

        // Starts true so that when no download is needed the commit file is still rewritten, which
        // refreshes LastPoll and restarts the cooldown.
        var downloaded = true;
        if (needsDownload)
        {
            downloaded = await DownloadAndExtractDataAsync(cancellationToken);
        }

        if (downloaded)
        {
            // Written only after a successful extract, so a failed download leaves the old SHA in
            // place and the next check tries again.
            WriteCommitFile(upstreamSha);
        }
    }

    private bool HasLocalData()
    {
        // Local data counts as present only if at least one .json file exists anywhere under the
        // data folder; an empty or JSON-free folder triggers a sync.
        return Directory.Exists(_dataDirectory)
            && Directory.EnumerateFiles(_dataDirectory, "*.json", SearchOption.AllDirectories)
                .Any();
    }

    private void MigrateLegacyGitClone()
    {
        try
        {
            if (LovelyCarDataLegacyCleanup.RemoveLegacyGitClone(_repoDirectory))
            {
                Logger.LogInformation(
                    "Removed legacy lovely-car-data git clone (migrated to zip-based sync).");
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(
                "Failed to remove legacy lovely-car-data git clone: {Error}",
                ex.Message);
        }
    }

    private async Task<string?> GetUpstreamShaAsync(CancellationToken cancellationToken)
    {
        try
        {
            var apiUrl = $"{ApiBaseAddress}branches/{TargetBranch}";
            // The branch endpoint's response carries the head commit's hash under commit.sha,
            // which is read below.
            using var response = await _httpClient.GetAsync(apiUrl, cancellationToken);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            var json = JObject.Parse(content);
            return (string?)json.SelectToken("commit.sha");
        }
        catch (Exception ex)
        {
            // Any failure, including a non-success status, malformed JSON or cancellation, is
            // logged and turned into null, which callers treat as unknown.
            Logger.LogWarning(
                "Failed to fetch latest lovely-car-data commit SHA: {Error}",
                ex.Message);
            return null;
        }
    }

    private async Task<bool> DownloadAndExtractDataAsync(CancellationToken cancellationToken)
    {
        // The zip is written beside the repo folder, not inside it, and the finally block removes
        // it whether extraction succeeds or fails.
        var zipPath = _repoDirectory + ".zip";

        try
        {
            Directory.CreateDirectory(_repoDirectory);

            var zipUrl = $"{ApiBaseAddress}zipball/{TargetBranch}";
            await using (var downloadStream = await _httpClient.GetStreamAsync(zipUrl, cancellationToken))
            await using (var zipFile = File.Create(zipPath))
            {
                await downloadStream.CopyToAsync(zipFile, cancellationToken);
            }

            // Extraction runs on a worker thread; the token only prevents it if cancellation
            // happens before the work starts.
            await Task.Run(() =>
            {
                using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
                var rootFolder = LovelyCarDataZipExtractor.GetRootFolder(archive);
                LovelyCarDataZipExtractor.ExtractDataFolder(archive, rootFolder, _dataDirectory);
                Logger.LogInformation(
                    "Lovely-car-data refreshed from {Branch}.",
                    TargetBranch);
            }, cancellationToken);

            return true;
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, ends here, so the method returns false
            // instead of throwing and ExecuteAsync skips writing the commit file.
            Logger.LogError(
                "Failed to download/extract lovely-car-data: {Error}",
                ex.Message);
            return false;
        }
        finally
        {
            TryDeleteZip(zipPath);
        }
    }

    private void TryDeleteZip(string zipPath)
    {
        try
        {
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(
                "Failed to delete lovely-car-data zip: {Error}",
                ex.Message);
        }
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON, which callers treat the
    /// same as having no stored SHA.
    /// </summary>
    private LastCommitFileModel? ReadCommitFile()
    {
        try
        {
            if (!File.Exists(_commitFilePath))
            {
                return null;
            }

            var json = File.ReadAllText(_commitFilePath);
            return JsonConvert.DeserializeObject<LastCommitFileModel>(json);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(
                "Failed to read lovely-car-data commit file: {Error}",
                ex.Message);
            return null;
        }
    }

    private void WriteCommitFile(string sha)
    {
        try
        {
            Directory.CreateDirectory(_repoDirectory);
            var model = new LastCommitFileModel
            {
                Sha = sha,
                LastPoll = DateTime.UtcNow
            };
            SafeFile.WriteAllTextAtomic(_commitFilePath, JsonConvert.SerializeObject(model));
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the next check then sees the old or no SHA and reports
            // a sync as needed again.
            Logger.LogWarning(
                "Failed to save lovely-car-data commit file: {Error}",
                ex.Message);
        }
    }
}
