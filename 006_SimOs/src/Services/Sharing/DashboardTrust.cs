using System.Runtime.CompilerServices;
using SimOs.Content.Dashboard.Sharing;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Logging;

namespace SimOs.Services.Sharing;

/// <summary>
/// Remembers, on this machine, which imported dashboards the user has enabled, and
/// which capabilities they allowed.
///
/// One component owns the trust table, and callers ask it instead of each holding
/// a copy. It never touches the file system; persistence belongs to
/// <see cref="DashboardGrantStore"/>.
///
/// A share is a grant keyed by the dashboard's document. Its pack hash pins the
/// exact package, its runtime version pins the API surface, and its capability set
/// names what the user agreed to. Any change to either piece means the recipient
/// must enable it again, so a package can never gain anything silently.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IDashboardTrust))]
public sealed class DashboardTrust : IDashboardTrust
{
    private readonly DashboardGrantStore _store;
    private readonly ILoggerAdapter? _logger;
    private readonly TimeProvider _timeProvider;
    private readonly int _runtimeVersion;
    private readonly object _gate = new();

    // One enable at a time. EnableAsync reads the grant list once and writes the
    // whole list back, so two concurrent enables would each persist a list
    // missing the other's grant.
    private readonly SemaphoreSlim _enableGate = new(1, 1);

    // The decision only changes when a grant does, so it is memoised against the
    // generation it was made at, keyed weakly by the layout instance.
    private readonly ConditionalWeakTable<DashboardLayout, Decision> _decisions = new();
    private readonly HashSet<string> _withheld = new(StringComparer.Ordinal);
    private IReadOnlyList<DashboardGrant>? _grants;
    private int _generation;

    /// <summary>
    /// DI constructor.
    /// </summary>
    public DashboardTrust(DashboardGrantStore store, ILoggerAdapter<DashboardTrust>? logger = null, TimeProvider? timeProvider = null)
        : this(store, logger, timeProvider, 1)
    {
    }

    internal DashboardTrust(
        DashboardGrantStore store,
        ILoggerAdapter? logger,
        TimeProvider? timeProvider,
        int runtimeVersion)
    {
        _store = store;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _runtimeVersion = runtimeVersion;
    }

    /// <inheritdoc />
    public event Action<string>? Withheld;

    /// <inheritdoc />
    public bool IsImported(DashboardLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // An imported dashboard carries its origin record under the open
        // ExtensionData bag. Reading it here, rather than taking a package
        // identity from the caller alongside the layout, keeps "is imported" and
        // "which package is it" from ever coming apart.
        return DashboardOrigin.TryRead(layout, out _);
    }

    /// <inheritdoc />
    public bool MayRenderInApp(DashboardLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);

        var extensionData = layout.ExtensionData;
        // Only a layout carrying an "origin" entry can be imported; anything else draws without
        // consulting grants or reading the store.
        if (extensionData is null || !extensionData.ContainsKey("origin"))
        {
            return true;
        }

        // The generation is read before deciding, so a grant saved mid-decision leaves this entry
        // one generation behind and the next call decides again instead of keeping a stale answer.
        var generation = Volatile.Read(ref _generation);
        if (_decisions.TryGetValue(layout, out var cached) && cached.Generation == generation)
        {
            return cached.Allowed;
        }

        var allowed = Decide(layout);
        // AddOrUpdate overwrites an entry from an older generation; two callers racing here store
        // equally valid answers for the same generation.
        _decisions.AddOrUpdate(layout, new Decision(generation, allowed));
        return allowed;
    }

    /// <inheritdoc />
    public async Task<bool> EnableAsync(DashboardLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);

        if (!DashboardOrigin.TryRead(layout, out var origin))
        {
            // Not an imported dashboard: drawing it is allowed already and no
            // share-received marker exists to clear. No persistence round-trip.
            return true;
        }

        // CancellationToken.None means an enable always waits its turn and is never abandoned part
        // way through the read-modify-write.
        await _enableGate.WaitAsync(CancellationToken.None);
        try
        {
            var documentId = DocumentIdOf(layout);
            var grant = new DashboardGrant(
                documentId,
                origin.PackageSha256,
                _runtimeVersion,
                Capabilities(layout),
                _timeProvider.GetUtcNow());

            // Replace the grant for this document, keep every other one. The list
            // is rewritten whole rather than patched.
            List<DashboardGrant> updated =
            [
                .. Grants().Where(existing => !string.Equals(existing.DocumentId, documentId, StringComparison.Ordinal)),
                grant
            ];

            if (!await _store.SaveAsync(updated, CancellationToken.None))
            {
                return false;
            }

            // The cache and generation change only after the save succeeds, so a failed write
            // leaves both the in-memory and stored grants as they were.
            Volatile.Write(ref _grants, updated);
            // Bumping the generation invalidates every memoised decision at once, because any
            // layout may match the new grant.
            Interlocked.Increment(ref _generation);
            lock (_gate)
            {
                // Clearing the withhold lets the prompt fire again if this document is later
                // withheld under a changed package or capability set.
                _withheld.Remove(documentId);
            }

            _logger?.LogInformation("The imported dashboard {0} was enabled for drawing in the app", documentId);
            return true;
        }
        finally
        {
            _enableGate.Release();
        }
    }

    /// <inheritdoc />
    public void NotifyWithheld(DashboardLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // Only the first withhold per document raises the event — otherwise the
        // dashboard's repeated draws would re-post the prompt every tick. Keying
        // by document keeps the prompt one-shot even if a caller reports the same
        // dashboard through a different layout instance.
        var documentId = DocumentIdOf(layout);
        lock (_gate)
        {
            // Add returns false for a document already recorded, which is what makes the Withheld
            // event one-shot per document until it is enabled.
            if (!_withheld.Add(documentId))
            {
                return;
            }
        }

        _logger?.LogInformation(
            "The imported dashboard {0} is drawn as the plain dashboard until it is enabled",
            documentId);
        // Raised outside the lock so a handler that calls back into this class cannot deadlock on
        // _gate.
        Withheld?.Invoke(documentId);
    }

    /// <inheritdoc />
    public bool IsWithheld(string layoutId)
    {
        ArgumentNullException.ThrowIfNull(layoutId);

        // A colourway derivative's document is its base. Enabling the dashboard
        // covers every colourway of it, so a withhold recorded for the base must
        // answer for those too.
        var (documentId, _) = DashboardColorways.SplitKey(layoutId);
        lock (_gate)
        {
            return _withheld.Contains(documentId);
        }
    }

    /// <inheritdoc />
    public void Dispose() => _enableGate.Dispose();

    // -- decisions ---------------------------------------------------------

    private static string DocumentIdOf(DashboardLayout layout)
    {
        var (documentId, _) = DashboardColorways.SplitKey(layout.Id);
        return documentId;
    }

    /// <summary>Every capability the dashboard's content can surface if enabled.</summary>
    private static IReadOnlyList<string> Capabilities(DashboardLayout layout)
    {
        // Whether the dashboard references any images decides its capability set.
        var usesImages = DashboardImageReferences.Collect(layout).Count > 0;

        // Sorted ordinally so the stored list and a freshly derived one compare with SequenceEqual
        // regardless of derivation order.
        return [.. DashboardContentCapabilities.Derive(usesImages).Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Decides whether an imported dashboard may draw in the app. Requires a grant
    /// whose document, pack hash, runtime version and capability set all match the
    /// document as it now stands — any change forces a fresh enable.
    /// </summary>
    private bool Decide(DashboardLayout layout)
    {
        if (!DashboardOrigin.TryRead(layout, out var origin))
        {
            return true;
        }

        var capabilities = Capabilities(layout);
        var documentId = DocumentIdOf(layout);
        // A grant made under another runtime version never matches, even for an unchanged package.
        return Grants().Any(grant =>
            string.Equals(grant.DocumentId, documentId, StringComparison.Ordinal)
            && string.Equals(grant.PackageSha256, origin.PackageSha256, StringComparison.OrdinalIgnoreCase)
            && grant.RuntimeVersion == _runtimeVersion
            && grant.Capabilities.SequenceEqual(capabilities, StringComparer.Ordinal));
    }

    // The file is read once and kept.
    private IReadOnlyList<DashboardGrant> Grants()
    {
        var grants = Volatile.Read(ref _grants);
        if (grants is not null)
        {
            return grants;
        }

        // Both sides reading a not-yet-cached list must end up holding the same
        // instance. Unordered, they would each load the file, and a document
        // enabled in the instance that lost this race would look disabled to the
        // other.
        lock (_gate)
        {
            // Re-reading _grants under the lock keeps a list installed by a concurrent enable from
            // being replaced by a fresh load.
            return _grants ??= _store.Load();
        }
    }

    private sealed record Decision(int Generation, bool Allowed);
}
