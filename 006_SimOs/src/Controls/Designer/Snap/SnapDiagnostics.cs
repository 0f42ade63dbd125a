/*
 * Reports on a snap evaluation: every candidate, the culled count, the winning priority tier,
 * hysteresis phase per axis, and timings.
 */
using System.Collections.Generic;

namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Both timing fields are in microseconds: one total and one per provider string key.
/// </summary>
public record SnapDiagnostics(
    IReadOnlyList<SnapCandidate> AllCandidates,
    int CulledCount,
    SnapPriority? WinningTier,
    HysteresisPhase HysteresisPhaseX,
    HysteresisPhase HysteresisPhaseY,
    long EvaluationMicroseconds,
    IReadOnlyDictionary<string, long> ProviderTimingsMicroseconds);
