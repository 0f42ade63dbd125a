/*
 * Enumerates display takeover progress, why a display is unavailable, idle behaviours, and which
 * program owns the screen.
 */
namespace SimOs.Core.Display;

public enum DisplayTakeoverState
{
    None,
    InProgress,
    Taken,
    Failed,
}

public enum DisplayUnavailableReason
{
    None,
    NotConnected,
    InUse,
    HandlerFailure,
}

public enum IdleBehavior
{
    ShowLogo,
    ClearDisplay,
    ShowWaitingMessage,
    ShowCustomScreen,
}

public enum ScreenOwner
{
    SimOs,
    SimHubByLedSource,
    SimHubOnAuto,
    SimHubOnSimOs,
    OtherProgram,
}
