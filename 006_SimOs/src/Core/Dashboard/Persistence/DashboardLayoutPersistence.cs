/*
 * Keeps a user's dashboard settings in one JSON file and each user layout in its own JSON file,
 * all under one base directory. A single-slot semaphore serializes every file operation and guards
 * the cached settings and the set of layout IDs seen at the last load. Settings without a version
 * of 2 go through version detection, and version 1 files, which embed custom layouts, are
 * migrated: they are backed up, their layouts are written as separate files, and a version 2
 * settings file is written last. Loading layouts reads every JSON file, writes normalized field
 * values back, and renames files named after the raw ID to the path derived from the ID. Saving
 * and deleting first check that exactly one file maps to the ID and that its content carries that
 * ID.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Migration;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Core.Dashboard.Validation;
using SimOs.Core.IO;

namespace SimOs.Core.Dashboard.Persistence;

/// <summary>
/// Persists dashboard layouts and user settings to per-layout JSON files.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IDashboardLayoutPersistence))]
public sealed class DashboardLayoutPersistence : IDashboardLayoutPersistence, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Version stamped on every settings write; a file with no version property is read as version
    /// 1 and migrated.
    /// </summary>
    public const int CurrentSettingsVersion = 2;

    /// <summary>
    /// Format of current settings files: camelCase names, case-insensitive reads, and null
    /// properties left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions SettingsJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Used only to read version 1 settings, with enums as strings and the color converters the
    /// embedded layouts need.
    /// </summary>
    private static readonly JsonSerializerOptions LegacyJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new JsonStringEnumConverter(),
            new ColorJsonConverter(),
            new NullableColorJsonConverter(),
        },
    };

    private readonly string _baseDirectory;
    private readonly ILogger<DashboardLayoutPersistence> _logger;
    /// <summary>
    /// Read seam for every settings and layout read; the public constructor passes
    /// File.ReadAllTextAsync.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string>> _readAllTextAsync;
    /// <summary>
    /// Writer used only for migrated layouts, which are written with overwrite false.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task> _writeLayoutTextAtomicNewAsync;
    private readonly string _settingsFilePath;
    /// <summary>
    /// Not reentrant, so no method that holds it may call another public method of this class that
    /// also waits on it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// IDs returned by the last LoadLayoutsAsync plus those saved since; a save whose file has gone
    /// missing is refused if its ID is in here.
    /// </summary>
    private readonly HashSet<string> _loadedLayoutIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Volatile so that Dispose, which takes no lock, is seen by threads checking the flag after
    /// they acquire the lock.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Shared instance handed to every caller; the helpers that change settings mutate it in place
    /// before saving it.
    /// </summary>
    private DashboardUserSettings? _settingsCache;

    public DashboardLayoutPersistence(
        ILogger<DashboardLayoutPersistence> logger,
        string? baseDirectory = null)
        : this(logger, baseDirectory, File.ReadAllTextAsync)
    {
    }

    /// <summary>
    /// Allows both file seams to be replaced; with no writer given,
    /// SafeFile.WriteAllTextAtomicNewAsync is used.
    /// </summary>
    internal DashboardLayoutPersistence(
        ILogger<DashboardLayoutPersistence> logger,
        string? baseDirectory,
        Func<string, CancellationToken, Task<string>> readAllTextAsync,
        Func<string, string, CancellationToken, Task>? writeLayoutTextAtomicNewAsync = null)
    {
        ArgumentNullException.ThrowIfNull(readAllTextAsync);
        _logger = logger;
        _readAllTextAsync = readAllTextAsync;
        _writeLayoutTextAtomicNewAsync = writeLayoutTextAtomicNewAsync ?? SafeFile.WriteAllTextAtomicNewAsync;

        _baseDirectory = baseDirectory ?? DashboardsFolder.ForCurrentUser();

        _settingsFilePath = Path.Combine(_baseDirectory, "dashboardSettings.json");

        // The directory is created again before loads and writes, since it can be removed while
        // the instance lives.
        EnsureDirectoryExists();
    }

    /// <inheritdoc />
    public async Task<DashboardUserSettings> LoadSettingsAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // After the first load, the file is not read again; later changes only arrive through
            // SaveSettingsAsync.
            if (_settingsCache != null)
            {
                return _settingsCache;
            }

            // A missing file yields defaults held in memory only; nothing is written until a save.
            if (!File.Exists(_settingsFilePath))
            {
                _settingsCache = DashboardUserSettings.CreateDefault();
                return _settingsCache;
            }

            try
            {
                var json = await _readAllTextAsync(_settingsFilePath, cancellationToken);
                // A malformed document throws JsonException here and goes to the corrupt-file
                // branch below.
                var version = ReadSettingsVersion(json);
                if (version == 1)
                {
                    // Migration failures come out as InvalidDataException, which the JsonException
                    // handler does not catch, so they reach the caller and nothing is cached.
                    _settingsCache = await MigrateLegacySettingsAsync(json, cancellationToken);
                    return _settingsCache;
                }
                // Example: a version of 3 throws NotSupportedException, which passes through the
                // handler below, leaving the file as it is.
                if (version != CurrentSettingsVersion)
                {
                    throw new NotSupportedException($"Dashboard settings version {version} is not supported.");
                }

                var settings = JsonSerializer.Deserialize<DashboardUserSettings>(json, SettingsJsonOptions);
                _settingsCache = settings ?? DashboardUserSettings.CreateDefault();
                return _settingsCache;
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "Failed to deserialize dashboard settings");
                // The unreadable file is set aside first; a null result means it could not be, and
                // defaults are then refused so the source is not overwritten by a later save.
                var preserved = SafeFile.PreserveCorruptFile(_settingsFilePath);
                if (preserved == null)
                {
                    _logger.LogError("Dashboard settings could not be preserved; the source was left unchanged.");
                    throw new InvalidDataException("Dashboard settings could not be preserved; the source was left unchanged.", ex);
                }
                _logger.LogWarning("Preserved unreadable dashboard settings at {Path}", preserved);
                _settingsCache = DashboardUserSettings.CreateDefault();
                return _settingsCache;
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DashboardLayout>> LoadLayoutsAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            EnsureDirectoryExists();
            var layouts = await NormalizeLayoutFilesAsync(cancellationToken);
            // The set is rebuilt from this load only, so IDs saved earlier but no longer on disk
            // drop out.
            _loadedLayoutIds.Clear();
            foreach (var layout in layouts)
            {
                _loadedLayoutIds.Add(layout.Id);
            }

            return layouts;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task SaveSettingsAsync(DashboardUserSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await _lock.WaitAsync(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Sets the version on the caller's object, which becomes the cached instance once the
            // write succeeds.
            settings.Version = CurrentSettingsVersion;
            await WriteSettingsAsync(settings, cancellationToken);
            _settingsCache = settings;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task SaveLayoutAsync(DashboardLayout layout, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Built-in layouts are refused with only a warning, before the lock is taken, and nothing
        // is written.
        if (layout.IsBuiltIn)
        {
            _logger.LogWarning("Cannot save built-in layout: {LayoutId}", layout.Id);
            return;
        }

        await _lock.WaitAsync(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            EnsureDirectoryExists();
            var (existingPath, canSave) = await GetLayoutFileStateAsync(
                layout.Id, cancellationToken);
            // False for an unusable ID, a previously loaded layout whose file is gone, a
            // directory, an unreadable file, or a file holding another ID.
            if (!canSave)
            {
                throw new InvalidDataException($"Dashboard layout ID '{layout.Id}' cannot be saved safely.");
            }

            // Overwrites the existing file at its on-disk path when one was found, otherwise
            // writes to the derived path.
            await WriteLayoutAsync(
                layout, cancellationToken, existingPath, overwrite: true);
            _loadedLayoutIds.Add(layout.Id);
            _logger.LogInformation("Saved dashboard layout: {LayoutId}", layout.Id);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<bool> DeleteLayoutAsync(string layoutId, CancellationToken cancellationToken = default)
    {
        // Settings are read before taking the lock, because LoadSettingsAsync waits on the same
        // non-reentrant semaphore.
        var settings = await LoadSettingsAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // This may rename a file named after the raw ID before it is deleted, and throws if
            // two files map to the ID.
            var (layoutPath, _) = await GetLayoutFileStateAsync(
                layoutId, cancellationToken);
            if (layoutPath == null)
            {
                // No file, or a file whose content carries a different ID, counts as not found and
                // nothing is deleted.
                return false;
            }

            File.Delete(layoutPath);
            _loadedLayoutIds.Remove(layoutId);
        }
        finally
        {
            _lock.Release();
        }

        // The selection is cleared only after the lock is released, since SaveSettingsAsync takes
        // it again.
        if (string.Equals(settings.SelectedLayoutId, layoutId, StringComparison.Ordinal))
        {
            settings.SelectedLayoutId = null;
            await SaveSettingsAsync(settings, cancellationToken);
        }

        return true;
    }

    /// <inheritdoc />
    public async Task SetSelectedLayoutAsync(string? layoutId, CancellationToken cancellationToken = default)
    {
        // The ID is stored as given, without checking that such a layout exists.
        var settings = await LoadSettingsAsync(cancellationToken);
        settings.SelectedLayoutId = layoutId;
        await SaveSettingsAsync(settings, cancellationToken);
    }

    /// <inheritdoc />
    public async Task SaveCycleStatesAsync(IReadOnlyDictionary<string, int> cycleStates, CancellationToken cancellationToken = default)
    {
        var settings = await LoadSettingsAsync(cancellationToken);
        // Replaces all stored states rather than merging, so keys absent from the argument are
        // dropped.
        settings.PodCycleStates.Clear();
        foreach (var kvp in cycleStates)
        {
            settings.PodCycleStates[kvp.Key] = kvp.Value;
        }
        await SaveSettingsAsync(settings, cancellationToken);
    }

    public void Dispose()
    {
        _disposed = true;
    }

    public async ValueTask DisposeAsync()
    {
        // Waits for any operation holding the lock to finish before marking the instance disposed.
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            _disposed = true;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Finds the top-level version property by case-insensitive name, reading it as a 32-bit
    /// integer.
    /// </summary>
    private static int ReadSettingsVersion(string json)
    {
        using var document = JsonDocument.Parse(json);
        int? version = null;
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (string.Equals(property.Name, "version", StringComparison.OrdinalIgnoreCase))
            {
                // Example: both "version" and "Version" present throws InvalidDataException, which
                // the settings load does not treat as corruption.
                if (version.HasValue) throw new InvalidDataException("Dashboard settings contains duplicate version properties.");
                // Example: "version": "2" as a string is not an integer and throws JsonException,
                // so the file is set aside as corrupt.
                if (!property.Value.TryGetInt32(out var parsed)) throw new JsonException("Dashboard settings version must be an integer.");
                version = parsed;
            }
        }
        // Settings written before versioning have no such property and count as version 1.
        return version ?? 1;
    }

    /// <summary>
    /// The order keeps the source recoverable: existing files are checked, then the backup is made,
    /// then new layout files, and the settings file is overwritten last. If a layout write fails,
    /// the version 1 file remains, so the next load migrates again, and layouts written on the
    /// earlier attempt match their files and are skipped.
    /// </summary>
    private async Task<DashboardUserSettings> MigrateLegacySettingsAsync(string json, CancellationToken cancellationToken)
    {
        try
        {
            // Counted from the raw JSON so that entries lost while recovering layouts show up as a
            // mismatch.
            var sourceLayoutCount = CountLegacyLayouts(json);
            var legacy = JsonSerializer.Deserialize<LegacyDashboardUserSettings>(json, LegacyJsonOptions)
                ?? throw new JsonException("Dashboard settings deserialized to null.");
            var recoveredLayouts = GetRecoveredLayouts(legacy, sourceLayoutCount);
            var layoutsToWrite = new List<DashboardLayout>(recoveredLayouts.Count);
            foreach (var layout in recoveredLayouts)
            {
                // Returns false when no file exists, true when an identical file already exists,
                // and throws when a different file is in the way.
                if (!await IsMatchingMigratedLayoutAsync(layout, cancellationToken))
                {
                    layoutsToWrite.Add(layout);
                }
            }

            await PreserveLegacySettingsAsync(cancellationToken);

            // Built-in flags are cleared before writing, the same way the comparison in
            // IsMatchingMigratedLayoutAsync clears them.
            foreach (var layout in layoutsToWrite.Select(layout => layout with { IsBuiltIn = false }))
            {
                await WriteLayoutAsync(layout, cancellationToken, overwrite: false);
            }

            // Copies the cycle states into a case-sensitive dictionary whatever comparer the
            // deserializer produced.
            var settings = new DashboardUserSettings
            {
                SelectedLayoutId = legacy.SelectedLayoutId,
                PodCycleStates = new Dictionary<string, int>(legacy.PodCycleStates, StringComparer.Ordinal),
                Version = CurrentSettingsVersion,
            };
            await WriteSettingsAsync(settings, cancellationToken);

            _logger.LogInformation("Migrated {LayoutCount} dashboard layouts", recoveredLayouts.Count);
            return settings;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not InvalidDataException)
        {
            _logger.LogError(ex, "Dashboard migration failed; the legacy settings source was left recoverable.");
            throw new InvalidDataException("Dashboard migration failed; the legacy settings source was left recoverable.", ex);
        }
    }

    private static int CountLegacyLayouts(string json)
    {
        using var document = JsonDocument.Parse(json);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // Only the first customLayouts property, matched by case-insensitive name, is counted;
            // if it is missing, the count is 0.
            if (!string.Equals(property.Name, "customLayouts", StringComparison.OrdinalIgnoreCase)) continue;
            // Null or an object in place of an array is rejected rather than counted as zero.
            if (property.Value.ValueKind != JsonValueKind.Array) throw new JsonException("Legacy customLayouts must be an array.");
            return property.Value.GetArrayLength();
        }
        return 0;
    }

    /// <summary>
    /// Keeps non-null layouts whose IDs are non-blank and map to a usable path, the first one for
    /// each path.
    /// </summary>
    private List<DashboardLayout> GetRecoveredLayouts(LegacyDashboardUserSettings legacy, int sourceLayoutCount)
    {
        var recoveredLayouts = new List<DashboardLayout>(legacy.CustomLayouts.Count);
        // Paths are compared ignoring case, so two IDs whose paths differ only in case count as
        // one layout.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var layout in legacy.CustomLayouts)
        {
            if (layout == null || string.IsNullOrWhiteSpace(layout.Id)) continue;
            if (!TryGetLayoutPath(layout.Id, out var layoutPath)) continue;
            if (paths.Add(layoutPath)) recoveredLayouts.Add(layout);
        }

        // Example: three source entries where one has an empty ID yields 2 recovered, not 3, and
        // migration stops before any file is touched.
        if (recoveredLayouts.Count != sourceLayoutCount)
        {
            var message = $"Legacy dashboard settings contained {sourceLayoutCount} custom layouts but recovered {recoveredLayouts.Count}; the source file was left unchanged.";
            _logger.LogError("{Message}", message);
            throw new InvalidDataException(message);
        }

        return recoveredLayouts;
    }

    private async Task WriteLayoutAsync(
        DashboardLayout layout,
        CancellationToken cancellationToken,
        string? existingPath = null,
        bool overwrite = true)
    {
        // The ID is checked even when an existing path is given, so a layout is never written
        // under an ID without a usable path.
        if (!TryGetLayoutPath(layout.Id, out var layoutPath))
        {
            throw new InvalidDataException($"Dashboard layout ID '{layout.Id}' cannot be saved safely.");
        }

        var destination = existingPath ?? layoutPath;
        var json = DashboardLayoutJson.Serialize(layout);
        if (overwrite)
        {
            await SafeFile.WriteAllTextAtomicAsync(destination, json, cancellationToken);
        }
        else
        {
            await _writeLayoutTextAtomicNewAsync(destination, json, cancellationToken);
        }
    }

    private async Task WriteSettingsAsync(DashboardUserSettings settings, CancellationToken cancellationToken)
    {
        EnsureDirectoryExists();
        var json = JsonSerializer.Serialize(settings, SettingsJsonOptions);
        await SafeFile.WriteAllTextAtomicAsync(_settingsFilePath, json, cancellationToken);
    }

    /// <summary>
    /// Copies the raw bytes, so the backup matches the version 1 file exactly.
    /// </summary>
    private async Task PreserveLegacySettingsAsync(CancellationToken cancellationToken)
    {
        var backupPath = _settingsFilePath + ".bak";
        // An existing .bak is never overwritten; a second backup gets the extension ".bak." plus a
        // time-ordered GUID in hex.
        if (File.Exists(backupPath)) backupPath = backupPath + "." + Guid.CreateVersion7().ToString("N");
        var bytes = await File.ReadAllBytesAsync(_settingsFilePath, cancellationToken);
        await SafeFile.WriteAllBytesAtomicAsync(backupPath, bytes, cancellationToken);
    }

    /// <summary>
    /// Path is non-null only when one file whose content carries this ID was found; CanSave says
    /// whether writing this ID is allowed.
    /// </summary>
    private async Task<(string? Path, bool CanSave)> GetLayoutFileStateAsync(
        string layoutId,
        CancellationToken cancellationToken)
    {
        if (!TryGetLayoutPath(layoutId, out var layoutPath))
        {
            return (null, false);
        }

        var rawAliasPath = TryGetRawAliasPath(layoutId, layoutPath);
        var existingPaths = FindExistingLayoutPaths(layoutPath, rawAliasPath);
        // Example: both the derived file and the raw-named file exist for one ID, so neither is
        // chosen and the call throws.
        if (existingPaths.Count > 1)
        {
            _logger.LogError(
                "Multiple dashboard files map to {Path}",
                layoutPath);
            throw new InvalidDataException(
                $"Multiple dashboard files map to '{layoutId}'.");
        }
        var existingPath = existingPaths.Count == 0 ? null : existingPaths[0];
        if (existingPath == null)
        {
            // With no file, a save may create one only if the ID was not seen at load; a loaded
            // layout whose file vanished is not recreated.
            return (null, !_loadedLayoutIds.Contains(layoutId));
        }

        // The match may be a directory, since directory entries are searched too, and that is
        // treated as not saveable.
        if (!File.Exists(existingPath))
        {
            return (null, false);
        }

        try
        {
            var json = await _readAllTextAsync(existingPath, cancellationToken);
            var existingLayout = DashboardLayoutJson.Deserialize(json);
            if (existingLayout == null ||
                !string.Equals(existingLayout.Id, layoutId, StringComparison.Ordinal))
            {
                return (null, false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any read or parse failure leaves the file untouched and reports it as not saveable
            // instead of overwriting it.
            return (null, false);
        }

        // Matching ignores case, and the path is returned with the case it has on disk.
        if (string.Equals(existingPath, layoutPath, StringComparison.OrdinalIgnoreCase))
        {
            return (existingPath, true);
        }

        if (rawAliasPath == null ||
            !string.Equals(existingPath, rawAliasPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"Dashboard layout '{layoutId}' has an unsupported file path.");
        }

        try
        {
            // Renames the raw-named file to the derived path without overwriting, so later writes
            // and loads find it there.
            File.Move(existingPath, layoutPath, overwrite: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(
                ex,
                "Could not adopt dashboard layout file for {LayoutId}",
                layoutId);
            throw new InvalidDataException(
                $"Dashboard layout '{layoutId}' could not be adopted safely.",
                ex);
        }

        return (layoutPath, true);
    }

    private bool TryGetLayoutPath(string layoutId, out string layoutPath)
    {
        return DashboardLayoutFilePath.TryGet(_baseDirectory, layoutId, out layoutPath);
    }

    /// <summary>
    /// Used only by migration's check for an existing layout file.
    /// </summary>
    private string? FindExistingLayoutPath(string layoutPath)
    {
        return DashboardLayoutFilePath.FindExistingPath(_baseDirectory, layoutPath);
    }

    /// <summary>
    /// Returns the path of the file named after the raw ID, or null when that name has invalid
    /// characters or equals the derived path ignoring case.
    /// </summary>
    private string? TryGetRawAliasPath(string layoutId, string layoutPath)
    {
        var fileName = layoutId + ".json";
        var invalid = Path.GetInvalidFileNameChars();
        if (fileName.IndexOfAny(invalid) >= 0) return null;
        var aliasPath = Path.Combine(_baseDirectory, fileName);
        return string.Equals(aliasPath, layoutPath, StringComparison.OrdinalIgnoreCase)
            ? null
            : aliasPath;
    }

    /// <summary>
    /// Matches directory entries by name only, ignoring case, so on a case-sensitive file system
    /// "a.json" and "A.json" both match and count as two.
    /// </summary>
    private IReadOnlyList<string> FindExistingLayoutPaths(
        string layoutPath,
        string? rawAliasPath)
    {
        if (!Directory.Exists(_baseDirectory))
        {
            return Array.Empty<string>();
        }

        var canonicalFileName = Path.GetFileName(layoutPath);
        var aliasFileName = rawAliasPath == null
            ? null
            : Path.GetFileName(rawAliasPath);
        var paths = new List<string>();
        foreach (var candidate in Directory.EnumerateFileSystemEntries(
                     _baseDirectory,
                     "*.json"))
        {
            var candidateFileName = Path.GetFileName(candidate);
            if (string.Equals(candidateFileName, canonicalFileName,
                    StringComparison.OrdinalIgnoreCase) ||
                (aliasFileName != null && string.Equals(
                    candidateFileName,
                    aliasFileName,
                    StringComparison.OrdinalIgnoreCase)))
            {
                paths.Add(candidate);
            }
        }

        return paths;
    }

    /// <summary>
    /// A file that fails to read or parse is logged and skipped, but InvalidDataException, from an
    /// unusable ID or two files for one path, stops the whole load. Files are renamed only after
    /// every file has been read, so a conflict found late stops the load before any rename.
    /// </summary>
    private async Task<IReadOnlyList<DashboardLayout>> NormalizeLayoutFilesAsync(CancellationToken cancellationToken)
    {
        var layouts = new List<DashboardLayout>();
        var layoutFiles = new Dictionary<string, (DashboardLayout Layout, string Path)>(StringComparer.OrdinalIgnoreCase);

        foreach (var filePath in Directory.EnumerateFiles(_baseDirectory, "*.json"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The settings file lives in the same directory and is skipped here.
            if (DashboardLayoutFilePath.IsSettingsFile(filePath)) continue;

            try
            {
                var json = await _readAllTextAsync(filePath, cancellationToken);
                LogRetiredFormatStringWarnings(json);
                var layout = DashboardModelConverter.ReportUnknownValues(
                    () => DashboardLayoutJson.Deserialize(json),
                    (enumName, value) => _logger.LogWarning(
                        "Dashboard layout {Path} has an unknown {EnumType} value {Value}; the default is used",
                        filePath, enumName, value));

                if (layout == null) continue;
                // Normalized values are written back to the file's current path here, before the
                // path checks below.
                layout = await ApplyFieldInvariantsAsync(layout, filePath, cancellationToken);

                if (!TryGetLayoutPath(layout.Id, out var layoutPath))
                {
                    throw new InvalidDataException($"Dashboard layout ID '{layout.Id}' cannot be loaded safely.");
                }

                // Keys are derived paths compared ignoring case; a second file for the same
                // derived path, such as a raw-named copy, is a conflict.
                if (!layoutFiles.TryAdd(layoutPath, (layout, filePath)))
                {
                    _logger.LogError(
                        "Multiple dashboard files map to {Path}",
                        layoutPath);
                    throw new InvalidDataException(
                        $"Multiple dashboard files map to '{layout.Id}'.");
                }

                layouts.Add(layout);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not InvalidDataException)
            {
                _logger.LogWarning(ex, "Skipping unreadable dashboard layout: {Path}", filePath);
            }
        }

        foreach (var layoutFile in layoutFiles)
        {
            // Already at its derived path, ignoring case, so nothing is renamed.
            if (string.Equals(layoutFile.Value.Path, layoutFile.Key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var fileName = layoutFile.Value.Layout.Id + ".json";
            // Only a file named exactly after the raw ID plus ".json" is renamed; any other name
            // for that ID is rejected.
            if (!string.Equals(
                    Path.GetFileName(layoutFile.Value.Path),
                    fileName,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"Dashboard layout '{layoutFile.Value.Layout.Id}' has an unsupported file path.");
            }

            try
            {
                File.Move(layoutFile.Value.Path, layoutFile.Key, overwrite: false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogError(ex, "Could not adopt dashboard layout file for {LayoutId}", layoutFile.Value.Layout.Id);
                throw new InvalidDataException(
                    $"Dashboard layout '{layoutFile.Value.Layout.Id}' could not be adopted safely.",
                    ex);
            }
        }

        return layouts;
    }

    private async Task<DashboardLayout> ApplyFieldInvariantsAsync(
        DashboardLayout layout,
        string filePath,
        CancellationToken cancellationToken)
    {
        var invariantResult = DashboardLayoutFieldInvariants.Normalize(layout);
        // No changes means no write and the layout as read is returned.
        if (invariantResult.Normalizations.Count == 0) return layout;

        _logger.LogWarning(
            "Normalized out-of-range fields while loading dashboard layout '{LayoutId}': {Normalizations}",
            invariantResult.Layout.Id,
            string.Join("; ", invariantResult.Normalizations));
        var normalizedJson = DashboardLayoutJson.Serialize(invariantResult.Layout);
        // The normalized layout replaces the file contents, so the warning is logged only once per
        // fix.
        await SafeFile.WriteAllTextAtomicAsync(filePath, normalizedJson, cancellationToken);
        return invariantResult.Layout;
    }

    private void LogRetiredFormatStringWarnings(string json)
    {
        // Only logs warnings; the layout as read is not changed.
        foreach (var issue in DashboardDocumentLinter.Lint(json))
        {
            if (DashboardDocumentLinter.IsRetiredFormatStringKey(issue.Key))
            {
                _logger.LogWarning(
                    "Dashboard component {ComponentId} uses retired style property {StyleProperty}",
                    issue.ComponentId,
                    issue.Key);
            }
        }
    }

    private async Task<bool> IsMatchingMigratedLayoutAsync(
        DashboardLayout layout, CancellationToken cancellationToken)
    {
        if (!TryGetLayoutPath(layout.Id, out var layoutPath))
        {
            throw new InvalidDataException($"Dashboard layout ID '{layout.Id}' cannot be saved safely.");
        }

        var existingPath = FindExistingLayoutPath(layoutPath);
        if (existingPath == null) return false;
        // A directory with the layout's file name blocks migration rather than being treated as no
        // file.
        if (Directory.Exists(existingPath))
        {
            throw new InvalidDataException($"Dashboard migration cannot overwrite the existing layout file for '{layout.Id}'.");
        }

        try
        {
            using var existingDocument = JsonDocument.Parse(
                await _readAllTextAsync(existingPath, cancellationToken));
            // The expected document is built the same way the migrated layout would be written, so
            // equal content means the write can be skipped.
            var expectedJson = DashboardLayoutJson.Serialize(layout with { IsBuiltIn = false });
            using var expectedDocument = JsonDocument.Parse(expectedJson);
            if (HasMatchingLayoutContent(existingDocument.RootElement, expectedDocument.RootElement))
            {
                return true;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new InvalidDataException(
                $"Dashboard migration cannot verify the existing layout file for '{layout.Id}'.",
                ex);
        }

        // Reached when the existing file parses but differs, so migration stops instead of
        // replacing the user's file.
        throw new InvalidDataException($"Dashboard migration cannot overwrite the existing layout file for '{layout.Id}'.");
    }

    /// <summary>
    /// Two layouts match when, ignoring the createdAt and modifiedAt properties, both have the same
    /// property names and every value is deeply equal.
    /// </summary>
    private static bool HasMatchingLayoutContent(JsonElement existing, JsonElement expected)
    {
        if (existing.ValueKind != JsonValueKind.Object ||
            expected.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var existingPropertyCount = 0;
        foreach (var property in existing.EnumerateObject())
        {
            if (!IsLayoutAuditProperty(property.Name))
            {
                existingPropertyCount++;
            }
        }

        var expectedPropertyCount = 0;
        foreach (var property in expected.EnumerateObject())
        {
            if (IsLayoutAuditProperty(property.Name)) continue;
            expectedPropertyCount++;
            if (!existing.TryGetProperty(property.Name, out var existingProperty) ||
                !JsonElement.DeepEquals(existingProperty, property.Value))
            {
                return false;
            }
        }

        // The counts catch extra properties in the existing file. Example: existing {id, name,
        // createdAt, extra} against expected {id, name, createdAt} gives 3 against 2, so no match.
        return existingPropertyCount == expectedPropertyCount;
    }

    private static bool IsLayoutAuditProperty(string propertyName)
    {
        // Compared case-sensitively, so a property named "CreatedAt" counts as content.
        return string.Equals(propertyName, "createdAt", StringComparison.Ordinal) ||
               string.Equals(propertyName, "modifiedAt", StringComparison.Ordinal);
    }

    private void EnsureDirectoryExists()
    {
        Directory.CreateDirectory(_baseDirectory);
    }

    /// <summary>
    /// Shape of version 1 settings, which carried custom layouts inside the settings file.
    /// </summary>
    private sealed class LegacyDashboardUserSettings
    {
        public string? SelectedLayoutId { get; init; }

        public List<DashboardLayout> CustomLayouts { get; init; } = [];

        public Dictionary<string, int> PodCycleStates { get; init; } = new(StringComparer.Ordinal);
    }
}
