namespace SimOs.Core.Visualizer.Models;

public enum RegionShape
{
    Circle,
    Rectangle,
    /// <summary>
    /// Ellipse is used when the horizontal and vertical radii differ.
    /// </summary>
    Ellipse,  // For regions with different horizontal/vertical radii (e.g., rotary controls)
    Polygon   // For complex shapes like trapezoids (e.g., shift paddles)
}
