namespace SimOs.Core.Devices;

/// <summary>Why an extended button-mode assignment is not allowed, if it is not.</summary>
public enum ExtendedButtonBudgetProblem
{
    /// <summary>
    /// None means the assignment is allowed; each other value names why it is not.
    /// </summary>
    None,
    ModeOnNonFrontButton,
    ModeOnLinkedButton,
    OverBudget
}
