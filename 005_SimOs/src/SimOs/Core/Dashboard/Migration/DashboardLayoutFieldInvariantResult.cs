using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Migration;

/// <summary>
/// Result of checking a layout's field-content invariants.
/// </summary>
/// <param name="Layout">The checked layout.</param>
/// <param name="Normalizations">One human-readable line per applied correction; empty when none.</param>
public sealed record DashboardLayoutFieldInvariantResult(
    DashboardLayout Layout,
    IReadOnlyList<string> Normalizations);
