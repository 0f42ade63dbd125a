using System.Collections.Generic;
using System.Threading;

namespace SimOs.Services.Sharing;

public sealed record LedRuleSetOffer(
    string DeviceId,
    byte[] Package,
    ShareImportOrigin Origin);

public interface ILedImportRoute
{
    IExternalLedImportTarget? Current { get; }
    void Attach(IExternalLedImportTarget target);
    void Detach(IExternalLedImportTarget target);

    /// <summary>Drop this target from the live set because its page is gone for good.</summary>
    void Release(IExternalLedImportTarget target);
    bool AnyHasUnsavedChanges(Guid profileId);
    void OfferRuleSet(LedRuleSetOffer offer);
    LedRuleSetOffer? TakeRuleSet(string deviceId);
}

/// <summary>
/// Holds the one-shot LED package offer Open With handed over before the editor page opened.
/// The offer is consumed by the first page constructor that matches its device, so a rebuild
/// never applies the same file twice.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, false, null, null, ServiceType = typeof(ILedImportRoute))]
public sealed class LedImportRoute : ILedImportRoute
{
    private readonly Lock                  _gate  = new();
    private readonly List<WeakReference<IExternalLedImportTarget>> _attached = [];

    /// <summary>
    /// Every target whose page is still alive,
    /// whether it sits on the active route or a tab behind it.
    /// </summary>
    private readonly List<WeakReference<IExternalLedImportTarget>> _live = [];
    private LedRuleSetOffer?               _offer;

    /// <summary>
    /// The route's current route target.
    /// Attached only while its page remains in the navigation stack, so stale pages cannot keep importing after their tab has been discarded.
    /// </summary>
    public IExternalLedImportTarget? Current
    {
        get
        {
            using var _ = _gate.EnterScope();
            // Newest attachment wins; walking backwards lets dead references be pruned in place
            // without skipping entries.
            for (int i = _attached.Count - 1; i >= 0; i--)
                if (_attached[i].TryGetTarget(out var target))
                    return target;
                else _attached.RemoveAt(i);
            return null;
        }
    }

    public void Attach(IExternalLedImportTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        using var _ = _gate.EnterScope();
        // Removing any earlier reference first keeps each target at most once and moves it to the
        // end, so re-attaching makes it Current again.
        RemoveLocked(_attached, target);
        _attached.Add(new WeakReference<IExternalLedImportTarget>(target));
        // The live list is refreshed too, so a page that was detached and comes back still counts
        // for unsaved-change checks.
        RemoveLocked(_live, target);
        _live.Add(new WeakReference<IExternalLedImportTarget>(target));
    }
    public void Detach(IExternalLedImportTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        using var _ = _gate.EnterScope();
        // Detach only leaves the active route; the page stays in the live set until Release.
        RemoveLocked(_attached, target);
    }

    /// <inheritdoc />
    public void Release(IExternalLedImportTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        using var _ = _gate.EnterScope();
        RemoveLocked(_attached, target);
        RemoveLocked(_live, target);
    }

    public bool AnyHasUnsavedChanges(Guid profileId)
    {
        // Collect under the lock and interrogate afterwards: a page that found unsaved
        // work rings a toast and scrolls to a card, and the toast service marshals its
        // Show onto the dispatcher. One that overrides HasUnsavedChanges to raise an
        // event while holding the lock would deadlock the import finalizer against the
        // UI thread it synchronously waits on.
        var live = new List<IExternalLedImportTarget>();
        using (_gate.EnterScope())
        {
            for (int i = _live.Count - 1; i >= 0; i--)
                if (_live[i].TryGetTarget(out var target)) live.Add(target);
                else _live.RemoveAt(i);
        }

        // Runs outside the lock and stops at the first target reporting unsaved work.
        return live.Any(target => target.HasUnsavedChanges(profileId));
    }

    public void OfferRuleSet(LedRuleSetOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);
        using var _ = _gate.EnterScope();
        // A newer offer replaces any unclaimed one; only the latest package is kept.
        _offer = offer;
    }

    public LedRuleSetOffer? TakeRuleSet(string deviceId)
    {
        using var _ = _gate.EnterScope();
        // The offer survives a mismatched device, so an unrelated page opening first leaves it for
        // the matching one; comparison is ordinal and case-sensitive.
        if (_offer is not { } offer || !string.Equals(offer.DeviceId, deviceId, StringComparison.Ordinal))
            return null;

        // Clearing before returning makes the offer one-shot: a second page for the same device
        // gets null.
        _offer = null;
        return offer;
    }

    /// <summary>
    /// Also sweeps out collected references while removing the given target, so the lists do not
    /// grow with dead pages.
    /// </summary>
    private static void RemoveLocked(List<WeakReference<IExternalLedImportTarget>> pages, IExternalLedImportTarget target)
        => pages.RemoveAll(reference => !reference.TryGetTarget(out var existing) || ReferenceEquals(existing, target));
}
