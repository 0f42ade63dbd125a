namespace SimOs.Models.Data;

/// <summary>
/// Button behavior mode for firmware-side button processing
/// </summary>
public enum ButtonMode : byte
{
    /// <summary>
    /// Normal press - standard press behavior
    /// </summary>
    Normal = 0,
    
    /// <summary>
    /// Secondary press - press switches to N+Offset button number
    /// </summary>
    Secondary = 1,
    
    /// <summary>
    /// Toggle - each press toggles button on/off
    /// </summary>
    Toggle = 2,
    
    /// <summary>
    /// Layered hold - different press types produce different button numbers (N/N+Offset/N+2*Offset)
    /// </summary>
    LayeredHold = 3
}
