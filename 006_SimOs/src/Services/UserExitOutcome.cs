namespace SimOs.Services;

/// <summary>
/// How a person's request to leave the app came out.
/// </summary>
public enum UserExitOutcome
{
    /// <summary>The request was called off and the app stays open.</summary>
    Cancelled,
    /// <summary>The window was hidden to the tray and the app keeps running.</summary>
    HiddenToTray,
    /// <summary>The app exited.</summary>
    Exited,
}
