using System.Collections.Generic;
using System.Collections.Immutable;
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Rendering.Frames;

/// <summary>
/// Frame-level inputs the Render orchestrator needs beyond the per-component
/// <c>ComponentRenderContext</c>: layout geometry, the active screen, measurement
/// preferences, design render options, hit regions and cycle states. Grouped so Render's
/// signature stays small and the orchestrator's dependencies are explicit rather than a
/// loose parameter list.
/// <para>
/// <see cref="HitRegions"/> is the layout's built component hit-region frame, captured
/// here for the frame.
/// </para>
/// </summary>
public sealed class DashboardFrameInputs
{
    public DashboardLayout? Layout { get; set; }
    public MeasurementPreferences MeasurementPreferences { get; set; }
    public int ActiveScreenIndex { get; set; }
    public DesignRenderOptions? DesignOptions { get; set; }
    public IComponentHitRegionFrame? HitRegions { get; set; }
    /// <summary>
    /// Defaults to an empty map so readers never see null unless a caller sets one.
    /// </summary>
    public IReadOnlyDictionary<string, int> CycleStates { get; set; } = ImmutableDictionary<string, int>.Empty;
}
