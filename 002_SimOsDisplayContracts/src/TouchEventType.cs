namespace SimOs.Display.Contracts;

/// <summary>
/// Kind of touch event sent from the display to the host.
/// </summary>
public enum TouchEventType : byte
{
    /// <summary>
    /// The byte value travels over the touch pipe; keep the numbers stable.
    /// </summary>
    Down = 0,
    Up = 1,
    Move = 2,
    Hover = 3,
    Cancel = 4,
}
