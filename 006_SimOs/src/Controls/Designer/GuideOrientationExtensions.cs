using System.Windows.Controls;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Controls.Designer;

/// <summary>
/// Extension methods for converting GuideOrientation to WPF Orientation.
/// </summary>
public static class GuideOrientationExtensions
{
    /// <summary>
    /// Converts a GuideOrientation to a WPF Orientation.
    /// </summary>
    /// <param name="orientation">The guide orientation to convert.</param>
    /// <returns>The equivalent WPF Orientation.</returns>
    public static Orientation ToOrientation(this GuideOrientation orientation)
    {
        // Values outside the two named ones fall back to Horizontal, so a round trip does not
        // always return the value passed in.
        return orientation switch
        {
            GuideOrientation.Horizontal => Orientation.Horizontal,
            GuideOrientation.Vertical => Orientation.Vertical,
            _ => Orientation.Horizontal
        };
    }

    /// <summary>
    /// Converts a WPF Orientation to a GuideOrientation.
    /// </summary>
    /// <param name="orientation">The WPF orientation to convert.</param>
    /// <returns>The equivalent GuideOrientation.</returns>
    public static GuideOrientation ToGuideOrientation(this Orientation orientation)
    {
        // Values outside the two named ones fall back to Horizontal, the same default as the
        // reverse conversion.
        return orientation switch
        {
            Orientation.Horizontal => GuideOrientation.Horizontal,
            Orientation.Vertical => GuideOrientation.Vertical,
            _ => GuideOrientation.Horizontal
        };
    }
}
