namespace SimOs.ViewModels;

public enum UltraLinkApplyOutcome
{
    None,
    NotWritten,
    SucceededPending,
    Rejected,
    Declined,
    Retrying,
    Restarting,
    AppliedWithoutRestart
}
