using System.Diagnostics;


namespace SimOs.Controls.Designer.Snap;




// ============================================================
// The orchestrator. Owns the list of registered providers and
// the hysteresis state for each axis. Evaluated on every
// pointer-move during an item drag.
//
// The engine is the only coordination point between providers
// and the rest of the system. Providers know nothing about each
// other or about hysteresis. The engine knows nothing about how
// a specific candidate was generated.
// ============================================================


/// <summary>
/// Orchestrates snapping for a single designer canvas. Owns registered providers
/// and per-axis hysteresis state. Call <see cref="Evaluate"/> on every pointer-move
/// during an item drag.
/// </summary>
public sealed class SnapEngine : ISnapEngine {

    private readonly List<ISnapProvider> _providers = new();
    private readonly List<IDistanceReadoutProvider> _readoutProviders = new();
    private readonly SnapHysteresisState _hysteresisX = new();
    private readonly SnapHysteresisState _hysteresisY = new();

    /// <summary>
    /// When true, <see cref="Evaluate"/> populates per-provider timing in the diagnostics payload.
    /// Defaults to false — diagnostics are opt-in to avoid allocation overhead in normal use.
    /// </summary>
    public bool DiagnosticsEnabled { get; set; }

    /// <summary>Registers a snap candidate provider.</summary>
    public void AddProvider(ISnapProvider provider) {
        ArgumentNullException.ThrowIfNull(provider);
        // Providers are gathered in registration order, so that order sets the candidate order
        // and, on equal distances, which candidate wins.
        _providers.Add(provider);
    }

    /// <summary>Removes a previously registered provider. Returns true if found.</summary>
    public bool RemoveProvider(ISnapProvider provider) {
        ArgumentNullException.ThrowIfNull(provider);
        return _providers.Remove(provider);
    }

    /// <summary>Registers a distance readout provider.</summary>
    public void AddReadoutProvider(IDistanceReadoutProvider provider) {
        ArgumentNullException.ThrowIfNull(provider);
        _readoutProviders.Add(provider);
    }

    /// <summary>
    /// Evaluates the snap context and returns the snap result. Call from the UI thread on every pointer-move.
    /// </summary>
    public SnapResult Evaluate(SnapContext context) {
        ArgumentNullException.ThrowIfNull(context);

        bool diag = DiagnosticsEnabled;
        long diagStart = diag ? Stopwatch.GetTimestamp() : 0;
        Dictionary<string, long>? diagTimings = diag ? new() : null;

        double draggedX = context.DraggedX;
        double draggedY = context.DraggedY;

        // Disabled when Off mode or alt held — commit no candidates on both axes.
        if (context.SnapMode == SnapMode.Free || context.IsAltHeld) {
            // Hysteresis is still stepped with infinite distances, so a snapped axis drops
            // straight to Idle instead of lingering in Releasing through the next frame.
            CommitNoCandidates(context, double.MaxValue, double.MaxValue);
            SnapDiagnostics? diagDisabled = diag ? BuildDiagnostics(Array.Empty<SnapCandidate>(), 0, null, diagStart, diagTimings!) : null;
            return new SnapResult(
                WinnerX: null,
                WinnerY: null,
                CorrectedX: draggedX,
                CorrectedY: draggedY,
                SnappedFromX: null,
                SnappedFromY: null,
                DistanceReadouts: null,
                Diagnostics: diagDisabled);
        }

        // Step 1 — gather all candidates from all providers.
        List<SnapCandidate> allCandidates = diag
            ? GatherAllCandidatesWithTiming(context, diagTimings!)
            : GatherAllCandidates(context);

        if (allCandidates.Count == 0) {
            // Readouts are still gathered here, unlike the disabled path, because measurements
            // stay useful when nothing can snap.
            CommitNoCandidates(context, double.MaxValue, double.MaxValue);
            SnapDiagnostics? diagEmpty = diag ? BuildDiagnostics(allCandidates, 0, null, diagStart, diagTimings!) : null;
            return new SnapResult(
                WinnerX: null,
                WinnerY: null,
                CorrectedX: draggedX,
                CorrectedY: draggedY,
                SnappedFromX: null,
                SnappedFromY: null,
                DistanceReadouts: GatherDistanceReadouts(context),
                Diagnostics: diagEmpty);
        }

        // Step 2 — sanitise (reject NaN, ±∞, filter by allowed priority).
        // Must happen before radius filter or partition — NaN comparisons
        // silently return false and would pass trivially.
        List<SnapCandidate> clean = SanitiseCandidates(allCandidates, context.Profile);

        // Compute per-axis minimum distances for hysteresis margin reference.
        // Must be computed before SelectWinners but after sanitisation.
        // If either axis has no clean candidate, the sentinel is double.MaxValue
        // so the exit margin works correctly (never releases across an infinite span).
        double minAxisDistanceX = double.MaxValue;
        double minAxisDistanceY = double.MaxValue;
        // Candidates outside the enter radius are included here, so a released axis can still
        // measure how far the nearest target is for the exit test.
        foreach (SnapCandidate c in clean) {
            if (c.Axis == SnapAxis.X && c.ScreenDistance < minAxisDistanceX) {
                minAxisDistanceX = c.ScreenDistance;
            } else if (c.Axis == SnapAxis.Y && c.ScreenDistance < minAxisDistanceY) {
                minAxisDistanceY = c.ScreenDistance;
            }
        }

        // Step 3 — radius filter (remove candidates beyond the enter radius).
        List<SnapCandidate> inRange = FilterByEnterRadius(clean, context.Profile.EnterRadiusPx);

        // Step 4 — partition by axis; select winner per axis.
        // SelectWinners() is the sole owner of the enter-pass cull for exact-point dominance,
        // and falls back to the next tier if the exact-point candidate is dominated.
        SnapCandidate? winnerX = null;
        SnapCandidate? winnerY = null;
        SnapPriority? winningTier = null;

        if (inRange.Count > 0) {
            var (wx, wy, tier) = SelectWinners(inRange, context.Profile);
            winnerX = wx;
            winnerY = wy;
            winningTier = tier;
        }

        // Step 5 — hysteresis per axis.
        double enterRadius = context.Profile.EnterRadiusPx;
        double exitRadius = context.Profile.ExitRadiusPx;
        double switchBias = context.Profile.SwitchBiasPx;

        RefreshIncumbent(_hysteresisX, clean, enterRadius, exitRadius, switchBias);
        RefreshIncumbent(_hysteresisY, clean, enterRadius, exitRadius, switchBias);
        SnapCandidate? committedX = CommitAxis(_hysteresisX, winnerX, minAxisDistanceX, enterRadius, exitRadius, switchBias);
        SnapCandidate? committedY = CommitAxis(_hysteresisY, winnerY, minAxisDistanceY, enterRadius, exitRadius, switchBias);

        // Step 6 — per-axis correction from whichever candidate was committed.
        // In Guide mode the dragged item is never moved — only guides appear.
        bool guideOnly = context.SnapMode == SnapMode.Guide;

        // Guide mode still runs hysteresis and reports winners, but the position passes through
        // unchanged.
        double correctedX = guideOnly ? draggedX
            : ComputeCorrectedPosition(committedX, SnapAxis.X, context, draggedX);
        double correctedY = guideOnly ? draggedY
            : ComputeCorrectedPosition(committedY, SnapAxis.Y, context, draggedY);

        // Step 7 — guide coordinates, projected into drag-space for rendering.
        // The guide should travel with the dragged item, so offset it by the delta
        // between where the dragged item's snap point originally was and where it
        // currently is (corrected). The committed winner's own correction moves the
        // item toward the target, so the line follows it exactly.
        double? guideX = null;
        double? guideY = null;

        if (committedX is not null) {
            double originalDragSnapX = ComputeDragSnapPointX(committedX.FromPointKind, context);
            // This is the gap between the snap point on the item and its drag anchor. Adding it to
            // the corrected anchor puts the guide on the snapped point. With anchor 100, left edge
            // 90 and corrected anchor 103, the guide lands at 93.
            double dragOffset = originalDragSnapX - context.DraggedX;
            guideX = correctedX + dragOffset;
        }

        if (committedY is not null) {
            double originalDragSnapY = ComputeDragSnapPointY(committedY.FromPointKind, context);
            double dragOffset = originalDragSnapY - context.DraggedY;
            guideY = correctedY + dragOffset;
        }

        // Step 8 — collect distance readouts independently of the active winners.
        IReadOnlyList<DistanceReadout>? distanceReadouts = GatherDistanceReadouts(context);

        // The count also includes candidates removed for NaN, infinity or a disallowed priority,
        // not only those beyond the enter radius.
        int culled = diag ? allCandidates.Count - inRange.Count : 0;
        SnapDiagnostics? diagPopulated = diag ? BuildDiagnostics(allCandidates, culled, winningTier, diagStart, diagTimings!) : null;

        // Six decimals trims floating-point noise from the outputs so near-identical frames report
        // identical coordinates.
        static double Quantize(double v) => Math.Round(v, 6);

        return new SnapResult(
            WinnerX: committedX,
            WinnerY: committedY,
            CorrectedX: Quantize(correctedX),
            CorrectedY: Quantize(correctedY),
            SnappedFromX: guideX is null ? null : Quantize(guideX.Value),
            SnappedFromY: guideY is null ? null : Quantize(guideY.Value),
            DistanceReadouts: distanceReadouts,
            Diagnostics: diagPopulated);
    }

    /// <summary>
    /// Returns both axes to idle. Call when a drag ends so the next drag
    /// starts with a clean state.
    /// </summary>
    public void Reset() {
        // Without a reset, the winner from the previous drag would carry into the first frame of
        // the next one.
        _hysteresisX.Reset();
        _hysteresisY.Reset();
    }

    // --------------------------------------------------------
    // Private helpers
    // --------------------------------------------------------

    /// <summary>
    /// Assembles a <see cref="SnapDiagnostics"/> payload from the current evaluation state.
    /// The hysteresis phase snapshot is taken at call time, after <see cref="SnapHysteresisState.Update"/>
    /// has returned, so it reflects the final committed phase for this frame.
    /// </summary>
    private SnapDiagnostics BuildDiagnostics(
        IReadOnlyList<SnapCandidate> allCandidates,
        int culledCount,
        SnapPriority? winningTier,
        long startTicks,
        Dictionary<string, long> providerTimings) {
        long elapsedTicks = Stopwatch.GetTimestamp() - startTicks;
        // Multiplying before dividing keeps sub-tick precision, and the result is whole
        // microseconds.
        long elapsedUs = elapsedTicks * 1_000_000 / Stopwatch.Frequency;
        return new SnapDiagnostics(
            allCandidates,
            culledCount,
            winningTier,
            _hysteresisX.Phase,
            _hysteresisY.Phase,
            elapsedUs,
            providerTimings);
    }

    private List<SnapCandidate> GatherAllCandidates(SnapContext context) {
        var all = new List<SnapCandidate>();
        foreach (var provider in _providers)
            foreach (var c in provider.GatherCandidates(context))
                all.Add(c);
        return all;
    }

    private List<SnapCandidate> GatherAllCandidatesWithTiming(
        SnapContext context,
        Dictionary<string, long> providerTimings) {
        var all = new List<SnapCandidate>();
        foreach (var provider in _providers) {
            long t0 = Stopwatch.GetTimestamp();
            foreach (var c in provider.GatherCandidates(context))
                all.Add(c);
            long elapsed = (Stopwatch.GetTimestamp() - t0) * 1_000_000 / Stopwatch.Frequency;
            // Timings are keyed by type name, so two providers of the same type overwrite each
            // other's entry.
            providerTimings[provider.GetType().Name] = elapsed;
        }
        return all;
    }

    private IReadOnlyList<DistanceReadout>? GatherDistanceReadouts(SnapContext context) {
        if (_readoutProviders.Count == 0)
            return null;

        var all = new List<DistanceReadout>();
        foreach (var provider in _readoutProviders)
            foreach (var measurement in provider.GatherReadouts(context))
                all.Add(measurement);

        // Null rather than an empty list, so callers can check for readouts with a single null
        // test.
        return all.Count > 0 ? all : null;
    }

    private static List<SnapCandidate> SanitiseCandidates(
        List<SnapCandidate> candidates,
        SnapProfile profile) {
        IReadOnlyList<SnapPriority> allowed = profile.AllowedPriorities;
        var clean = new List<SnapCandidate>();
        foreach (SnapCandidate c in candidates) {
            // NaN fails every comparison, so without this check it would pass the radius filter
            // unnoticed.
            if (double.IsNaN(c.ScreenDistance) || double.IsInfinity(c.ScreenDistance))
                continue;
            if (!ContainsPriority(allowed, c.Priority))
                continue;
            clean.Add(c);
        }
        return clean;
    }

    private static List<SnapCandidate> FilterByEnterRadius(
        List<SnapCandidate> candidates,
        double enterRadius) {
        var inRange = new List<SnapCandidate>();
        foreach (SnapCandidate c in candidates)
            if (c.ScreenDistance <= enterRadius) inRange.Add(c);
        return inRange;
    }

    /// <summary>
    /// For each axis, select the best candidate among those within EnterRadiusPx.
    /// 
    /// For each axis, selection proceeds priority tier by tier from highest to lowest.
    /// Within a tier, the candidate with the smallest ScreenDistance wins.
    /// Move to the next tier only if no candidate qualified in the current tier.
    /// 
    /// ExactPoint dominance is evaluated within this tier walk: if an ExactPoint
    /// candidate's ScreenDistance exceeds the per-axis minimum distance by more than
    /// ExactPointCompetitiveMarginPx, ExactPoint is treated as empty for that axis
    /// and selection falls through to the next tier. This prevents a local high-distance
    /// exact point from winning while a cleaner edge or grid candidate is available.
    /// </summary>
    private static (SnapCandidate? X, SnapCandidate? Y, SnapPriority? Tier) SelectWinners(
        List<SnapCandidate> culled,
        SnapProfile profile) {
        SnapCandidate? wx = SelectWinnerForAxis(culled, SnapAxis.X, profile);
        SnapCandidate? wy = SelectWinnerForAxis(culled, SnapAxis.Y, profile);

        // The lower enum value is the higher tier, so the reported tier is the stronger of the two
        // axis winners.
        SnapPriority? tier = (wx?.Priority, wy?.Priority) switch {
            (SnapPriority px, SnapPriority py) => px < py ? px : py,
            (SnapPriority px, null) => px,
            (null, SnapPriority py) => py,
            _ => null,
        };

        return (wx, wy, tier);
    }

    private static SnapCandidate? SelectWinnerForAxis(
        List<SnapCandidate> culled,
        SnapAxis axis,
        SnapProfile profile) {
        // This minimum is taken over candidates within the enter radius. The one in Evaluate spans
        // all clean candidates and feeds hysteresis instead.
        double minAxisDistance = double.MaxValue;
        foreach (SnapCandidate c in culled)
            if (c.Axis == axis && c.ScreenDistance < minAxisDistance)
                minAxisDistance = c.ScreenDistance;

        // Tiers are walked in enum declaration order, so the first declared SnapPriority ranks
        // highest. Reordering the enum changes which candidates win.
        foreach (SnapPriority priority in Enum.GetValues<SnapPriority>()) {
            SnapCandidate? best = null;
            foreach (SnapCandidate c in culled) {
                if (c.Axis != axis || c.Priority != priority) continue;
                // An ExactPoint candidate competes only while it is within the margin of the
                // closest candidate on this axis, whatever that candidate's tier. With minimum 1px
                // and margin 2, an exact point at 3px stays and one at 3.5px is skipped, so the
                // next tier can win.
                if (priority == SnapPriority.ExactPoint &&
                    c.ScreenDistance > minAxisDistance + profile.ExactPointCompetitiveMarginPx) {
                    continue;
                }
                if (best is null || c.ScreenDistance < best.ScreenDistance)
                    best = c;
            }
            if (best is not null)
                return best;
        }

        return null;
    }

    private static SnapCandidate? CommitAxis(
        SnapHysteresisState hysteresis,
        SnapCandidate? bestCandidate,
        double minAxisDistance,
        double enterRadius,
        double exitRadius,
        double switchBias) {
        // When no winner exists, the per-axis minimum distance stands in, so a Snapped or
        // Releasing axis can still tell whether the item is inside the exit radius even though
        // nothing is inside the enter radius.
        double screenDistance = bestCandidate?.ScreenDistance ?? minAxisDistance;
        return hysteresis.Update(bestCandidate, screenDistance, enterRadius, exitRadius, switchBias);
    }

    /// <summary>
    /// Feeds a snapped axis's incumbent, as measured this frame, back into the hysteresis state,
    /// so the switch test compares a rival against the incumbent's current distance.
    /// </summary>
    private static void RefreshIncumbent(
        SnapHysteresisState hysteresis,
        List<SnapCandidate> clean,
        double enterRadius,
        double exitRadius,
        double switchBias) {
        SnapCandidate? incumbent = hysteresis.CurrentWinner;
        if (hysteresis.Phase != HysteresisPhase.Snapped || incumbent is null)
            return;
        SnapCandidate? fresh = null;
        foreach (SnapCandidate c in clean) {
            if (c.TargetId != incumbent.TargetId || c.Axis != incumbent.Axis ||
                c.FromPointKind != incumbent.FromPointKind || c.ToPointKind != incumbent.ToPointKind)
                continue;
            if (fresh is null ||
                Math.Abs(c.NormalizedPosition - incumbent.NormalizedPosition) <
                Math.Abs(fresh.NormalizedPosition - incumbent.NormalizedPosition))
                fresh = c;
        }
        if (fresh is not null)
            hysteresis.Update(fresh, fresh.ScreenDistance, enterRadius, exitRadius, switchBias);
    }

    private void CommitNoCandidates(SnapContext context, double minDistX, double minDistY) {
        double enterRadius = context.Profile.EnterRadiusPx;
        double exitRadius = context.Profile.ExitRadiusPx;
        double switchBias = context.Profile.SwitchBiasPx;
        _hysteresisX.Update(null, minDistX, enterRadius, exitRadius, switchBias);
        _hysteresisY.Update(null, minDistY, enterRadius, exitRadius, switchBias);
    }

    private static double ComputeCorrectedPosition(
        SnapCandidate? winner,
        SnapAxis axis,
        SnapContext context,
        double draggedPosition) {
        if (winner is null)
            return draggedPosition;

        double draggedSnapPoint = axis == SnapAxis.X
            ? ComputeDragSnapPointX(winner.FromPointKind, context)
            : ComputeDragSnapPointY(winner.FromPointKind, context);

        // This shifts the anchor by the gap between the target and the item's own snap point. With
        // the anchor at 100, the right edge at 140 and the target at 150, the result is 110.
        return draggedPosition + (winner.NormalizedPosition - draggedSnapPoint);
    }

    private static double ComputeDragSnapPointX(SnapPointKind kind, SnapContext context) {
        // Origin is the dragged item's origin, not the canvas's.
        double originX = context.DraggedX - context.OriginX * context.DraggedWidth;

        return kind switch {
            SnapPointKind.Origin => context.DraggedX,
            SnapPointKind.LeftEdge => originX,
            SnapPointKind.RightEdge => originX + context.DraggedWidth,
            SnapPointKind.CenterH => originX + context.DraggedWidth / 2.0,
            _ => context.DraggedX,
        };
    }

    private static double ComputeDragSnapPointY(SnapPointKind kind, SnapContext context) {
        double originY = context.DraggedY - context.OriginY * context.DraggedHeight;

        return kind switch {
            SnapPointKind.Origin => context.DraggedY,
            SnapPointKind.TopEdge => originY,
            SnapPointKind.BottomEdge => originY + context.DraggedHeight,
            SnapPointKind.CenterV => originY + context.DraggedHeight / 2.0,
            _ => context.DraggedY,
        };
    }

    private static bool ContainsPriority(IReadOnlyList<SnapPriority> allowed, SnapPriority priority) {
        for (int i = 0; i < allowed.Count; i++)
            if (allowed[i] == priority) return true;
        return false;
    }
}


/// <summary>
/// Wires up the snap system's own providers on top of the caller-supplied candidates.
/// Item, guide, grid, boundary, equal spacing, and distance are always registered automatically —
/// the consumer only provides their control/item-specific candidates.
/// </summary>
internal static class SnapEngineFactory {
    /// <summary>
    /// Returns a new <see cref="SnapEngine"/> with all framework providers
    /// (<see cref="ItemSnapProvider"/>, <see cref="GuideSnapProvider"/>, <see cref="GridSnapProvider"/>,
    /// <see cref="CanvasBoundarySnapProvider"/>, <see cref="EqualSpacingSnapProvider"/>) and
    /// <see cref="DistanceReadoutProvider"/> registered.
    /// </summary>
    public static SnapEngine CreateDefault() {
        var engine = new SnapEngine();
        engine.AddProvider(new ItemSnapProvider());
        engine.AddProvider(new GuideSnapProvider());
        engine.AddProvider(new GridSnapProvider());
        engine.AddProvider(new CanvasBoundarySnapProvider());
        engine.AddProvider(new EqualSpacingSnapProvider());
        engine.AddReadoutProvider(new DistanceReadoutProvider());
        return engine;
    }
}






/// <summary>
/// Tracks the hysteresis phase for one axis of the snap system.
/// One instance per axis (X and Y), owned by the engine.
/// 
/// The engine calls Update() on every evaluation, passing the winning
/// candidate (or null) and its screen distance. The state
/// handles the phase transitions and returns the committed winner.
/// 
/// This class never touches candidates directly — it only decides which
/// one is committed and returns it. The engine applies the correction.
/// </summary>
public sealed class SnapHysteresisState {
    /// <summary>
    /// Normalised position quantisation step for tie-detection in Snapped phase.
    /// Positions are compared at 0.0001-unit granularity (sub-pixel at typical zoom).
    /// Prevents floating-point reordering from flapping closely-competing candidates.
    /// </summary>
    private const double PositionQuantizationStep = 0.0001;

    /// <summary>Current phase for this axis.</summary>
    public HysteresisPhase Phase { get; private set; } = HysteresisPhase.Idle;

    /// <summary>The currently committed candidate, or null when Idle.</summary>
    public SnapCandidate? CurrentWinner { get; private set; }

    /// <summary>
    /// Called by the engine on every evaluation.
    /// </summary>
    /// <param name="bestCandidate">
    ///     The best candidate for this axis in the current evaluation,
    ///     or null if no candidate exists within the nominal enter radius.
    /// </param>
    /// <param name="screenDistance">
    ///     Distance from the dragged item's relevant point to the best candidate,
    ///     or the per-axis minimum distance if bestCandidate is null.
    ///     Used to determine whether the item is within the exit radius.
    /// </param>
    /// <param name="enterRadius">Profile.EnterRadiusPx.</param>
    /// <param name="exitRadius">Profile.ExitRadiusPx.</param>
    /// <returns>
    ///     The candidate to use for correction this frame — null if idle,
    ///     the committed winner if snapped or releasing.
    /// </returns>
    /// <param name="switchBiasPx">
    /// Minimum screen-distance advantage a new candidate must have over the incumbent
    /// before the engine switches. Prevents ping-ponging between near-equal candidates.
    /// </param>
    public SnapCandidate? Update(SnapCandidate? bestCandidate, double screenDistance,
        double enterRadius, double exitRadius,
        double switchBiasPx = SnapProfile.DefaultSwitchBiasPx)
    {
        // A null candidate never counts as inside, even when screenDistance is small, so only a
        // real winner can capture or re-capture the axis.
        bool insideEnter = bestCandidate is not null && screenDistance <= enterRadius;

        switch (Phase) {
            case HysteresisPhase.Idle:
                if (insideEnter) {
                    Phase = HysteresisPhase.Snapped;
                    CurrentWinner = bestCandidate;
                    return CurrentWinner;
                }
                return null;

            case HysteresisPhase.Snapped:
                if (insideEnter) {
                    // Rounding noise alone must not count as a new target, so the match is made on
                    // identity fields plus the quantised position.
                    bool sameTarget = CurrentWinner is not null && IsSameTarget(bestCandidate!, CurrentWinner);
                    // A different target replaces the incumbent only when it is closer by more
                    // than switchBiasPx. With bias 2, an incumbent at 5px is kept against a rival
                    // at 3.5px and replaced by one at 2.9px.
                    bool meaningfullyCloser = !sameTarget &&
                                                CurrentWinner is not null &&
                                                bestCandidate!.ScreenDistance < CurrentWinner.ScreenDistance - switchBiasPx;
                    // The same target is still reassigned so its refreshed ScreenDistance and
                    // NormalizedPosition are used for correction this frame.
                    if (sameTarget || CurrentWinner is null || meaningfullyCloser)
                        CurrentWinner = bestCandidate;
                    Phase = HysteresisPhase.Snapped;
                    return CurrentWinner;
                }
                // An exit radius of 0 means hysteresis is off, so leaving the enter radius
                // releases at once and Releasing is never entered.
                if (exitRadius == 0.0) {
                    Phase = HysteresisPhase.Idle;
                    CurrentWinner = null;
                    return null;
                }
                // Between the enter and exit radius the old winner stays committed. With enter 8
                // and exit 12, a distance of 10 keeps the snap.
                if (screenDistance < exitRadius) {
                    Phase = HysteresisPhase.Releasing;
                    return CurrentWinner;
                }
                Phase = HysteresisPhase.Idle;
                CurrentWinner = null;
                return null;

            case HysteresisPhase.Releasing:
                // Re-entry takes the new best candidate outright, without the switch bias, because
                // the axis was already letting go.
                if (insideEnter) {
                    Phase = HysteresisPhase.Snapped;
                    CurrentWinner = bestCandidate;
                    return CurrentWinner;
                }
                // The comparison is inclusive here but strict in the Snapped branch. In both cases
                // a distance equal to the exit radius ends up Idle.
                if (screenDistance >= exitRadius) {
                    Phase = HysteresisPhase.Idle;
                    CurrentWinner = null;
                    return null;
                }
                return CurrentWinner;

            default:
                return null;
        }
    }

    /// <summary>
    /// Resets this axis to Idle. Call when a drag ends so the next drag
    /// starts with a clean state.
    /// </summary>
    public void Reset() {
        Phase = HysteresisPhase.Idle;
        CurrentWinner = null;
    }

    // --------------------------------------------------------
    // Private helpers
    // --------------------------------------------------------

    /// <summary>
    /// True when two candidates represent the same snap target, even if their
    /// ScreenDistance or NormalizedPosition differ due to floating-point rounding.
    /// Keeps hysteresis stable across closely-competing targets.
    /// </summary>
    private static bool IsSameTarget(SnapCandidate a, SnapCandidate b) =>
        a.TargetId == b.TargetId &&
        a.Axis == b.Axis &&
        a.FromPointKind == b.FromPointKind &&
        a.ToPointKind == b.ToPointKind &&
        Quantize(a.NormalizedPosition) == Quantize(b.NormalizedPosition);

    /// <summary>
    /// With a step of 0.0001, 0.12344 and 0.12346 quantise to 1234 and 1235, so only differences
    /// below about half a step are treated as the same position.
    /// </summary>
    private static long Quantize(double normalizedPosition) =>
        (long)Math.Round(normalizedPosition / PositionQuantizationStep);
}
