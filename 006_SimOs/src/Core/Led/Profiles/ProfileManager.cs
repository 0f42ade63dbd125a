/*
 * Keeps the in-memory set of LED profiles, combining bundled default profiles, profiles read from
 * persistent storage and profiles fetched through a remote API client. InitializeAsync runs first:
 * it loads the bundled defaults, and outside safe mode it migrates the store, loads the stored
 * profiles, reconciles each against the current defaults and writes back any that changed. A lock
 * guards both dictionaries for in-memory reads and edits, and a one-slot semaphore serializes
 * saves and deletes across their awaits. Saves can use a SHA-256 hash of the serialized profile as
 * a revision token, so a save based on an outdated copy is turned into a conflict.
 */
using System.Text.Json;
using SimOs.Core.Diagnostics;
using SimOs.Core.Logging;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Profiles.Persistence;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Core.Led;
using SimOs.Core.Network;
using Microsoft.Extensions.DependencyInjection;

namespace SimOs.Core.Led.Profiles;

[ServiceRegistration(ServiceType = typeof(IProfileManager))]
public class ProfileManager : IProfileManager, IDisposable
{
    private readonly ILoggerAdapter<ProfileManager> _logger;
    private readonly IProfilePersistence _persistence;
    private readonly IServiceProvider _serviceProvider;
    private readonly IDefaultProfileBuilder _defaultProfileBuilder;
    private readonly LedMapRegistry _ledMaps;
    /// <summary>
    /// Optional; when null, IsSafeMode is always false.
    /// </summary>
    private readonly SafeModeState? _safeMode;
    /// <summary>
    /// Defaults keyed by wheel key with the dictionary's default, case-sensitive comparer; bundled
    /// loading keeps the first profile per key, RegisterDefaultProfile replaces it.
    /// </summary>
    private readonly Dictionary<string, LedProfile> _defaultProfiles = new();
    /// <summary>
    /// Stored and user profiles keyed by Id; TryAddLocked and the save checks also keep names from
    /// colliding, while DownloadProfileAsync drops same-name entries instead.
    /// </summary>
    private readonly Dictionary<Guid, LedProfile> _localProfiles = new();
    /// <summary>
    /// Guards both dictionaries and is held only for in-memory work, never across an await.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Serializes saves and deletes, which await storage and so cannot run under the lock.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    public ProfileManager(
        IServiceProvider serviceProvider,
        ILoggerAdapter<ProfileManager> logger,
        IProfilePersistence profilePersistence,
        IDefaultProfileBuilder defaultProfileBuilder,
        LedMapRegistry ledMaps,
        SafeModeState? safeMode = null)
    {
        _safeMode = safeMode;
        _serviceProvider = serviceProvider;
        _logger = logger;
        _persistence = profilePersistence;
        _defaultProfileBuilder = defaultProfileBuilder;
        _ledMaps = ledMaps;
        // The handlers only log; Dispose detaches these same four so the persistence object stops
        // referring to this manager.
        _persistence.ProfileLoadSkipped += OnProfileLoadSkipped;
        _persistence.ProfileFieldsNormalized += OnProfileFieldsNormalized;
        _persistence.RpmColorListsLeftUnresized += OnRpmColorListsLeftUnresized;
        _persistence.ProfileFileUnreadable += OnProfileFileUnreadable;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// With disposing false nothing is released, since only managed resources are held.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _persistence.ProfileLoadSkipped -= OnProfileLoadSkipped;
            _persistence.ProfileFieldsNormalized -= OnProfileFieldsNormalized;
            _persistence.RpmColorListsLeftUnresized -= OnRpmColorListsLeftUnresized;
            _persistence.ProfileFileUnreadable -= OnProfileFileUnreadable;
            _saveGate.Dispose();
        }
    }

    private void OnProfileLoadSkipped(string filePath)
    {
        _logger.LogWarning("Skipped unreadable LED profile file (kept on disk, excluded from the list): {0}", filePath);
    }

    private void OnProfileFieldsNormalized(string profileName, IReadOnlyList<string> normalizations)
    {
        _logger.LogWarning("Normalized out-of-range fields while loading LED profile '{0}': {1}", profileName, string.Join("; ", normalizations));
    }

    private void OnProfileFileUnreadable(string filePath, string reason)
    {
        _logger.LogWarning("Could not read LED profile file {0}; skipped it: {1}", filePath, reason);
    }

    private void OnRpmColorListsLeftUnresized(string profileName, IReadOnlyList<string> ruleIds)
    {
        _logger.LogInformation("Kept the rev light color lists of LED profile '{0}' at their stored length because resizing them could change what they show: {1}", profileName, string.Join(", ", ruleIds));
    }

    public bool IsSafeMode => _safeMode?.IsActive ?? false;

    public async Task InitializeAsync()
    {
        _logger.LogInformation("Loading LED profiles from storage...");
        // Bundled defaults load before the safe-mode check, so in safe mode they are the only
        // profiles, and ListedProfilesLocked exposes them alongside the empty local set.
        LoadBundledDefaultProfiles();
        if (IsSafeMode)
        {
            _logger.LogWarning("Safe mode: only the bundled LED profiles are listed; stored LED profiles were not read.");
            return;
        }
        // Any exception from migration, loading or write-back is logged and swallowed, so startup
        // continues with whatever profiles had already been added.
        try
        {
            var migration = await _persistence.MigrateStoreAsync();
            LogStoreMigration(migration);

            var loaded = await _persistence.LoadAllProfilesAsync();
            var refreshedDefaults = new List<LedProfile>();

            int loadedCount;
            lock (_sync)
            {
                foreach (var profile in loaded)
                {
                    // Reconcile hands back the same instance when the stored profile needs no
                    // change; a different instance marks a stale default that must be written
                    // back.
                    var reconciled = DefaultProfileReconciler.Reconcile(profile, _defaultProfileBuilder, _ledMaps);
                    _localProfiles[reconciled.Id] = reconciled;
                    if (!ReferenceEquals(reconciled, profile))
                        refreshedDefaults.Add(reconciled);
                }
                // Counts distinct ids, since stored profiles sharing an Id overwrite each other
                // above.
                loadedCount = _localProfiles.Count;
            }

            // Write-back happens after the lock is released because it awaits storage; it calls
            // persistence directly, without the save gate or the checks in
            // SaveProfileWithResultAsync.
            foreach (var profile in refreshedDefaults)
            {
                await _persistence.SaveProfileAsync(profile);
                _logger.LogInformation("Auto-updated stale default LED profile '{0}' to the current shipped default.", profile.Name);
            }

            _logger.LogInformation("Loaded {0} LED profiles.", loadedCount);
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to load LED profiles: {0}", ex.Message);
        }
    }

    private void LogStoreMigration(ProfileStoreMigrationReport? report)
    {
        // A set-aside journal is reported even when the outcome is NotNeeded, so this runs before
        // the early return.
        if (report?.SetAsideJournalPath is { } setAside)
        {
            _logger.LogError("The LED profile migration journal could not be used and was moved to {0}; staged profiles were restored to the profile folder and the migration started again: {1}", setAside, report.JournalProblem ?? string.Empty);
        }

        if (report is null || report.Outcome == ProfileStoreMigrationOutcome.NotNeeded)
            return;

        foreach (var copy in report.UnparseableCopies)
        {
            _logger.LogWarning("Copied unparseable LED profile file {0} to {1}; the original is in the backup folder.", copy.OriginalPath, copy.CopyPath);
        }

        foreach (var unread in report.UnreadFiles)
        {
            _logger.LogWarning("Could not read LED profile file {0} while moving profiles to id-named files; no file was moved.", unread);
        }

        // Divergent copies and the backup summary are logged only when the migration did not fail;
        // a failed run logs its reason below instead.
        if (report.Outcome != ProfileStoreMigrationOutcome.Failed)
        {
            foreach (var divergent in report.DivergentCopies)
            {
                _logger.LogWarning("LED profile files {0} and {1} held different versions of the same profile; the newer {0} is the live profile and {1} was moved to {2}.", divergent.KeptPath, divergent.SetAsidePath, report.BackupDirectory ?? string.Empty);
            }

            if (report.BackupDirectory is not null)
            {
                _logger.LogInformation("Moved {0} LED profile files to id-named files ({1} with a new id, {2} files kept only in the backup because the same profile id has a newer or identical file); the original files are in {3}.", report.MigratedCount, report.NewIdCount, report.BackedUpOnlyCount, report.BackupDirectory);
            }
        }

        if (report.Outcome == ProfileStoreMigrationOutcome.Failed)
        {
            _logger.LogWarning("Moving LED profile files to id-named files did not finish and resumes on the next start: {0}", report.FailureReason ?? string.Empty);
        }
    }

    /// <summary>
    /// Adds in memory only; nothing is persisted. Rejects a matching Id or an exact, case-sensitive
    /// name match.
    /// </summary>
    public bool AddProfile(LedProfile profile)
    {
        lock (_sync)
        {
            if (TryAddLocked(profile))
            {
                return true;
            }
        }
        _logger.LogWarning("Profile '{0}' already exists locally.", profile.Name);
        return false;
    }

    public LedProfile? GetProfile(string name)
    {
        lock (_sync)
        {
            return FindByNameLocked(name);
        }
    }

    /// <summary>
    /// Looks up local profiles by Id first; in safe mode the fallback also searches the bundled
    /// defaults, otherwise it scans the same local values again.
    /// </summary>
    public LedProfile? GetProfileById(Guid id)
    {
        lock (_sync)
        {
            if (_localProfiles.TryGetValue(id, out var local))
            {
                return local;
            }

            return ListedProfilesLocked().FirstOrDefault(listed => listed.Id == id);
        }
    }

    public IEnumerable<LedProfile> ListLocalProfiles()
    {
        lock (_sync)
        {
            // Copying to an array inside the lock gives callers a snapshot they can enumerate
            // after release; DistinctBy keeps the first profile per Id, and local profiles come
            // before defaults.
            LedProfile[] snapshot = ListedProfilesLocked().DistinctBy(profile => profile.Id).Order(ProfileOrdering.Comparer).ToArray();
            return snapshot;
        }
    }

    public IEnumerable<LedProfile> ListProfilesForWheel(string wheelKey)
    {
        LedProfile[] listed;
        lock (_sync)
        {
            listed = ListedProfilesLocked().ToArray();
        }

        // Filtering runs outside the lock on the copied array; a profile fits when its wheel key
        // is empty, equals the requested key, or is "All", all compared case-insensitively, as in
        // MatchesWheel.
        LedProfile[] snapshot = listed
            .Where(p => string.IsNullOrEmpty(p.WheelKey)
                        || p.WheelKey.Equals(wheelKey, StringComparison.OrdinalIgnoreCase)
                        || p.WheelKey.Equals("All", StringComparison.OrdinalIgnoreCase))
            .DistinctBy(p => p.Id)
            .Order(ProfileOrdering.Comparer)
            .ToArray();

        return snapshot;
    }

    public async Task SyncProfilesAsync()
    {
        _logger.LogInformation("Synchronizing profiles with remote server...");
        // The API client is resolved from the service provider on each call; exceptions it throws
        // reach the caller, and only a null result is handled here.
        var client = _serviceProvider.GetRequiredService<IxtadorApiClient>();
        var remoteProfiles = await client.ListProfilesAsync().ConfigureAwait(false);
        if (remoteProfiles == null)
        {
            _logger.LogError("Failed to fetch profiles from the server.");
            return;
        }

        lock (_sync)
        {
            foreach (var profile in remoteProfiles)
            {
                // Remote profiles whose Id or exact name already exists locally are skipped, so
                // sync never overwrites a local profile; added ones live in memory only.
                TryAddLocked(profile);
            }
        }

        _logger.LogInformation("Profile synchronization complete.");
    }

    public async Task<bool> UploadProfileAsync(string name)
    {
        LedProfile? profile;
        lock (_sync)
        {
            // In safe mode this can find a bundled default, which is then uploaded.
            profile = FindByNameLocked(name);
        }
        if (profile != null)
        {
            var client = _serviceProvider.GetRequiredService<IxtadorApiClient>();
            return await client.UploadProfileAsync(profile).ConfigureAwait(false);
        }

        _logger.LogError("Profile '{0}' does not exist locally.", name);
        return false;
    }

    public async Task<bool> DownloadProfileAsync(string profileId)
    {
        var client = _serviceProvider.GetRequiredService<IxtadorApiClient>();
        var remote = await client.DownloadProfileAsync(profileId).ConfigureAwait(false);

        var profile = remote;
        if (profile == null)
        {
            return false;
        }

        lock (_sync)
        {
            // A download replaces the entry with the same Id and drops every other local profile
            // with the exact same name, so the download wins: local (id1, "Race") plus downloaded
            // (id2, "Race") leaves only id2. Nothing is persisted.
            var nameConflicts = _localProfiles.Values
                .Where(existing => existing.Id != profile.Id && string.Equals(existing.Name, profile.Name, StringComparison.Ordinal))
                .Select(existing => existing.Id)
                .ToArray();
            foreach (var conflict in nameConflicts)
            {
                _localProfiles.Remove(conflict);
            }

            _localProfiles[profile.Id] = profile;
        }

        return true;
    }

    /// <summary>
    /// The result is discarded, so a rejection, conflict or safe-mode skip is not visible to this
    /// caller.
    /// </summary>
    public async Task SaveProfileAsync(LedProfile profile)
    {
        await SaveProfileWithResultAsync(profile, expectedRevision: null);
    }

    public async Task<ProfileSaveResult> SaveProfileWithResultAsync(LedProfile profile, string? expectedRevision)
    {
        if (string.IsNullOrWhiteSpace(profile.Name))
            throw new ArgumentException("Profile name cannot be empty.", nameof(profile));

        if (IsSafeMode)
        {
            _logger.LogInformation("Safe mode: did not save profile '{0}'.", profile.Name);
            return new ProfileSaveResult(ProfileSaveStatus.SafeMode, profile.Id, profile.Name, null);
        }

        await _saveGate.WaitAsync();
        try
        {
            LedProfile? existingById;
            LedProfile? existingByName;
            lock (_sync)
            {
                // The save gate keeps other saves and deletes from changing these entries before
                // the write, though sync and download can still change memory in between.
                existingById = _localProfiles.TryGetValue(profile.Id, out var byId) ? byId : null;
                // Case-insensitive here, unlike the ordinal check in TryAddLocked: saving "race"
                // under a new Id is rejected while "Race" exists under another Id.
                existingByName = _localProfiles.Values.FirstOrDefault(other =>
                    other.Id != profile.Id &&
                    string.Equals(other.Name, profile.Name, StringComparison.OrdinalIgnoreCase));
            }

            var existing = existingById ?? existingByName;
            // Stops an empty rule list from overwriting a profile that still has rules; the
            // existing profile is found by Id, or else by name.
            if (profile.Rules.Count == 0 && existing != null && existing.Rules.Count > 0)
            {
                _logger.LogWarning("Refusing to save profile '{0}' with zero rules over existing profile with {1} rules (editor-rebuild safeguard).", profile.Name, existing.Rules.Count);
                return new ProfileSaveResult(ProfileSaveStatus.Rejected, profile.Id, profile.Name, null);
            }

            if (existingByName != null)
            {
                _logger.LogWarning("Refusing to save profile '{0}' with Id {1}. Existing profile with the same name has Id {2}. This usually means a background default-profile builder is racing a user save; the user save wins.", profile.Name, profile.Id, existingByName.Id);
                return new ProfileSaveResult(ProfileSaveStatus.Rejected, profile.Id, profile.Name, null);
            }

            // With an expected revision, the current version is read from disk when persistence is
            // file-based, otherwise taken from the cache; a missing profile or a different hash
            // returns Conflict with the current revision.
            if (expectedRevision is not null)
            {
                var current = _persistence is FileProfilePersistence filePersistence
                    ? await filePersistence.LoadProfileAsync(profile.Id)
                    : existingById;
                if (current is null || !string.Equals(GetProfileRevision(current), expectedRevision, StringComparison.Ordinal))
                {
                    // On conflict the cache takes the stored version, so later reads match what
                    // the revision was computed from.
                    if (current is not null)
                    {
                        lock (_sync)
                        {
                            _localProfiles[current.Id] = current;
                        }
                    }

                    return new ProfileSaveResult(
                        ProfileSaveStatus.Conflict,
                        profile.Id,
                        profile.Name,
                        current is null ? null : GetProfileRevision(current));
                }
            }

            // Storage is written before memory; if the write throws, the cache keeps its old entry
            // and finally still releases the gate.
            await _persistence.SaveProfileAsync(profile);
            lock (_sync)
            {
                _localProfiles[profile.Id] = profile;
            }

            _logger.LogInformation("Saved profile '{0}'.", profile.Name);
            return new ProfileSaveResult(ProfileSaveStatus.Saved, profile.Id, profile.Name, GetProfileRevision(profile));
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Uppercase hex of SHA-256 over the JSON written with the shared serializer options, so any
    /// change to a serialized field gives a new revision.
    /// </summary>
    public static string GetProfileRevision(LedProfile profile)
    {
        var json = JsonSerializer.Serialize(profile, LedProfileSerializerOptions.Default);
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json));
        return Convert.ToHexString(hash);
    }

    public async Task<bool> DeleteProfileAsync(Guid id)
    {
        if (IsSafeMode)
        {
            _logger.LogInformation("Safe mode: did not delete profile {0}.", id);
            return false;
        }

        await _saveGate.WaitAsync();
        try
        {
            // Memory changes only after storage reports a removal; when storage returns false, a
            // cached entry with this Id remains.
            var removed = await _persistence.DeleteProfileAsync(id);
            if (removed)
            {
                LedProfile? previous;
                lock (_sync)
                {
                    _localProfiles.Remove(id, out previous);
                }

                // previous is null when storage held the profile but memory did not, so the name
                // logs as empty.
                _logger.LogInformation("Deleted profile '{0}' ({1}).", previous?.Name, id);
            }

            return removed;
        }
        finally
        {
            _saveGate.Release();
        }
    }

    public Task<string?> GetProfileFilePathAsync(Guid id) => _persistence.GetProfileFilePathAsync(id);

    /// <summary>
    /// Returns null when any user profile fits the wheel, including one with an empty or "All"
    /// wheel key; otherwise the default for that exact key, then the "All" default.
    /// </summary>
    public LedProfile? GetDefaultProfile(string wheelKey)
    {
        lock (_sync)
        {
            var userHasProfileForWheel = _localProfiles.Values.Any(profile => MatchesWheel(profile, wheelKey));
            if (userHasProfileForWheel)
            {
                return null;
            }

            if (_defaultProfiles.TryGetValue(wheelKey, out var specific))
            {
                return specific;
            }

            return _defaultProfiles.TryGetValue("All", out var generic) ? generic : null;
        }
    }

    internal void RegisterDefaultProfile(string wheelKey, LedProfile profile)
    {
        // Replaces any default already held for the key, including one loaded from the bundle.
        _defaultProfiles[wheelKey] = profile;
    }

    private void LoadBundledDefaultProfiles()
    {
        var bundled = BundledLedProfileLoader.LoadDefaults();
        lock (_sync)
        {
            foreach (var profile in bundled)
            {
                // TryAdd keeps the first bundled profile per wheel key and drops later ones with
                // the same key.
                _defaultProfiles.TryAdd(profile.WheelKey, profile);
            }
        }
    }

    /// <summary>
    /// Callers must hold _sync. Outside safe mode defaults are never listed, so list and lookup
    /// methods see only local profiles.
    /// </summary>
    private IEnumerable<LedProfile> ListedProfilesLocked()
    {
        return IsSafeMode
            ? _localProfiles.Values.Concat(_defaultProfiles.Values)
            : _localProfiles.Values;
    }

    /// <summary>
    /// Callers must hold _sync. Returns false and changes nothing on a duplicate Id or an exact,
    /// case-sensitive name match.
    /// </summary>
    private bool TryAddLocked(LedProfile profile)
    {
        if (_localProfiles.ContainsKey(profile.Id)
            || _localProfiles.Values.Any(existing => string.Equals(existing.Name, profile.Name, StringComparison.Ordinal)))
        {
            return false;
        }

        _localProfiles.Add(profile.Id, profile);
        return true;
    }

    /// <summary>
    /// Several listed profiles can share a name in safe mode (a local one plus a default); the
    /// comparer picks the first, which here is the lowest Id because the file names tie.
    /// </summary>
    private LedProfile? FindByNameLocked(string name)
    {
        return ListedProfilesLocked()
            .Where(profile => string.Equals(profile.Name, name, StringComparison.Ordinal))
            .Order(ProfileOrdering.Comparer)
            .FirstOrDefault();
    }

    private static bool MatchesWheel(LedProfile profile, string wheelKey)
    {
        return string.IsNullOrEmpty(profile.WheelKey)
               || profile.WheelKey.Equals(wheelKey, StringComparison.OrdinalIgnoreCase)
               || profile.WheelKey.Equals("All", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Orders profiles by the file name each would be saved under, ignoring case, then by Id, so any
/// two distinct profiles get a fixed order; nulls sort first.
/// </summary>
public static class ProfileOrdering
{
    public static IComparer<LedProfile> Comparer { get; } = Comparer<LedProfile>.Create(Compare);

    private static int Compare(LedProfile? x, LedProfile? y)
    {
        if (ReferenceEquals(x, y))
        {
            return 0;
        }

        if (x is null)
        {
            return -1;
        }

        if (y is null)
        {
            return 1;
        }

        // "Race" and "race" give file names equal ignoring case, so their Ids decide.
        var byFileName = string.Compare(FileName(x), FileName(y), StringComparison.OrdinalIgnoreCase);
        return byFileName != 0 ? byFileName : x.Id.CompareTo(y.Id);
    }

    private static string FileName(LedProfile profile)
    {
        return FileProfilePersistence.SanitizeFileName(profile.Name) + ".json";
    }
}

/// <summary>
/// Revision is set when the profile was saved, and on a conflict when a current version exists;
/// otherwise it is null.
/// </summary>
public sealed record ProfileSaveResult(
    ProfileSaveStatus Status,
    Guid ProfileId,
    string ProfileName,
    string? Revision)
{
    public bool Saved => Status == ProfileSaveStatus.Saved;
}
