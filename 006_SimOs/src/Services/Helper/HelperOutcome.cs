namespace SimOs.Services;

/// <summary>
/// A helper reply for callers that only need to know whether it succeeded.
/// </summary>
public readonly record struct HelperOutcome(bool Success)
{
    public static implicit operator HelperOutcome(HelperResult result) => new(result.Success);
}
