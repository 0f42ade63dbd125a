namespace SimOs.Models.Enums;

/// <summary>
/// Transition step stage enumeration
/// </summary>
public enum TransitionStepStage
{
    /// <summary>
    /// Positive:
    /// </summary>
    Positive,

    /// <summary>
    /// Negative:
    /// </summary>
    Negative,

    /// <summary>
    /// Action:
    /// </summary>
    Action
}
