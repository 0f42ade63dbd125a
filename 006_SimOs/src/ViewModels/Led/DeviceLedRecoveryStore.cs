/*
 * Persists per-device LED recovery drafts as one JSON document per path, and every public method
 * works on it under a lock for that path. Each change is a read-modify-write: ReadCore loads the
 * whole document, giving an empty one when the file is missing or was set aside as corrupt. The
 * entries or legacy profile are then edited in memory, and WriteCore either deletes the file once
 * nothing remains or rewrites it atomically. A file without an entries property loads as a single
 * legacy profile.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SimOs.Core.IO;
using SimOs.Core.Led.Profiles.Serialization;

namespace SimOs.ViewModels.Led;

public sealed record DeviceLedRecoveryContext(Guid DeviceId, string MapKey, Guid ProfileId);

public sealed record DeviceLedRecoveryEntry(
    DeviceLedRecoveryContext Context,
    Guid SessionId,
    long DraftRevision,
    Core.Led.Profiles.LedProfile Profile);

public sealed class DeviceLedRecoveryDocument
{
    public int Version { get; set; } = 1;
    public List<DeviceLedRecoveryEntry> Entries { get; set; } = [];
    public Core.Led.Profiles.LedProfile? LegacyProfile { get; set; }
}

internal static class DeviceLedRecoveryStore
{
    /// <summary>
    /// Locks are keyed by full path with case-insensitive comparison, so different spellings of one
    /// path share a lock. Gates are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> FileGates =
        new(StringComparer.OrdinalIgnoreCase);

    public static DeviceLedRecoveryDocument Read(string path)
    {
        // The JSON store is process-local. Do not hold this lock across
        // async reopen/preview work; callers decide coordination.
        lock (Gate(path))
        {
            return ReadCore(path);
        }
    }

    public static bool Upsert(
        string path,
        DeviceLedRecoveryEntry entry,
        Func<bool> isCurrent)
    {
        // The JSON store is process-local. Do not hold this lock across
        // async reopen/preview work; callers decide coordination.
        lock (Gate(path))
        {
            // The caller's check runs inside the lock, so its answer holds until the write
            // finishes. If it returns false, the file is left untouched.
            if (!isCurrent())
            {
                return false;
            }
            var document = ReadCore(path);
            // Record equality compares contexts by value, so one entry is kept per context and
            // session. For example, saving session A twice for a context replaces the first entry,
            // while session B adds a second one.
            document.Entries.RemoveAll(existing =>
                existing.Context == entry.Context &&
                existing.SessionId == entry.SessionId);
            document.Entries.Add(entry);
            WriteCore(path, document);
            return true;
        }
    }

    public static void Remove(
        string path,
        DeviceLedRecoveryContext context,
        Func<DeviceLedRecoveryEntry, bool>? matches = null)
    {
        // The JSON store is process-local. Do not hold this lock across
        // async reopen/preview work; callers decide coordination.
        lock (Gate(path))
        {
            var document = ReadCore(path);
            // With no predicate, every entry for the context is removed. The file is only
            // rewritten when something was actually removed.
            var removed = document.Entries.RemoveAll(entry =>
                entry.Context == context && (matches?.Invoke(entry) ?? true));
            if (removed > 0)
            {
                WriteCore(path, document);
            }
        }
    }

    public static void RemoveLegacy(string path)
    {
        // The JSON store is process-local. Do not hold this lock across
        // async reopen/preview work; callers decide coordination.
        lock (Gate(path))
        {
            var document = ReadCore(path);
            if (document.LegacyProfile is null)
            {
                return;
            }
            document.LegacyProfile = null;
            WriteCore(path, document);
        }
    }

    private static object Gate(string path) =>
        FileGates.GetOrAdd(Path.GetFullPath(path), static _ => new object());

    private static DeviceLedRecoveryDocument ReadCore(string path)
    {
        // A missing file counts as an empty store, not an error.
        if (!File.Exists(path))
        {
            return new DeviceLedRecoveryDocument();
        }

        try
        {
            var json = File.ReadAllText(path);
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("Invalid LED recovery document.");
            }
            // Property lookup is case-sensitive, so only a root object lacking exactly "entries"
            // takes the legacy path. A blank profile name there is treated as corruption.
            if (!document.RootElement.TryGetProperty("entries", out _))
            {
                // Older stores wrote the current profile as an unwrapped object.
                var legacy = JsonSerializer.Deserialize<Core.Led.Profiles.LedProfile>(
                    json, LedProfileSerializerOptions.Default)
                    ?? throw new JsonException("Empty LED recovery profile.");
                if (string.IsNullOrWhiteSpace(legacy.Name))
                {
                    throw new JsonException("Invalid LED recovery profile.");
                }
                return new DeviceLedRecoveryDocument { LegacyProfile = legacy };
            }

            var recovery = JsonSerializer.Deserialize<DeviceLedRecoveryDocument>(
                json, LedProfileSerializerOptions.Default)
                ?? throw new JsonException("Empty LED recovery document.");
            // An explicit null list, or any null entry, context or profile, rejects the whole file
            // rather than dropping single entries.
            if (recovery.Entries is null ||
                recovery.Entries.Any(entry =>
                    entry is null || entry.Context is null || entry.Profile is null))
            {
                throw new JsonException("Invalid LED recovery entries.");
            }
            return recovery;
        }
        catch (JsonException)
        {
            // Corrupt recovery must not block opening devices. The unreadable
            // file is never deleted; the next durable save gets a fresh store.
            if (SafeFile.PreserveCorruptFile(path) is null)
            {
                // When PreserveCorruptFile returns null, the original JsonException is rethrown,
                // so the caller sees the failure instead of an empty store.
                throw;
            }
            return new DeviceLedRecoveryDocument();
        }
    }

    private static void WriteCore(string path, DeviceLedRecoveryDocument document)
    {
        // An emptied store removes the file instead of writing an empty document, so a later read
        // again finds no file and returns an empty store.
        if (document.Entries.Count == 0 && document.LegacyProfile is null)
        {
            File.Delete(path);
            return;
        }
        var directory = Path.GetDirectoryName(path);
        // This creates the parent directory for a first write. A bare file name has no directory
        // part and skips this step.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        var json = JsonSerializer.Serialize(
            document,
            LedProfileSerializerOptions.Default);
        SafeFile.WriteAllTextAtomic(path, json);
    }
}
