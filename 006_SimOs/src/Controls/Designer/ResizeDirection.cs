namespace SimOs.Controls.Designer;

/// <summary>
/// Identifies which handle the user is grabbing during a resize gesture.
/// </summary>
public enum ResizeDirection
{
    /// <summary>
    /// The handles run clockwise from the top-left corner, alternating corner and edge handles.
    /// </summary>
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
}
