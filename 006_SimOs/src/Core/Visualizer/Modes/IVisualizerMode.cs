using SimOs.Core.Visualizer.Models;
using System.Collections.Generic;
using System.Windows.Media;

namespace SimOs.Core.Visualizer.Modes;

/// <summary>
/// Interface for visualizer modes.
/// </summary>
public interface IVisualizerMode
{
    /// <summary>
    /// Gets the name of the visualizer mode.
    /// </summary>
    string ModeName { get; }

    /// <summary>
    /// Occurs when the visualizer state changes.
    /// </summary>
    event EventHandler? VisualizerStateChanged;

    /// <summary>
    /// Called when selection changes in the visualizer.
    /// </summary>
    void OnSelectionChanged(IReadOnlyList<DeviceRegion> selectedRegions);

    /// <summary>
    /// Called when a region is clicked.
    /// </summary>
    void OnRegionClicked(DeviceRegion region);

    /// <summary>
    /// Gets the color to use for a region.
    /// </summary>
    Color? GetRegionColor(DeviceRegion region);

    /// <summary>
    /// Gets the opacity to use for a region.
    /// </summary>
    double GetRegionOpacity(DeviceRegion region);

    /// <summary>
    /// Determines whether a region is interactive in this mode.
    /// </summary>
    bool IsRegionInteractive(DeviceRegion region);

    /// <summary>
    /// Called to update the visualizer.
    /// </summary>
    void Update();
}
