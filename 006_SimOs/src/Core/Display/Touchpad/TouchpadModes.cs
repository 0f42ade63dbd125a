/*
 * Enumerates pointer actions, where a touch is sent, and the touchpad mode.
 */
namespace SimOs.Core.Display.Touchpad;

public enum PointerActionKind
{
    MoveBy,
    MoveTo,
    LeftClick,
    RightClick,
    Scroll,
}

public enum TouchDestination
{
    None,
    Dashboard,
    Touchpad,
}

public enum TouchpadMode
{
    Off,
    Relative,
    Absolute,
}
