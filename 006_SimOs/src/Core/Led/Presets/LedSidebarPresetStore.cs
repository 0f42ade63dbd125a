using System.Text.Json.Serialization;
using SimOs.Core.Logging;
using SimOs.Core.Serialization;

namespace SimOs.Core.Led.Presets;

/// <summary>
/// File-backed <see cref="ILedSidebarPresetStore"/> (detailed-design §3.6.1,
/// §5.1): presets live in a versioned JSON document persisted through
/// <see cref="VersionedJsonLoader{TDocument}"/> and written on every mutation.
/// Lazy first read; never throws into the host if the file is missing or
/// unreadable — an unreadable file is treated as an empty store.
/// </summary>
[SimOs.ServiceRegistration(ServiceType = typeof(ILedSidebarPresetStore))]
public sealed class LedSidebarPresetStore : ILedSidebarPresetStore
{
    private const int SchemaVersion = 1;

    private readonly string? _filePath;
    private readonly ILoggerAdapter<LedSidebarPresetStore>? _logger;
    private readonly VersionedJsonLoader<PresetDocument> _loader = new(SchemaVersion);
    private readonly object _lock = new();
    private List<LedSidebarPreset>? _presets;

    public LedSidebarPresetStore(ILoggerAdapter<LedSidebarPresetStore>? logger = null)
        : this(
            Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "led-sidebar-presets.json"),
            logger)
    {
    }

    /// <summary>Test seam: injectable file path, or <c>null</c> for memory-only.</summary>
    internal LedSidebarPresetStore(string? filePath, ILoggerAdapter<LedSidebarPresetStore>? logger = null)
    {
        _filePath = filePath;
        _logger = logger;
    }

    /// <inheritdoc />
    public IReadOnlyList<LedSidebarPreset> GetAll()
    {
        lock (_lock)
        {
            // Returns a copy so callers never see later mutations or enumerate the list outside
            // the lock.
            return [.. EnsureLoaded()];
        }
    }

    /// <inheritdoc />
    public void Add(LedSidebarPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        lock (_lock)
        {
            EnsureLoaded().Add(preset);
            Save();
        }

        // Changed is raised after the lock is released so handlers can call back into the store
        // without holding it.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public bool Rename(Guid id, string name)
    {
        // Rejects null, empty and whitespace names before any lookup, so a missing id with a blank
        // name still throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        lock (_lock)
        {
            var presets = EnsureLoaded();
            var index = presets.FindIndex(p => p.Id == id);
            if (index < 0)
            {
                return false;
            }

            // Records are immutable; the entry is replaced with a copy carrying the new name.
            presets[index] = presets[index] with { Name = name };
            Save();
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <inheritdoc />
    public bool Delete(Guid id)
    {
        lock (_lock)
        {
            var presets = EnsureLoaded();
            // RemoveAll drops every preset with this id, including duplicates added with the same
            // Guid.
            if (presets.RemoveAll(p => p.Id == id) == 0)
            {
                return false;
            }

            Save();
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public event EventHandler? Changed;

    /// <summary>Lazily reads the file once, under the lock. Never throws.</summary>
    private List<LedSidebarPreset> EnsureLoaded()
    {
        if (_presets is not null)
        {
            return _presets;
        }

        // The list is assigned before reading, so a failed or missing read still counts as loaded
        // and is never retried.
        _presets = [];
        if (_filePath is null || !File.Exists(_filePath))
        {
            return _presets;
        }

        try
        {
            using var stream = File.OpenRead(_filePath);
            var document = _loader.Load(stream);
            if (document is null)
            {
                _logger?.LogWarning("Skipped unreadable LED sidebar presets file: {0}", _filePath);
            }
            else
            {
                // Null entries from malformed presets are dropped here; the rest of the file still
                // loads.
                _presets.AddRange(document.Presets.Where(p => p is not null)!);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning("Failed to load LED sidebar presets at {0}: {1}", _filePath, ex.Message);
        }

        return _presets;
    }

    /// <summary>Rewrites the file from the in-memory list. Requires the lock. Never throws.</summary>
    private void Save()
    {
        // Memory-only stores, with no path, keep changes in the list and never touch disk.
        if (_filePath is null || _presets is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            // File.Create truncates the existing file, so a failure mid-write can leave it
            // partial.
            using var stream = File.Create(_filePath);
            _loader.Save(new PresetDocument { Presets = [.. _presets] }, stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning("Failed to save LED sidebar presets at {0}: {1}", _filePath, ex.Message);
        }
    }

    /// <summary>The versioned on-disk document. Every entry is nullable so one malformed preset can't null out the whole list.</summary>
    internal sealed record PresetDocument
    {
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; init; } = LedSidebarPresetStore.SchemaVersion;

        [JsonPropertyName("presets")]
        public List<LedSidebarPreset?> Presets { get; init; } = [];
    }
}
