namespace SimOs.Views.Windows;

/// <summary>How a close of the main window ends.</summary>
public enum WindowCloseAction
{
    Exit,
    HideToTray,
    AskEachTime,
    SessionEndShutdown,
}

/// <summary>Turns the close circumstances and the close-to-tray settings into a <see cref="WindowCloseAction"/>.</summary>
public static class WindowCloseDecision
{
    public static WindowCloseAction Decide(bool isSessionEnding, bool shutdownInitiated, bool closeToTrayPrompted, bool closeToTray)
    {
        if (isSessionEnding)
            return WindowCloseAction.SessionEndShutdown;

        // A tray Exit or a shutdown already under way is a real exit, not a tray question.
        if (shutdownInitiated)
            return WindowCloseAction.Exit;

        if (!closeToTrayPrompted)
            return WindowCloseAction.AskEachTime;

        return closeToTray ? WindowCloseAction.HideToTray : WindowCloseAction.Exit;
    }
}
