/*
 * Bridges per-device settings held by IDevicePersistence and the shared mode-name store.
 * SyncDeviceAsync pulls the shared file, first merging in a device's not-yet-shared local copy,
 * and mirrors it into settings. SaveNamesAsync turns a page's before and after lists into changed
 * cells, writes them, and stores the store's result locally. The constructor subscribes to the
 * store's Changed, so each published file, local or from another process, re-runs SyncDeviceAsync
 * for the device with that serial; Dispose unsubscribes.
 */
namespace SimOs.Core.Devices.Persistence;

/// <summary>
/// Keeps UltraLink mode names identical between every current Settings page and unit storage.
/// Shared writes are serialized and followed by every open copy.
/// </summary>
[ServiceRegistration]
public sealed class UltraLinkModeNameSync : IDisposable
{
    private readonly IDevicePersistence _persistence;
    private readonly UltraLinkModeNameStore _store;
    private readonly SimOs.Core.Logging.ILoggerAdapter<UltraLinkModeNameSync> _logger;

    public UltraLinkModeNameSync(
        IDevicePersistence persistence,
        UltraLinkModeNameStore store,
        SimOs.Core.Logging.ILoggerAdapter<UltraLinkModeNameSync> logger)
    {
        _persistence = persistence;
        _store = store;
        _logger = logger;
        _store.Changed += OnStoreChanged;
    }

    /// <summary>
    /// Loads the shared copy. A unit still carrying its own copy seeds any cell the shared
    /// file leaves empty, so an old name missing from the shared file is recovered rather than lost.
    /// </summary>
    public async Task<IReadOnlyList<IReadOnlyList<string>>?> SyncDeviceAsync(Guid deviceId, string serial, CancellationToken cancellationToken = default)
    {
        string? key = UltraLinkModeNameFile.NormalizeSerial(serial);
        if (key is null) return null;

        DeviceSettings? settings = await _persistence.LoadDeviceSettingsAsync(deviceId, cancellationToken).ConfigureAwait(false);
        // Settings marked as not yet shared contribute their names through FillEmptyCellsAsync;
        // otherwise, including when no settings exist, the shared file is only read.
        UltraLinkModeNameFile? file = settings is { UltraLinkModeNamesShared: false }
            ? await _store.FillEmptyCellsAsync(key, settings.UltraLinkModeNames, cancellationToken).ConfigureAwait(false)
            : await _store.LoadAsync(key, cancellationToken).ConfigureAwait(false);
        if (file is null)
        {
            // With no shared file, the device is still marked shared, so its local copy is not
            // merged again on the next sync.
            if (settings is { UltraLinkModeNamesShared: false })
                await _persistence.UpdateDeviceSettingsAsync(deviceId, stored => stored.UltraLinkModeNamesShared = true, cancellationToken).ConfigureAwait(false);
            return null;
        }

        await MirrorAsync(deviceId, settings, file.Encoders, cancellationToken).ConfigureAwait(false);
        return file.Encoders;
    }

    /// <summary>
    /// Saves one page's complete list and refreshes any other open copy. A file already in a schema this build's
    /// writer cannot rewrite keeps this unit alone having the change, saves its local copy, and logs a warning.
    /// </summary>
    public async Task<IReadOnlyList<IReadOnlyList<string>>?> SaveNamesAsync(Guid deviceId, string serial, IReadOnlyList<IReadOnlyList<string>> before, IReadOnlyList<IReadOnlyList<string>> after, CancellationToken cancellationToken = default)
    {
        List<List<string>> changes = UltraLinkModeNameFile.Shape(before);
        List<List<string>> names = UltraLinkModeNameFile.Shape(after);
        IReadOnlyList<IReadOnlyList<string>> stored = names;
        string? key = UltraLinkModeNameFile.NormalizeSerial(serial);
        if (key is not null)
        {
            List<UltraLinkModeNameCell> cells = [];
            for (int encoder = 0; encoder < names.Count; encoder++)
                for (int mode = 0; mode < names[encoder].Count; mode++)
                {
                    string value = names[encoder][mode].Trim();
                    // Only cells whose trimmed text differs between before and after are sent, for
                    // example "Wet" to " Wet " sends nothing, so edits another copy made to other
                    // cells survive.
                    if (!string.Equals(changes[encoder][mode].Trim(), value, StringComparison.Ordinal))
                        cells.Add(new(encoder, mode, value));
                }
            // An empty cell list still goes through WriteCellsAsync, which then returns the
            // current file without writing.
            UltraLinkModeNameFile file = await _store.WriteCellsAsync(key, cells, cancellationToken).ConfigureAwait(false);
            if (!file.IsRewritable)
                _logger.LogWarning("Shared UltraLink mode names for {0} use schema {1}; the edit is kept on this device only.", key, file.Schema);
            // Local storage takes the store's grid, which includes other writers' names, or for an
            // unrewritable file the edited grid held only in memory.
            stored = file.Encoders;
        }

        List<List<string>> local = UltraLinkModeNameFile.Shape(stored);
        await _persistence.UpdateDeviceSettingsAsync(deviceId, settings =>
        {
            settings.UltraLinkModeNames = local;
            // The compound assignment can only set the flag; a save without a usable serial keeps
            // the names locally and leaves the flag as it was.
            settings.UltraLinkModeNamesShared |= key is not null;
        }, cancellationToken).ConfigureAwait(false);
        return local;
    }

    public void Dispose() => _store.Changed -= OnStoreChanged;

    /// <summary>
    /// Iterates over names' row count and indexes the shaped local copy with it, comparing each row
    /// ordinally.
    /// </summary>
    private static bool SameNames(IReadOnlyList<IReadOnlyList<string>> stored, IReadOnlyList<IReadOnlyList<string>> names)
    {
        List<List<string>> local = UltraLinkModeNameFile.Shape(stored);
        for (int encoder = 0; encoder < names.Count; encoder++)
            if (!local[encoder].SequenceEqual(names[encoder], StringComparer.Ordinal))
                return false;
        return true;
    }

    private async Task MirrorAsync(Guid deviceId, DeviceSettings? settings, IReadOnlyList<IReadOnlyList<string>> names, CancellationToken cancellationToken)
    {
        // Settings already marked shared and holding equal names are not rewritten, so a publish
        // that changes nothing for this device causes no settings update.
        if (settings is not null && settings.UltraLinkModeNamesShared &&
            SameNames(settings.UltraLinkModeNames, names))
            return;

        List<List<string>> local = UltraLinkModeNameFile.Shape(names);
        await _persistence.UpdateDeviceSettingsAsync(deviceId, current =>
        {
            current.UltraLinkModeNames = local;
            current.UltraLinkModeNamesShared = true;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs fire-and-forget; FollowAsync catches every exception and logs only its message.
    /// </summary>
    private void OnStoreChanged(UltraLinkModeNameFile file) => _ = FollowAsync(file.Serial);

    private async Task FollowAsync(string serial)
    {
        try
        {
            // A serial that matches no known device is ignored.
            DeviceIdentity? identity = await _persistence.FindBySerialNumberAsync(serial).ConfigureAwait(false);
            if (identity is not null)
                await SyncDeviceAsync(identity.PersistentId, serial).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError("Could not store shared UltraLink mode names for {0}: {1}", serial, exception.Message);
        }
    }
}
