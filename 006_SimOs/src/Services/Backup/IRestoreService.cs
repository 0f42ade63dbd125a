using System.IO;

namespace SimOs.Services.Backup;

/// <summary>How one restored document came out.</summary>
public enum RestoreItemStatus
{
    /// <summary>The document's kind was restored where it belongs.</summary>
    Restored,

    /// <summary>The document had changed on this machine too, so its restored copy is alongside it .</summary>
    RestoredAsCopy,

    /// <summary>Left alone, as chosen, because the copy already here is the same.</summary>
    Skipped,

    /// <summary>Held rather than written, because its name or content could not be trusted.</summary>
    Refused,

    /// <summary>The copy could not be written into the folder.</summary>
    Failed,
}

/// <summary>How far a restore got before stopping.</summary>
public enum RestoreRunStatus
{
    /// <summary>Everything the list had was looked at, even if individually refused.</summary>
    Completed,

    /// <summary>The service is over its limit, so the run stopped as soon as it found out.</summary>
    SafeMode,

    /// <summary>There was no account to read their copies from.</summary>
    SignedOut,

    /// <summary>The service wants someone back at the computer before anything else is read from it,
    /// because of unusual activity on the account.</summary>
    Suspended,
}

/// <summary>How one piece of the settings file is grouped for display and restore.</summary>
public enum SettingClass
{
    /// <summary>A library folder the library's own watcher owns; restores as its own document.</summary>
    Path = 0,

    /// <summary>Where the app line settles against, and the first-run nag flag.</summary>
    UpdaterSource = 1,

    /// <summary>A pinned update key or the certificate pulled from it; never crossed between computers.</summary>
    SecurityCapability = 2,

    /// <summary>Firmware mode guards and reboot nudge bookkeeping, which would go stale the moment
    /// its timed expiry passed while the machine being restored to was off.</summary>
    PerPcState = 3,

    /// <summary>Named for the build that last wrote the settings file it; restoring waits a run,
    /// since it still has to be found after the per-key writes.</summary>
    Derived = 4,
}

/// <summary>How one settings restore came out.</summary>
public enum SettingsRestoreStatus
{
    /// <summary>There is a newer copy here to apply.</summary>
    Ready,

    /// <summary>Everything the copy has matches what is already here.</summary>
    Unchanged,

    /// <summary>The copy could not be written back into the settings file.</summary>
    Refused,

    /// <summary>Applying it went wrong.</summary>
    Failed,

    /// <summary>The service asked this run to stop before applying anything.</summary>
    SafeMode,
}

/// <summary>
/// Grabbing one backed-up copy and putting it back where it belongs over what is on disk.
/// </summary>
public interface IRestoreService
{
    /// <summary>Everything that could be read, or what was said about it.</summary>
    Task<RestoreListing> ListAsync(CancellationToken cancellationToken);

    /// <summary>Restores the given documents, or every one the listing held when none are passed,
    /// keeping a second copy instead when this machine has changed the same file since last run.</summary>
    Task<RestoreRunSummary> RestoreAsync(
        IReadOnlyList<BackupDocument>? documents,
        CancellationToken cancellationToken);

    /// <summary>How a settings copy reconciles against this machine, without the settings file having changed yet.</summary>
    Task<SettingsRestorePreview> PreviewSettingsAsync(
        BackupDocument document,
        CancellationToken cancellationToken);

    /// <summary>Whether anything was marked for change, so nothing that was already there is touched unless it was.</summary>
    bool ApplySettings(SettingsRestorePreview preview);
}
