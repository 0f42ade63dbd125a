using CyleVex.Core.Led;

namespace CyleVex.Core.Led.Profiles.Authoring;

/// <summary>
/// Whether a profile matches its LED map, was adjusted to it, or needs review.
/// </summary>
public enum LedMapReconciliationStatus
{
    Current,
    Reconciled,
    NeedsReview,
}
