using Microsoft.Extensions.Hosting;
using SimOs.Content.Sharing;
using SimOs.Core.Diagnostics;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Logging;
using SimOs.Resources.Strings;
using SimOs.Services.Sharing;

namespace SimOs.Services.Catalog;

/// <summary>Checks the installed library against the catalog and updates what the user asks.</summary>
/// <remarks>
/// The scheduled check runs at most once every twenty-four hours — a stamp held in this object, not on
/// disk, so a restart checks again. Safe mode checks nothing.
/// </remarks>
public sealed class CatalogUpdateService : ICatalogUpdateService, IHostedService, IDisposable
{
    /// <summary>How soon one check must follow another to be the same day's check — twenty-four hours.</summary>
    internal static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    /// <summary>How long the engine waits before its first scheduled check.</summary>
    internal static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(1);

    /// <summary>How often a running engine looks for a check that has come due — the daily check is
    /// at least one day, so the hours after it find nothing and make no call.</summary>
    internal static readonly TimeSpan SchedulePeriod = TimeSpan.FromHours(1);

    private readonly ICatalogApiClient _client;
    private readonly ICatalogInstallService _installs;
    private readonly IProfileManager _profiles;
    private readonly SafeModeState? _safeMode;
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerAdapter? _logger;
    /// <summary>
    /// Null until the first check that gets an answer, so the first scheduled firing always checks.
    /// It lives only in memory, so a restart checks again.
    /// </summary>
    private DateTimeOffset? _lastCheckedAt;
    private ITimer? _schedule;

    public CatalogUpdateService(
        ICatalogApiClient client,
        ICatalogInstallService installs,
        IProfileManager profiles,
        SafeModeState? safeMode,
        ILoggerAdapter<CatalogUpdateService>? logger)
        : this(client, installs, profiles, safeMode, TimeProvider.System, logger)
    {
    }

    /// <summary>
    /// One permit: checks run one at a time, and a later caller waits rather than skipping.
    /// </summary>
    private readonly SemaphoreSlim _checkGate = new(1, 1);
    /// <summary>
    /// Guards _serverUpdates and _updates. Readers take the list reference under this lock and
    /// never see it half-replaced.
    /// </summary>
    private readonly System.Threading.Lock _lock = new();
    /// <summary>
    /// The raw server answer from the last check. Recompute intersects it with what is installed
    /// now.
    /// </summary>
    private IReadOnlyList<CatalogUpdate> _serverUpdates = [];
    private IReadOnlyList<CatalogAvailableUpdate> _updates = [];
    internal CatalogUpdateService(
        ICatalogApiClient client,
        ICatalogInstallService installs,
        IProfileManager profiles,
        SafeModeState? safeMode,
        TimeProvider timeProvider,
        ILoggerAdapter? logger)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _installs = installs ?? throw new ArgumentNullException(nameof(installs));
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _safeMode = safeMode;
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = logger;
        // An install changes the library, so the update list is rebuilt then. Dispose removes this
        // handler.
        _installs.Installed += OnInstalled;
    }

    /// <summary>Raised when the recomputed update list differs from the last — an install adding an origin,
    /// or the server answering with versions this install did not know about.</summary>
    public event EventHandler? UpdatesChanged;

    /// <inheritdoc/>
    public IReadOnlyList<CatalogAvailableUpdate> Updates
    {
        get { using (_lock.EnterScope()) { return _updates; } }
    }

    /// <inheritdoc/>
    public IReadOnlyList<CatalogInstalledEntry> ListInstalled()
    {
        var entries = new List<CatalogInstalledEntry>();
        foreach (LedProfile profile in _profiles.ListLocalProfiles())
        {
            // A profile counts as catalog-installed only if its origin record reads and says it
            // came from the catalog. IsCatalog is what guarantees the item id and version are
            // present.
            if (LedOrigins.TryReadProfile(profile, out LedOriginRecord? origin) && origin.IsCatalog)
                entries.Add(new(CatalogKind.LedProfile, profile.Id, profile.Name,
                    origin.CatalogItemId!.Value, origin.CatalogVersion!.Value));

            // One profile can carry several catalog rule sets as well as its own origin, so it can
            // yield several entries.
            foreach (LedOriginRecord each in LedOrigins.ReadRuleSets(profile))
                if (each.IsCatalog)
                    entries.Add(new(CatalogKind.LedRules, profile.Id, profile.Name,
                        each.CatalogItemId!.Value, each.CatalogVersion!.Value));
        }

        return entries;
    }

    /// <inheritdoc/>
    public Task<CatalogUpdateCheck> CheckAsync(CancellationToken cancellationToken)
        => CheckCoreAsync(onlyIfDue: false, cancellationToken);

    /// <inheritdoc/>
    public Task<CatalogUpdateCheck> CheckIfDueAsync(CancellationToken cancellationToken)
        => CheckCoreAsync(onlyIfDue: true, cancellationToken);

    /// <inheritdoc/>
    public async Task<CatalogUpdateOutcome> UpdateAsync(
        CatalogAvailableUpdate update, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(update);

        if (IsSafeMode)
            return new(CatalogUpdateStatus.SafeMode, SharingStrings.Catalog_SafeMode);

        CatalogInstalledEntry entry = update.Installed;
        // The update may be stale, so the slot is looked up again by kind, profile and item
        // instead of trusting the version it carried.
        CatalogInstalledEntry? current = ListInstalled()
            .FirstOrDefault(installed => installed.Kind == entry.Kind
                && installed.ProfileId == entry.ProfileId
                && installed.ItemId == entry.ItemId);
        if (current is null || _profiles.GetProfileById(entry.ProfileId) is not { } profile)
        {
            // The slot is gone by the time the call is made, so the view learns of it with the
            // answer rather than waiting for the outcome to be inspected.
            Recompute();
            return new(CatalogUpdateStatus.NotInstalled, SharingStrings.Catalog_NotFound);
        }

        // Re-read this one asset for the version the server holds now.
        CatalogResponse<CatalogItemDetail> read = await _client.GetItemAsync(entry.ItemId, cancellationToken);
        if (read.Value is not { } detail)
        {
            CatalogInstallOutcome failed = CatalogInstallService.Describe(read.Failure!) with { ItemId = entry.ItemId };
            return new(CatalogUpdateStatus.Failed, failed.Message) { Install = failed };
        }

        // Equal or lower server versions are not updates. For example, installed 3 and server 3 is
        // UpToDate, while server 4 goes on.
        if (detail.Summary.CurrentVersion is not { } newest || newest <= current.Version)
            return new(CatalogUpdateStatus.UpToDate, string.Empty) { CurrentVersion = detail.Summary.CurrentVersion };

        // A rule-set binding is a placement, not a two-way link, so attaching the server's copy in
        // place would leave the document to match neither: nothing is rewritten silently, and the
        // choice comes back as an offer the caller interprets against its own context.
        if (entry.Kind == CatalogKind.LedRules)
            return new(CatalogUpdateStatus.ReinsertOffered, string.Empty) { CurrentVersion = newest };

        // Unedited only against the hash the origin record stored, where one survived.
        bool unedited = LedOrigins.TryReadProfile(profile, out LedOriginRecord? origin)
            && origin.InstalledDocumentHash is { } recorded
            && string.Equals(ContentHashes.CanonicalLedProfileHash(profile), recorded, StringComparison.Ordinal);

        // An unedited copy is replaced in place. An edited one, or one with no recorded hash,
        // keeps the user's copy and installs a new profile beside it.
        CatalogInstallTarget target = unedited
            ? new CatalogInstallTarget.ReplaceProfile(profile.Id)
            : new CatalogInstallTarget.NewProfile();

        // The exact version just read is installed, so a newer publish in between is not picked up
        // silently.
        CatalogInstallOutcome install = await _installs.InstallAsync(entry.ItemId, newest, target, cancellationToken);

        CatalogUpdateStatus status = install.Status switch
        {
            CatalogInstallStatus.Installed => unedited ? CatalogUpdateStatus.Installed : CatalogUpdateStatus.NotInstalled,
            CatalogInstallStatus.NotFound => CatalogUpdateStatus.NotFound,
            _ => CatalogUpdateStatus.Failed,
        };

        _logger?.LogInformation("Catalog update of {0} to version {1}: {2}", entry.ItemId, newest, status);

        return new(status, install.Message) { Install = install, CurrentVersion = newest };
    }

    /// <summary>Arms the startup check, or does nothing in safe mode — which checks no update.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (IsSafeMode)
        {
            _logger?.LogInformation("Safe mode: catalog update checks are off");
            return Task.CompletedTask;
        }

        if (_schedule is null)
            _schedule = _timeProvider.CreateTimer(static state => ((CatalogUpdateService)state!).RunScheduledCheckAsync(), this, StartupDelay, SchedulePeriod);

        return Task.CompletedTask;
    }

    /// <summary>Stops the startup check where it has not yet run.</summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _schedule?.Dispose();
        // Cleared so a later start can arm the timer again.
        _schedule = null;
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _schedule?.Dispose();
        _installs.Installed -= OnInstalled;
        _checkGate.Dispose();
    }

    private async Task<CatalogUpdateCheck> CheckCoreAsync(bool onlyIfDue, CancellationToken cancellationToken)
    {
        if (IsSafeMode)
            return new(CatalogUpdateCheckStatus.SafeMode);

        // One check at a time: a second caller waits for the first to finish.
        await _checkGate.WaitAsync(cancellationToken);
        try
        {
            DateTimeOffset now = _timeProvider.GetUtcNow();
            // Only the scheduled path respects the interval. A manual check always asks the
            // server.
            if (onlyIfDue
                && _lastCheckedAt is { } last
                && now - last < CheckInterval)
            {
                return new(CatalogUpdateCheckStatus.NotDue);
            }

            // Distinct works because CatalogInstalledItem is a record: copies of the same item at
            // the same version become one query item.
            CatalogInstalledItem[] installed = [..ListInstalled()
                .Select(entry => new CatalogInstalledItem(entry.ItemId, entry.Version))
                .Distinct()];
            if (installed.Length == 0)
            {
                // An empty library clears the stale server answer, so no update outlives the last
                // uninstall.
                SetServerUpdates([]);
                return new(CatalogUpdateCheckStatus.NothingInstalled);
            }

            // Each installed asset and version is asked about once, however many copies carry it.
            CatalogResponse<IReadOnlyList<CatalogUpdate>> result =
                await _client.CheckUpdatesAsync(installed, cancellationToken);
            // A failed answer leaves the stamp and the old list as they were, so the next hourly
            // firing retries.
            if (result.Value is not { } latest)
                return new(CatalogUpdateCheckStatus.Unavailable, result.Failure);

            // The stamp is set at the time taken before the call, not when it finishes.
            _lastCheckedAt = now;
            SetServerUpdates(latest);
            return new(CatalogUpdateCheckStatus.Checked);
        }
        finally { _checkGate.Release(); }
    }

    private async Task RunScheduledCheckAsync()
    {
        try
        {
            await CheckIfDueAsync(CancellationToken.None);
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            // This timer has no caller to report to; a check that did not complete leaves the stamp
            // unmoved, so the next hour's firing tries again.
            _logger?.LogWarning("The scheduled catalog update check failed ({0})", fault.GetType().Name);
        }
    }

    /// <summary>Recomputes when a confirmed install is what changed the installed library.</summary>
    private void OnInstalled(object? sender, CatalogInstallOutcome outcome) => Recompute();

    private void SetServerUpdates(IReadOnlyList<CatalogUpdate> updates)
    {
        using (_lock.EnterScope())
            _serverUpdates = updates;

        // Recompute runs outside the lock because it reads the library and may raise the event.
        Recompute();
    }

    private bool IsSafeMode => _safeMode?.IsActive == true;

    /// <summary>Intersects what the check found with what is installed, keeping only a strict upgrade — an
    /// asset the server knows no version of, or no longer outranks, is not an update.</summary>
    private void Recompute()
    {
        // The library is read before taking the lock, so the profile manager is never called while
        // the lock is held.
        IReadOnlyList<CatalogInstalledEntry> installed = ListInstalled();

        bool changed;
        using (_lock.EnterScope())
        {
            Dictionary<Guid, int> latest = [];
            foreach (CatalogUpdate update in _serverUpdates)
                latest[update.ItemId] = Math.Max(update.CurrentVersion, latest.GetValueOrDefault(update.ItemId));

            var found = new List<CatalogAvailableUpdate>();
            foreach (IGrouping<Guid, CatalogInstalledEntry> group in installed.GroupBy(entry => entry.ItemId))
            {
                // An asset is offered only where every installed copy is below the server's current
                // version.
                if (latest.TryGetValue(group.Key, out int currentVersion)
                    && group.All(entry => entry.Version < currentVersion))
                {
                    found.AddRange(group.Select(entry => new CatalogAvailableUpdate(entry, currentVersion)));
                }
            }

            // SequenceEqual compares record values, so rebuilding an identical list raises no
            // event.
            changed = !found.SequenceEqual(_updates);
            if (changed)
                _updates = found;
        }

        // The event is raised outside the lock, so handlers can read Updates without deadlocking.
        if (changed)
            UpdatesChanged?.Invoke(this, EventArgs.Empty);
    }
}
