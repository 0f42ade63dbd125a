using System.Windows;
using SimOs.Core.Visualizer.Models;

namespace SimOs.Controls;

/// <summary>
/// This carries the <see cref="DeviceRegion"/> that was clicked.
/// </summary>
public class RegionClickedEventArgs : RoutedEventArgs
{
    /// <summary>
    /// Region is fixed at construction, so every handler along the route sees the same value.
    /// </summary>
    public RegionClickedEventArgs(RoutedEvent routedEvent, object source, DeviceRegion region)
        : base(routedEvent, source)
    {
        Region = region;
    }

    /// <summary>This is the region that was clicked.</summary>
    public DeviceRegion Region { get; }
}
