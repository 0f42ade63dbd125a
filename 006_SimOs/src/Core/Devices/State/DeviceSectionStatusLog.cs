using SimOs.Core.Logging;

namespace SimOs.Core.Devices.State;

/// <summary>
/// Logs the data state chosen for a Device Details section, together with
/// the notice shown for it.
/// </summary>
public static class DeviceSectionStatusLog
{
    public static void Record(ILoggerAdapter logger, string section, DeviceSectionStatus status)
    {
        // Logging is optional, so a missing logger or status is skipped without an error.
        if (logger is null || status is null)
        {
            return;
        }

        logger.LogInformation(
            "Device section {0} data state is {1}. Notice: {2}",
            section,
            status.State,
            status.RendersNotice ? status.Description : "none");
    }
}
