namespace SimOs.Core.Troubleshooting;

/// <summary>
/// The outcome of one check against one wheel.
/// </summary>
/// <param name="Title">A human sentence describing the finding.</param>
/// <param name="Detail">Supporting detail. May be null.</param>
/// <param name="Fix">How to fix a <see cref="CheckStatus.Fail"/> finding. Null when there is nothing to fix.</param>
public sealed record SetupFinding(
    SetupCheckId Check,
    CheckStatus Status,
    string Title,
    string? Detail = null,
    SetupFix? Fix = null)
{
    /// <summary>
    /// Whether the finding is a problem.
    /// </summary>
    public bool IsProblem => Status is CheckStatus.Fail;
}
