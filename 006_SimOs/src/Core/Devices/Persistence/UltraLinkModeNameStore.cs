/*
 * Keeps one JSON file of mode names per normalized serial in a shared folder, applies edits to
 * those files, and raises Changed when a file differs from the one last published. Every edit runs
 * through the private UpdateAsync. It takes a process-local semaphore, then an exclusive .lock
 * file that also shuts out other processes. It then reads the file, applies the caller's edit to a
 * reshaped name grid, and writes atomically with a higher revision. A FileSystemWatcher feeds
 * OnFileChanged, which arms a one-shot debounce timer for each serial; when the timer fires, the
 * file is reloaded and handed to Publish. Publish compares the revision and names with _lastSeen,
 * so a local write and its own watcher echo are raised once.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using SimOs.Core.IO;

namespace SimOs.Core.Devices.Persistence;

/// <summary>
/// Reads and publishes the shared UltraLink mode-name file beneath the user's Documents\IXTADOR simOS\Shared\UltraLink\ModeNames.
/// File changes are followed after a short debounce, catching edits made in any writer's process.
/// </summary>
[ServiceRegistration]
public sealed class UltraLinkModeNameStore : IDisposable
{
    /// <summary>
    /// With 40 attempts and a 50 ms delay after each failure, a held lock is waited on for 39
    /// delays, about 1.95 s, before the 40th failure propagates.
    /// </summary>
    internal const int LockAttempts = 40;
    internal static readonly TimeSpan LockRetryDelay = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Each further event for the same file within 250 ms pushes its reload back, so a burst of
    /// writes leads to one reload once the events stop.
    /// </summary>
    internal static readonly TimeSpan WatchDebounce = TimeSpan.FromMilliseconds(250);
    private const string FileExtension = ".json";

    private readonly string _directory;
    private readonly TimeProvider _timeProvider;
    private readonly string? _writerName;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Guards _pendingReloads, _lastSeen and _disposed, which are touched from watcher and timer
    /// callbacks as well as from callers.
    /// </summary>
    private readonly Lock _stateLock = new();
    private readonly Dictionary<string, ITimer> _pendingReloads = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the last file published for each serial and is used only to suppress duplicate Changed
    /// events.
    /// </summary>
    private readonly Dictionary<string, UltraLinkModeNameFile> _lastSeen = new(StringComparer.Ordinal);
    private FileSystemWatcher? _watcher;
    private bool _disposed;

    public UltraLinkModeNameStore()
        : this(DefaultDirectory, TimeProvider.System, watch: true)
    {
    }

    /// <summary>
    /// The TimeProvider drives debounce timers, lock retry delays and write timestamps; without a
    /// writer name, one built from the assembly version goes into each written file's UpdatedBy
    /// field.
    /// </summary>
    internal UltraLinkModeNameStore(string directory, TimeProvider timeProvider, bool watch, string? writerName = null)
    {
        _directory = directory;
        _timeProvider = timeProvider;
        _writerName = writerName ?? $"IXTADOR simOS {typeof(UltraLinkModeNameStore).Assembly.GetName().Version}";
        if (watch)
            StartWatching();
    }

    /// <summary>File changes, including a local write, for each mode list other than the last one seen.</summary>
    public event Action<UltraLinkModeNameFile>? Changed;

    /// <summary>The shared folder used by every current writer.</summary>
    public static string DefaultDirectory => Path.Combine(
        [UserDocuments.Folder, "IXTADOR simOS", "Shared", "UltraLink", "ModeNames"]);

    /// <summary>Reads one unit's names without changing its files.</summary>
    public async Task<UltraLinkModeNameFile?> LoadAsync(string serial, CancellationToken cancellationToken = default)
    {
        // An unusable serial gives null here, whereas the update methods throw ArgumentException
        // for it.
        string? key = UltraLinkModeNameFile.NormalizeSerial(serial);
        if (key is null) return null;

        string? text = await ReadTextAsync(GetFilePath(key), cancellationToken).ConfigureAwait(false);
        // A missing file and unparsable text both give null; nothing is preserved or rewritten on
        // this read path.
        return text is not null && UltraLinkModeNameFile.TryParse(text, out UltraLinkModeNameFile? file) ? file : null;
    }

    /// <summary>Writes only the named cells into the shared file and advances its revision.</summary>
    public async Task<UltraLinkModeNameFile> WriteCellsAsync(string serial, IReadOnlyList<UltraLinkModeNameCell> cells, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(cells);
        return await UpdateAsync(serial, names =>
        {
            bool changed = false;
            foreach ((int encoder, int mode, string name) in cells)
            {
                // Cells outside the shaped grid, including negative indices, are skipped rather
                // than rejected.
                if (encoder < 0 || encoder >= names.Count || mode < 0 || mode >= names[encoder].Count)
                    continue;
                // A null name is stored as empty text, and names are trimmed before comparing, so
                // " A " over "A" counts as no change and causes no write.
                string value = name?.Trim() ?? string.Empty;
                if (!string.Equals(names[encoder][mode], value, StringComparison.Ordinal))
                {
                    names[encoder][mode] = value;
                    changed = true;
                }
            }
            // With no file on disk and no real change, UpdateAsync returns null, so a schema 1,
            // revision 0 object is built in memory instead; it is not written.
            return changed;
        }, cancellationToken).ConfigureAwait(false) ?? new(1, UltraLinkModeNameFile.NormalizeSerial(serial), 0, null, null, null);
    }

    /// <summary>
    /// Reorders one unit's encoder rows by <em>label</em>, for a pre-2 shared migration: a file already on the
    /// label-order schema is left untouched, since mistaking it for a position-order file would reshuffle names.
    /// </summary>
    public async Task<UltraLinkModeNameFile> MoveToLabelOrderAsync(string serial, IReadOnlyList<int> moves, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(moves);
        return await UpdateAsync(serial, (UltraLinkModeNameFile? current, List<List<string>> names) =>
        {
            // Returning null skips the write, so a file already at schema 2 or later is never
            // reordered a second time.
            if (current is not null && current.Schema >= 2)
                return null;
            List<List<string>> reordered = UltraLinkEncoderOrderMigration.MoveRows(names, moves);
            // Rows are copied back into the same list because UpdateAsync serializes the list
            // instance it handed to the edit.
            for (int i = 0; i < names.Count; i++)
                names[i] = reordered[i];
            // Schema 2 is written even when no file existed before, so later calls treat the
            // result as already migrated.
            return 2;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies a position-order local mirror into the shared file only where no shared name exists yet, keeping shared
    /// names authoritative: a name deleted elsewhere is not raised from a mirror still holding it.
    /// </summary>
    public async Task<UltraLinkModeNameFile> FillEmptyCellsAsync(string serial, IReadOnlyList<IReadOnlyList<string>> names, CancellationToken cancellationToken = default)
    {
        List<List<string>> source = UltraLinkModeNameFile.Shape(names);
        // An all-blank mirror has nothing to add, so the file is only read; this path returns null
        // when no shared file exists.
        if (source.All(row => row.All(string.IsNullOrWhiteSpace)))
            return await LoadAsync(serial, cancellationToken).ConfigureAwait(false);

        return await UpdateAsync(serial, target =>
        {
            bool changed = false;
            // Source is indexed with the target's indices, so both grids produced by Shape must
            // have the same dimensions.
            for (int encoder = 0; encoder < target.Count; encoder++)
                for (int mode = 0; mode < target[encoder].Count; mode++)
                {
                    string value = source[encoder][mode].Trim();
                    // Only empty target cells take a value; a whitespace-only source cell trims to
                    // empty and is ignored.
                    if (target[encoder][mode].Length == 0 && value.Length > 0)
                    {
                        target[encoder][mode] = value;
                        changed = true;
                    }
                }
            return changed;
        }, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Timers are disposed under the lock that OnFileChanged checks _disposed under, so no new
        // timer can be armed afterward.
        lock (_stateLock)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (ITimer timer in _pendingReloads.Values)
                timer.Dispose();
            _pendingReloads.Clear();
        }
        _watcher?.Dispose();
        _watcher = null;
        _writeGate.Dispose();
    }

    internal void OnFileChanged(string path)
    {
        string fileName = Path.GetFileName(path);
        if (!fileName.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase)) return;
        string? key = UltraLinkModeNameFile.NormalizeSerial(fileName[..^FileExtension.Length]);
        // The file name must already equal its normalized serial, ignoring case, so other files in
        // the folder trigger no reload.
        if (key is null || !string.Equals(key, fileName[..^FileExtension.Length], StringComparison.OrdinalIgnoreCase)) return;

        lock (_stateLock)
        {
            if (_disposed) return;
            // An existing timer is pushed back by the full debounce, and otherwise a new one-shot
            // timer is created for the serial.
            if (_pendingReloads.TryGetValue(key, out ITimer? timer))
                timer.Change(WatchDebounce, Timeout.InfiniteTimeSpan);
            else
                _pendingReloads[key] = _timeProvider.CreateTimer(OnReloadDue, key, WatchDebounce, Timeout.InfiniteTimeSpan);
        }
    }

    private static async Task<string?> ReadTextAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            // Sharing ReadWrite and Delete lets the read proceed while another process has the
            // file open or replaces it; only a missing file or folder gives null, and other IO
            // errors propagate.
            await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using StreamReader reader = new(stream);
            return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// Compares rows ordinally over left's encoder count only, so extra rows on the right are not
    /// checked.
    /// </summary>
    private static bool SameNames(UltraLinkModeNameFile left, UltraLinkModeNameFile right)
    {
        for (int encoder = 0; encoder < left.Encoders.Count; encoder++)
            if (!left.Encoders[encoder].SequenceEqual(right.Encoders[encoder], StringComparer.Ordinal))
                return false;
        return true;
    }

    private string GetFilePath(string key) => Path.Combine(_directory, key + FileExtension);

    /// <summary>
    /// Adapts a yes/no edit: a change keeps the current schema, or uses 1 for a new file, and no
    /// change skips the write.
    /// </summary>
    private Task<UltraLinkModeNameFile?> UpdateAsync(string serial, Func<List<List<string>>, bool> apply, CancellationToken cancellationToken)
        => UpdateAsync(serial, (UltraLinkModeNameFile? current, List<List<string>> names) =>
            apply(names) ? current?.Schema ?? 1 : null, cancellationToken);

    private async Task<UltraLinkModeNameFile?> UpdateAsync(string serial, Func<UltraLinkModeNameFile?, List<List<string>>, int?> apply, CancellationToken cancellationToken)
    {
        string key = UltraLinkModeNameFile.NormalizeSerial(serial)
            ?? throw new ArgumentException("The serial has no shared mode name file.", nameof(serial));
        string path = GetFilePath(key);
        // The semaphore orders writers inside this process, and the .lock file opened with
        // FileShare.None orders them across processes; await using keeps that file held until the
        // write completes.
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        UltraLinkModeNameFile? written;
        try
        {
            Directory.CreateDirectory(_directory);
            await using FileStream fileLock = await AcquireLockAsync(path + ".lock", cancellationToken).ConfigureAwait(false);
            UltraLinkModeNameFile? current = null;
            string? text = await ReadTextAsync(path, cancellationToken).ConfigureAwait(false);
            // Text that fails to parse is set aside through PreserveCorruptFile before the edit
            // goes on.
            if (text is not null && !UltraLinkModeNameFile.TryParse(text, out current))
                SafeFile.PreserveCorruptFile(path);

            List<List<string>> names = UltraLinkModeNameFile.Shape(current?.Encoders);
            int? schema = apply(current, names);
            // A file this build cannot rewrite is left untouched: the caller gets its stored
            // metadata with the edited grid, nothing is written and nothing is published.
            if (current?.IsRewritable == false)
                return new(current.Schema, key, current.Revision, current.UpdatedUtc, current.UpdatedBy, names);
            if (schema is not { } writtenSchema)
                return current;

            // The revision is one higher than the stored one, for example 4 becomes 5, and a new
            // file starts at 1; the timestamp is UTC to whole seconds with a Z suffix.
            written = new(writtenSchema, key, (current?.Revision ?? 0) + 1,
                _timeProvider.GetUtcNow().UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                _writerName, names);
            await SafeFile.WriteAllTextAtomicAsync(path, written.Serialize(), cancellationToken).ConfigureAwait(false);
        }
        finally { _writeGate.Release(); }
        // Publish runs after the semaphore is released, so Changed handlers run outside it.
        Publish(key, written);
        return written;
    }

    private async Task<FileStream> AcquireLockAsync(string lockPath, CancellationToken cancellationToken)
    {
        for (int attempt = 1;; attempt++)
        {
            try
            {
                // OpenOrCreate with FileShare.None fails with an IO or access error while another
                // process holds the lock; the lock file is not deleted here.
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < LockAttempts)
            {
                // The delay goes through the TimeProvider, and cancellation throws out of the
                // retry loop.
                await Task.Delay(LockRetryDelay, _timeProvider, cancellationToken).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException) when (attempt < LockAttempts)
            {
                await Task.Delay(LockRetryDelay, _timeProvider, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private void Publish(string key, UltraLinkModeNameFile file)
    {
        lock (_stateLock)
        {
            // A file with the same revision and identical names as the last one published for this
            // serial is dropped; a new revision with the same names is still raised.
            if (_lastSeen.TryGetValue(key, out UltraLinkModeNameFile? seen) &&
                seen.Revision == file.Revision && SameNames(seen, file))
                return;
            _lastSeen[key] = file;
        }
        // Changed is invoked outside the lock, on whichever thread did the write or reload.
        Changed?.Invoke(file);
    }

    private void OnReloadDue(object? state)
    {
        string key = (string)state!;
        lock (_stateLock)
        {
            // The timer removes itself, so the next file event arms a fresh one.
            if (_pendingReloads.Remove(key, out ITimer? timer))
                timer.Dispose();
        }
        // The reload runs fire-and-forget; IO and access errors are swallowed there, so a failed
        // read is skipped until the next event.
        _ = ReloadAsync(key);
    }

    private async Task ReloadAsync(string key)
    {
        try
        {
            if (await LoadAsync(key).ConfigureAwait(false) is { } file)
                Publish(key, file);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void StartWatching()
    {
        try
        {
            Directory.CreateDirectory(_directory);
            // Only top-level *.json files are watched, and deletions are not subscribed, so
            // removing a file raises nothing.
            FileSystemWatcher watcher = new(_directory, "*.json")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
            };
            watcher.Changed += (_, e) => OnFileChanged(e.FullPath);
            watcher.Created += (_, e) => OnFileChanged(e.FullPath);
            watcher.Renamed += (_, e) => OnFileChanged(e.FullPath);
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (ArgumentException) { }
    }
}
