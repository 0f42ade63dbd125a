using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Evaluates snap candidates gathered from registered providers.
/// </summary>
public interface ISnapEngine
{
    /// <summary>True when diagnostic metadata is collected.</summary>
    bool DiagnosticsEnabled { get; set; }

    /// <summary>
    /// Candidates from every registered provider are considered by Evaluate.
    /// </summary>
    void AddProvider(ISnapProvider provider);

    /// <summary>
    /// Returns false when the provider was not registered.
    /// </summary>
    bool RemoveProvider(ISnapProvider provider);

    void AddReadoutProvider(IDistanceReadoutProvider provider);

    /// <summary>
    /// Evaluates the candidates gathered from all providers for this context.
    /// </summary>
    SnapResult Evaluate(SnapContext context);

    /// <summary>
    /// Clears per-gesture state, such as hysteresis, between gestures.
    /// </summary>
    void Reset();
}

/// <summary>
/// Supplies snap candidates for a snap context.
/// </summary>
public interface ISnapProvider
{
    /// <summary>
    /// Candidates are gathered per context and may be empty.
    /// </summary>
    IEnumerable<SnapCandidate> GatherCandidates(SnapContext context);
}

/// <summary>
/// Scene snapshot interface. The scene exposes what the items and guides
/// are, but NOT the algorithm that uses them. The engine queries the scene
/// but cannot modify it.
/// </summary>
public interface ISnapScene
{
    /// <summary>
    /// The scene is a read-only view of the items and guides.
    /// </summary>
    IReadOnlyList<IDesignerItem> Items { get; }
    IReadOnlyList<SimOs.Core.Dashboard.Models.GuideDefinition> Guides { get; }
    /// <summary>
    /// Grid snapping uses GridSpacing and ShowGrid.
    /// </summary>
    bool ShowGrid { get; }
    double GridSpacing { get; }
}
