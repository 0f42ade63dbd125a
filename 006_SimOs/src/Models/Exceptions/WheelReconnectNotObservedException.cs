using SimOs.Core.TaskDialog;
using SimOs.Resources.Strings;

namespace SimOs.Models.Exceptions;

/// <summary>
/// Raised when the wheel base does not complete its normal firmware
/// reconnect. Shown as a warning step instead of a generic failure.
/// </summary>
public class WheelReconnectNotObservedException : FirmwareUpdateException, ITaskStepWarning
{
    /// <summary>
    /// A firmware update failure that also carries a warning title, so the task dialog shows it as
    /// a warning step.
    /// </summary>
    public WheelReconnectNotObservedException()
    {
    }

    public WheelReconnectNotObservedException(string message) : base(message)
    {
    }

    public WheelReconnectNotObservedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// Always the same localized title, whatever the message.
    /// </summary>
    public string? WarningTitle => DeviceFirmwareStrings.FlashWarning_ReconnectWheel;
}
