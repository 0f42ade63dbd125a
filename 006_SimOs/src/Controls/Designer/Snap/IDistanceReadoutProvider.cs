using System.Collections.Generic;
using System.Windows;

namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Provider-agnostic interface for gathering distance readouts near the moving item.
/// </summary>
public interface IDistanceReadoutProvider
{
    /// <summary>
    /// Readouts are gathered from the same snap context that candidates are evaluated against.
    /// </summary>
    IEnumerable<DistanceReadout> GatherReadouts(SnapContext context);
}
