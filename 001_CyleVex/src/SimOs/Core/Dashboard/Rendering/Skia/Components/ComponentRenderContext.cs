using SimOs.Core.Dashboard.Components;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Models;
using SimOs.Models;
using SkiaSharp;
using System.Collections.Generic;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Bounded drawing state supplied by the renderer for one component.
/// </summary>
public readonly ref struct ComponentRenderContext
{
    /// <summary>Authored component contract being drawn.</summary>
    public required ComponentDefinition Definition { get; init; }
    /// <summary>Resolved scalar text, excluding separately drawn unit text.</summary>
    public required string? ResolvedText { get; init; }
    /// <summary>Resolved unit suffix when the component authors unit display.</summary>
    public required string? ResolvedUnit { get; init; }
    /// <summary>Current value in the client's effective measurement display unit.</summary>
    public required double NumericValue { get; init; }
    /// <summary>Bounded gauge minimum in effective display units.</summary>
    public required double MinValue { get; init; }
    /// <summary>Bounded gauge maximum in effective display units.</summary>
    public required double MaxValue { get; init; }
    /// <summary>Resolved comparison marker in effective display units.</summary>
    public required double MarkerValue { get; init; }
    /// <summary>Whether the authored component exposes a comparison marker.</summary>
    public required bool HasMarker { get; init; }
    /// <summary>Deterministic renderer clock for components that animate.</summary>
    public required TimeSpan CurrentTime { get; init; }
    /// <summary>Elapsed time represented by the frame being rendered.</summary>
    public required TimeSpan FrameDelta { get; init; }
    /// <summary>Inner content bounds after padding.</summary>
    public required SKRect Bounds { get; init; }

    /// <summary>
    /// Outer layout bounds after margin reservation. Surface paint uses this rect while
    /// content keeps the padded <see cref="Bounds"/>.
    /// </summary>
    public required SKRect SurfaceBounds { get; init; }

    /// <summary>Whether the component carries an authored surface style.</summary>
    public bool HasAuthoredSurfaceStyle { get; init; }

    /// <summary>Whether the component carries an authored background surface.</summary>
    public bool HasAuthoredBackgroundSurface { get; init; }

    /// <summary>Fully resolved authored surface presentation.</summary>
    internal ComponentStyleOverrides? AuthoredSurfaceStyle { get; init; }

    /// <summary>Resolved icon path from the pod's IconResolver, if applicable.</summary>
    public string? ResolvedIconPath { get; init; }
    /// <summary>Primary count-indexed binding from the owning pod.</summary>
    public string? PrimaryBinding { get; init; }
    /// <summary>Ordered runtime bindings for count-indexed declarative references.</summary>
    public IReadOnlyList<string>? Bindings { get; init; }
    /// <summary>Pod-assigned zero-based State(N) index, or -1 when no cycle owns this component.</summary>
    public int CycleState { get; init; }
    /// <summary>Pod-assigned id dispatched with CycleAdvance, or empty without a cycle.</summary>
    public string CyclePodId { get; init; }
    /// <summary>Current render depth. Preview roots begin at zero.</summary>
    public int NestingDepth { get; init; }

    /// <summary>Measurement display conversion for the drawing client.</summary>
    public MeasurementPreferences MeasurementPreferences { get; init; }

    /// <summary>The frame's telemetry snapshot, when the caller supplies one.</summary>
    public TelemetryData? FrameTelemetry { get; init; }

    /// <summary>Resolved theme used to derive default tints when custom styles omit them.</summary>
    public required DashboardTheme Theme { get; init; }

    /// <summary>Inspection style map used by elements whose colors follow a named style per condition.</summary>
    public required IReadOnlyDictionary<string, ComponentStyleOverrides>? Styles { get; init; }

    /// <summary>Walker that receives content-change reports from the component, if any.</summary>
    internal ComponentTreeWalker? ContentChangeSink { get; init; }

    /// <summary>Receives nested content-change notifications.</summary>
    internal System.Action<bool, bool>? NestedContentChangedSink { get; init; }

    /// <summary>Receives bounds of content that must be repainted.</summary>
    internal System.Action<SKRect>? ContentChangedBounds { get; init; }

    /// <summary>Condition history used for visibility evaluation.</summary>
    internal ConditionFrameHistory VisibilityConditionHistory { get; init; }

    /// <summary>Trace observations owned by the preview component renderer.</summary>
    internal TraceHistoryBuffer? TraceHistory { get; init; }

    /// <summary>Receives a component's own interactive regions during render, when installed.</summary>
    public IComponentHitRegionSink? HitRegionSink { get; init; }
}
