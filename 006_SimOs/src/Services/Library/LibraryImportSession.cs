using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;

using SimOs.Content.Sharing;
using SimOs.Core.Logging;
using SimOs.Resources.Strings;
using SimOs.Services.Sharing;
using SimOs.ViewModels.Library;

namespace SimOs.Services.Library;

/// <summary>
/// Owns one choice of files to import: the tree of what was found in them, the
/// wait until every file has been read, and the install itself. The dialog it
/// serves draws the tree and never reads a file.
/// </summary>
/// <remarks>
/// <para>
/// Nothing the dialog shows depends on recognition. Extensions are enough for
/// <see cref="ILibraryContentKind.FolderExtensions"/>, and the dialog puts
/// every choice before any file has been opened: catalogue files that were not
/// chosen are never read, and they are where most of the waiting is.
/// </para>
/// <para>
/// Reading happens a few files at a time, and what each reading finds is put
/// into the tree once every tenth of a second rather than as it arrives. A
/// recognised file that cannot be read still gets a row, with the reason it
/// cannot. Cancelling discards what has not yet been shown.
/// </para>
/// </remarks>
[ServiceRegistration(
    Lifetime.Transient,
    ServiceType = typeof(ILibraryImportSession))]
public sealed class LibraryImportSession : ILibraryImportSession
{
    /// <summary>
    /// How many files are read at once: a quarter of the processors, and not
    /// more than four. Reading is the cost of a choice made up of ordinary
    /// files, and it is ordinary files that this session is usually given.
    /// </summary>
    public static int EvaluationWindow { get; } = Math.Clamp(Environment.ProcessorCount / 4, 1, 4);

    /// <summary>
    /// One tenth of a second between flushes into the tree.
    /// </summary>
    private static readonly TimeSpan FlushInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// How much evidence may be kept per session: what every file was
    /// evaluated with, until the install asks for it or the session is
    /// cancelled. A file whose body would weigh more than what is left is
    /// evaluated and then let go, and the install reads it back first.
    /// </summary>
    internal const long HeldBytesCap = 256L * 1024 * 1024;

    private readonly IReadOnlyList<ILibraryContentKind> _kinds;
    private readonly Lock _gate = new();
    private readonly List<Evaluated> _finished = [];
    private readonly Dictionary<LibraryRow, RowState> _rows = [];
    private readonly HashSet<(ILibraryContentKind Kind, string ItemId)> _installedIds = [];
    private readonly Action<Action> _post;
    private readonly CancellationTokenSource _stop = new();
    private readonly TimeSpan _flushInterval;
    private readonly TimeProvider _timeProvider;
    private readonly SafeModeImportNotice? _safeModeNotice;
    private readonly ILoggerAdapter<LibraryImportSession> _logger;
    private readonly long _heldBytesCap;

    private long _sequence;
    private int _running;
    private bool _flushScheduled;
    private long _heldBytes;
    private long _lastFlush;
    private Task _evaluations = Task.CompletedTask;

    /// <summary>The container's constructor: the kinds Sharing allows now, results posted to the dispatcher.</summary>
    public LibraryImportSession(
        LibraryContentKinds kinds,
        SafeModeImportNotice safeModeNotice,
        ILoggerAdapter<LibraryImportSession> logger)
        : this(
            kinds.All,
            action => Application.Current.Dispatcher.BeginInvoke(action),
            FlushInterval,
            TimeProvider.System,
            safeModeNotice,
            logger,
            HeldBytesCap)
    {
    }

    internal LibraryImportSession(
        IReadOnlyList<ILibraryContentKind> kinds,
        Action<Action> post,
        TimeSpan flushInterval,
        TimeProvider timeProvider,
        SafeModeImportNotice? safeModeNotice,
        ILoggerAdapter<LibraryImportSession> logger,
        long heldBytesCap)
    {
        this._heldBytesCap = heldBytesCap;
        this._kinds = kinds;
        this._post = post;
        this._flushInterval = flushInterval;
        this._timeProvider = timeProvider;
        this._safeModeNotice = safeModeNotice;
        this._logger = logger;
        // The first flush measures its interval from construction.
        this._lastFlush = timeProvider.GetTimestamp();
    }

    /// <summary>What was found, one row per file.</summary>
    public LibraryTree Tree { get; } = new();

    /// <summary>
    /// A row gained what its file says, and the tree is now its children's.
    /// Raised once per flush rather than once per file, and not at all once
    /// the session is cancelled: what arrives later leaks and is discarded.
    /// </summary>
    public event EventHandler? RowsAdded;

    /// <summary>
    /// Every chosen file has now been evaluated, and none has been evaluated
    /// since. This is how a dialog learns when to say so: the first rows reach
    /// the tree a tenth of a second in, which is nothing to wait for, long
    /// before the last file has been read, which is what a progress bar
    /// measures. Never raised once the session is cancelled.
    /// </summary>
    public event EventHandler? EvaluationCompleted;

    /// <summary>
    /// A resolution rule over the whole tree, set when the choice is made
    /// rather than adjusted on a row that has not shown it yet. A row's own
    /// rule still wins.
    /// </summary>
    public LibraryClashRule ClashRule { get; set; }

    /// <summary>
    /// True while a file that was asked to be looked at has not been looked at:
    /// one being read, one waiting its turn behind those, or one that has been
    /// read but whose result has not yet reached the tree. A row is not the
    /// success: one can be refused today, and its label say so. This is what
    /// says that more may still arrive, which is not the same as saying what
    /// may arrive.
    /// </summary>
    public bool IsEvaluating
    {
        get
        {
            using Lock.Scope scope = this._gate.EnterScope();
            // A file that has been read but not yet flushed still counts: the flag stays set until
            // Flush has moved the results into the tree, so this only turns false once nothing
            // more can arrive.
            return this._running > 0 || this._flushScheduled;
        }
    }

    /// <summary>Every evaluation started so far, as one task.</summary>
    internal Task Evaluations
    {
        get
        {
            using Lock.Scope scope = this._gate.EnterScope();
            return this._evaluations;
        }
    }

    /// <summary>
    /// Reads every file a choice adds from, and puts what they contain into the
    /// tree. Raises <see cref="RowsAdded"/> as what has been read reaches it,
    /// and <see cref="EvaluationCompleted"/> once no file is left waiting: what
    /// has already been shown is everything it found there. Returns whether the
    /// choice was taken: the safe-mode refusal answers every call the same way.
    /// </summary>
    public bool AddPaths(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // While refused, nothing is started and the counters stay untouched.
        if (this._safeModeNotice?.Refuses() ?? false)
        {
            return false;
        }

        // The paths are copied now, so enumerating them later on another thread does not depend on
        // the caller's sequence.
        string[] chosen = paths.ToArray();

        using (Lock.Scope scope = this._gate.EnterScope())
        {
            // This is counted under the lock before the task starts, so IsEvaluating is already
            // true when AddPaths returns. The finally in EvaluateAllAsync is what decrements it
            // again.
            this._running++;
            CancellationToken ct = this._stop.Token;
            // Task.Run keeps directory walking off the caller's thread, which is usually the
            // dispatcher.
            Task wave = Task.Run(() => this.EvaluateAllAsync(chosen, ct));
            // Each call adds its wave to the tasks already started, so Evaluations covers every
            // call made so far and not just the last one.
            this._evaluations = Task.WhenAll(this._evaluations, wave);
        }

        return true;
    }

    /// <summary>
    /// Stops reading, and lets go of what has been read and not shown: there is
    /// nothing to install from it.
    /// </summary>
    public void Cancel()
    {
        // The token is cancelled before the queue is cleared, so an Enqueue that runs afterwards
        // sees the cancellation and adds nothing.
        this._stop.Cancel();

        using (Lock.Scope scope = this._gate.EnterScope())
        {
            this._finished.Clear();
            this._heldBytes = 0;
        }

        // Nothing refills the table once the source is stopping, so every
        // row that still holds a body lets it go: a body buys nothing after
        // this, and holding it would let the table outlive the session along
        // with the window's reference to it. The evidence stays.
        foreach (LibraryRow row in this._rows.Keys)
        {
            if (row.Payload is LibraryCandidate held && !held.Bytes.IsEmpty)
            {
                row.Payload = held.Kind.DropBytes(held);
            }
        }
    }

    /// <summary>Sets the resolution rule of one file, overriding the session's.</summary>
    public void SetRowRule(LibraryRow item, LibraryClashRule rule)
    {
        RowState state = this.StateOf(item);
        state.Rule = rule;
    }

    /// <summary>
    /// Names the profile a file's data would go into, for a file that gave the
    /// session the choice.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The profile is not one the file could go into.
    /// </exception>
    public void SetRuleSetTarget(LibraryRow item, Guid profileId)
    {
        RowState state = this.StateOf(item);

        if (item.Payload is not LibraryCandidate candidate
            || !candidate.Kind.ChoiceTargets(candidate).Any(target => target.Id == profileId))
        {
            throw new ArgumentException("The profile is not a target of the row.", nameof(profileId));
        }

        state.Target = profileId;
    }

    /// <summary>
    /// Installs every checked row whose file has been evaluated, in the order
    /// of the content kinds and the order the files were found in. Rows already
    /// installed are skipped, so a second press finishes what a first one
    /// could not.
    /// </summary>
    /// <remarks>
    /// A row is checked or not, and the count is of the rows that are: the
    /// header box and a per-file folder box are both that check.
    /// </remarks>
    public async Task<LibraryImportSummary> ImportAsync(IProgress<int>? progress, CancellationToken ct)
    {
        // Rows whose state is missing or already installed are left out. Sorting by kind and then
        // by sequence keeps the order the files were found in within each kind.
        IReadOnlyList<LibraryRow> checkedRows = this.Tree.CheckedItems()
            .Where(row => this._rows.TryGetValue(row, out RowState? state) && !state.Installed)
            .OrderBy(row => this._rows[row].KindIndex)
            .ThenBy(row => this._rows[row].Sequence)
            .ToList();
        HashSet<(ILibraryContentKind Kind, string ItemId)> installedNow = [];
        HashSet<LibraryRow> reached = [];
        List<(string Name, string Reason)> notInstalled = new();
        List<(string Name, string Destination)> copies = new();
        int installed = 0;
        int handled = 0;

        foreach (LibraryRow item in checkedRows)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            reached.Add(item);

            // The set records items installed in this session, including earlier presses. A
            // matching row is evaluated again before its old status is trusted.
            if (item.Payload is LibraryCandidate held
                && held.ItemId is { } itemId
                && this._installedIds.Contains((held.Kind, itemId)))
            {
                // The same item was installed from another row since this one
                // was evaluated: what it said then is no longer true.
                await this.RefreshAsync(item).ConfigureAwait(true);
            }

            // The payload is read again here because RefreshAsync may have replaced it above.
            LibraryCandidate candidate = (LibraryCandidate)item.Payload!;
            RowState state = this._rows[item];
            (string? reason, string? copiedTo) = await this.InstallAsync(candidate, state).ConfigureAwait(true);

            if (reason is null)
            {
                installed++;

                if (copiedTo is not null)
                {
                    copies.Add((candidate.Name, copiedTo));
                }

                state.Installed = true;

                // The file's notion of what was in it lives on the row, not on
                // the table the install asked: release both, or the window's
                // reference to that table lets this file's places weigh it
                // down for as long as the window stays open. What an install
                // can still ask of the file is what the evidence keeps: its
                // kind and its item, with its results.
                this.Release((LibraryCandidate)item.Payload!);
                item.Payload = candidate.Kind.DropBytes(candidate);

                // Only what was ticked goes: an intermediate folder's box
                // is a selection over its sources and is left alone.
                this.Tree.SetChecked(item, false);

                if (candidate.ItemId is { } installedId)
                {
                    this._installedIds.Add((candidate.Kind, installedId));
                    installedNow.Add((candidate.Kind, installedId));
                }
            }
            else
            {
                notInstalled.Add((candidate.Name, reason));
            }

            progress?.Report(++handled);
        }

        if (installed > 0)
        {
            // Bringing the rest of the table up to the collection now keeps the
            // tree saying what the rows below it can do, instead of leaving what
            // the next import would show at odds with this one.
            await this.RefreshAfterImportAsync(installedNow).ConfigureAwait(true);
        }

        return new LibraryImportSummary(installed, notInstalled)
        {
            Remaining = this.Tree.CheckedItems().Count(row =>
                !reached.Contains(row) && (!this._rows.TryGetValue(row, out RowState? state) || !state.Installed)),
            Copies = copies,
        };
    }

    // A dispatcher that is shut down throws; without an application there is
    // no dispatcher, and then a flush posts to nothing.
    private static void PostToDispatcher(Action action)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.HasShutdownStarted)
        {
            // Background priority lets input and rendering go ahead of a flush.
            _ = dispatcher.InvokeAsync(action, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// A file whose kind cannot install what its own result asks for is
    /// refused rather than offered as a choice that does nothing.
    /// </summary>
    private static LibraryCandidate Normalize(LibraryCandidate candidate)
    {
        return candidate is
        {
            // NeedsChoice with no target at all would leave the row unable to install anything, so
            // it becomes a refusal with the no-profile reason. RefreshAfterImportAsync looks for
            // that reason again.
            Status: LibraryStatus.NeedsChoice,
            Kind: var kind,
        }
            && kind.ChoiceTargets(candidate).Count == 0
            ? candidate with
            {
                Status = LibraryStatus.CannotImport,
                Reason = SharingStrings.Library_Status_NoProfile,
            }
            : candidate;
    }

    private RowState StateOf(LibraryRow item)
    {
        ArgumentNullException.ThrowIfNull(item);

        return this._rows.TryGetValue(item, out RowState? state)
            ? state
            : throw new ArgumentException("The row is not part of this import.", nameof(item));
    }

    /// <summary>
    /// Installs one checked row of a kind: what an item still needs once its
    /// file has been evaluated. Returns the reason the item was not installed,
    /// or null. The file's bytes are read in again only when the row's were
    /// dropped to bring the whole session down to what it keeps: only as many
    /// were kept as had room, and a file read then is not the file that was
    /// offered unless its digest still matches.
    /// </summary>
    private async Task<(string? Reason, string? CopiedTo)> InstallAsync(LibraryCandidate candidate, RowState state)
    {
        switch (candidate.Status)
        {
            case LibraryStatus.AlreadyHave:
                return (SharingStrings.Library_Import_AlreadyHave, null);

            case LibraryStatus.CannotImport:
                return (candidate.Reason ?? SharingStrings.Library_Import_Failed, null);

            case LibraryStatus.NeedsChoice when state.Target is null:
                return (SharingStrings.Library_Import_ChooseProfile, null);
        }

        if (candidate.Bytes.IsEmpty)
        {
            // An empty body here means Hold let it go. The file is read back and used only if its
            // digest still matches.
            byte[]? bytes = await this.ReadUnchangedAsync(candidate.SourcePath, state.Sha256).ConfigureAwait(true);
            if (bytes is null)
            {
                return (SharingStrings.Library_Import_Changed, null);
            }

            candidate = candidate with { Bytes = bytes };
        }

        // A profile is passed only to a row that asked for a choice; other rows get null even if a
        // target was set on them.
        Guid? target = candidate.Status == LibraryStatus.NeedsChoice ? state.Target : null;
        LibraryClashRule rule = state.Rule ?? this.ClashRule;

        try
        {
            // The install itself is not cancelled partway. The caller's token is only checked
            // between rows.
            LibraryInstallResult result = await candidate.Kind.InstallAsync(candidate, rule, target, CancellationToken.None)
                .ConfigureAwait(true);

            if (!result.Installed)
            {
                string reason = result.Message ?? SharingStrings.Library_Import_Skipped;
                this._logger.LogInformation(
                    "Library import of {0} was skipped: {1}",
                    candidate.SourcePath,
                    reason);
                return (reason, null);
            }

            // A copy destination is reported only under Replace and only when the kind says it
            // copied; in that case Message carries the destination.
            return (null, rule == LibraryClashRule.Replace && result.Copied ? result.Message : null);
        }
        catch (Exception ex)
        {
            this._logger.LogWarning(
                "Library import of {0} failed: {1}",
                candidate.SourcePath,
                ex.Message);
            return (SharingStrings.Library_Import_Failed, null);
        }
    }

    /// <summary>
    /// Brings rows that were not installed up to the collection as it is once
    /// an import has written to it: every row that offers a choice of profile
    /// or was refused for having none, and every row whose item is among those
    /// the import installed. Every other row is left alone.
    /// </summary>
    private async Task RefreshAfterImportAsync(HashSet<(ILibraryContentKind Kind, string ItemId)> installedNow)
    {
        // A row refused for lacking a profile is refreshed too, since an install may have created
        // one it can now go to.
        List<LibraryRow> rows = this._rows
            .Where(entry => !entry.Value.Installed
                && entry.Key.Payload is LibraryCandidate candidate
                && (candidate.Kind.ChoiceTargets(candidate).Count > 0
                    || candidate.Reason == SharingStrings.Library_Status_NoProfile
                    || (candidate.ItemId is { } itemId
                        && installedNow.Contains((candidate.Kind, itemId)))))
            .Select(entry => entry.Key)
            .ToList();

        foreach (LibraryRow row in rows)
        {
            await this.RefreshAsync(row).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Evaluates one row's file again and puts what it says now instead. Makes
    /// no change where the row's file cannot be evaluated any more, or its body
    /// was let go with no digest to read it back against: the file's earlier
    /// finding is what is shown then. A file that has changed since it was
    /// read is refused.
    /// </summary>
    private async Task RefreshAsync(LibraryRow row)
    {
        LibraryCandidate candidate = (LibraryCandidate)row.Payload!;
        RowState state = this._rows[row];
        ReadOnlyMemory<byte> bytes = candidate.Bytes;

        if (bytes.IsEmpty)
        {
            // With neither a body nor a digest the file cannot be checked, so the earlier finding
            // is kept.
            if (state.Sha256 is null)
            {
                return;
            }

            byte[]? bytes2 = await this.ReadUnchangedAsync(candidate.SourcePath, state.Sha256).ConfigureAwait(true);

            // A file that has changed since is not the file that was offered,
            // and this is not the place to offer it again.
            if (bytes2 is null)
            {
                row.Payload = candidate with
                {
                    Status = LibraryStatus.CannotImport,
                    Reason = SharingStrings.Library_Import_Changed,
                };
                // Status on the row is set alongside the payload because the tree draws the row's
                // own Status.
                row.Status = LibraryStatus.CannotImport;
                this.Tree.Update(row);
                return;
            }

            bytes = bytes2;
        }

        LibraryCandidate fresh;
        try
        {
            fresh = Normalize(await candidate.Kind
                .EvaluateAsync(candidate.SourcePath, bytes, CancellationToken.None)
                .ConfigureAwait(true));
        }
        catch (Exception ex)
        {
            this._logger.LogWarning(
                "Library file {0} could not be evaluated again: {1}",
                candidate.SourcePath,
                ex.Message);
            return;
        }

        // What the replaced finding held is given back before the fresh one
        // is weighed, so the session counts each file's body once.
        this.Release(candidate);
        (LibraryCandidate kept, string? digest) = this.Hold(fresh);
        state.Sha256 = digest;
        row.Payload = kept;
        row.Status = kept.Status;
        this.Tree.Update(row);
    }

    /// <summary>
    /// The bytes of the file again, if the file still is what it was when it
    /// was evaluated and can still be read; otherwise null.
    /// </summary>
    private async Task<byte[]?> ReadUnchangedAsync(string path, string? sha256)
    {
        if (sha256 is null)
        {
            return null;
        }

        byte[]? bytes;
        try
        {
            bytes = await ShareFileReader.ReadCappedAsync(path, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            this._logger.LogWarning(
                "Library file {0} could not be read again: {1}",
                path,
                ex.Message);
            return null;
        }

        // ReadCappedAsync returning null, for a file past its cap, is treated like a mismatch, so
        // the row is reported as changed.
        return bytes is not null && ContentHashes.Sha256Hex(bytes) == sha256 ? bytes : null;
    }

    /// <summary>
    /// Decides what a file's evaluation keeps: the finding as it is where it
    /// carries no body, the body alongside where the file is installable and
    /// the session has room for it, and otherwise the finding alone, with the
    /// body's digest kept so an install can read the same body back.
    /// </summary>
    private (LibraryCandidate Kept, string? Sha256) Hold(LibraryCandidate candidate)
    {
        if (candidate.Bytes.IsEmpty)
        {
            return (candidate, null);
        }

        // Only a file that could be installed earns room. Any other finding always gives up its
        // body and keeps only a digest.
        if (candidate.Status is LibraryStatus.New or LibraryStatus.Replaces or LibraryStatus.NeedsChoice)
        {
            long weighed = candidate.Kind.HeldBytes(candidate);
            using Lock.Scope scope = this._gate.EnterScope();
            // The cap is 256 MiB. If 250 MiB is already held and this body weighs 10 MiB, the body
            // is dropped and only its digest is kept.
            if (this._heldBytes + weighed <= this._heldBytesCap)
            {
                this._heldBytes += weighed;
                return (candidate, null);
            }
        }

        // Digested over every byte the evaluation read: the read-back's
        // equality test is what decides whether what the next press is about
        // to read is the file that was offered.
        LibraryCandidate finding = candidate.Kind.DropBytes(candidate);
        // The digest is taken from the bytes before they are dropped. DropBytes returns a finding
        // without them.
        return (finding, ContentHashes.Sha256Hex(candidate.Bytes.Span));
    }

    /// <summary>
    /// Gives back what a held finding's body weighed.
    /// </summary>
    private void Release(LibraryCandidate candidate)
    {
        if (candidate.Bytes.IsEmpty)
        {
            return;
        }

        long weighed = candidate.Kind.HeldBytes(candidate);
        using Lock.Scope scope = this._gate.EnterScope();
        this._heldBytes -= weighed;
    }

    /// <summary>
    /// Reads every chosen file, at most <see cref="EvaluationWindow"/> at a time,
    /// and queues what each evaluation finds for the next flush. Every path is
    /// walked as it is chosen: one rooted at a drive or a network share takes as
    /// long to walk as a catalogue takes to read, and walking them all before any
    /// evaluation started would leave the first rows seconds away.
    /// </summary>
    private async Task EvaluateAllAsync(string[] paths, CancellationToken ct)
    {
        using SemaphoreSlim window = new(EvaluationWindow);
        List<Task> running = new();

        try
        {
            foreach ((string path, int kindIndex) in this.Enumerate(paths))
            {
                // The sequence is shared across every AddPaths call, so rows from a later choice
                // sort after earlier ones of the same kind.
                long sequence = Interlocked.Increment(ref this._sequence);

                // A slot is taken before each evaluation starts; EvaluateOneAsync gives it back in
                // its finally, whatever happens there.
                await window.WaitAsync(ct).ConfigureAwait(true);
                running.Add(this.EvaluateOneAsync(path, kindIndex, sequence, window, ct));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A directory might be inaccessible. What could be read still
            // imports, and the rest is logged rather than failing the dialog.
            this._logger.LogWarning("Library files could not be listed: {0}", ex.Message);
        }

        try
        {
            await Task.WhenAll(running).ConfigureAwait(true);
        }
        finally
        {
            bool idle;
            using (Lock.Scope scope = this._gate.EnterScope())
            {
                this._running--;
                // Idle is judged under the same lock that Enqueue and Flush use. If a flush is
                // still pending, that flush raises the event itself through RaiseIfIdle.
                idle = this._running == 0 && !this._flushScheduled;
            }

            if (idle)
            {
                // RaiseIfIdle runs on the dispatcher and checks again there, because another
                // AddPaths call may have started in the meantime.
                this._post(this.RaiseIfIdle);
            }
        }
    }

    private IEnumerable<(string Path, int KindIndex)> Enumerate(string[] paths)
    {
        EnumerationOptions options = new() { RecurseSubdirectories = true, IgnoreInaccessible = true };

        foreach (string path in paths)
        {
            // Inside a folder only files with a folder extension are kept, and a chosen file skips
            // that filter. Either way KindIndexFor decides whether the file is read at all.
            IEnumerable<string> files = Directory.Exists(path)
                ? Directory.EnumerateFiles(path, "*", options).Where(file =>
                    this._kinds.Any(kind =>
                        kind.FolderExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)))
                : File.Exists(path) ? [path] : Array.Empty<string>();

            foreach (string file in files)
            {
                if (this.KindIndexFor(file) is int kindIndex and >= 0)
                {
                    yield return (file, kindIndex);
                }
            }
        }
    }

    private int KindIndexFor(string path)
    {
        string extension = Path.GetExtension(path);
        // The first kind that lists the extension wins, so the order of kinds decides both
        // ownership and install order.
        for (int i = 0; i < this._kinds.Count; i++)
        {
            if (this._kinds[i].Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    private async Task EvaluateOneAsync(
        string path,
        int kindIndex,
        long sequence,
        SemaphoreSlim window,
        CancellationToken ct)
    {
        try
        {
            LibraryCandidate candidate;
            try
            {
                candidate = await this.EvaluateFileAsync(path, this._kinds[kindIndex], ct).ConfigureAwait(true);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                this._logger.LogWarning(
                    "Library file {0} could not be evaluated: {1}",
                    path,
                    ex.Message);
                candidate = await RefusedAsync(path, this._kinds[kindIndex], SharingStrings.Library_Import_Failed, ct).ConfigureAwait(true);
            }

            if (!ct.IsCancellationRequested)
            {
                (LibraryCandidate kept, string? digest) = this.Hold(candidate);
                this.Enqueue(new Evaluated(kept, kindIndex, sequence, digest));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            this._logger.LogWarning(
                "Library file {0} could not be evaluated: {1}",
                path,
                ex.Message);
        }
        finally
        {
            window.Release();
        }
    }

    private async Task<LibraryCandidate> EvaluateFileAsync(string path, ILibraryContentKind kind, CancellationToken ct)
    {
        // A kind that installs nothing says so from the name alone, whatever is
        // in the file, and a file that is too large is refused for everything.
        if (!kind.IsInstallable)
        {
            // The file is never opened for such a kind; its evaluation gets an empty body.
            return await kind.EvaluateAsync(path, ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(true);
        }

        byte[]? bytes;
        try
        {
            bytes = await ShareFileReader.ReadCappedAsync(path, ct).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            this._logger.LogWarning(
                "Library file {0} could not be read: {1}",
                path,
                ex.Message);
            return await RefusedAsync(path, kind, SharingStrings.Refusal_Unreadable, ct).ConfigureAwait(true);
        }

        // Null from the reader means the file was over its cap.
        return bytes is null
            ? await RefusedAsync(path, kind, SharingStrings.Library_Status_TooLarge, ct).ConfigureAwait(true)
            : Normalize(await kind.EvaluateAsync(path, bytes, ct).ConfigureAwait(true));
    }

    /// <summary>
    /// The file as the kind would describe it, with the evidence replaced by
    /// the reason nothing in it can be imported.
    /// </summary>
    private static async Task<LibraryCandidate> RefusedAsync(
        string path,
        ILibraryContentKind kind,
        string reason,
        CancellationToken ct)
    {
        LibraryCandidate described = await kind.EvaluateAsync(path, ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(true);
        // ItemId is cleared so a refused row never matches an installed item and is never
        // refreshed on that account.
        return described with
        {
            Name = Path.GetFileNameWithoutExtension(path),
            Status = LibraryStatus.CannotImport,
            Reason = reason,
            Warnings = [],
            ItemId = null,
        };
    }

    /// <summary>
    /// Prepares a flush when the first finished evaluation is queued, and
    /// nothing otherwise: which gives the smallest possible wait for a first
    /// row, and no wait at all once the session has been cancelled.
    /// </summary>
    private void Enqueue(Evaluated evaluated)
    {
        using (Lock.Scope scope = this._gate.EnterScope())
        {
            // This is checked under the lock that Cancel uses to clear the queue, so nothing can
            // be added after that clear and survive it.
            if (this._stop.IsCancellationRequested)
            {
                return;
            }

            this._finished.Add(evaluated);

            if (this._flushScheduled)
            {
                return;
            }

            this._flushScheduled = true;
        }

        _ = this.ScheduleFlushAsync();
    }

    private async Task ScheduleFlushAsync()
    {
        TimeSpan wait;

        using (Lock.Scope scope = this._gate.EnterScope())
        {
            // This is zero or negative when the interval has already passed since the last flush,
            // or since construction for the first one; the delay is then skipped.
            wait = this._flushInterval - this._timeProvider.GetElapsedTime(this._lastFlush);
        }

        if (wait > TimeSpan.Zero)
        {
            await Task.Delay(wait, this._timeProvider).ConfigureAwait(true);
        }

        this._post(this.Flush);
    }

    /// <summary>
    /// Moves what has been read into the tree in one go. Runs on the dispatcher,
    /// which is what <see cref="LibraryRow"/> is written for.
    /// </summary>
    private void Flush()
    {
        Evaluated[] taken;

        using (Lock.Scope scope = this._gate.EnterScope())
        {
            taken = this._finished.ToArray();
            this._finished.Clear();
            // Clearing the flag together with taking the queue means the next Enqueue schedules a
            // new flush, and nothing queued after this point is lost.
            this._flushScheduled = false;
            // The next wait is measured from here. For example, with a 100 ms interval, a result
            // queued 30 ms after this flush waits 70 ms, and one queued 150 ms after it is posted
            // at once.
            this._lastFlush = this._timeProvider.GetTimestamp();
        }

        // The queue was already emptied above, so anything taken after cancelling is dropped here
        // instead of reaching the tree.
        if (this._stop.IsCancellationRequested)
        {
            return;
        }

        List<LibraryRow> rows = [];
        foreach (Evaluated evaluated in taken)
        {
            LibraryCandidate candidate = evaluated.Candidate;
            LibraryRow row = new(candidate.Group, candidate.Kind.Category, evaluated.KindIndex, candidate.Name, candidate.Status, candidate);
            // The state is created on the dispatcher, at the same moment the row exists, and the
            // flush's sequence and digest go with it.
            this._rows[row] = new RowState(evaluated.KindIndex, evaluated.Sequence) { Sha256 = evaluated.Sha256 };
            rows.Add(row);
        }

        this.Tree.AddRange(rows);

        this.RowsAdded?.Invoke(this, EventArgs.Empty);

        // When no file is left waiting there is nothing still to be added,
        // and the window can say so.
        this.RaiseIfIdle();
    }

    private void RaiseIfIdle()
    {
        if (!this._stop.IsCancellationRequested && !this.IsEvaluating)
        {
            this.EvaluationCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A file's evaluation kept aside until the tenth of a second runs out:
    /// what it found, the kind it was offered to, its order in the session, and
    /// the digest of a body that was read and then let go.
    /// </summary>
    private sealed record Evaluated(LibraryCandidate Candidate, int KindIndex, long Sequence, string? Sha256);

    /// <summary>What the import needs to know about one of the session's rows.</summary>
    private sealed class RowState(int kindIndex, long sequence)
    {
        public int KindIndex { get; } = kindIndex;
        public long Sequence { get; } = sequence;
        public LibraryClashRule? Rule { get; set; }
        public Guid? Target { get; set; }
        public bool Installed { get; set; }

        /// <summary>
        /// The digest of a body that was read to evaluate the file and has
        /// since been let go: what the install reads the file again against
        /// before it installs anything out of it.
        /// </summary>
        public string? Sha256 { get; set; }
    }
}
