namespace SimOs.Core.WheelCheck;

/// <summary>Summary of one wheel check.</summary>
public enum WheelCheckRunResult
{
    Pass,
    Fail,
    /// <summary>
    /// Incomplete means the run did not reach a pass or fail for every step.
    /// </summary>
    Incomplete
}
