using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using SimOs.Core.IO;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// The startup guard: a record of repeated failed starts and of the content the last
/// attempts activated, from which a calm restart decides how to come back up.
/// </summary>
/// <remarks>
/// <para>
/// A run is <em>unclean</em> when the previous instance did not stop calmly - its
/// stop marker is persisted only by the cleanup that runs after the application loop
/// returned, so it is absent after a crash, a kill, or a hang - or when the persisted
/// guard recorded that marker itself went missing. <em>Two</em> consecutive unclean
/// runs are required to activate Safe mode, because a single bad
/// session can be caused by the session rather than by the content of it.
/// </para>
/// <para>
/// Which content the last completed attempt had activated survives the crash in a
/// file the startup pipeline keeps current as it activates LED profiles and the
/// dashboard: <see cref="StartupGuardState.LastActivatedContent"/> at decision time names it, and
/// <see cref="StartupDecision.OfferSafeMode"/> withholds it - one attempt, not pinned.
/// A stable run <em>window</em> (<see cref="StableRunWindow"/>), started when startup
/// completes, clears the counter - a startup that came up and kept running was healthy.
/// </para>
/// <para>
/// The guard is a file rather than policy or profile data because it must survive the
/// very crashes it is meant to record. Reading and writing the file, the whole decision,
/// and the activation record run under <see cref="Lock"/> for their whole duration, so
/// a read cannot interleave with a write or lose an update.
/// </para>
/// </remarks>
public sealed class StartupGuard : IDisposable
{
    public const string FileName = "startup-guard.json";

    /// <summary>How long content must start and keep the process alive before that attempt is judged calm.</summary>
    public static readonly TimeSpan StableRunWindow = TimeSpan.FromMinutes(1);

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _path;
    private readonly TimeProvider _timeProvider;
    private readonly Lock _gate = new();
    private StartupGuardState? _state;
    private ITimer? _stableRunTimer;
    private DateTimeOffset _stableWindowStartedAt;
    private bool _disposed;

    public StartupGuard(string logsDirectory, TimeProvider timeProvider)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logsDirectory);
        ArgumentNullException.ThrowIfNull(timeProvider);

        _path = Path.Combine(logsDirectory, FileName);
        _timeProvider = timeProvider;
    }

    /// <summary>The persisted state, for reporting. Reads the file only on first use.</summary>
    public StartupGuardState State
    {
        get
        {
            // The state is cached after the first read, so later changes to the file by another
            // process are not seen.
            using (_gate.EnterScope()) return LoadLocked();
        }
    }

    /// <summary>Guard key for one LED profile token. Device ids are Guids and "N" is their own hexadecimal form, so the prefix is collision-free.</summary>
    public static string LedProfileKey(Guid deviceId) => "led-profile:" + deviceId.ToString("N");

    /// <summary>Guard key for one dashboard. "N" is the Guid's own hexadecimal form; the literal prefix keeps keys of the two domains apart.</summary>
    public static string DashboardKey(Guid deviceId) => "dashboard:" + deviceId.ToString("N");

    /// <summary>
    /// Bases the startup decision on the previous attempt, persists the count for
    /// this one and any quarantine it activates. The whole read-modify-write runs
    /// under <see cref="Lock"/>.
    /// </summary>
    public StartupDecision Decide(bool previousRunWasClean, bool safeRequested)
    {
        using (_gate.EnterScope())
        {
            StartupGuardState previous = LoadLocked();
            // A crash flag recorded during the last run counts as unclean even when its stop
            // marker exists.
            bool unclean = !previousRunWasClean || previous.CrashRecorded;

            // An unclean start keeps the recorded content so Quarantine can withhold it; a clean
            // start forgets both counter and content.
            var updated = unclean
                ? previous with
                {
                    ConsecutiveUncleanStarts = previous.ConsecutiveUncleanStarts + 1,
                    LastUncleanAt = _timeProvider.GetUtcNow(),
                    CrashRecorded = false,
                }
                : previous with
                {
                    ConsecutiveUncleanStarts = 0,
                    LastActivatedContent = null,
                    ActivatedContent = null,
                    CrashRecorded = false,
                };

            // An explicit request wins over everything; otherwise the first unclean start
            // quarantines and the second in a row goes to Safe, for example counter 1 to
            // Quarantine, 2 to Safe.
            StartupDecision decision = safeRequested ? StartupDecision.RequestedSafeMode
                : !unclean ? StartupDecision.Normal
                : updated.ConsecutiveUncleanStarts >= 2 ? StartupDecision.ForcedSafeMode
                : StartupDecision.OfferSafeMode;

            if (decision is StartupDecision.ForcedSafeMode or StartupDecision.RequestedSafeMode)
            {
                // The attempt is decided now, and the rest of startup cannot vary it; from
                // here the record holds whatever content the attempt activates.
                updated = updated with { LastActivatedContent = null, ActivatedContent = null };
            }

            SaveLocked(updated);
            return decision;
        }
    }

    /// <summary>
    /// Records content activated by the current attempt: the identity plus a
    /// human-readable description the crash report can name.
    /// </summary>
    public void RecordActivation(string contentKey, string contentDescription)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contentKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(contentDescription);

        using (_gate.EnterScope())
        {
            // Each activation pushes the healthy window back a full minute from now; before
            // startup completes there is no timer and this does nothing.
            RestartStableWindowLocked();

            StartupGuardState state = LoadLocked();
            // The early return needs LastActivatedContent to be null, so the first activation of
            // an attempt always rewrites and clears it.
            if (state.LastActivatedContent is null
                && state.ActivatedContent is { } recorded
                && recorded.TryGetValue(contentKey, out string? existing)
                && string.Equals(existing, contentDescription, StringComparison.Ordinal))
            {
                // Reactivating the same content leaves the file alone: only a changed
                // description rewrites the evidence.
                return;
            }

            // Copies the dictionary because the cached record may still be held by a caller
            // reading State.
            var activated = CopyActivatedContent(state);
            activated[contentKey] = contentDescription;
            SaveLocked(state with { LastActivatedContent = null, ActivatedContent = activated });
        }
    }

    /// <summary>Removes one slot's evidence after content it recorded was removed or went unknown.</summary>
    public void ClearActivation(string contentKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contentKey);

        using (_gate.EnterScope())
        {
            StartupGuardState state = LoadLocked();
            if (state.ActivatedContent is not { } recorded || !recorded.ContainsKey(contentKey)) return;

            var activated = CopyActivatedContent(state);
            activated.Remove(contentKey);
            SaveLocked(state with { ActivatedContent = activated });
        }
    }

    /// <summary>
    /// Carries one slot's evidence to a new key when the content behind it changed while it
    /// stayed activated - a device row reassigned to another wheel, say.
    /// </summary>
    public void MoveActivation(string fromKey, string toKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fromKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(toKey);
        // Equal keys return early; otherwise the remove below would delete the only entry.
        if (string.Equals(fromKey, toKey, StringComparison.Ordinal)) return;

        using (_gate.EnterScope())
        {
            StartupGuardState state = LoadLocked();
            if (state.ActivatedContent is not { } recorded || !recorded.TryGetValue(fromKey, out string? description)) return;

            var activated = CopyActivatedContent(state);
            activated.Remove(fromKey);
            activated[toKey] = description;
            SaveLocked(state with { ActivatedContent = activated });
        }
    }

    /// <summary>
    /// Deletes slots of wheels no configured wheel carries, so a crash does not
    /// quarantine content of a wheel that is no longer configured.
    /// </summary>
    public void DropSlotsOfUnknownWheels(IReadOnlyCollection<Guid> knownWheelIds)
    {
        ArgumentNullException.ThrowIfNull(knownWheelIds);

        using (_gate.EnterScope())
        {
            StartupGuardState state = LoadLocked();
            if (state.ActivatedContent is not { } recorded) return;

            var activated = CopyActivatedContent(state);
            // Iterates the untouched original while removing from the copy, so the loop never
            // changes the collection it walks.
            foreach (string key in recorded.Keys)
            {
                // A key without a parsable trailing Guid is kept, since it cannot be matched to a
                // wheel.
                if (TryGetWheelId(key, out Guid wheelId) && !knownWheelIds.Contains(wheelId)) activated.Remove(key);
            }

            // Only removals happen here, so an unchanged count means there is nothing to write.
            if (activated.Count != recorded.Count) SaveLocked(state with { ActivatedContent = activated });
        }
    }

    /// <summary>
    /// Starts the stable-run window once startup has completed.
    /// </summary>
    public void RecordStartupCompleted()
    {
        using (_gate.EnterScope())
        {
            // A second call would replace the timer and lose the running one, and after Dispose no
            // timer may start.
            if (_disposed || _stableRunTimer is not null) return;

            _stableWindowStartedAt = _timeProvider.GetUtcNow();
            // One-shot timer: the infinite period means it fires once, and a re-arm is done by
            // Change.
            _stableRunTimer = _timeProvider.CreateTimer(
                static state => ((StartupGuard)state!).OnStableWindowElapsed(), this, StableRunWindow, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Clears the rapid-failure count. Quarantine is deliberately attempt-scoped: a normal restart does
    /// not repeatedly withhold content that previously caused a shutdown. The crash flag goes with it -
    /// a later unrelated failure must not still be attributed to that attempt.
    /// </summary>
    public void ResetCounter()
    {
        using (_gate.EnterScope())
        {
            StartupGuardState state = LoadLocked();
            if (state.ConsecutiveUncleanStarts == 0 && !state.CrashRecorded) return;

            SaveLocked(state with
            {
                ConsecutiveUncleanStarts = 0,
                CrashRecorded = false,
            });
        }
    }

    /// <summary>
    /// Records that a crash was noticed. Only the flag is stored - the
    /// counter moves once, in the next startup's <see cref="Decide"/>, so a second
    /// detection of the same crash cannot push the session toward Safe mode instead.
    /// </summary>
    public void RecordCrash()
    {
        using (_gate.EnterScope())
        {
            // A crash ends the healthy window regardless of whether the flag was
            // already recorded - the timer must not keep running afterwards.
            StopStableWindowLocked();

            StartupGuardState state = LoadLocked();
            if (state.CrashRecorded) return;

            SaveLocked(state with { CrashRecorded = true });
        }
    }

    /// <summary>Stops the stable-run timer if it is still active at shutdown.</summary>
    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            _disposed = true;
            StopStableWindowLocked();
        }
    }

    /// <summary>Extracts the wheel id a slot key names - the Guid after the last
    /// <c>:</c> in the key.</summary>
    private static bool TryGetWheelId(string contentKey, out Guid wheelId)
    {
        int separator = contentKey.LastIndexOf(':');
        wheelId = Guid.Empty;
        return separator >= 0 && Guid.TryParseExact(contentKey.AsSpan(separator + 1), "N", out wheelId);
    }

    /// <summary>
    /// A mutable copy of the current record, taken before mutation so the previous
    /// record object - reader-visible after each save - is never written to.
    /// </summary>
    private static Dictionary<string, string> CopyActivatedContent(StartupGuardState state) =>
        state.ActivatedContent is { } recorded
            ? new Dictionary<string, string>(recorded, StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);

    private void OnStableWindowElapsed()
    {
        using (_gate.EnterScope())
        {
            // A callback already queued when the timer was stopped finds null here and does
            // nothing.
            if (_stableRunTimer is null) return;

            // A tick that slipped past a restart of the window is re-armed for the time
            // that still remains rather than clearing early.
            TimeSpan remaining = StableRunWindow - (_timeProvider.GetUtcNow() - _stableWindowStartedAt);
            if (remaining > TimeSpan.Zero)
            {
                _stableRunTimer.Change(remaining, Timeout.InfiniteTimeSpan);
                return;
            }

            StopStableWindowLocked();

            StartupGuardState state = LoadLocked();
            // A crash seen during this run keeps the count, so the next Decide still sees the
            // unclean start.
            if (state.ConsecutiveUncleanStarts == 0 || state.CrashRecorded) return;

            SaveLocked(state with { ConsecutiveUncleanStarts = 0 });
        }
    }

    /// <summary>Restarts the healthy-run countdown when content is activated.</summary>
    private void RestartStableWindowLocked()
    {
        if (_stableRunTimer is null) return;

        _stableWindowStartedAt = _timeProvider.GetUtcNow();
        _stableRunTimer.Change(StableRunWindow, Timeout.InfiniteTimeSpan);
    }

    private void StopStableWindowLocked()
    {
        // Disposing stops further callbacks, but one already running still waits on the lock and
        // then finds null.
        _stableRunTimer?.Dispose();
        _stableRunTimer = null;
    }

    /// <summary>Reads the persisted file once, caching the result. A missing or damaged file is the empty state - that is reported, not thrown.</summary>
    private StartupGuardState LoadLocked()
    {
        if (_state is { } cached) return cached;

        var loaded = StartupGuardState.Empty;
        try
        {
            if (File.Exists(_path))
            {
                // A file holding the JSON literal null becomes the empty state rather than a null
                // record.
                loaded = JsonSerializer.Deserialize<StartupGuardState>(File.ReadAllText(_path), SerializerOptions) ?? StartupGuardState.Empty;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // An unreadable guard is the same condition as an absent one - the next startup counts afresh.
        }

        // Caches even the empty state after a failed read, so the file is not read again in this
        // process.
        _state = loaded;
        return loaded;
    }

    /// <summary>Writes the file even when the state is unchanged: a <see cref="Decide"/> must always leave the count on disk for the next attempt.</summary>
    private void SaveLocked(StartupGuardState state)
    {
        // The cache is updated before the write, so this run keeps the new state even when the
        // disk write fails.
        _state = state;
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Written through a temporary file and a swap, so a crash mid-write does not leave a
            // torn guard.
            SafeFile.WriteAllTextAtomic(_path, JsonSerializer.Serialize(state, SerializerOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // State that cannot be persisted is still the best available answer in this run; a misconfigured logs
            // directory must not kill startup.
        }
    }
}
