namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Value-type representation of a single snap alignment candidate.
/// These are produced by <see cref="ISnapProvider"/> implementations and
/// consumed by <see cref="SnapEngine"/> to pick winners.
/// </summary>
/// <param name="NormalizedPosition">
/// The normalized [0, 1] scene position along <paramref name="Axis"/> where the
/// snap target lies. Vertical guides produce X-axis candidates; horizontal
/// guides produce Y-axis candidates.
/// </param>
/// <param name="Axis">Which axis this candidate constrains.</param>
/// <param name="Priority">Tier-precedence used by the winner-selection strategy.</param>
/// <param name="ScreenDistance">
/// Absolute screen-pixel distance: <c>|draggedValue − snappedPosition| × canvas × zoom</c>.
/// </param>
/// <param name="TargetId">
/// Identifier of the static item / guide this candidate snaps to. Empty for grid-line
/// candidates which have no stable identity.
/// </param>
/// <param name="FromPointKind">Which feature of the dragged item participates in this candidate.</param>
/// <param name="ToPointKind">Which feature of the target item or guide this candidate snaps to.</param>
public record SnapCandidate(
    double NormalizedPosition,
    SnapAxis Axis,
    SnapPriority Priority,
    double ScreenDistance,
    string TargetId,
    SnapPointKind FromPointKind,
    SnapPointKind ToPointKind);
