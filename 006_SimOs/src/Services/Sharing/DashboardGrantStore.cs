/*
 * Loads and saves the machine's remembered dashboard permission grants as a camel-case JSON file,
 * by default under the user's local application data folder. Load treats a missing, oversized,
 * unreadable or malformed file as having no grants. It skips incomplete records and returns the
 * newest MaxRecords grants, oldest first. SaveAsync applies the same cap, sorts capabilities,
 * trims old records until the JSON fits MaxFileBytes, and writes through an injectable atomic
 * writer. Only the first read problem of an instance is logged.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Core.IO;
using SimOs.Core.Logging;

namespace SimOs.Services.Sharing;

/// <summary>
/// The machine's remembered package permissions. A grant is bound to the exact content pack and runtime version
/// approved; a changed package is approved again instead of silently inheriting the old answer.
/// </summary>
[ServiceRegistration]
public sealed class DashboardGrantStore
{
    /// <summary>
    /// Cap on grant count shared by Load and SaveAsync; beyond it the grants with the earliest
    /// GrantedAt are dropped.
    /// </summary>
    public const int MaxRecords = 4096;
    /// <summary>
    /// One MiB: Load refuses a larger file by its on-disk length, and SaveAsync trims records until
    /// the UTF-8 JSON fits.
    /// </summary>
    public const long MaxFileBytes = 1024 * 1024;

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Receives path, JSON text and token; the public constructor supplies
    /// SafeFile.WriteAllTextAtomicAsync, while the internal one lets a caller pass another writer.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task> _writeAtomic;
    private readonly ILoggerAdapter? _logger;
    /// <summary>
    /// Starts at 0 and becomes 1 at the first logged read problem, after which every later problem
    /// on this instance goes unlogged.
    /// </summary>
    private int _loggedReadProblem;

    public DashboardGrantStore(string? filePath = null, ILoggerAdapter<DashboardGrantStore>? logger = null)
        : this(filePath, SafeFile.WriteAllTextAtomicAsync, logger)
    {
    }

    internal DashboardGrantStore(string? filePath, Func<string, string, CancellationToken, Task> writeAtomic, ILoggerAdapter? logger = null)
    {
        _writeAtomic = writeAtomic;
        _logger = logger;
        FilePath = filePath ?? DefaultFilePath();
    }

    public string FilePath { get; }

    public static string DefaultFilePath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXTADOR simOS", "content-grants.json");

    public IReadOnlyList<DashboardGrant> Load()
    {
        string json;
        try
        {
            var file = new FileInfo(FilePath);
            if (!file.Exists)
            {
                LogReadProblemOnce("The dashboard permissions file {0} does not exist", FilePath);
                return [];
            }
            // Checking the length before reading keeps an oversized file from being read into
            // memory at all.
            if (file.Length > MaxFileBytes)
            {
                LogReadProblemOnce("The dashboard permissions file {0} is larger than the read limit", FilePath);
                return [];
            }
            json = File.ReadAllText(FilePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogReadProblemOnce("The dashboard permissions file {0} could not be read: {1}", FilePath, exception.Message);
            return [];
        }

        GrantFile? file2;
        try
        {
            file2 = JsonSerializer.Deserialize<GrantFile>(json, Options);
        }
        catch (JsonException exception)
        {
            LogReadProblemOnce("The dashboard permissions file {0} is malformed: {1}", FilePath, exception.Message);
            return [];
        }
        // A JSON null literal or an object without a grants array both land here.
        if (file2?.Grants is null)
        {
            LogReadProblemOnce("The dashboard permissions file {0} is malformed: {1}", FilePath, "no grants");
            return [];
        }

        var grants = new List<DashboardGrant>();
        foreach (var record in file2.Grants)
        {
            // Incomplete records are dropped without logging; null entries inside a capability
            // list are dropped below by OfType.
            if (record?.DocumentId is not { Length: > 0 } ||
                record.PackageSha256 is not { Length: > 0 } ||
                record.Capabilities is null)
            {
                continue;
            }

            grants.Add(new DashboardGrant(
                record.DocumentId,
                record.PackageSha256,
                record.RuntimeVersion,
                Sorted(record.Capabilities.OfType<string>()),
                record.GrantedAt));
        }

        // For example, 5000 valid records are sorted by GrantedAt and only the latest 4096 are
        // returned.
        return Newest(grants);
    }

    public async Task<bool> SaveAsync(IReadOnlyList<DashboardGrant> grants, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(grants);

        var records = Newest(grants)
            .Select(grant => new GrantRecord
            {
                DocumentId = grant.DocumentId,
                PackageSha256 = grant.PackageSha256,
                RuntimeVersion = grant.RuntimeVersion,
                Capabilities = Sorted(grant.Capabilities).ToList(),
                GrantedAt = grant.GrantedAt,
            })
            .ToList();

        var json = JsonSerializer.Serialize(new GrantFile { Grants = records }, Options);
        // Bound the file even for pathological capability strings or timestamps.
        while (Encoding.UTF8.GetByteCount(json) > MaxFileBytes && records.Count > 0)
        {
            // Records are in ascending GrantedAt order, so this removes the oldest sixteenth, at
            // least one: 4096 records lose 256 per pass, 10 records lose 1.
            records.RemoveRange(0, Math.Max(1, records.Count / 16));
            json = JsonSerializer.Serialize(new GrantFile { Grants = records }, Options);
        }

        try
        {
            // The folder must exist before the atomic writer creates its file there.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            await _writeAtomic(FilePath, json, cancellationToken);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures become false; cancellation and other exceptions reach
            // the caller.
            _logger?.LogWarning("Saving the dashboard permissions file {0} failed: {1}", FilePath, exception.Message);
            return false;
        }
    }

    private static List<DashboardGrant> Newest(IEnumerable<DashboardGrant> grants)
        => grants.OrderBy(grant => grant.GrantedAt).TakeLast(MaxRecords).ToList();

    private static string[] Sorted(IEnumerable<string> capabilities)
        => capabilities.Order(StringComparer.Ordinal).ToArray();

    private void LogReadProblemOnce<T0>(string message, T0 arg0)
    {
        // Exchange returns the old value, so only the first caller ever sees 0; this overload logs
        // at information level, the two-argument one as a warning.
        if (Interlocked.Exchange(ref _loggedReadProblem, 1) == 0)
        {
            _logger?.LogInformation(message, arg0);
        }
    }

    private void LogReadProblemOnce<T0, T1>(string message, T0 arg0, T1 arg1)
    {
        if (Interlocked.Exchange(ref _loggedReadProblem, 1) == 0)
        {
            _logger?.LogWarning(message, arg0, arg1);
        }
    }

    private sealed class GrantFile
    {
        /// <summary>
        /// The file holds one object whose grants array carries the records.
        /// </summary>
        public List<GrantRecord>? Grants { get; set; }
    }

    private sealed class GrantRecord
    {
        public string? DocumentId { get; set; }
        public string? PackageSha256 { get; set; }
        /// <summary>
        /// A missing value deserializes as 0 here and as the default DateTimeOffset for GrantedAt,
        /// since neither is nullable.
        /// </summary>
        public int RuntimeVersion { get; set; }
        public List<string>? Capabilities { get; set; }
        public DateTimeOffset GrantedAt { get; set; }
    }
}
