using System.Windows;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Rendering style for the snap guide line.
/// </summary>
public enum GuideLineStyle
{
    /// <summary>Segment spans between the two aligned items.</summary>
    BetweenItems,

    /// <summary>Line spans the full canvas dimension.</summary>
    FullCanvas,
}
