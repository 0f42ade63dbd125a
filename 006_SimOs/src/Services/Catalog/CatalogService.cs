using System.Text.Json;

namespace SimOs.Services.Catalog;

/// <summary>Which kind of content an item is, which is also what its thumbnail is drawn as.</summary>
public enum CatalogKind
{
    /// <summary>A per-wheel LED profile: multi-range, tach maps.</summary>
    LedProfile,

    /// <summary>A global LED ruleset: conditions on orientation, rev, speed, and more.</summary>
    LedRules,
}

/// <summary>
/// Project-catalog publish states. The service owns this state authoritatively; SimOS shows it
/// and gates calls on it but never invents a value other than what the service or envelope said.
/// </summary>
public enum CatalogState
{
    /// <summary>A value this SimOS does not know, taken as unusable rather than guessed at.</summary>
    Unknown,

    /// <summary>Bytes accepted, no identified package and no validation result yet.</summary>
    Received,

    /// <summary>Admission is checking the received bytes.</summary>
    Validating,

    /// <summary>The server-derived package is validated and moderation has not ended it either way.</summary>
    Ready,

    /// <summary>The live revision: visible outside the author's own account.</summary>
    Published,

    /// <summary>Admission or moderation refused it; see <c>RejectionReason</c>.</summary>
    Rejected,

    /// <summary>Held without being refused - suspicious content unpublished until reviewed.</summary>
    Quarantined,

    /// <summary>Taken back down; installs already out keep working but nothing new can be fetched.</summary>
    Unpublished,

    /// <summary>Being deleted; removal from every installable surface is already in force.</summary>
    Deleting,

    /// <summary>Deleted.</summary>
    Deleted,
}

/// <summary>One account-wide quota, used by the quota-exceeded warning to say which one is full.</summary>
public enum CatalogLimit
{
    /// <summary>The service named a limit this SimOS does not know, or none at all.</summary>
    Unknown,

    /// <summary>Total item count, across every state.</summary>
    Items,

    /// <summary>Declarations over a UTC day.</summary>
    Publishes,

    /// <summary>Moderation reports over a UTC day.</summary>
    Reports,

    /// <summary>Discovery and download calls over a UTC day; download shares this allowance.</summary>
    Requests,
}

/// <summary>Order one page of discovery comes back in.</summary>
public enum CatalogSort
{
    /// <summary>Most recently updated first.</summary>
    Newest,

    /// <summary>Most downloads first.</summary>
    Downloads,

    /// <summary>Highest average rating first.</summary>
    Rating,
}

/// <summary>Why a published item is reported to moderation.</summary>
public enum CatalogReportReason
{
    /// <summary>The item does not work.</summary>
    Broken,

    /// <summary>The item is not suitable for the catalogue.</summary>
    Inappropriate,

    /// <summary>The item uses someone else's work without permission.</summary>
    Copyright,
}

/// <summary>Why a call did not produce an answer.</summary>
public enum CatalogError
{
    /// <summary>No stored or restored account credentials.</summary>
    SignedOut,

    /// <summary>This account has not chosen a display handle yet.</summary>
    ScopeRequired,

    /// <summary>The identifier of a deleted item may not be reused.</summary>
    HandleRequired,

    /// <summary>Someone else has taken that handle.</summary>
    HandleTaken,

    /// <summary>Too soon after the last change to the account's own identifier.</summary>
    HandleChangeTooSoon,

    /// <summary>A different item already publishes that exact payload.</summary>
    DuplicateOfPublished,

    /// <summary>A licence restricts derivative works and nothing declared one.</summary>
    DerivativeNotAllowed,

    /// <summary>The package is not a readable ZIP this format can accept.</summary>
    InvalidPackage,

    /// <summary>Not published and not under catalogue verification.</summary>
    NotPublished,

    /// <summary>The item changed underneath the call; look again before acting.</summary>
    PreconditionFailed,

    /// <summary>The item declares an install requirement the caller does not hold.</summary>
    InstallRequired,

    /// <summary>The item belongs to the caller, which nothing can be granted, reported, or rated on.</summary>
    OwnItem,

    /// <summary>The caller has too many installed items to count this new one without one falling away first.</summary>
    QuotaExceeded,

    /// <summary>An account allowance for the day is spent; see <c>LimitReached</c>.</summary>
    TooManyRequests,

    /// <summary>Larger than the first-release publish size limit; read <c>Limit</c> for what it is measured in.</summary>
    TooLarge,

    /// <summary>Held back from sharing.</summary>
    Held,

    /// <summary>Suspended.</summary>
    Suspended,

    /// <summary>Services unavailable; whatever did not go through is in the next run.</summary>
    Unavailable,

    /// <summary>Refused as made; retrying the same thing will not help.</summary>
    InvalidRequest,

    /// <summary>No such item.</summary>
    NotFound,

    /// <summary>Anything not listed above.</summary>
    Failed,
}

/// <summary>The calls to the content catalogue service under the signed-in account.</summary>
public interface ICatalogApiClient
{
    /// <summary>This account's own handle and recovery address.</summary>
    Task<CatalogResponse<CatalogAccount>> GetAccountAsync(CancellationToken cancellationToken);

    /// <summary>Claims or changes the display handle. The recovery address never changes.</summary>
    Task<CatalogResponse<CatalogAccount>> SetHandleAsync(string handle, CancellationToken cancellationToken);

    /// <summary>The encoded package's acceptance state, carrying the server-derived sha-256
    /// the caller should verify a downloaded copy against.</summary>
    Task<CatalogResponse<CatalogPublishResult>> PublishItemAsync(CatalogPublish publish, CancellationToken cancellationToken);

    /// <summary>Publishes a new version of an item this account already owns.</summary>
    Task<CatalogResponse<CatalogPublishResult>> PublishVersionAsync(Guid itemId, int basedOnVersion, CatalogPublish publish, CancellationToken cancellationToken);

    /// <summary>Removes an item from discovery and updates; existing installs and inserted
    /// copies already out there are unaffected either way.</summary>
    Task<CatalogResponse> UnpublishAsync(Guid itemId, CancellationToken cancellationToken);

    /// <summary>One page of discovery. Continue by passing back <see cref="CatalogQuery.Cursor"/>
    /// with whatever the previous page's response reported; stop when it reports none.</summary>
    Task<CatalogResponse<CatalogPage>> BrowseAsync(CatalogQuery query, CancellationToken cancellationToken);

    /// <summary>The fields discovery already returned, plus install state.</summary>
    Task<CatalogResponse<CatalogItemDetail>> GetItemAsync(Guid itemId, CancellationToken cancellationToken = default);

    /// <summary>Exchanges one sign-in for one package's download address.</summary>
    Task<CatalogResponse<CatalogGrant>> RequestGrantAsync(Guid itemId, int version, CancellationToken cancellationToken = default);

    /// <summary>Which currently installable versions of the installed items differ from them.
    /// Items rejected, hidden, or deleted since the install do not appear.</summary>
    Task<CatalogResponse<IReadOnlyList<CatalogUpdate>>> CheckUpdatesAsync(IReadOnlyList<CatalogInstalledItem> installed, CancellationToken cancellationToken);

    /// <summary>Sets or clears this account's like.</summary>
    Task<CatalogResponse> SetLikeAsync(Guid itemId, bool liked, CancellationToken cancellationToken = default);

    /// <summary>Sets this account's one-to-five star rating.</summary>
    Task<CatalogResponse> RateAsync(Guid itemId, int stars, CancellationToken cancellationToken = default);

    /// <summary>Reports one published item to moderation, optionally with a short note.</summary>
    Task<CatalogResponse<CatalogReport>> ReportAsync(Guid itemId, CatalogReportReason reason, string? note = null, CancellationToken cancellationToken = default);
}

/// <summary>Why a downloaded package could not be inserted where asked.</summary>
public enum CatalogPackageRefusal
{
    /// <summary>Not a reason any specific copy gave; not worth saying on its own.</summary>
    Unknown,

    /// <summary>Truncated, corrupted, not a package at all, or not listed in the item's own
    /// manifest. These are the same failure and share one meaning.</summary>
    NotAPackage,

    /// <summary>Bigger than the first-release download size limit.</summary>
    TooLarge,

    /// <summary>Declares a format version this SimOS is not yet known to read.</summary>
    NewerVersion,

    /// <summary>The package asks for something this build of SimOS does not offer.</summary>
    MissingCapability,

    /// <summary>The declared kind or the inner document's kind does not match which group it was
    /// inserted into.</summary>
    WrongKind,

    /// <summary>The declared format could not even be read.</summary>
    Unreadable,

    /// <summary>The package is too complicated to open or validate safely.</summary>
    TooComplex,

    /// <summary>The package needs a licence condition the wheel cannot meet.</summary>
    LicenseRequired,

    /// <summary>A profile references destination data its manifest does not carry, so no exact
    /// destination can be computed from what the wheel already answers.</summary>
    MapRequired,

    /// <summary>The package declares itself compatible with no display the wheel could answer.</summary>
    IncompatibleMap,

    /// <summary>One insert took too long to finish; say so without dwelling on why.</summary>
    TimedOut,
}

/// <summary>What a download came to, reported per copy so no one item's outcome stands in for another.</summary>
public enum CatalogInstallStatus
{
    /// <summary>Downloaded, verified, and put where SimOS looks for its own content.</summary>
    Installed,

    /// <summary>In the library, ready to put onto a wheel, but its installed copy is left alone.</summary>
    ReadyToInsert,

    /// <summary>This copy is the one already installed, so nothing needed fetching at all.</summary>
    AlreadyHave,

    /// <summary>Passed its download check but not its content check; nothing was written anywhere.</summary>
    Refused,

    /// <summary>Otherwise damaged along the way; nothing was written anywhere.</summary>
    Damaged,

    /// <summary>An entry no longer exists; its installed copy, and everything else in the group, is untouched.</summary>
    NotFound,

    /// <summary>A protected server is out of order; its other group entries are unaffected.</summary>
    Unavailable,

    /// <summary>SimOS was in safe mode, so nothing went ahead.</summary>
    SafeMode,
}

/// <summary>Shows the prompt for publishing content to the catalogue.</summary>
public interface ICatalogPublishPrompt
{
    /// <summary>
    /// This is the prompt only. The publish call itself is ICatalogApiClient.PublishItemAsync.
    /// </summary>
    Task ShowAsync(CatalogPublishContent content, CancellationToken cancellationToken);
}

/// <summary>Draws catalogue thumbnails.</summary>
public interface ICatalogThumbnailLoader
{
    /// <summary>Renders one thumbnail, or null for anything the offline renderer does not draw.</summary>
    Task<System.Windows.Media.ImageSource?> LoadAsync(CatalogThumbnail thumbnail, CancellationToken cancellationToken);
}

/// <summary>The wheel the catalogue currently judges content against.</summary>
public interface ICatalogWheelSource
{
    /// <summary>
    /// Null when there is no wheel to judge content against.
    /// </summary>
    CatalogWheel? Current { get; }
}
