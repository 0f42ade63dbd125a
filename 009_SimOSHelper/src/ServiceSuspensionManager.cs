using System.Text.Json;
using SimOs.Shared;
using SimOs.Helper.Security;

namespace SimOs.Helper;

/// <summary>
/// Stops allowlisted services and restores each one to the state it had.
///
/// Failure handling:
///   - stop refused or failed  -> the service stays where it was
///   - restore failed          -> still returned as the restore result;
///                                never reported as "restored"
///   - helper crash            -> recovery starts every entry of the
///                                suspension journal that was Running at
///                                suspend, which is why the journal is
///                                written to disk and not kept in memory
/// </summary>
internal sealed class ServiceSuspensionManager
{
    private const int RefusedErrorCode = 5;
    private const int FailedErrorCode = 2;

    private readonly IServiceControl _services;
    private readonly string _journalPath;
    private readonly Action<string> _log;
    private readonly int _processId;
    private readonly Func<int, bool> _isProcessAlive;
    private readonly Dictionary<string, ServiceRunState> _suspended =
        new(StringComparer.OrdinalIgnoreCase);

    public ServiceSuspensionManager(
        IServiceControl services,
        string journalPath,
        Action<string> log,
        int processId,
        Func<int, bool>? isProcessAlive = null)
    {
        _services = services;
        _journalPath = journalPath;
        _log = log;
        _processId = processId;
        // A null delegate falls back to a real process-liveness check, so recovery can tell a dead
        // owner from a live one.
        _isProcessAlive = isProcessAlive ?? IsHelperProcessAlive;
    }

    /// <summary>
    /// Names are compared case-insensitively, so "Foo" and "foo" refer to one suspended entry.
    /// </summary>
    public IReadOnlyCollection<string> SuspendedServices => _suspended.Keys;

    public ServiceSuspensionOutcome Query(string serviceName)
    {
        // Query is refused for the same names that Suspend and Restore refuse, so the allowlist is
        // the only gate on every call.
        if (!DriverConstants.IsConflictingService(serviceName))
            return Refuse(serviceName);

        var state = _services.GetState(serviceName);
        return new ServiceSuspensionOutcome(true, 0, state.ToString());
    }

    public ServiceSuspensionOutcome Suspend(string serviceName)
    {
        if (!DriverConstants.IsConflictingService(serviceName))
            return Refuse(serviceName);

        var service = serviceName;
        // A repeated suspend is a no-op success that reports the recorded prior state. It does not
        // query or stop the service again.
        if (_suspended.TryGetValue(service, out var alreadySuspended))
            return new ServiceSuspensionOutcome(true, 0, alreadySuspended.ToString());

        ServiceRunState before;
        try { before = _services.GetState(service); }
        catch (Exception queryEx)
        {
            _log($"Service {service}: could not be queried ({queryEx.Message})");
            return new ServiceSuspensionOutcome(false, FailedErrorCode, queryEx.Message);
        }

        // A service that is not running cannot conflict with anything. Nothing
        // is changed, so there is nothing to restore later.
        if (before != ServiceRunState.Running)
        {
            _log($"Service {service}: {before} before suspend, {before} after suspend");
            return new ServiceSuspensionOutcome(true, 0, before.ToString());
        }

        // The service is recorded only after Stop returns, so a failed stop never leaves a journal
        // entry that recovery would act on.
        try { _services.Stop(service); }
        catch (Exception stopEx)
        {
            _log($"Service {service}: stop failed ({stopEx.Message})");
            return new ServiceSuspensionOutcome(false, FailedErrorCode, stopEx.Message);
        }

        // The entry is made in memory before the journal write, and the journal is rewritten from
        // the whole map each time. A failed write is only logged, so memory and disk can differ
        // until the next write.
        _suspended[service] = before;
        WriteJournal();
        _log($"Service {service}: {before} before suspend, {ServiceRunState.Stopped} after suspend");
        return new ServiceSuspensionOutcome(true, 0, before.ToString());
    }

    public ServiceSuspensionOutcome Restore(string serviceName)
    {
        if (!DriverConstants.IsConflictingService(serviceName))
            return Refuse(serviceName);

        var service = serviceName;
        // A name that was never suspended by this manager reports NotInstalled with success. Its
        // real state is not queried.
        if (!_suspended.TryGetValue(service, out var priorState))
            return new ServiceSuspensionOutcome(true, 0, ServiceRunState.NotInstalled.ToString());

        try { _services.Start(service); }
        catch (Exception startEx)
        {
            // The restore result is the start result. A failed start is never
            // disguised as a restored service; the entry stays suspended.
            _log($"Service {service}: restore to {priorState} failed ({startEx.Message})");
            return new ServiceSuspensionOutcome(false, FailedErrorCode, startEx.Message);
        }

        // The entry is removed only after a successful start. When the last entry goes,
        // WriteJournal deletes the file.
        _suspended.Remove(service);
        WriteJournal();
        _log($"Service {service}: {ServiceRunState.Stopped} before restore, {priorState} after restore");
        return new ServiceSuspensionOutcome(true, 0, priorState.ToString());
    }

    /// <summary>
    /// Restores every service suspended by this manager.
    /// </summary>
    public void RestoreAll()
    {
        // The keys are copied first because Restore removes entries from the dictionary being
        // enumerated. Entries whose start fails stay in the map.
        foreach (var service in new List<string>(_suspended.Keys))
            Restore(service);
    }

    /// <summary>
    /// Anything still recorded in the journal was stopped and never restored.
    /// Every entry that was Running is started again; entries whose service
    /// is already running are left alone.
    ///
    /// A journal that belongs to another live helper process is left in place,
    /// so two instances cannot race over the same service.
    /// </summary>
    public int RecoverAbandonedSuspensions()
    {
        var journal = ReadJournal();
        if (journal == null)
            return 0;

        // A journal written by this same process id is treated as abandoned, because the liveness
        // check is skipped for it.
        if (journal.HelperProcessId != _processId && _isProcessAlive(journal.HelperProcessId))
        {
            _log($"Suspension journal belongs to live helper {journal.HelperProcessId}, left in place");
            return 0;
        }

        var recovered = 0;
        foreach (var entry in journal.Entries)
        {
            // Journal contents come from disk, so names are checked against the allowlist again
            // and sanitized before they are logged.
            if (!DriverConstants.IsConflictingService(entry.Service))
            {
                _log($"Service {HelperAuditLogger.Sanitize(entry.Service)}: journal entry ignored, not allowlisted");
                continue;
            }

            // An unparsable or non-Running prior state is skipped. Suspend only ever records
            // Running entries.
            if (!Enum.TryParse(entry.PriorState, out ServiceRunState prior) || prior != ServiceRunState.Running)
                continue;

            try
            {
                if (_services.GetState(entry.Service) == ServiceRunState.Running)
                    continue;

                _services.Start(entry.Service);
                recovered++;
                _log($"Service {entry.Service}: {ServiceRunState.Stopped} before recovery, {prior} after recovery");
            }
            catch (Exception ex)
            {
                _log($"Service {entry.Service}: recovery to {prior} failed ({ex.Message})");
            }
        }

        // One pass only: the recovery attempt ends here, success or failure.
        DeleteJournal();
        return recovered;
    }

    private static bool IsHelperProcessAlive(int processId)
    {
        // Zero or negative ids, such as a missing field that defaults to 0, count as dead without
        // a lookup.
        if (processId <= 0)
            return false;

        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static ServiceSuspensionOutcome Refuse(string serviceName)
    {
        var shown = string.IsNullOrWhiteSpace(serviceName) ? "(none)" : HelperAuditLogger.Sanitize(serviceName);
        return new ServiceSuspensionOutcome(false, RefusedErrorCode,
            $"Service '{shown}' is not an allowlisted conflicting service");
    }

    private ServiceSuspensionJournal? ReadJournal()
    {
        try
        {
            if (!File.Exists(_journalPath))
                return null;

            using var stream = File.OpenRead(_journalPath);
            // Deserialize returns null for a literal "null" document, and that is handled the same
            // as a missing file.
            return JsonSerializer.Deserialize(stream, ServiceSuspensionJsonContext.Default.ServiceSuspensionJournal);
        }
        catch (Exception ex)
        {
            _log($"Suspension journal could not be read ({ex.Message})");
            return null;
        }
    }

    private void WriteJournal()
    {
        // An empty map deletes the file rather than writing an empty journal, so its absence means
        // that nothing is pending.
        if (_suspended.Count == 0)
        {
            DeleteJournal();
            return;
        }

        var journal = new ServiceSuspensionJournal { HelperProcessId = _processId };
        foreach (var pair in _suspended)
            journal.Entries.Add(new ServiceSuspensionEntry { Service = pair.Key, PriorState = pair.Value.ToString() });

        try
        {
            var directory = Path.GetDirectoryName(_journalPath);
            if (directory != null)
                Directory.CreateDirectory(directory);

            // The journal is written to a temp file and then moved over the real path with
            // overwrite. A crash mid-write leaves either the old journal or the new one, never a
            // truncated one.
            var tempPath = _journalPath + ".tmp";
            using (var stream = File.Create(tempPath))
            {
                JsonSerializer.Serialize(stream, journal, ServiceSuspensionJsonContext.Default.ServiceSuspensionJournal);
            }

            File.Move(tempPath, _journalPath, true);
        }
        catch (Exception ex)
        {
            _log($"Suspension journal could not be written ({ex.Message})");
        }
    }

    private void DeleteJournal()
    {
        try
        {
            if (File.Exists(_journalPath))
                File.Delete(_journalPath);
        }
        catch (Exception ex)
        {
            _log($"Suspension journal could not be deleted ({ex.Message})");
        }
    }
}
