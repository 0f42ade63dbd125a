namespace SimOs.Core.Display.Touchpad;

/// <summary>One host-neutral pointer action produced by a touchpad input workflow.</summary>
/// <param name="Kind">Whether <paramref name="X"/> and <paramref name="Y"/> are normalized,
/// relative or wheel units.</param>
/// <param name="X">The horizontal action component.</param>
/// <param name="Y">The vertical action component.</param>
public readonly record struct PointerAction(PointerActionKind Kind, double X, double Y)
{
    /// <summary>
    /// Click actions carry no position; both components are zero.
    /// </summary>
    public static PointerAction LeftClick { get; } = new(PointerActionKind.LeftClick, 0, 0);

    public static PointerAction RightClick { get; } = new(PointerActionKind.RightClick, 0, 0);

    /// <summary>
    /// Relative moves carry whole pixels, while absolute moves carry fractions from 0 to 1.
    /// </summary>
    public static PointerAction MoveBy(int dx, int dy) =>
        new(PointerActionKind.MoveBy, dx, dy);

    public static PointerAction MoveTo(double x, double y) =>
        new(PointerActionKind.MoveTo, x, y);

    /// <summary>A wheel operation: the first value is horizontal, the second vertical.</summary>
    public static PointerAction Scroll(int horizontal, int vertical) =>
        new(PointerActionKind.Scroll, horizontal, vertical);
}
