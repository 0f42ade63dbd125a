using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using SimOs.Core.Dashboard.Components;

namespace SimOs.Core.Dashboard.Models;



/// <summary>
/// Positions a pod within the dashboard grid with an optional name for toast references.
/// </summary>
public sealed record PodPlacement
{
    /// <summary>
    /// Unique identifier for Toast scripting (e.g., "MainBattery").
    /// If null, this pod is not addressable via Toast.
    /// </summary>
    public required string PodId { get; init; }

    /// <summary>
    /// Display name shown in the pod header (optional, defaults to type label).
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Grid column (0-based) where this pod starts (for responsive layout).
    /// </summary>
    public required int Column { get; init; }

    /// <summary>
    /// Grid row (0-based) where this pod starts (for responsive layout).
    /// </summary>
    public required int Row { get; init; }

    /// <summary>
    /// Number of columns this pod spans (defaults to 1).
    /// </summary>
    public int ColumnSpan { get; init; } = 1;

    /// <summary>
    /// Number of rows this pod spans (defaults to 1).
    /// </summary>
    public int RowSpan { get; init; } = 1;

    /// <summary>
    /// The pod's requested width at design time, i.e. what the author dragged to
    /// when the dashboard was saved. <see cref="ColumnSpan"/> is only the CURRENT
    /// effective width; when the panel is wider than the author's save, it gets
    /// clipped. This preserves the chosen width so the narrow layout can restore
    /// it once the panel is wide enough, and so the editor resizes relative to the
    /// designed width instead of the clipped one. Defaults to 1.
    /// </summary>
    public int DesignedColumnSpan { get; init; } = 1;

    /// <summary>
    /// The pod's requested height at design time. Vertical counterpart of
    /// <see cref="DesignedColumnSpan"/> for <see cref="RowSpan"/>.
    /// </summary>
    public int DesignedRowSpan { get; init; } = 1;

    /// <summary>
    /// The configuration of this pod (type and data binding).
    /// </summary>
    public required PodConfiguration Configuration { get; init; }

    /// <summary>
    /// Whether this pod is currently visible.
    /// </summary>
    public bool IsVisible { get; init; } = true;

    // --- Legacy connector properties (kept for backward compatibility during migration) ---

    /// <summary>
    /// Primary element ID or simulation formula expression for real-time data binding.
    /// </summary>
    public string? PrimaryBinding { get; init; }

    /// <summary>
    /// Optional list of element IDs to include in the 'Cycle' bit of the STATUS indicators.
    /// </summary>
    public IReadOnlyList<string>? CycleBindings { get; init; }

    /// <summary>
    /// All active element sources mapped to this pod (Primary, Cycle, and component bindings).
    /// </summary>
    public IReadOnlyList<string>? Bindings { get; init; }

    // --- Nested Component Canvas ---

    /// <summary>
    /// The nested grid definition for components within this pod.
    /// If null, one is synthesized from the pod's ColumnSpan/RowSpan.
    /// </summary>
    public DashboardGridDefinition? ComponentGrid { get; init; }

    /// <summary>
    /// Visual components placed continuously within this pod.
    /// </summary>
    public IReadOnlyList<ComponentDefinition>? Components { get; init; }

    /// <summary>
    /// Universal style overrides for all components inside this
    /// pod. Resolution chain: Component.Style → PodPlacement.ComponentStyle → Theme.
    /// </summary>
    public ComponentStyleOverrides? ComponentStyle { get; init; }

    /// <summary>
    /// Legacy conditional rules field (kept for backward compatibility).
    /// </summary>
    public IReadOnlyList<ConditionalRule>? Rules { get; init; }

    /// <summary>
    /// Negative and Positive bands for conditional coloring or bordering.
    /// </summary>
    public IReadOnlyList<ConditionalRuleBand>? Bands { get; init; }

    /// <summary>
    /// Triggers that execute experimental actions or macros when an edge is crossed.
    /// </summary>
    public IReadOnlyList<EventTrigger>? Triggers { get; init; }

    // --- Existing properties ---

    /// <summary>
    /// Layer depth for overlapping. Higher values render on top.
    /// </summary>
    public int ZIndex { get; init; }

    /// <summary>
    /// If true, prevents accidental layout changes or deletion in Editor mode.
    /// </summary>
    public bool IsLocked { get; init; }

    /// <summary>
    /// Pod-specific extended configuration options.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; set; }


    
    
    
    /// <summary>
    /// Whether this pod has an active nested component canvas.
    /// </summary>
    public bool HasComponents => Components is { Count: > 0 };

    /// <summary>
    /// Validates this placement for basic consistency (position and size must be positive).
    /// </summary>
    public bool IsValid => Column >= 0 && Row >= 0 && ColumnSpan >= 1 && RowSpan >= 1;

    /// <summary>
    /// Checks if this placement overlaps with another placement.
    /// </summary>
    public bool OverlapsWith(PodPlacement other)
    {
        // A null other throws at once rather than failing later on a member access.
        ArgumentNullException.ThrowIfNull(other);

        // Right and bottom edges are exclusive. A pod at column 2 with span 3 covers columns 2, 3
        // and 4, so its right edge is 5.
        int thisRight = Column + ColumnSpan;
        // Row + RowSpan can wrap past int.MaxValue to a negative number, which would then make the
        // overlap test wrong. Callers are expected to keep positions within range, since IsValid
        // checks only the lower bounds.
        int thisBottom = Row + RowSpan;
        // Spans of zero or below, which IsValid rejects, give an empty or inverted rectangle, and
        // such a pod never overlaps anything.
        int otherRight = other.Column + other.ColumnSpan;
        // ZIndex and IsVisible play no part in this test, so hidden or stacked pods still count as
        // overlapping when their cells meet.
        int otherBottom = other.Row + other.RowSpan;

        // Strict comparisons mean pods that only share an edge do not overlap. A pod ending at
        // column 5 and one starting at column 5 are adjacent. The test is symmetric, and a
        // placement always overlaps itself when its spans are positive. Only the current
        // ColumnSpan and RowSpan are used, not the designed spans, so the result can change when
        // the panel width clips a pod.
        return Column < otherRight &&
               thisRight > other.Column &&
               Row < otherBottom &&
               thisBottom > other.Row;
    }
}
