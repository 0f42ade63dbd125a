using Microsoft.Extensions.Logging.Abstractions;
using SimOs.Core.IO;
using SimOs.Core.Logging;
using SimOs.Services;
using System.IO;
using System.Text.Json;

namespace SimOs.Services.Catalog;

/// <summary>
/// The catalog ids of published content, keyed by the content's local identity (a
/// profile's guid, a rule set's name).
///
/// Kept in a JSON file of its own, capped at <see cref="MaxRecords"/> entries and
/// <see cref="MaxFileBytes"/> bytes; a file that cannot be read counts as empty.
/// </summary>
[ServiceRegistration(Lifetime.Singleton)]
public sealed class CatalogPublishedItems : IDisposable
{
    public const int MaxRecords = 2048;
    public const long MaxFileBytes = 1 << 20;

    private readonly ILoggerAdapter? _logger;
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public CatalogPublishedItems(string? filePath = null,
        ILoggerAdapter<CatalogPublishedItems>? logger = null)
    {
        FilePath = filePath ?? DefaultFilePath();
        _logger = logger;
    }

    public string FilePath { get; }

    public void Dispose() => _writeGate.Dispose();

    public static string DefaultFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IXTADOR simOS", "catalog", "published.json");

    /// <summary>The key a profile's catalog id is stored under.</summary>
    public static string ProfileKey(Guid profileId) =>
        $"ledProfile:{profileId:D}";

    /// <summary>The key a rule set's catalog id is stored under.</summary>
    public static string RuleSetKey(Guid profileId, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The name is trimmed and upper-cased invariantly, so "Main " and "main" share one key and
        // one catalog id.
        return $"ledRules:{profileId:D}:{name.Trim().ToUpperInvariant()}";
    }

    /// <summary>The catalog id recorded for <paramref name="localKey"/>, or null.</summary>
    public CatalogPublishedItem? Find(string localKey)
    {
        ArgumentNullException.ThrowIfNull(localKey);
        return Load().TryGetValue(localKey, out var entry) ? entry : null;
    }

    public Task<bool> SetAsync(string localKey, CatalogPublishedItem item, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(localKey);
        ArgumentNullException.ThrowIfNull(item);
        return UpdateAsync(entries => entries[localKey] = item, cancellationToken);
    }

    /// <summary>Forgets the record; a no-op when there is none.</summary>
    public Task<bool> RemoveAsync(string localKey, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(localKey);
        return UpdateAsync(entries => entries.Remove(localKey), cancellationToken);
    }

    private async Task<bool> UpdateAsync(
        Action<Dictionary<string, CatalogPublishedItem>> change, CancellationToken cancellationToken)
    {
        // Writes are serialized so two updates cannot each load the old file and overwrite the
        // other's change.
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            var entries = Load();
            change(entries);

            // The count is checked after the change, so a removal on a full file still writes,
            // while adding a new key to a full file returns false and leaves the file as it was.
            if (entries.Count > MaxRecords)
            {
                _logger?.LogWarning("The published catalog items file {0} is full; the entry was not written", FilePath);
                return false;
            }

            // Keys are written in ordinal order, so the same entries always give the same file
            // text.
            var file = new SortedDictionary<string, PublishedRecord>(StringComparer.Ordinal);
            foreach (var (key, item) in entries)
            {
                file[key] = new PublishedRecord
                {
                    CatalogItemId = item.CatalogItemId,
                    Version = item.Version,
                };
            }

            // A bare file name has no directory part, and the current directory is used as it
            // stands.
            var directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await SafeFile.WriteAllTextAtomicAsync(
                FilePath, JsonSerializer.Serialize(new PublishedFile { Items = file }, Options), cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning("The published catalog items file {0} could not be written: {1}", FilePath, ex.Message);
            return false;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Returns a fresh dictionary on each call; a missing, oversized or unreadable file gives an
    /// empty one rather than an error.
    /// </summary>
    private Dictionary<string, CatalogPublishedItem> Load()
    {
        var entries = new Dictionary<string, CatalogPublishedItem>(StringComparer.Ordinal);
        try
        {
            var info = new FileInfo(FilePath);
            // A file over 1 MiB is treated as empty rather than read, so a later update rewrites
            // it with no entries but the new one.
            if (!info.Exists || info.Length > MaxFileBytes)
            {
                return entries;
            }

            var file = JsonSerializer.Deserialize<PublishedFile>(File.ReadAllText(FilePath), Options);
            foreach (var (key, record) in file?.Items ?? new SortedDictionary<string, PublishedRecord>(StringComparer.Ordinal))
            {
                // Records with no catalog id or a version below 1 are dropped as unusable.
                if (record is null || record.Version < 1 || record.CatalogItemId == Guid.Empty)
                {
                    continue;
                }

                // Entries past the cap are ignored on read, so a hand-grown file loads at most
                // 2048 of them.
                if (entries.Count < MaxRecords)
                {
                    entries[key] = new CatalogPublishedItem(record.CatalogItemId, record.Version);
                }
            }

            return entries;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger?.LogWarning("The published catalog items file {0} could not be read: {1}", FilePath, ex.Message);
            // A half-filled dictionary is discarded, so a read failure never yields a partial set.
            return new Dictionary<string, CatalogPublishedItem>(StringComparer.Ordinal);
        }
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private sealed class PublishedFile
    {
        public SortedDictionary<string, PublishedRecord>? Items { get; set; }
    }

    private sealed class PublishedRecord
    {
        public Guid CatalogItemId { get; set; }
        public int Version { get; set; }
    }
}

public sealed record CatalogPublishedItem(Guid CatalogItemId, int Version);
