/*
 * Holds the fixed reason strings for wheel check outcomes: missing LEDs, screen or controls,
 * SimHub owning the LEDs or running, a required firmware update, or a screen not found.
 */
namespace SimOs.Core.WheelCheck;

public static class WheelCheckReasons
{
    public const string NoLeds = "No LEDs";

    public const string NoScreen = "No screen";

    public const string NoInput = "No controls";

    public const string SimHubOwns = "SimHub owns the LEDs";

    public const string SimHubRunning = "SimHub running";

    public const string FirmwareWalled = "Firmware update required";

    public const string ScreenNotFound = "Screen not found";
}
