namespace SimOs.ViewModels;

/// <summary>
/// The lanes of the input test timeline, top to bottom.
/// </summary>
public enum InputTestLane
{
    Buttons,
    Encoders,
    Hats
}
