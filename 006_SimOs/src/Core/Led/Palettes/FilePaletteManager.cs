/*
 * Keeps an in-memory map of LED palettes keyed by Id, filled from a built-in assets folder and
 * then a user folder by InitializeAsync, which should run before the list methods reflect disk.
 * Add, update and delete first change the matching JSON file in the user folder, then the map,
 * then raise the matching event. One lock guards the dictionary, but file work runs outside it.
 * Palettes whose Kind is BuiltIn are refused by every mutating method, which log a warning
 * instead.
 */
using System.IO;
using SimOs.Core.Logging;
using SimOs.Core.Serialization;

namespace SimOs.Core.Led.Palettes;

[ServiceRegistration]
[ServiceRegistration(ServiceType = typeof(IPaletteManager))]
public sealed class FilePaletteManager : IPaletteManager
{
    /// <summary>
    /// Keyed by palette Id; assigning through the indexer means a later load or write with the same
    /// Id replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<Guid, LedPalette> _palettes = new();
    private readonly object _lock = new();
    private readonly string _assetsDir;
    private readonly string _userDir;
    private readonly ILoggerAdapter<FilePaletteManager>? _logger;
    private readonly VersionedJsonLoader<LedPalette> _loader;

    public FilePaletteManager(
        string assetsDir,
        string userDir,
        ILoggerAdapter<FilePaletteManager>? logger = null)
    {
        _assetsDir = assetsDir;
        _userDir = userDir;
        _logger = logger;
        // One loader reads and writes every file, targeting schema version 1.
        _loader = new VersionedJsonLoader<LedPalette>(targetVersion: 1);
    }

    public FilePaletteManager(ILoggerAdapter<FilePaletteManager>? logger = null)
        : this(
            Path.Combine(AppContext.BaseDirectory, "Assets", "Palettes"),
            Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "Palettes"),
            logger)
    {
    }

    public event EventHandler<LedPalette>? PaletteAdded;
    public event EventHandler<LedPalette>? PaletteUpdated;
    public event EventHandler<Guid>? PaletteRemoved;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_userDir);

        // Cleared first, so a second InitializeAsync drops palettes whose files no longer exist.
        lock (_lock) _palettes.Clear();

        var builtInCount = await LoadAllAsync(_assetsDir).ConfigureAwait(false);
        // User files load after built-ins, so a user file with a built-in palette's Id replaces
        // that entry.
        var userCount = await LoadAllAsync(_userDir).ConfigureAwait(false);

        _logger?.LogInformation(
            "Loaded {0} built-in palettes, {1} user palettes, {2} total.",
            builtInCount, userCount, _palettes.Count);
    }

    public IEnumerable<LedPalette> ListAll()
    {
        // Returns a copy, so callers can iterate without holding the lock.
        lock (_lock) return _palettes.Values.ToList();
    }

    public IEnumerable<LedPalette> ListByKind(PaletteKind kind)
    {
        lock (_lock) return _palettes.Values.Where(p => p.Kind == kind).ToList();
    }

    public LedPalette? GetById(Guid id)
    {
        lock (_lock) return _palettes.TryGetValue(id, out var palette) ? palette : null;
    }

    public async Task AddAsync(LedPalette palette)
    {
        if (palette.Kind == PaletteKind.BuiltIn)
        {
            _logger?.LogWarning("Refusing to AddAsync a BuiltIn palette: {0}", palette.Name);
            return;
        }

        // The file name depends only on the Id, so adding an existing Id overwrites both its file
        // and its map entry.
        var path = Path.Combine(_userDir, $"{palette.Id}.palette.json");
        await WriteAsync(path, palette).ConfigureAwait(false);
        // The map and event change only after the write returns; if the write throws, neither is
        // touched.
        lock (_lock) _palettes[palette.Id] = palette;
        PaletteAdded?.Invoke(this, palette);
    }

    public async Task UpdateAsync(LedPalette palette)
    {
        if (palette.Kind == PaletteKind.BuiltIn)
        {
            _logger?.LogWarning("Refusing to UpdateAsync a BuiltIn palette: {0}", palette.Name);
            return;
        }

        var path = Path.Combine(_userDir, $"{palette.Id}.palette.json");
        await WriteAsync(path, palette).ConfigureAwait(false);
        lock (_lock) _palettes[palette.Id] = palette;
        PaletteUpdated?.Invoke(this, palette);
    }

    public Task<bool> DeleteAsync(Guid id)
    {
        LedPalette? palette;
        lock (_lock)
        {
            // An unknown Id returns false without touching disk.
            if (!_palettes.TryGetValue(id, out palette)) return Task.FromResult(false);
        }

        if (palette.Kind == PaletteKind.BuiltIn)
        {
            _logger?.LogWarning("Refusing to DeleteAsync a BuiltIn palette: {0}", palette.Name);
            return Task.FromResult(false);
        }

        var path = Path.Combine(_userDir, $"{id}.palette.json");
        // Only the user-folder file is removed; a missing file still lets the map entry go.
        if (File.Exists(path)) File.Delete(path);

        lock (_lock) _palettes.Remove(id);

        PaletteRemoved?.Invoke(this, id);
        return Task.FromResult(true);
    }

    private Task<int> LoadAllAsync(string dir)
    {
        if (!Directory.Exists(dir)) return Task.FromResult(0);

        var loaded = 0;
        // Only files ending in ".palette.json" are read, and other files are ignored.
        foreach (var file in Directory.EnumerateFiles(dir, "*.palette.json"))
        {
            try
            {
                using var fs = File.OpenRead(file);
                var palette = _loader.Load(fs);
                // A null result from the loader counts as unreadable, and the file is skipped
                // without adding to the count.
                if (palette is null)
                {
                    _logger?.LogWarning("Skipped unreadable palette file: {0}", file);
                    continue;
                }

                lock (_lock) _palettes[palette.Id] = palette;
                loaded++;
            }
            catch (Exception ex)
            {
                // Errors are caught per file, so one bad file does not stop the rest from loading.
                _logger?.LogWarning("Failed to load palette at {0}: {1}", file, ex.Message);
            }
        }

        return Task.FromResult(loaded);
    }

    private Task WriteAsync(string path, LedPalette palette)
    {
        // Recreates the folder in case it was removed after initialization; the work is
        // synchronous despite the Task return.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = File.Create(path);
        _loader.Save(palette, stream);
        return Task.CompletedTask;
    }
}
