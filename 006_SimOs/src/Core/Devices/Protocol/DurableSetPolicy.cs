namespace SimOs.Core.Devices.Protocol;

/// <summary>How one attempt of a durable setting write was decided.</summary>
public readonly record struct IxtadorCcAttemptClassification(IxtadorCcSetStatus Kind)
{
    /// <summary>An attempt already decided by the wheel's own reply.</summary>
    public static IxtadorCcAttemptClassification Decided(IxtadorCcSetStatus kind) => new(kind);

    /// <summary>
    /// A read-back confirmation becomes <see cref="IxtadorCcSetAttempt.Confirmed"/>; otherwise the
    /// attempt the wheel's reply gave (or Pending) stands.
    /// </summary>
    public IxtadorCcSetAttempt ToSetAttempt(IxtadorCcSetAttempt replied) =>
        Kind == IxtadorCcSetStatus.Confirmed && replied.Status != IxtadorCcSetStatus.Confirmed
            ? IxtadorCcSetAttempt.Confirmed
            : replied;
}

/// <summary>Decides a durable setting write from the value read back after it.</summary>
public static class DurableSetPolicy
{
    /// <summary>
    /// Confirmed when the read-back is a reply and holds the requested value; Pending (the retry
    /// policy resends or waits) when the read failed, was no reply, or shows another value.
    /// </summary>
    public static IxtadorCcAttemptClassification ClassifyObservedRequestedValue(
        bool readSucceeded,
        byte[]? report,
        Func<byte[], bool> isConfirmation,
        Func<bool> confirmsRequestedValue)
    {
        if (!readSucceeded || report is null || !isConfirmation(report))
            return new IxtadorCcAttemptClassification(IxtadorCcSetStatus.Pending);

        return new IxtadorCcAttemptClassification(
            confirmsRequestedValue() ? IxtadorCcSetStatus.Confirmed : IxtadorCcSetStatus.Pending);
    }
}
