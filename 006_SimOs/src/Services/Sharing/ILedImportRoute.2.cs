using System.IO.Pipes;
using System.Text.Json;

namespace SimOs.Services.Sharing;

/// <summary>
/// Routes LED packages arriving from outside to whichever editor is currently open, and holds
/// rule sets offered for profiles that were not open.
/// </summary>
public interface ILedImportRoute
{
    /// <summary>The editor currently attached, or null when none is.</summary>
    IExternalLedImportTarget? Current { get; }

    /// <summary>
    /// Arriving packages go to this target, and Current returns it.
    /// </summary>
    void Attach(IExternalLedImportTarget target);

    /// <summary>
    /// Takes this target off the route.
    /// </summary>
    void Detach(IExternalLedImportTarget target);

    /// <summary>
    /// Lets go of this target.
    /// </summary>
    void Release(IExternalLedImportTarget target);

    /// <summary>Whether any attached editor has unsaved changes on the given profile.</summary>
    bool AnyHasUnsavedChanges(Guid profileId);

    /// <summary>Holds a rule set for a profile that was not open when it arrived.</summary>
    void OfferRuleSet(LedRuleSetOffer offer);

    /// <summary>Takes the rule set held for the given device, or null when there is none.</summary>
    LedRuleSetOffer? TakeRuleSet(string deviceId);
}
