using SimOs.Services.Library;
using SimOs.ViewModels.Library;

namespace SimOs.Services.Library;

/// <summary>
/// What to do about a piece of content already acknowledged on the device. Keep both creates an
/// ordinary library entry beside the device-held one.
/// </summary>
public enum LibraryClashRule
{
    /// <summary>Keep both.</summary>
    KeepBoth,

    /// <summary>Replace the device-held entry, if the target device allows it.</summary>
    Replace,

    /// <summary>Leave the device-held entry alone and do not add this item to the library.</summary>
    Skip,
}

/// <summary>
/// How one candidate stands against what the library already holds.
/// </summary>
public enum LibraryStatus
{
    /// <summary>Not in the library yet.</summary>
    New,

    /// <summary>The library already holds the same item.</summary>
    AlreadyHave,

    /// <summary>Importing it replaces an item already in the library.</summary>
    Replaces,

    /// <summary>It cannot be imported.</summary>
    CannotImport,

    /// <summary>The person has to choose what happens to it.</summary>
    NeedsChoice,
}

/// <summary>
/// One import of loose files, held open across the handoff: paths may arrive while this session
/// is still evaluating earlier ones, so the owner must be able to keep feeding it until they
/// confirm or cancel - not re-evaluate from scratch per drop.
/// </summary>
public interface ILibraryImportSession
{
    /// <summary>
    /// The tree of rows this session has built so far. It grows as AddPaths feeds in more.
    /// </summary>
    LibraryTree Tree { get; }

    /// <summary>Default rule for a candidate that has no earlier item to already clash with.</summary>
    LibraryClashRule ClashRule { get; set; }

    /// <summary>
    /// True while earlier paths are still being judged. EvaluationCompleted follows this flag, not
    /// each row.
    /// </summary>
    bool IsEvaluating { get; }

    /// <summary>Fired as each new row appears, so an open dialog can reveal it without waiting for
    /// the whole batch.</summary>
    event EventHandler RowsAdded;

    /// <summary>Fired once the initial batch has been given a decision. Driven by
    /// <see cref="IsEvaluating"/>, not per-row, so it cannot be confused with later incremental work.</summary>
    event EventHandler EvaluationCompleted;

    /// <summary>Takes more paths while the session may still be evaluating earlier ones. False once
    /// cancelled or committed.</summary>
    bool AddPaths(IEnumerable<string> paths);

    /// <summary>
    /// Once cancelled, AddPaths returns false.
    /// </summary>
    void Cancel();

    /// <summary>
    /// Overrides ClashRule for this one row.
    /// </summary>
    void SetRowRule(LibraryRow item, LibraryClashRule rule);

    /// <summary>Points one imported profile's rule-set target link at another imported profile.</summary>
    void SetRuleSetTarget(LibraryRow item, Guid profileId);

    /// <summary>
    /// Commits the import. Once committed, AddPaths returns false.
    /// </summary>
    Task<LibraryImportSummary> ImportAsync(IProgress<int>? progress, CancellationToken ct);
}

/// <summary>Where a dropped/opened file goes before anything is decided - shows an existing
/// window rather than building a second one.</summary>
public interface ILibraryImportHost
{
    /// <summary>Opens the import for the given paths.</summary>
    void Open(IEnumerable<string> paths, string? deviceFilter);

    /// <summary>Shows the library's items.</summary>
    void ShowItems(string? deviceFilter);
}
