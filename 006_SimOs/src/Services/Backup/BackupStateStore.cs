using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

using SimOs.Core.IO;
using SimOs.Core.Logging;

namespace SimOs.Services.Backup;

/// <summary>
/// Reads and writes the local backup ledger, one JSON file per signed-in account under the local application data folder.
/// </summary>
/// <remarks>
/// The ledger is per machine and is not part of the syncable settings contract, so it is never copied to another device or compared across devices. A missing, oversized, or
/// unreadable file is treated as a fresh ledger rather than as an error, because refusing to back up would lose the user's settings for a problem that a backup can recover from.
/// </remarks>
public sealed class BackupStateStore
{
    /// <summary>
    /// A null directory falls back to the local application data folder, and the writer is
    /// injectable so saves can be exercised without touching disk.
    /// </summary>
    internal BackupStateStore(string? directory, Func<string, string, CancellationToken, Task> writeAtomic, ILoggerAdapter? logger = null)
    {
        _writeAtomic = writeAtomic ?? throw new ArgumentNullException(nameof(writeAtomic));
        _logger = logger;
        DirectoryPath = directory ?? DefaultDirectory();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BackupStateStore"/> class, backed by the local application data folder.
    /// </summary>
    public BackupStateStore(ILoggerAdapter<BackupStateStore>? logger = null)
        : this(null, SafeFile.WriteAllTextAtomicAsync, logger) { }

    /// <summary>
    /// The largest ledger file this store will read.
    /// </summary>
    /// <remarks>
    /// A ledger holds one record per backed-up document, and the machine's documents are bounded, so this is far above any real ledger and exists only to refuse a file some other
    /// actor has grown to exhaust memory before it is deserialized.
    /// </remarks>
    public const long MaxFileBytes = 4L * 1024 * 1024;

    /// <summary>
    /// The most document records a loaded or saved ledger keeps.
    /// </summary>
    /// <remarks>
    /// A real machine holds far fewer records than this, so the cap only guards against a ledger file grown by something other than this store.
    /// </remarks>
    public const int MaxItems = 8 * 1024;

    /// <summary>
    /// Gets the directory the per-account ledger files live in.
    /// </summary>
    public string DirectoryPath { get; }

    /// <summary>
    /// Gets the default ledger directory.
    /// </summary>
    public static string DefaultDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IXTADOR simOS",
            "backup-state");

    /// <summary>
    /// Gets the on-disk location of a signed-in account's ledger.
    /// </summary>
    public string FilePathFor(Guid accountId) => Path.Combine(DirectoryPath, $"{accountId:D}.json");

    /// <summary>
    /// Reads a signed-in account's ledger, or an empty ledger when none exists or the file cannot be read.
    /// </summary>
    public BackupState Load(Guid accountId)
    {
        var path = FilePathFor(accountId);
        StateFile? file;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return BackupState.Empty;
            }

            // The size is checked before any bytes are read, so an oversized file is never loaded
            // into memory.
            if (info.Length > MaxFileBytes)
            {
                _logger?.LogWarning("The backup state file {0} is larger than the read limit", path);
                return BackupState.Empty;
            }

            // Enum names are read as camel-case strings only, so a kind stored as a number throws
            // JsonException and the whole file is treated as unreadable.
            file = JsonSerializer.Deserialize<StateFile>(File.ReadAllBytes(path), Options);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger?.LogWarning(
                "The backup state file {0} could not be read ({1})", path, exception.GetType().Name);
            return BackupState.Empty;
        }

        // A file from any other format version is discarded rather than read with guessed meaning,
        // so the next save rewrites it as version 1.
        if (file is null || file.Version != FormatVersion)
        {
            _logger?.LogWarning("The backup state file {0} is malformed", path);
            return BackupState.Empty;
        }

        var items = new List<BackupItemState>();
        foreach (var record in file.Items ?? new List<ItemRecord>())
        {
            // A record missing any identity field, naming an undefined kind, or carrying an empty
            // document id is dropped on its own, and the rest of the ledger survives. Records past
            // MaxItems are dropped too, keeping the first ones read.
            if (record is null
                || record.Kind is not { } kind
                || string.IsNullOrEmpty(record.LocalId)
                || record.DocumentId is not { } documentId
                || record.RevisionId is not { } revisionId
                || string.IsNullOrEmpty(record.DocumentHash)
                || !Enum.IsDefined(kind)
                || documentId == Guid.Empty
                || items.Count >= MaxItems)
            {
                continue;
            }

            items.Add(new BackupItemState(kind, record.LocalId!, documentId, revisionId, record.DocumentHash!, record.CopyName));
        }

        // An empty settings document id is read as none, and negative run counts are clamped to
        // zero, so a saved count of -3 loads as 0. A last run without a time is dropped entirely.
        return new BackupState(
            items,
            file.SettingsDocumentId is { } settingsDocumentId && settingsDocumentId != Guid.Empty ? settingsDocumentId : null,
            file.LastRun is { At: { } at } run
                ? new BackupLastRun(at, Math.Max(0, run.BackedUp), Math.Max(0, run.Unchanged), Math.Max(0, run.Failed))
                : null);
    }

    /// <summary>
    /// Writes a signed-in account's ledger with a crash-safe atomic replace.
    /// </summary>
    public async Task<bool> SaveAsync(Guid accountId, BackupState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);

        var file = new StateFile
        {
            Version = FormatVersion,
            SettingsDocumentId = state.SettingsDocumentId,
            LastRun = state.LastRun is { } run
                ? new RunRecord { At = run.At, BackedUp = run.BackedUp, Unchanged = run.Unchanged, Failed = run.Failed }
                : null,
            Items = state.Items
                .TakeLast(MaxItems)
                .Select(item => new ItemRecord
                {
                    Kind = item.Kind,
                    LocalId = item.LocalId,
                    DocumentId = item.DocumentId,
                    RevisionId = item.RevisionId,
                    DocumentHash = item.DocumentHash,
                    CopyName = item.CopyName
                })
                .ToList()
        };

        var path = FilePathFor(accountId);
        try
        {
            // The directory may not exist on first save. Creating it is a no-op when it already
            // does.
            Directory.CreateDirectory(DirectoryPath);
            // Cancellation is not caught here, so OperationCanceledException reaches the caller
            // instead of being reported as false.
            await _writeAtomic(path, JsonSerializer.Serialize(file, Options), cancellationToken);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning("Saving the backup state file {0} failed ({1})", path, exception.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Bump this whenever the stored shape changes, because Load discards files with any other
    /// version.
    /// </summary>
    private const int FormatVersion = 1;

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) }
    };

    private readonly Func<string, string, CancellationToken, Task> _writeAtomic;
    private readonly ILoggerAdapter? _logger;

    private sealed class StateFile
    {
        public int Version { get; set; }

        public Guid? SettingsDocumentId { get; set; }

        public RunRecord? LastRun { get; set; }

        public List<ItemRecord>? Items { get; set; }
    }

    /// <summary>
    /// Fields are nullable so a missing value can be told apart from a default. Load relies on this
    /// to reject records with absent fields instead of accepting Guid.Empty or the first enum
    /// value.
    /// </summary>
    private sealed class RunRecord
    {
        public DateTimeOffset? At { get; set; }

        public int BackedUp { get; set; }

        public int Unchanged { get; set; }

        public int Failed { get; set; }
    }

    private sealed class ItemRecord
    {
        public BackupDocumentKind? Kind { get; set; }

        public string? LocalId { get; set; }

        public Guid? DocumentId { get; set; }

        public Guid? RevisionId { get; set; }

        public string? DocumentHash { get; set; }

        public string? CopyName { get; set; }
    }
}
