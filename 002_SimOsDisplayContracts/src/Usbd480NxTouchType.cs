namespace SimOs.Display.Contracts;

/// <summary>
/// Touch hardware fitted to a USBD480 NX screen.
/// </summary>
public enum Usbd480NxTouchType : byte
{
    /// <summary>
    /// The values are bytes shared across processes; do not renumber them.
    /// </summary>
    None = 0,
    Resistive = 1,
    Capacitive = 2,
}
