using System.IO;

using SimOs.Models.Enums;

namespace SimOs.Core.Expo;

/// <summary>
/// The Expo build's fixed behaviours, fixed at compile time rather than chosen at run time.
/// </summary>
public static class ExpoBuild
{
    /// <summary>
    /// Gets a value indicating whether this is the separate Expo executable.
    /// </summary>
    public static bool IsExpoBuild => false;

    /// <summary>
    /// Gets the folder an Expo launch starts from when the command line names none.
    /// </summary>
    /// <remarks>
    /// Null on a normal launch, where <c>EmptyExpoWheelDirectory</c> holds the seam shut.
    /// Under Documents, never beside the executable: the single-file executable unpacks itself
    /// into a folder that is deleted when the process ends, so anything kept beside it is gone
    /// at the next start.
    /// </remarks>
    public static string? StartupFolder => IsExpoBuild ? DefaultFolder : null;

    /// <summary>
    /// Gets the Expo folder under Documents, used when the command line names none.
    /// </summary>
    public static string DefaultFolder { get; } = Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "Expo");

    /// <summary>
    /// Determines whether the main window starts hidden.
    /// </summary>
    /// <param name="expoBuild">True when the Expo executable is running.</param>
    /// <param name="startMinimized">True when the command line named <c>--minimized</c>.</param>
    public static bool MainWindowStartsHidden(bool expoBuild, bool startMinimized)
    {
        // The Expo executable always starts hidden; otherwise only --minimized hides the window.
        return expoBuild || startMinimized;
    }

    /// <summary>
    /// Determines whether the Control Window opens full screen.
    /// </summary>
    public static bool ControlWindowFillsTheScreen(bool expoBuild) => expoBuild;

    /// <summary>
    /// Determines whether the application update check runs at all.
    /// </summary>
    public static bool AppUpdateCheckRuns(bool expoBuild) => !expoBuild;

    /// <summary>
    /// Determines whether a firmware update check may reach the network and offer an update.
    /// </summary>
    /// <param name="expoBuild">True when the Expo executable is running.</param>
    /// <param name="trigger">What asked.</param>
    /// <remarks>
    /// A connected wheel checks at startup and every hour until an update is offered, and offering
    /// means writing the wheel. The Expo executable writes no firmware, so it asks only when its
    /// own Firmware dialog is opened by hand.
    /// </remarks>
    public static bool FirmwareUpdateCheckRuns(bool expoBuild, UpdateCheckTrigger trigger)
    {
        // Outside the Expo executable every trigger may check; inside it, only a check the user
        // asked for, so timed and startup checks never offer a write.
        return !expoBuild || trigger == UpdateCheckTrigger.UserRequested;
    }
}
