namespace SimOs.Models.Enums;

/// <summary>
/// Step status enumeration
/// </summary>
public enum StepStatus
{
    /// <summary>
    /// Not started:
    /// </summary>
    NotStarted,

    /// <summary>
    /// In process:
    /// </summary>
    InProcess,

    /// <summary>
    /// Complete:
    /// </summary>
    Complete,

    /// <summary>
    /// Failure:
    /// </summary>
    Failure,

    /// <summary>
    /// Retry:
    /// </summary>
    Retry,

    /// <summary>
    /// The previous step transition should happen:
    /// </summary>
    PreviousStep,

    /// <summary>
    /// The flow should be exited after this step executes:
    /// </summary>
    EndFlow
}
