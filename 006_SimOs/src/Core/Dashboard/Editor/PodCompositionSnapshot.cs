using System.Collections.Generic;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Editor;


/// <summary>
/// Stores the editor-snapshot read model for one authored UI pod.
/// </summary>
public sealed record PodCompositionSnapshot(
    string Label,
    IReadOnlyList<ComponentDefinition> Components,
    DashboardGridDefinition Grid);
