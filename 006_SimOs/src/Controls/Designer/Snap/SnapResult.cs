using System.Collections.Generic;

namespace SimOs.Controls.Designer.Snap
{
    /// <summary>
    /// The resolved snap outcome for a single point: a single X winner and a single Y winner.
    /// </summary>
    /// <remarks>
    /// An axis may snap to a different kind of thing than the other axis, so the X and Y winners
    /// are kept separately.
    /// </remarks>
    /// <param name="WinnerX">The candidate that won the X axis, or <see langword="null"/> if no candidate snapped X.</param>
    /// <param name="WinnerY">The candidate that won the Y axis, or <see langword="null"/> if no candidate snapped Y.</param>
    /// <param name="CorrectedX">The snapped X coordinate to use.</param>
    /// <param name="CorrectedY">Same as <paramref name="CorrectedX"/>, for the Y axis.</param>
    /// <param name="SnappedFromX">The raw, pre-snap X, or <see langword="null"/>.</param>
    /// <param name="SnappedFromY">Same as <paramref name="SnappedFromX"/>, for the Y axis.</param>
    /// <param name="DistanceReadouts">Distance readouts for this snap, or <see langword="null"/>.</param>
    /// <param name="Diagnostics">Diagnostic trace, or <see langword="null"/>.</param>
    public record SnapResult(
        SnapCandidate? WinnerX,
        SnapCandidate? WinnerY,
        double CorrectedX,
        double CorrectedY,
        double? SnappedFromX = null,
        double? SnappedFromY = null,
        IReadOnlyList<DistanceReadout>? DistanceReadouts = null,
        SnapDiagnostics? Diagnostics = null);
}
