namespace SimOs.Controls;

/// <summary>
/// Direction of a visual state transition.
/// </summary>
public enum TransitionDirection
{
    /// <summary>
    /// The transition direction has only two values, forward and backward.
    /// </summary>
    Forward,
    Backward,
}
