namespace SimOs.Core.WheelCheck;

/// <summary>How a single check's run ended.</summary>
public enum WheelCheckVerdict
{
    /// <summary>
    /// Pending means the step has not finished yet.
    /// </summary>
    Pending,
    Pass,
    Fail,
    Skipped
}
