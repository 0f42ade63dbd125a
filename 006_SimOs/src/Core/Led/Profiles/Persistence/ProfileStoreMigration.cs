/*
 * Renames profile files in local/ whose names are not GUIDs into <id>.json files, in rounds whose
 * progress is kept in migration/journal.json. RunAsync reads the journal, or sets an unreadable
 * one aside, and RunRoundsAsync first finishes any unfinished round, then inventories the
 * remaining name-named files into a fresh journal. ContinueRoundAsync walks that journal through
 * Inventoried, IdsAssigned, Staged, Verified, Committed and Done. It changes the entries in place
 * and saves the journal after each step. Each entry carries the SHA-256 of its file as first read;
 * staging and verification reread the file and compare, and a mismatch discards the round.
 * Committing moves staged files into local/ and each original into a backup directory under the
 * root.
 */
namespace SimOs.Core.Led.Profiles.Persistence;

/// <summary>
/// Moves a profile store whose file name and id differ to one where each file is named after its id.
/// A crash or reboot at any point still leaves the same layout, because <c>migration/journal.json</c> records how far
/// the move went and every step either has no effect twice or is redone.
///
/// This class holds no open file. Every method on it runs and closes its own operation.
/// </summary>
public sealed class ProfileStoreMigration
{
    /// <summary>
    /// Every existence check, read, write, move, delete and timestamp lookup goes through this
    /// object; the class itself only combines paths.
    /// </summary>
    private readonly IProfileStoreFileOperations _files;
    private readonly TimeProvider _timeProvider;
    private readonly Func<Guid> _newId;

    /// <summary>
    /// Wires the real file operations, the system clock and version 7 GUIDs, so new ids are
    /// time-ordered.
    /// </summary>
    public ProfileStoreMigration()
        : this(new ProfileStoreFileOperations(), TimeProvider.System, Guid.CreateVersion7) { }

    /// <param name="timeProvider">Used only for the timestamps in backup folder and set-aside journal names.</param>
    /// <param name="newId">The id given to a profile without one of its own, normally <see cref="Guid.CreateVersion7"/>.</param>
    internal ProfileStoreMigration(
        IProfileStoreFileOperations files,
        TimeProvider timeProvider,
        Func<Guid> newId)
    {
        _files = files;
        _timeProvider = timeProvider;
        _newId = newId;
    }

    /// <summary>
    /// Repairs the store, or finishes or does nothing when there is nothing to repair. It creates no directory unless
    /// it has something to put in it, so <see cref="ProfileStoreMigrationOutcome.NotNeeded"/> leaves the filesystem
    /// untouched.
    /// </summary>
    public async Task<ProfileStoreMigrationReport> RunAsync(string profilesRoot, CancellationToken cancellationToken)
    {
        try
        {
            // Every path the run uses is derived once from this root by StorePaths.
            return await RunCoreAsync(new StorePaths(profilesRoot), cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A catch-all keeps an internal error from reaching the caller as an exception.
            return new ProfileStoreMigrationReport { Outcome = ProfileStoreMigrationOutcome.Failed, FailureReason = exception.Message };
        }
    }

    /// <summary>
    /// Returns the SHA-256 of the bytes as uppercase hex. The journal stores these strings, and the
    /// steps compare them with plain string equality to tell whether a file changed between
    /// inventory and a later step or run.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));

    /// <summary>
    /// Decodes text the way a stream reader does, so a wrongly encoded file reaches <see cref="TryParseProfile"/>
    /// as text instead of being lost with an exception.
    /// </summary>
    private static string DecodeText(byte[] bytes)
    {
        // A byte order mark picks the encoding and is dropped from the returned text; without one
        // the bytes are read as UTF-8.
        using var reader = new StreamReader(new MemoryStream(bytes), System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Reports whether the bytes hold a profile with a non-empty name. On false both outputs stay
    /// null, and InventoryAsync records the file as Malformed.
    /// </summary>
    private static bool TryParseProfile(byte[] bytes, out string? name, out Guid? storedId)
    {
        name = null;
        storedId = null;
        var json = DecodeText(bytes);
        try
        {
            var profile = System.Text.Json.JsonSerializer.Deserialize<LedProfile>(json, SimOs.Core.Led.Profiles.Serialization.LedProfileSerializerOptions.Default);
            // A null result, for example from the text null, or an empty or missing name counts as
            // not a profile.
            if (profile is not { Name.Length: > 0 })
            {
                return false;
            }

            name = profile.Name;
            // The id counts as stored only when FileProfilePersistence.HasStoredId finds one in
            // the raw text. Otherwise storedId stays null and AssignIdsAsync gives the file a new
            // id, even though profile.Id holds a value.
            storedId = FileProfilePersistence.HasStoredId(json) ? profile.Id : null;
            return true;
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JSON errors mean malformed; any other exception from deserializing ends the run
            // through the catch in RunAsync.
            return false;
        }
    }

    // Only the top-level id is written. A file whose id already matches is staged byte for byte.
    private static byte[] BuildStagedContent(ProfileStoreMigrationEntry entry, byte[] original)
    {
        // VerifyAsync calls this again on the reread original and compares the result byte for
        // byte, so the output must depend only on the entry and the bytes.
        if (entry.TargetId == entry.StoredId)
        {
            return original;
        }

        // The text already parsed as a profile, so it is a JSON object here. It is serialized
        // again with the profile serializer options, so spacing and layout can differ from the
        // original file.
        var document = System.Text.Json.Nodes.JsonNode.Parse(DecodeText(original))!.AsObject();
        // The D format gives the hyphenated form that LocalIdFile and StagedFile also use.
        // Encoding.UTF8.GetBytes writes no byte order mark.
        document["id"] = entry.TargetId!.Value.ToString("D");
        return System.Text.Encoding.UTF8.GetBytes(document.ToJsonString(SimOs.Core.Led.Profiles.Serialization.LedProfileSerializerOptions.Default));
    }

    /// <summary>
    /// MigratedCount counts Stage and Supersede entries. NewIdCount counts staged entries whose
    /// target differs from the stored id, including files with no stored id. Divergent copies are
    /// entries whose shared file had a different hash; a Supersede entry lists its own file first
    /// and any other entry lists the SharesIdWith file first. BackupDirectory stays null until a
    /// round has saved a backup name.
    /// </summary>
    private static ProfileStoreMigrationReport BuildReport(StorePaths paths, ProfileStoreMigrationJournal journal, ProfileStoreMigrationOutcome outcome, string? failureReason) => new()
    {
        Outcome = outcome,
        MigratedCount = journal.Entries.Count(e => e.Disposition is ProfileFileDisposition.Stage or ProfileFileDisposition.Supersede),
        NewIdCount = journal.Entries.Count(e => e.Disposition == ProfileFileDisposition.Stage && e.TargetId != e.StoredId),
        BackedUpOnlyCount = journal.Entries.Count(e => e.Disposition == ProfileFileDisposition.BackupOnly),
        UnparseableCopies = journal.Entries
            .Where(e => e.Disposition == ProfileFileDisposition.Unparseable && e.UnparseableCopyName is not null)
            .Select(e => new ProfileStoreUnparseableCopy(paths.Local(e.FileName), Path.Combine(paths.Unreadable, e.UnparseableCopyName!)))
            .ToArray(),
        DivergentCopies = journal.Entries
            .Where(e => e.SharedFileHash is not null && e.SharedFileHash != e.ContentHash && e.SharesIdWith is not null)
            .Select(e => e.Disposition == ProfileFileDisposition.Supersede
                ? new ProfileStoreDivergentCopy(paths.Local(e.FileName), paths.Local(e.SharesIdWith!))
                : new ProfileStoreDivergentCopy(paths.Local(e.SharesIdWith!), paths.Local(e.FileName)))
            .ToArray(),
        BackupDirectory = journal.BackupDirectoryName is null ? null : Path.Combine(paths.Root, journal.BackupDirectoryName),
        FailureReason = failureReason,
    };

    /// <summary>
    /// Formatted with the invariant culture, so the count reads the same under any thread culture.
    /// </summary>
    private static string UnreadReason(int count)
        => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} profile file(s) could not be read; no file was moved.", count);

    /// <summary>
    /// No journal file means a fresh start and a readable one is passed on to be resumed. An
    /// unreadable one triggers RecoverFromUnusableJournal before the rounds start from nothing.
    /// </summary>
    private async Task<ProfileStoreMigrationReport> RunCoreAsync(StorePaths paths, CancellationToken cancellationToken)
    {
        ProfileStoreMigrationJournal? journal = null;
        string? setAsideJournalPath = null;
        if (_files.FileExists(paths.Journal))
        {
            try
            {
                // Only JsonException is handled here. A read error or any other exception reaches
                // the catch in RunAsync, and the journal stays where it is.
                journal = ProfileStoreMigrationJournal.Parse(DecodeText(await _files.ReadAllBytesAsync(paths.Journal, cancellationToken)));
            }
            catch (System.Text.Json.JsonException exception)
            {
                // A journal that cannot be read is moved aside and the rounds run as if there were none; whatever a
                // round had left in migration/staging is first moved into local/ or quarantined. The rejected text
                // stays in migration/, so it can still be read afterwards.
                setAsideJournalPath = RecoverFromUnusableJournal(paths);
                var recovered = await RunRoundsAsync(paths, null, cancellationToken);
                // The set-aside path and parse message are added to the fresh rounds' report,
                // whatever its outcome.
                return recovered with { SetAsideJournalPath = setAsideJournalPath, JournalProblem = exception.Message };
            }
        }

        return await RunRoundsAsync(paths, journal, cancellationToken);
    }

    /// <summary>
    /// Finishes an interrupted round, then starts a new one for any name-named files still in
    /// local/. The outcome is Resumed whenever an unfinished journal was continued, even when the
    /// report counts the fresh round.
    /// </summary>
    private async Task<ProfileStoreMigrationReport> RunRoundsAsync(StorePaths paths, ProfileStoreMigrationJournal? journal, CancellationToken cancellationToken)
    {
        var resumed = false;
        // A journal already at Done is ignored, and the next SaveJournalAsync overwrites it with
        // the new round.
        if (journal is not null && journal.Step != ProfileStoreMigrationStep.Done)
        {
            resumed = true;
            var resumeResult = await ContinueRoundAsync(paths, journal, cancellationToken);
            // With nothing left to migrate, a finished resumed round is reported and a discarded
            // one gives NotNeeded; otherwise the fresh round below takes over.
            if (ListNameNamedFiles(paths).Length == 0)
            {
                return resumeResult is RoundResult.Done
                    ? BuildReport(paths, journal, ProfileStoreMigrationOutcome.Resumed, null)
                    : new ProfileStoreMigrationReport { Outcome = ProfileStoreMigrationOutcome.NotNeeded };
            }
        }

        var nameFiles = ListNameNamedFiles(paths);
        if (nameFiles.Length == 0)
        {
            return new ProfileStoreMigrationReport { Outcome = ProfileStoreMigrationOutcome.NotNeeded };
        }

        // Inventory only reads, so a store with unreadable files fails before migration/ or any
        // journal exists.
        var roundJournal = await InventoryAsync(paths, nameFiles, cancellationToken);
        var unread = roundJournal.Entries.Where(e => e.Status == ProfileFileParseStatus.Unread).Select(e => paths.Local(e.FileName)).ToArray();
        // One unreadable file stops the whole round, and no journal is written for it, so the next
        // run inventories from scratch.
        if (unread.Length > 0)
        {
            return new ProfileStoreMigrationReport
            {
                Outcome = ProfileStoreMigrationOutcome.Failed,
                UnreadFiles = unread,
                FailureReason = UnreadReason(unread.Length),
            };
        }

        // The journal is saved at Inventoried before any staging, so a crash from here on resumes
        // from these entries and their hashes.
        _files.CreateDirectory(paths.Migration);
        await SaveJournalAsync(paths, roundJournal, ProfileStoreMigrationStep.Inventoried, cancellationToken);
        // Discarded means DiscardRound has already removed the staged files and the journal.
        if (await ContinueRoundAsync(paths, roundJournal, cancellationToken) is RoundResult.Discarded)
        {
            // Someone wrote to a file while it was being moved. Nothing but the staging files was changed and the
            // journal is removed.
            return new ProfileStoreMigrationReport
            {
                Outcome = ProfileStoreMigrationOutcome.Failed,
                FailureReason = "A profile file changed while it was being moved; nothing was moved.",
            };
        }

        return resumed
            ? BuildReport(paths, roundJournal, ProfileStoreMigrationOutcome.Resumed, null)
            : BuildReport(paths, roundJournal, ProfileStoreMigrationOutcome.Completed, null);
    }

    /// <summary>Moves aside a journal that cannot be read, after putting whatever it had staged into local/ or into quarantine.</summary>
    private string RecoverFromUnusableJournal(StorePaths paths)
    {
        // A staged file named by an id that local/ does not hold yet is moved into place; anything else is quarantined.
        if (_files.DirectoryExists(paths.Staging))
        {
            // local/ is created first so a staged file can be moved there even when local/ does
            // not exist.
            _files.CreateDirectory(paths.LocalDirectory);
            foreach (var staged in _files.GetFiles(paths.Staging, "*.json"))
            {
                var name = Path.GetFileName(staged);
                // Example: staging/<id>.json with no local/<id>.json moves into local/. The same
                // name with an existing local/<id>.json, or a name that is not a GUID, goes to
                // quarantine.
                if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(name), "D", out var id)
                    && !_files.FileExists(paths.LocalIdFile(id)))
                {
                    _files.MoveFile(staged, paths.LocalIdFile(id));
                    continue;
                }

                _files.CreateDirectory(paths.Quarantine);
                // FreePath adds -2, -3 and so on, so a quarantined file never overwrites an
                // earlier one.
                _files.MoveFile(staged, FreePath(paths.Quarantine, name));
            }

            // Staging is removed only when empty, since GetFiles here lists only *.json files and
            // anything else stays put.
            if (_files.IsDirectoryEmpty(paths.Staging))
            {
                _files.DeleteEmptyDirectory(paths.Staging);
            }
        }

        // The new name differs from journal.json, so the next run no longer finds this text at the
        // journal path.
        var fileName = "journal-corrupt-" + _timeProvider.GetLocalNow().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".json";
        var destination = FreePath(paths.Migration, fileName);
        _files.MoveFile(paths.Journal, destination);
        return destination;
    }

    /// <summary>
    /// The profile files in local/ whose names are not ids, sorted by name.
    /// </summary>
    private string[] ListNameNamedFiles(StorePaths paths)
    {
        if (!_files.DirectoryExists(paths.LocalDirectory))
        {
            return [];
        }

        // A file counts as id-named only when its stem parses as a GUID in the D format; every
        // other .json file is migrated.
        var files = _files.GetFiles(paths.LocalDirectory, "*.json")
            .Where(path => !Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "D", out _))
            .ToArray();
        // Sorting by name, ignoring case, lets AssignIdsAsync see files in the same order on each
        // run, whatever order GetFiles returns. That order decides which copy of a shared id keeps
        // it.
        Array.Sort(files, (x, y) => StringComparer.OrdinalIgnoreCase.Compare(Path.GetFileName(x), Path.GetFileName(y)));
        return files;
    }

    private async Task<ProfileStoreMigrationJournal> InventoryAsync(StorePaths paths, string[] nameFiles, CancellationToken cancellationToken)
    {
        var journal = new ProfileStoreMigrationJournal();
        foreach (var file in nameFiles)
        {
            // The entry is added before reading, so a file that cannot be read is still listed as
            // Unread.
            var entry = new ProfileStoreMigrationEntry { FileName = Path.GetFileName(file) };
            journal.Entries.Add(entry);
            byte[] bytes;
            try
            {
                bytes = await _files.ReadAllBytesAsync(file, cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors mark a file Unread; other exceptions end the run
                // through RunAsync.
                entry.Status = ProfileFileParseStatus.Unread;
                continue;
            }

            // The hash is taken even for malformed files, so their copies in unreadable/ can be
            // checked against it later.
            entry.ContentHash = Hash(bytes);
            if (TryParseProfile(bytes, out var name, out var storedId))
            {
                entry.Status = ProfileFileParseStatus.Parsed;
                entry.ProfileName = name;
                entry.StoredId = storedId;
            }
            else
            {
                entry.Status = ProfileFileParseStatus.Malformed;
            }
        }

        return journal;
    }

    /// <summary>
    /// Runs the steps left after the journal's current step. SaveJournalAsync updates Step in
    /// memory, so each finished step falls into the next if, and a journal resumed at Committed
    /// goes straight to CommitMoves. A step's result is saved only once it completes, so a crash
    /// repeats that step.
    /// </summary>
    private async Task<RoundResult> ContinueRoundAsync(StorePaths paths, ProfileStoreMigrationJournal journal, CancellationToken cancellationToken)
    {
        if (journal.Step is ProfileStoreMigrationStep.Inventoried)
        {
            // A crash before this save leaves the journal at Inventoried and AssignIdsAsync runs
            // again, possibly with different new ids; nothing has been staged yet.
            await AssignIdsAsync(paths, journal, cancellationToken);
            await SaveJournalAsync(paths, journal, ProfileStoreMigrationStep.IdsAssigned, cancellationToken);
        }

        if (journal.Step is ProfileStoreMigrationStep.IdsAssigned)
        {
            // False means a source file changed since inventory; the round is dropped instead of
            // staging stale content.
            if (!await StageAsync(paths, journal, cancellationToken))
            {
                DiscardRound(paths, journal);
                return RoundResult.Discarded;
            }

            await SaveJournalAsync(paths, journal, ProfileStoreMigrationStep.Staged, cancellationToken);
        }

        if (journal.Step is ProfileStoreMigrationStep.Staged)
        {
            if (!await VerifyAsync(paths, journal, cancellationToken))
            {
                DiscardRound(paths, journal);
                return RoundResult.Discarded;
            }

            await SaveJournalAsync(paths, journal, ProfileStoreMigrationStep.Verified, cancellationToken);
        }

        if (journal.Step is ProfileStoreMigrationStep.Verified)
        {
            // The backup name is saved before any move, so a crash during CommitMoves resumes into
            // the same backup directory.
            journal.BackupDirectoryName = ChooseBackupDirectoryName(paths);
            await SaveJournalAsync(paths, journal, ProfileStoreMigrationStep.Committed, cancellationToken);
        }

        // CommitMoves skips entries whose staged file is already gone and originals already moved,
        // so running it again after a crash finishes only the remaining moves.
        CommitMoves(paths, journal);
        await SaveJournalAsync(paths, journal, ProfileStoreMigrationStep.Done, cancellationToken);
        return RoundResult.Done;
    }

    /// <summary>
    /// Done means the round was committed and its journal saved at Done. Discarded means its staged
    /// files and journal were removed.
    /// </summary>
    private enum RoundResult
    {
        Done,
        Discarded,
    }

    /// <summary>
    /// Gives each profile file its own id, or a new one when it has none or shares its id with a different copy; a
    /// profile whose id file already exists is backed up, unless it changed more recently and so takes that file's place.
    /// </summary>
    private async Task AssignIdsAsync(StorePaths paths, ProfileStoreMigrationJournal journal, CancellationToken cancellationToken)
    {
        // Entries staged under their stored id, keyed by that id, so later copies of the same id
        // can be compared with them.
        var stagedBySharedId = new Dictionary<Guid, List<ProfileStoreMigrationEntry>>();
        // The entry currently chosen to replace an existing id file, one per id.
        var supersedingById = new Dictionary<Guid, ProfileStoreMigrationEntry>();
        foreach (var entry in journal.Entries)
        {
            entry.SharesIdWith = null;
            entry.SharedFileHash = null;
            entry.TargetId = null;
            if (entry.Status is ProfileFileParseStatus.Malformed)
            {
                entry.Disposition = ProfileFileDisposition.Unparseable;
                continue;
            }

            // A file with no stored id always gets a fresh id from _newId and is staged.
            if (entry.StoredId is not { } id)
            {
                entry.Disposition = ProfileFileDisposition.Stage;
                entry.TargetId = _newId();
                continue;
            }

            var idFile = paths.LocalIdFile(id);
            // When local/<id>.json already exists, the copy defaults to backup only. The id file's
            // hash is recorded for the divergence report and for the checks in staging and
            // verification.
            if (_files.FileExists(idFile))
            {
                entry.Disposition = ProfileFileDisposition.BackupOnly;
                entry.SharesIdWith = Path.GetFileName(idFile);
                entry.SharedFileHash = Hash(await _files.ReadAllBytesAsync(idFile, cancellationToken));
                // Example: local/X.json exists, then a.json and b.json both carry id X with
                // different content. If a is newer than X.json it becomes Supersede; if b is then
                // newer than a, b takes over and a falls back to BackupOnly.
                if (entry.SharedFileHash != entry.ContentHash && IsNewestVersion(paths, entry, idFile, supersedingById))
                {
                    if (supersedingById.TryGetValue(id, out var earlier))
                    {
                        earlier.Disposition = ProfileFileDisposition.BackupOnly;
                        earlier.TargetId = null;
                        earlier.SharesIdWith = entry.FileName;
                    }

                    entry.Disposition = ProfileFileDisposition.Supersede;
                    entry.TargetId = id;
                    supersedingById[id] = entry;
                }

                continue;
            }

            // The first copy of an id that has no id file keeps that id.
            if (!stagedBySharedId.TryGetValue(id, out var shares))
            {
                stagedBySharedId[id] = [entry];
                entry.Disposition = ProfileFileDisposition.Stage;
                entry.TargetId = id;
                continue;
            }

            // Example: a.json and b.json both carry id X and there is no X.json. a is staged as X;
            // b is only backed up if its bytes match a, otherwise it is staged under a new id and
            // marked as sharing with a.
            var earlierCopy = shares.Find(e => e.ContentHash == entry.ContentHash);
            if (earlierCopy is not null)
            {
                entry.Disposition = ProfileFileDisposition.BackupOnly;
                entry.SharesIdWith = earlierCopy.FileName;
                continue;
            }

            entry.Disposition = ProfileFileDisposition.Stage;
            entry.TargetId = _newId();
            entry.SharesIdWith = shares[0].FileName;
            shares.Add(entry);
        }
    }

    // A copy is the newest version when it changed after the id file, and after any different copy that already took
    // that file's place.
    private bool IsNewestVersion(StorePaths paths, ProfileStoreMigrationEntry entry, string idFile, Dictionary<Guid, ProfileStoreMigrationEntry> supersedingById)
    {
        var changedAt = _files.GetLastWriteTimeUtc(paths.Local(entry.FileName));
        // A copy written at the same moment as the id file, or earlier, does not replace it.
        if (changedAt <= _files.GetLastWriteTimeUtc(idFile))
        {
            return false;
        }

        // Against an earlier superseding copy, this one wins only with different content and a
        // strictly later write time; an identical copy stays backup-only.
        return !supersedingById.TryGetValue(entry.StoredId!.Value, out var other) || (other.ContentHash != entry.ContentHash && changedAt > _files.GetLastWriteTimeUtc(paths.Local(other.FileName)));
    }

    /// <summary>
    /// Writes each Stage and Supersede entry to staging/&lt;target&gt;.json and copies each
    /// unparseable file into unreadable/, rereading every source and requiring its inventory hash.
    /// Returns false at the first changed source, and ContinueRoundAsync then discards the round.
    /// </summary>
    private async Task<bool> StageAsync(StorePaths paths, ProfileStoreMigrationJournal journal, CancellationToken cancellationToken)
    {
        _files.CreateDirectory(paths.Staging);
        foreach (var entry in journal.Entries)
        {
            if (entry.Disposition == ProfileFileDisposition.Stage)
            {
                var targetId = entry.TargetId!.Value;
                if (_files.FileExists(paths.LocalIdFile(targetId)))
                {
                    // The id was taken in local/ since the ids were assigned, so this file is only backed up.
                    if (_files.FileExists(paths.StagedFile(targetId)))
                    {
                        _files.DeleteFile(paths.StagedFile(targetId));
                    }

                    entry.Disposition = ProfileFileDisposition.BackupOnly;
                    entry.SharesIdWith = Path.GetFileName(paths.LocalIdFile(targetId));
                    entry.TargetId = null;
                    continue;
                }

                var bytes = await ReadUnchangedAsync(paths.Local(entry.FileName), entry.ContentHash, cancellationToken);
                if (bytes is null)
                {
                    return false;
                }

                // Running this step again overwrites the same staged file, since its path depends
                // only on the target id.
                await _files.WriteAllBytesAtomicAsync(paths.StagedFile(targetId), BuildStagedContent(entry, bytes), cancellationToken);
            }
            else if (entry.Disposition == ProfileFileDisposition.Supersede)
            {
                // A Supersede entry also needs the id file it replaces to be unchanged or gone, so
                // a change to that file since AssignIdsAsync stops the round.
                var original = await ReadUnchangedAsync(paths.Local(entry.FileName), entry.ContentHash, cancellationToken);
                if (original is null || !await IsSharedFileUnchangedAsync(paths, entry, cancellationToken))
                {
                    return false;
                }

                // Its stored id already equals the target, so the bytes are staged as they are.
                await _files.WriteAllBytesAtomicAsync(paths.StagedFile(entry.TargetId!.Value), original, cancellationToken);
            }
            else if (entry.Disposition == ProfileFileDisposition.Unparseable)
            {
                var original = await ReadUnchangedAsync(paths.Local(entry.FileName), entry.ContentHash, cancellationToken);
                if (original is null)
                {
                    return false;
                }

                _files.CreateDirectory(paths.Unreadable);
                // Reusing an existing copy with the same hash keeps a rerun of this step from
                // making a second copy.
                var (copyName, alreadyCopied) = await ChooseUnparseableCopyNameAsync(paths, entry, cancellationToken);
                entry.UnparseableCopyName = copyName;
                if (!alreadyCopied)
                {
                    await _files.WriteAllBytesAtomicAsync(Path.Combine(paths.Unreadable, copyName), original, cancellationToken);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Rereads every source and staged file before anything is moved; any mismatch returns false
    /// and the round is discarded. BackupOnly entries staged nothing and are not checked.
    /// </summary>
    private async Task<bool> VerifyAsync(StorePaths paths, ProfileStoreMigrationJournal journal, CancellationToken cancellationToken)
    {
        foreach (var entry in journal.Entries)
        {
            if (entry.Disposition is ProfileFileDisposition.Stage or ProfileFileDisposition.Supersede)
            {
                var stagedPath = paths.StagedFile(entry.TargetId!.Value);
                var original = await ReadUnchangedAsync(paths.Local(entry.FileName), entry.ContentHash, cancellationToken);
                if (original is null
                    || !_files.FileExists(stagedPath)
                    || (entry.Disposition == ProfileFileDisposition.Supersede && !await IsSharedFileUnchangedAsync(paths, entry, cancellationToken)))
                {
                    return false;
                }

                var staged = await _files.ReadAllBytesAsync(stagedPath, cancellationToken);
                // The staged bytes must equal BuildStagedContent of the reread original, and must
                // still parse with the same name and the target as stored id.
                if (!staged.AsSpan().SequenceEqual(BuildStagedContent(entry, original))
                    || !TryParseProfile(staged, out var name, out var storedId)
                    || storedId != entry.TargetId
                    || !string.Equals(name, entry.ProfileName, StringComparison.Ordinal))
                {
                    return false;
                }

                continue;
            }

            // An unparseable copy must still exist in unreadable/ with the original's hash.
            if (entry.Disposition == ProfileFileDisposition.Unparseable
                && (entry.UnparseableCopyName is null
                    || await ReadUnchangedAsync(Path.Combine(paths.Unreadable, entry.UnparseableCopyName), entry.ContentHash, cancellationToken) is null))
            {
                return false;
            }
        }

        return true;
    }

    private void CommitMoves(StorePaths paths, ProfileStoreMigrationJournal journal)
    {
        // The backup directory is created before any move, so originals and replaced id files
        // always have a destination.
        var backupDirectory = Path.Combine(paths.Root, journal.BackupDirectoryName!);
        _files.CreateDirectory(backupDirectory);
        _files.CreateDirectory(paths.LocalDirectory);
        foreach (var entry in journal.Entries)
        {
            // An entry whose staged file is gone was moved by an earlier attempt and is skipped.
            if (entry.Disposition is not (ProfileFileDisposition.Stage or ProfileFileDisposition.Supersede)
                || !_files.FileExists(paths.StagedFile(entry.TargetId!.Value)))
            {
                continue;
            }

            var staged = paths.StagedFile(entry.TargetId!.Value);
            var target = paths.LocalIdFile(entry.TargetId!.Value);
            // The id file being replaced goes into the backup first, under its own name or a -2
            // style variant.
            if (entry.Disposition == ProfileFileDisposition.Supersede && _files.FileExists(target))
            {
                _files.MoveFile(target, FreePath(backupDirectory, Path.GetFileName(target)));
            }

            // If the target exists anyway, the staged copy goes to the backup instead, so no file
            // in local/ is overwritten.
            _files.MoveFile(staged, _files.FileExists(target) ? FreePath(backupDirectory, Path.GetFileName(target)) : target);
        }

        // Every entry's original, backup-only and unparseable ones included, leaves local/ for the
        // backup directory; the copies in unreadable/ stay.
        foreach (var entry in journal.Entries)
        {
            var local = paths.Local(entry.FileName);
            if (_files.FileExists(local))
            {
                _files.MoveFile(local, FreePath(backupDirectory, entry.FileName));
            }
        }

        // Only the empty staging folder is removed; migration/, the journal and unreadable/ remain
        // after commit.
        if (_files.DirectoryExists(paths.Staging) && _files.IsDirectoryEmpty(paths.Staging))
        {
            _files.DeleteEmptyDirectory(paths.Staging);
        }
    }

    /// <summary>
    /// Leaves local/ untouched and removes only staged files, the staging folder when empty, and
    /// the journal. Copies already written to unreadable/ stay.
    /// </summary>
    private void DiscardRound(StorePaths paths, ProfileStoreMigrationJournal journal)
    {
        foreach (var entry in journal.Entries)
        {
            // Entries without a target id never staged anything.
            if (entry.TargetId is { } targetId && _files.FileExists(paths.StagedFile(targetId)))
            {
                _files.DeleteFile(paths.StagedFile(targetId));
            }
        }

        if (_files.DirectoryExists(paths.Staging) && _files.IsDirectoryEmpty(paths.Staging))
        {
            _files.DeleteEmptyDirectory(paths.Staging);
        }

        // With the journal gone, the next run inventories the store afresh.
        _files.DeleteFile(paths.Journal);
    }

    /// <summary>
    /// True when the id file is gone or still has the hash recorded at assignment. An id file that
    /// appeared since, with no recorded hash, counts as changed.
    /// </summary>
    private async Task<bool> IsSharedFileUnchangedAsync(StorePaths paths, ProfileStoreMigrationEntry entry, CancellationToken cancellationToken)
    {
        var idFile = paths.LocalIdFile(entry.TargetId!.Value);
        return !_files.FileExists(idFile)
            || await ReadUnchangedAsync(idFile, entry.SharedFileHash, cancellationToken) is not null;
    }

    /// <summary>
    /// Returns the bytes only when the file exists and hashes to the expected value; a null
    /// expected hash never matches, since Hash never returns null.
    /// </summary>
    private async Task<byte[]?> ReadUnchangedAsync(string path, string? expectedHash, CancellationToken cancellationToken)
    {
        if (!_files.FileExists(path))
        {
            return null;
        }

        var bytes = await _files.ReadAllBytesAsync(path, cancellationToken);
        return Hash(bytes) == expectedHash ? bytes : null;
    }

    /// <summary>
    /// Example for broken.json: tries broken.json, broken-2.json, broken-3.json in unreadable/ and
    /// returns the first free name. It stops earlier at a name that already holds identical bytes,
    /// with AlreadyCopied set.
    /// </summary>
    private async Task<(string Name, bool AlreadyCopied)> ChooseUnparseableCopyNameAsync(StorePaths paths, ProfileStoreMigrationEntry entry, CancellationToken cancellationToken)
    {
        var stem = Path.GetFileNameWithoutExtension(entry.FileName);
        var extension = Path.GetExtension(entry.FileName);
        var attempt = 1;
        while (true)
        {
            var name = attempt == 1 ? entry.FileName : $"{stem}-{attempt}{extension}";
            var path = Path.Combine(paths.Unreadable, name);
            if (!_files.FileExists(path))
            {
                return (name, false);
            }

            if (await ReadUnchangedAsync(path, entry.ContentHash, cancellationToken) is not null)
            {
                return (name, true);
            }

            attempt++;
        }
    }

    /// <summary>
    /// Names the directory backup- plus the local time as yyyyMMdd-HHmmss, adding -2, -3 and so on
    /// while a directory of that name exists under the root.
    /// </summary>
    private string ChooseBackupDirectoryName(StorePaths paths)
    {
        var baseName = "backup-" + _timeProvider.GetLocalNow().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var name = baseName;
        var suffix = 2;
        while (_files.DirectoryExists(Path.Combine(paths.Root, name)))
        {
            name = baseName + "-" + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
            suffix++;
        }

        return name;
    }

    /// <summary>
    /// Example: when a.json and a-2.json exist in the directory, the result is a-3.json, so a move
    /// to it never overwrites a file.
    /// </summary>
    private string FreePath(string directory, string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var candidate = Path.Combine(directory, fileName);
        var suffix = 2;
        while (_files.FileExists(candidate))
        {
            candidate = Path.Combine(directory, $"{stem}-{suffix}{extension}");
            suffix++;
        }

        return candidate;
    }

    /// <summary>
    /// Step is set on the in-memory journal before writing, so the next step check in
    /// ContinueRoundAsync sees the new value.
    /// </summary>
    private Task SaveJournalAsync(StorePaths paths, ProfileStoreMigrationJournal journal, ProfileStoreMigrationStep step, CancellationToken cancellationToken)
    {
        journal.Step = step;
        return _files.WriteAllTextAtomicAsync(paths.Journal, journal.ToJson(), cancellationToken);
    }

    /// <summary>
    /// local/ holds the profiles; migration/ holds journal.json and the staging, unreadable and
    /// quarantine folders; backup directories sit beside them under the root.
    /// </summary>
    private sealed class StorePaths
    {
        public StorePaths(string root)
        {
            Root = root;
            LocalDirectory = Path.Combine(root, "local");
            Migration = Path.Combine(root, "migration");
        }

        public string Root { get; }

        public string LocalDirectory { get; }

        public string Migration { get; }

        public string Journal => Path.Combine(Migration, "journal.json");

        public string Staging => Path.Combine(Migration, "staging");

        public string Unreadable => Path.Combine(Migration, "unreadable");

        public string Quarantine => Path.Combine(Migration, "quarantine");

        public string Local(string fileName) => Path.Combine(LocalDirectory, fileName);

        /// <summary>
        /// Id files use the hyphenated D form, which ListNameNamedFiles also accepts as an id name.
        /// </summary>
        public string LocalIdFile(Guid id) => Local(id.ToString("D") + ".json");

        public string StagedFile(Guid id) => Path.Combine(Staging, id.ToString("D") + ".json");
    }
}
