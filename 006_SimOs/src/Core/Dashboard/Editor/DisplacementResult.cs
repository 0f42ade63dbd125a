namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// Result of a displacement calculation for a potential pod drop.
/// </summary>
/// <param name="Entries">Per-pod displacement instructions.</param>
/// <param name="CanPlace">True when all affected pods can be placed after displacement.</param>
/// <param name="Feedback">Visual feedback to show during drag operation.</param>
public sealed record DisplacementResult(
    IReadOnlyList<PodDisplacementEntry> Entries,
    bool                                CanPlace,
    DropFeedback                        Feedback);

/// <summary>
/// Displacement instruction for a single existing pod.
/// </summary>
/// <param name="Pod">The existing pod that will be moved.</param>
/// <param name="SlideColumns">Number of grid columns to slide (negative = left, positive = right).</param>
/// <param name="SlideRows">Number of grid rows to slide (negative = up, positive = down).</param>
/// <param name="Status">Whether this pod can be moved or is blocked.</param>
public sealed record PodDisplacementEntry(
    EditablePodPlacement Pod,
    int                  SlideColumns,
    int                  SlideRows,
    DisplacementStatus   Status);
