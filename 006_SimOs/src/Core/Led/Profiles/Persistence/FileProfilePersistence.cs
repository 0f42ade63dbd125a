using System.Collections.Frozen;
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using SimOs.Core.IO;
using SimOs.Core.Led.Profiles.Migration;
using SimOs.Core.Led.Profiles.Serialization;

namespace SimOs.Core.Led.Profiles.Persistence;

/// <summary>
/// Profile persistence backed by a per-user directory of JSON files under
/// <see cref="UserDocuments.Folder"/>. Profiles are stored under
/// <c>&lt;Documents&gt;\IXTADOR simOS\Profiles\local\</c>, one file per profile.
/// File names use the profile id (<c>"&lt;id:D&gt;.json"</c>); files without a stored id
/// are given a new id on load and rewritten in place.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IProfilePersistence))]
public class FileProfilePersistence : IProfilePersistence
{
    private readonly string _baseDirectory;
    private readonly string _localProfilesDirectory;
    private readonly Func<string, int?>? _rpmLedCountForWheelKey;

    public FileProfilePersistence(LedMapRegistry ledMaps)
        : this(Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "Profiles"), ledMaps.GetRpmLedCount)
    {
    }

    internal FileProfilePersistence(string baseDirectory)
        : this(baseDirectory, null)
    {
    }

    internal FileProfilePersistence(string baseDirectory, Func<string, int?>? rpmLedCountForWheelKey)
    {
        _baseDirectory = baseDirectory;
        _localProfilesDirectory = Path.Combine(_baseDirectory, "local");
        _rpmLedCountForWheelKey = rpmLedCountForWheelKey;
        EnsureDirectoriesExist();
    }

    /// <summary>
    /// Raised for each profile JSON file that fails to parse during a load.
    /// The argument is the full path of the skipped file.
    /// </summary>
    public event Action<string>? ProfileLoadSkipped;

    /// <summary>
    /// Raised once for each successfully loaded persisted profile whose legacy values were
    /// normalised during migration. The first argument is the profile name; the second lists
    /// a human-readable description of every legacy value that was normalised.
    /// </summary>
    public event Action<string, IReadOnlyList<string>>? ProfileFieldsNormalized;

    /// <summary>
    /// Raised once for each profile whose per-push-button RPM colour lists could not be
    /// resized during migration. The first argument is the profile name; the second lists
    /// the rule ids.
    /// </summary>
    public event Action<string, IReadOnlyList<string>>? RpmColorListsLeftUnresized;

    /// <summary>
    /// Raised for each persisted profile file that exists but cannot be read or rewritten -
    /// an <see cref="IOException"/>/ <see cref="UnauthorizedAccessException"/> (file locked by
    /// another process, path too long, permissions). Distinct from
    /// <see cref="ProfileLoadSkipped"/> (a file that parses as invalid JSON): that one is a
    /// content problem, this one is an access problem. The first argument is the file path;
    /// the second is the exception message. This fires per file per call; the caller is
    /// expected to dedupe.
    /// </summary>
    public event Action<string, string>? ProfileFileUnreadable;

    /// <summary>
    /// Runs the profile-store migration against the base directory.
    /// </summary>
    public Task<ProfileStoreMigrationReport> MigrateStoreAsync(CancellationToken cancellationToken)
        => new ProfileStoreMigration().RunAsync(_baseDirectory, cancellationToken);

    public async Task<IEnumerable<LedProfile>> LoadAllProfilesAsync()
    {
        EnsureDirectoriesExist();

        var stored = new List<StoredProfile>();
        foreach (var filePath in GetProfileFiles())
        {
            try
            {
                var json = await File.ReadAllTextAsync(filePath);
                var document = JsonSerializer.Deserialize<LedProfile>(json, LedProfileSerializerOptions.Default);
                if (document is null || string.IsNullOrEmpty(document.Name))
                {
                    continue;
                }

                // The id check reads the raw JSON, not the deserialized profile, so a missing,
                // null, non-Guid or Guid.Empty id all count as absent and get a fresh version-7
                // Guid here.
                var idAssigned = !HasStoredId(json);
                if (idAssigned)
                {
                    document = document with { Id = Guid.CreateVersion7() };
                }

                stored.Add(new StoredProfile(filePath, document, idAssigned));
            }
            catch (JsonException)
            {
                ProfileLoadSkipped?.Invoke(filePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The file EXISTS but is not accessible - do NOT silently treat it as "no
                // profile". Surface it distinctly.
                ProfileFileUnreadable?.Invoke(filePath, ex.Message);
            }
        }

        var profiles = new List<LedProfile>();
        // Two files can carry the same id (say, a copy of a profile file); only one per id is
        // migrated, rewritten and returned, and the others stay on disk untouched.
        foreach (var entry in SelectOneFilePerId(stored))
        {
            try
            {
                // A JsonException thrown by migration skips only this profile and reports its
                // file, so one bad profile does not abort the whole load.
                var outcome = LedProfileMigrations.Apply(entry.Profile, _rpmLedCountForWheelKey);
                var normalizedProfile = outcome.Profile;
                if (outcome.Normalizations.Count > 0)
                {
                    ProfileFieldsNormalized?.Invoke(normalizedProfile.Name, outcome.Normalizations);
                }

                if (outcome.UnresizedRpmColorListRuleIds.Count > 0)
                {
                    RpmColorListsLeftUnresized?.Invoke(normalizedProfile.Name, outcome.UnresizedRpmColorListRuleIds);
                }

                // A rewrite happens only when migration changed something or an id was just
                // assigned, so a profile already in the current shape is never rewritten on load.
                if (outcome.Changed || entry.IdAssigned)
                {
                    var migrated = JsonSerializer.Serialize(normalizedProfile, LedProfileSerializerOptions.Default);
                    try
                    {
                        // The rewrite goes back to the file it came from, not to the id-named
                        // path, so a file given a new id keeps its old name.
                        await SafeFile.WriteAllTextAtomicAsync(entry.FilePath, migrated);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // The file was read successfully but the best-effort rewrite could not be
                        // persisted (locked, read-only, permissions). The in-memory migrated/id'd
                        // profile is still loaded and returned. Log-worthy, not fatal.
                        ProfileFileUnreadable?.Invoke(entry.FilePath, ex.Message);
                    }
                }

                // The profile is returned even when the rewrite failed; an id assigned this way is
                // not persisted and a new one is drawn on the next load.
                profiles.Add(normalizedProfile);
            }
            catch (JsonException)
            {
                ProfileLoadSkipped?.Invoke(entry.FilePath);
            }
        }

        return profiles;
    }

    public async Task SaveProfileAsync(LedProfile profile)
    {
        // Whitespace-only names are rejected here, while the load path only skips null or empty
        // names, so a saved profile always passes the load filter.
        if (string.IsNullOrWhiteSpace(profile.Name))
        {
            throw new ArgumentException("Profile name cannot be empty.", nameof(profile));
        }

        EnsureDirectoriesExist();

        var json = JsonSerializer.Serialize(profile, LedProfileSerializerOptions.Default);
        // Atomic write so a crash / power cycle during a file replace does not lose the
        // user's profile.
        await SafeFile.WriteAllTextAtomicAsync(GetIdFilePath(profile.Id), json);
    }

    public async Task<LedProfile?> LoadProfileAsync(Guid id)
    {
        var idFilePath = GetIdFilePath(id);
        if (File.Exists(idFilePath))
        {
            // The id-named file is tried first; its stored id must still match, because its
            // contents could carry a different id than its name.
            var idProfile = await TryReadProfileWithStoredIdAsync(idFilePath);
            if (idProfile is not null && idProfile.Id == id)
            {
                return idProfile;
            }
        }

        // The full scan covers profiles stored under any other name; files are visited in the
        // sorted order, so the first match is deterministic.
        foreach (var filePath in GetProfileFiles())
        {
            var profile = await TryReadProfileWithStoredIdAsync(filePath);
            if (profile is not null && profile.Id == id)
            {
                return profile;
            }
        }

        return null;
    }

    public async Task<bool> DeleteProfileAsync(Guid id)
    {
        var deleted = false;

        foreach (var filePath in GetProfileFiles())
        {
            var profile = await TryReadProfileWithStoredIdAsync(filePath);
            // Every file carrying the id is removed, whatever its file name.
            if (profile is not null && profile.Id == id)
            {
                // Deletes run one by one; an IOException from File.Delete escapes and leaves files
                // already deleted in this call gone.
                File.Delete(filePath);
                deleted = true;
            }
        }

        return deleted;
    }

    internal static string SanitizeFileName(string name)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Characters invalid in file names are dropped, not replaced. For example, "My:Wheel Set"
        // becomes "mywheel-set".
        var cleaned = new string(name.Where(c => !invalidChars.Contains(c)).ToArray());
        cleaned = cleaned.Replace(' ', '-').ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            // A name made only of invalid characters or spaces would leave nothing usable, so a
            // fixed fallback name is used.
            cleaned = "profile";
        }

        return cleaned;
    }

    internal static bool HasStoredId(string json)
    {
        // Only a string "id" property holding a non-empty Guid counts as a stored id; an
        // absent, null, non-Guid or Guid.Empty id does not.
        using var document = JsonDocument.Parse(json);
        // JsonDocument.Parse throws JsonException on malformed text, which each caller catches as
        // a content problem.
        return document.RootElement.ValueKind == JsonValueKind.Object &&
               document.RootElement.TryGetProperty("id", out var idElement) &&
               idElement.ValueKind == JsonValueKind.String &&
               idElement.TryGetGuid(out var guid) &&
               guid != Guid.Empty;
    }

    private async Task<LedProfile?> TryReadProfileWithStoredIdAsync(string filePath)
    {
        try
        {
            var json = await File.ReadAllTextAsync(filePath);
            // A file without a stored id yields null, so lookups by id never match a profile whose
            // id would only be assigned on load.
            return HasStoredId(json) ? JsonSerializer.Deserialize<LedProfile>(json, LedProfileSerializerOptions.Default) : null;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Access failure (locked / path too long / permissions) - surfaced as DISTINCT
            // from a content JsonException. The caller still gets its "not found" result; the
            // event is what distinguishes a locked file from an invalid-JSON one.
            ProfileFileUnreadable?.Invoke(filePath, ex.Message);
            return null;
        }
    }

    private static IEnumerable<StoredProfile> SelectOneFilePerId(List<StoredProfile> stored)
    {
        foreach (var group in stored.GroupBy(entry => entry.Profile.Id))
        {
            var idFileName = group.Key.ToString("D") + ".json";
            // Within a group, the file named after the id wins; otherwise the first entry in
            // sorted path order is kept. For id 0a…, "0A….json" matches too, since the comparison
            // ignores case.
            yield return group.FirstOrDefault(entry =>
                string.Equals(Path.GetFileName(entry.FilePath), idFileName, StringComparison.OrdinalIgnoreCase))
                ?? group.First();
        }
    }

    private void EnsureDirectoriesExist()
    {
        // CreateDirectory is a no-op for an existing directory, so this is safe to call before
        // every load and save.
        Directory.CreateDirectory(_baseDirectory);
        Directory.CreateDirectory(_localProfilesDirectory);
    }

    private string[] GetProfileFiles()
    {
        if (!Directory.Exists(_localProfilesDirectory))
        {
            return Array.Empty<string>();
        }

        var files = Directory.GetFiles(_localProfilesDirectory, "*.json");
        // Directory.GetFiles gives no guaranteed order; sorting makes duplicate-id selection and
        // scan order repeatable across runs.
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        return files;
    }

    /// <summary>
    /// Returns the absolute path of the file that currently stores the given profile id,
    /// or <c>null</c> when no such profile exists.
    /// </summary>
    public async Task<string?> GetProfileFilePathAsync(Guid id)
    {
        // Fast path mirrors LoadProfileAsync: prefer the file that matches the requested id.
        var idFilePath = GetIdFilePath(id);
        // Same order as LoadProfileAsync, so both methods settle on the same file when several
        // carry the id.
        if (File.Exists(idFilePath))
        {
            var idProfile = await TryReadProfileWithStoredIdAsync(idFilePath);
            if (idProfile is not null && idProfile.Id == id)
            {
                return idFilePath;
            }
        }

        foreach (var filePath in GetProfileFiles())
        {
            var profile = await TryReadProfileWithStoredIdAsync(filePath);
            if (profile is not null && profile.Id == id)
            {
                return filePath;
            }
        }

        return null;
    }

    private string GetIdFilePath(Guid id)
    {
        return Path.Combine(_localProfilesDirectory, id.ToString("D") + ".json");
    }

    private sealed record StoredProfile(string FilePath, LedProfile Profile, bool IdAssigned);
}
