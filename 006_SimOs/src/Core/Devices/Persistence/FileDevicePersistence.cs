/*
 * Stores device identities and per-device settings as JSON files under one base directory: a
 * single devices.json list, plus one settings file per device in a settings subfolder. Identities
 * are read once into an in-memory list, and every change rewrites the whole list. A single
 * semaphore serializes cache access and settings writes, and each write goes through a temp file
 * that is then moved over the target. In safe mode, LED profile and dashboard selections are kept
 * in memory and laid over loaded settings, while the file keeps the user's stored choices.
 * NullDevicePersistence is a do-nothing implementation of the same interface.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SimOs.Core.Diagnostics;
using SimOs.Services;
using static System.IO.File;
using static System.IO.Directory;
using static System.IO.Path;
using static System.Text.Json.JsonNamingPolicy;
using static System.Text.Json.JsonSerializer;
using static System.Text.Json.Nodes.JsonNode;
using static SimOs.Core.Devices.State.UsbTreePathMatcher;
using static SimOs.Services.SimOsDeviceInteractionService;
using static SimOs.Core.UserDocuments;

namespace SimOs.Core.Devices.Persistence;

public interface IDevicePersistence
{
    /// <summary>
    /// The default accessors ignore subscribers, so an implementation that declares no event of its
    /// own never notifies anyone.
    /// </summary>
    event Action<DeviceSettings>? DeviceSettingsUpdated
    {
        add { }
        remove { }
    }

    Task<IReadOnlyList<DeviceIdentity>> LoadDeviceIdentitiesAsync(CancellationToken cancellationToken = default);
    Task SaveDeviceIdentityAsync(DeviceIdentity identity, CancellationToken cancellationToken = default);
    Task DeleteDeviceIdentityAsync(Guid persistentId, CancellationToken cancellationToken = default);
    Task<DeviceIdentity?> FindBySerialNumberAsync(string serialNumber, CancellationToken cancellationToken = default);
    Task<DeviceIdentity?> FindByIdAsync(Guid persistentId, CancellationToken cancellationToken = default);
    Task<DeviceIdentity?> FindByUsbTreePathAsync(string usbTreePath, CancellationToken cancellationToken = default);

    Task<DeviceSettings?> LoadDeviceSettingsAsync(Guid deviceId, CancellationToken cancellationToken = default);
    Task<DeviceSettings> UpdateDeviceSettingsAsync(Guid deviceId, Action<DeviceSettings> update, CancellationToken cancellationToken = default);

    Task UpdateLastSeenAsync(Guid persistentId, DateTime lastSeen, CancellationToken cancellationToken = default);
    Task UpdateUsbTreePathAsync(Guid persistentId, string usbTreePath, CancellationToken cancellationToken = default);
    Task UpdateUserAssignedNameAsync(Guid persistentId, string? userAssignedName, CancellationToken cancellationToken = default);
    Task UpdateDevicePageLinkAsync(Guid persistentId, string? devicePageLink, CancellationToken cancellationToken = default);
}

/// <summary>
/// Keeps nothing: lookups find nothing, and writes complete at once without effect.
/// </summary>
internal sealed class NullDevicePersistence : IDevicePersistence
{
    public Task<IReadOnlyList<DeviceIdentity>> LoadDeviceIdentitiesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<DeviceIdentity>>(Array.Empty<DeviceIdentity>());

    public Task SaveDeviceIdentityAsync(DeviceIdentity identity, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task DeleteDeviceIdentityAsync(Guid persistentId, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task<DeviceIdentity?> FindBySerialNumberAsync(string serialNumber, CancellationToken cancellationToken = default)
        => Task.FromResult<DeviceIdentity?>(null);

    public Task<DeviceIdentity?> FindByIdAsync(Guid persistentId, CancellationToken cancellationToken = default)
        => Task.FromResult<DeviceIdentity?>(null);

    public Task<DeviceIdentity?> FindByUsbTreePathAsync(string usbTreePath, CancellationToken cancellationToken = default)
        => Task.FromResult<DeviceIdentity?>(null);

    public Task<DeviceSettings?> LoadDeviceSettingsAsync(Guid deviceId, CancellationToken cancellationToken = default)
        => Task.FromResult<DeviceSettings?>(null);

    public Task<DeviceSettings> UpdateDeviceSettingsAsync(Guid deviceId, Action<DeviceSettings> update, CancellationToken cancellationToken = default)
    {
        // A fresh default is built on each call, so updates never build on one another and nothing
        // is remembered between calls.
        DeviceSettings settings = DeviceSettings.CreateDefault(deviceId);
        update(settings);
        return Task.FromResult(settings);
    }

    public Task UpdateLastSeenAsync(Guid persistentId, DateTime lastSeen, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task UpdateUsbTreePathAsync(Guid persistentId, string usbTreePath, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task UpdateUserAssignedNameAsync(Guid persistentId, string? userAssignedName, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task UpdateDevicePageLinkAsync(Guid persistentId, string? devicePageLink, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}

/// <summary>
/// File-based device persistence that stores device identities and settings in JSON files.
/// Provides thread-safe read/write operations for device identity mapping and settings.
/// </summary>
[ServiceRegistration(ServiceType = typeof(IDevicePersistence))]
public sealed class FileDevicePersistence : IDevicePersistence, IDisposable
{
    private readonly SafeModeState? _safeMode;
    /// <summary>
    /// One non-reentrant semaphore guards both the identities cache and the settings files; code
    /// holding it must not call another method here that waits on it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Safe-mode LED profile and dashboard selections by device id. They live only in memory, so a
    /// restart without safe mode falls back to what the files hold.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SafeModeSelection> _safeModeSelections = new();
    private bool _disposed;

    public event Action<DeviceSettings>? DeviceSettingsUpdated;
    private readonly string _baseDirectory;
    private readonly string _identitiesFilePath;
    private readonly string _settingsDirectory;

    // In-memory cache of identities for quick access
    private List<DeviceIdentity>? _identitiesCache;

    /// <summary>
    /// Camel-case names and string enums set the key spelling that
    /// SerializeKeepingStoredLedProfileChoiceAsync relies on when it overwrites keys by name.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    public FileDevicePersistence(SafeModeState? safeMode = null)
        : this(Combine(UserDocuments.Folder, "IXTADOR simOS", "Devices"), safeMode)
    {
    }

    internal FileDevicePersistence(string baseDirectory, SafeModeState? safeMode = null)
    {
        _safeMode = safeMode;
        _baseDirectory = baseDirectory;
        _identitiesFilePath = Combine(_baseDirectory, "devices.json");
        _settingsDirectory = Combine(_baseDirectory, "settings");

        // Creating the folders up front means the first write does not fail on a missing path.
        EnsureDirectoriesExist();
    }

    #region IDevicePersistence Implementation

    public async Task<IReadOnlyList<DeviceIdentity>> LoadDeviceIdentitiesAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_identitiesCache == null)
            {
                // Loading is lazy. Each method that touches the cache checks for null under the
                // lock, so only one caller ever reads the file.
                await LoadIdentitiesCacheInternalAsync(cancellationToken);
            }
            // This is a read-only copy of the cache list taken under the lock. Later saves under
            // the lock do not change the list a caller is enumerating.
            return _identitiesCache!.ToList().AsReadOnly();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SaveDeviceIdentityAsync(DeviceIdentity identity, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_identitiesCache == null)
            {
                await LoadIdentitiesCacheInternalAsync(cancellationToken);
            }

            // Identities are matched by PersistentId, so saving an id that is already known
            // replaces its entry in place instead of adding a duplicate.
            var existingIndex = _identitiesCache!.FindIndex(d => d.PersistentId == identity.PersistentId);
            if (existingIndex >= 0)
            {
                _identitiesCache[existingIndex] = identity;
            }
            else
            {
                _identitiesCache.Add(identity);
            }

            // The whole list is rewritten on every save, not just the changed entry.
            await SaveIdentitiesCacheInternalAsync(cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task DeleteDeviceIdentityAsync(Guid persistentId, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_identitiesCache == null)
            {
                await LoadIdentitiesCacheInternalAsync(cancellationToken);
            }

            var removed = _identitiesCache!.RemoveAll(d => d.PersistentId == persistentId) > 0;
            if (removed)
            {
                // The list is saved before the settings file is removed. An id that is not in the
                // list leaves any settings file for it on disk.
                await SaveIdentitiesCacheInternalAsync(cancellationToken);
                // Also delete the settings file
                var settingsPath = GetSettingsFilePath(persistentId);
                if (File.Exists(settingsPath))
                {
                    File.Delete(settingsPath);
                }
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<DeviceIdentity?> FindBySerialNumberAsync(string serialNumber, CancellationToken cancellationToken = default)
    {
        // This goes through LoadDeviceIdentitiesAsync, which takes the lock itself, so none of the
        // Find methods may be called while the lock is held.
        var identities = await LoadDeviceIdentitiesAsync(cancellationToken);
        var exactMatch = identities.FirstOrDefault(d => d.SerialNumber.Equals(serialNumber, StringComparison.OrdinalIgnoreCase));
        if (exactMatch != null)
        {
            return exactMatch;
        }

        // Only runs when no serial matched exactly (case-insensitive), so an exact match always
        // wins over entries that match only once both sides pass through GetShortSerialFromUsb.
        var normalizedIncoming = GetShortSerialFromUsb(serialNumber);
        return identities.FirstOrDefault(d =>
            GetShortSerialFromUsb(d.SerialNumber).Equals(normalizedIncoming, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<DeviceIdentity?> FindByIdAsync(Guid persistentId, CancellationToken cancellationToken = default)
    {
        var identities = await LoadDeviceIdentitiesAsync(cancellationToken);
        return identities.FirstOrDefault(d => d.PersistentId == persistentId);
    }

    public async Task<DeviceIdentity?> FindByUsbTreePathAsync(string usbTreePath, CancellationToken cancellationToken = default)
    {
        // A null or empty path returns null before the identities are loaded.
        if (string.IsNullOrEmpty(usbTreePath))
        {
            return null;
        }

        var identities = await LoadDeviceIdentitiesAsync(cancellationToken);
        DeviceIdentity? hubMatch = null;
        foreach (var identity in identities)
        {
            // Only identities whose last known path passes SharesParentChain with the given path
            // count as candidates.
            if (!SharesParentChain(identity.LastKnownUsbTreePath, usbTreePath))
            {
                continue;
            }

            if (hubMatch != null)
            {
                // An ambiguous path gives no match. With two candidates, the second one causes
                // null to be returned; with exactly one, that identity is returned; with none,
                // null is returned.
                return null;
            }

            hubMatch = identity;
        }

        return hubMatch;
    }

    public async Task<DeviceSettings?> LoadDeviceSettingsAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        var settings = ApplySafeModeSelection(await ReadDeviceSettingsAsync(deviceId, cancellationToken));
        // When the loaded settings report RequiresBrightnessSettingsRewrite, they are written back
        // at once so the file matches what is returned. The SaveDeviceSettingsAsync path raises no
        // DeviceSettingsUpdated event.
        if (settings?.RequiresBrightnessSettingsRewrite == true)
        {
            await SaveDeviceSettingsAsync(settings, cancellationToken);
        }

        return settings;
    }

    public async Task SaveDeviceSettingsAsync(DeviceSettings settings, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Writes directly and raises no event, unlike UpdateDeviceSettingsAsync.
            await WriteDeviceSettingsAsync(settings, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<DeviceSettings> UpdateDeviceSettingsAsync(Guid deviceId, Action<DeviceSettings> update, CancellationToken cancellationToken = default)
    {
        DeviceSettings settings;

        await _lock.WaitAsync(cancellationToken);
        try
        {
            // A missing or unparsable file gives defaults, so update always receives an object.
            // The delegate runs under the lock and must not call back into locked methods. If it
            // throws, the lock is released and nothing is written.
            settings = ApplySafeModeSelection(await ReadDeviceSettingsAsync(deviceId, cancellationToken))
                       ?? DeviceSettings.CreateDefault(deviceId);
            update(settings);

            await WriteDeviceSettingsAsync(settings, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }

        // The event is raised after the lock is released. A handler that calls
        // UpdateDeviceSettingsAsync again would otherwise wait forever on the non-reentrant
        // semaphore.
        DeviceSettingsUpdated?.Invoke(settings);
        return settings;
    }

    /// <summary>
    /// Takes no lock of its own. A missing file gives null, and so does JSON that fails to parse,
    /// after it is backed up. Other read errors reach the caller.
    /// </summary>
    private async Task<DeviceSettings?> ReadDeviceSettingsAsync(Guid deviceId, CancellationToken cancellationToken)
    {
        var settingsPath = GetSettingsFilePath(deviceId);
        if (!File.Exists(settingsPath))
        {
            return null;
        }

        try
        {
            var content = await ReadAllTextAsync(settingsPath, cancellationToken);
            return Deserialize<DeviceSettings>(content, JsonOptions);
        }
        catch (JsonException)
        {
            PreserveCorruptFile(settingsPath);
            return null;
        }
    }

    private async Task WriteDeviceSettingsAsync(DeviceSettings settings, CancellationToken cancellationToken)
    {
        // Recreates the folders in case they were removed after construction.
        EnsureDirectoriesExist();
        var settingsPath = GetSettingsFilePath(settings.DeviceId);

        // Outside safe mode, the settings are written exactly as given.
        var content = _safeMode?.IsActive == true
            ? await SerializeKeepingStoredLedProfileChoiceAsync(settings, cancellationToken)
            : Serialize(settings, JsonOptions);
        await WriteAtomicAsync(settingsPath, content, cancellationToken);
    }

    private DeviceSettings? ApplySafeModeSelection(DeviceSettings? settings)
    {
        // Only overlays when safe mode is active and a selection has been recorded for this
        // device; otherwise the settings pass through unchanged.
        if (settings != null && _safeMode?.IsActive == true &&
            _safeModeSelections.TryGetValue(settings.DeviceId, out var selection))
        {
            settings.SelectedLedProfileId = selection.LedProfileId;
            settings.LedProfileSelectionCleared = selection.LedProfileCleared;
            settings.SelectedDashboardLayoutId = selection.DashboardLayoutId;
            settings.SelectedDashboardColorwayId = selection.DashboardColorwayId;
        }

        return settings;
    }

    /// <summary>
    /// Example: the file holds LED profile A and the user picks B in safe mode. B goes into
    /// _safeModeSelections and A stays in the file. Later loads get B through
    /// ApplySafeModeSelection, and a normal start reads A again.
    /// </summary>
    private async Task<string> SerializeKeepingStoredLedProfileChoiceAsync(
        DeviceSettings settings, CancellationToken cancellationToken)
    {
        // Safe mode changes the selection only in memory;
        // the user's stored choice must survive so they get it back on a normal start.
        var normal = CamelCase.ConvertName("SelectedLedProfileId");
        var cleared = CamelCase.ConvertName("LedProfileSelectionCleared");
        var layout = CamelCase.ConvertName("SelectedDashboardLayoutId");
        var colorway = CamelCase.ConvertName("SelectedDashboardColorwayId");

        // Records the in-memory choice before the file is read back, so ApplySafeModeSelection
        // returns it from now on.
        _safeModeSelections[settings.DeviceId] = new SafeModeSelection(
            settings.SelectedLedProfileId,
            settings.LedProfileSelectionCleared,
            settings.SelectedDashboardLayoutId,
            settings.SelectedDashboardColorwayId);

        // This raw read skips ApplySafeModeSelection, so it sees the choices actually on disk.
        // With no file, stored is null and the four keys are written as null or false.
        var stored = await ReadDeviceSettingsAsync(settings.DeviceId, cancellationToken);
        var normalTurn = SerializeToNode(settings, JsonOptions)!.AsObject();
        normalTurn[normal] = SerializeToNode(stored?.SelectedLedProfileId, JsonOptions);
        normalTurn[cleared] = stored?.LedProfileSelectionCleared ?? false;
        normalTurn[layout] = SerializeToNode(stored?.SelectedDashboardLayoutId, JsonOptions);
        normalTurn[colorway] = SerializeToNode(stored?.SelectedDashboardColorwayId, JsonOptions);
        // The other settings fields are kept from the incoming object; only the four selection
        // keys are replaced.
        return normalTurn.ToJsonString(JsonOptions);
    }

    public async Task UpdateLastSeenAsync(Guid persistentId, DateTime lastSeen, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_identitiesCache == null)
            {
                await LoadIdentitiesCacheInternalAsync(cancellationToken);
            }

            // An unknown id changes nothing and writes nothing. The same holds for the other
            // Update methods below.
            var identity = _identitiesCache!.FirstOrDefault(d => d.PersistentId == persistentId);
            if (identity != null)
            {
                identity.LastSeen = lastSeen;
                await SaveIdentitiesCacheInternalAsync(cancellationToken);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task UpdateUsbTreePathAsync(Guid persistentId, string usbTreePath, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_identitiesCache == null)
            {
                await LoadIdentitiesCacheInternalAsync(cancellationToken);
            }

            var identity = _identitiesCache!.FirstOrDefault(d => d.PersistentId == persistentId);
            if (identity != null)
            {
                identity.LastKnownUsbTreePath = usbTreePath;
                await SaveIdentitiesCacheInternalAsync(cancellationToken);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task UpdateUserAssignedNameAsync(Guid persistentId, string? userAssignedName, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_identitiesCache == null)
            {
                await LoadIdentitiesCacheInternalAsync(cancellationToken);
            }

            var identity = _identitiesCache!.FirstOrDefault(d => d.PersistentId == persistentId);
            if (identity != null)
            {
                // Blank or whitespace-only names clear the name to null; others are trimmed, so "
                // Desk  " is stored as "Desk".
                identity.UserAssignedName = string.IsNullOrWhiteSpace(userAssignedName) ? null : userAssignedName.Trim();
                await SaveIdentitiesCacheInternalAsync(cancellationToken);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task UpdateDevicePageLinkAsync(Guid persistentId, string? devicePageLink, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_identitiesCache == null)
            {
                await LoadIdentitiesCacheInternalAsync(cancellationToken);
            }

            var identity = _identitiesCache!.FirstOrDefault(d => d.PersistentId == persistentId);
            if (identity != null)
            {
                // Unlike the assigned name, the link is stored as given, with no trimming; null
                // clears it.
                identity.DevicePageLink = devicePageLink;
                await SaveIdentitiesCacheInternalAsync(cancellationToken);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    #endregion

    #region Persistence Methods

    /// <summary>
    /// Repeated calls do nothing. After disposal the semaphore can no longer be waited on, so the
    /// instance must not be used again.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _lock.Dispose();
        _disposed = true;
    }

    private void EnsureDirectoriesExist()
    {
        Directory.CreateDirectory(_baseDirectory);
        Directory.CreateDirectory(_settingsDirectory);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each device id maps to one fixed file
    /// name in the settings folder.
    /// </summary>
    private string GetSettingsFilePath(Guid deviceId)
        => Combine(_settingsDirectory, $"{deviceId:N}.json");

    /// <summary>
    /// Snapshot of the four selection fields that safe mode keeps only in memory; the init
    /// properties simply carry the positional values.
    /// </summary>
    private readonly record struct SafeModeSelection(
        Guid? LedProfileId, bool LedProfileCleared,
        string? DashboardLayoutId, string? DashboardColorwayId)
    {
        public Guid? LedProfileId { get; init; } = LedProfileId;
        public bool LedProfileCleared { get; init; } = LedProfileCleared;
        public string? DashboardLayoutId { get; init; } = DashboardLayoutId;
        public string? DashboardColorwayId { get; init; } = DashboardColorwayId;
    }

    private async Task LoadIdentitiesCacheInternalAsync(CancellationToken cancellationToken)
    {
        // No file yet means an empty list, not an error, so the first save creates devices.json.
        if (!File.Exists(_identitiesFilePath))
        {
            _identitiesCache = [];
            return;
        }

        try
        {
            var content = await File.ReadAllTextAsync(_identitiesFilePath, cancellationToken);
            // A file containing JSON null also gives an empty list, thanks to the fallback.
            _identitiesCache = Deserialize<List<DeviceIdentity>>(content, JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            PreserveCorruptFile(_identitiesFilePath);
            // After a parse failure the cache starts empty, and the next save replaces the broken
            // file. The .bak copy keeps its old contents.
            _identitiesCache = [];
        }
    }

    private async Task SaveIdentitiesCacheInternalAsync(CancellationToken cancellationToken)
    {
        EnsureDirectoriesExist();
        var content = Serialize(_identitiesCache, JsonOptions);
        await WriteAtomicAsync(_identitiesFilePath, content, cancellationToken);
    }

    private static async Task WriteAtomicAsync(string path, string content, CancellationToken cancellationToken)
    {
        // Writing to a temp file first means the target is only ever replaced whole, never left
        // half-written. devices.json goes through devices.json.tmp.
        var tempPath = path + ".tmp";
        await File.WriteAllTextAsync(tempPath, content, cancellationToken);
        // If the write throws, the target keeps its previous contents and the temp file may stay
        // behind until the next write overwrites it.
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Keeps a file that could not be parsed so a partial write or manual edit is
    /// never the only copy of its data. A backup that cannot be written is ignored;
    /// the device simply falls back to its defaults.
    /// </summary>
    private static void PreserveCorruptFile(string path)
    {
        try
        {
            // The backup sits beside the original, for example devices.json.bak, and replaces any
            // earlier backup, so only the latest unreadable copy is kept.
            File.Copy(path, path + ".bak", overwrite: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    #endregion
}
