/*
 * Lists states of a LED map's reconciliation with a profile.
 */
using SimOs.Core.Led;

namespace SimOs.Core.Led.Profiles.Authoring;

public enum LedMapReconciliationStatus
{
    Current,
    Reconciled,
    NeedsReview,
}
