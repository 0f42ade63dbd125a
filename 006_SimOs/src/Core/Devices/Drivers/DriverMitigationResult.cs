/*
 * Carries one mitigation outcome, built through two factories that keep its flags consistent.
 */
namespace SimOs.Core.Devices.Drivers;

/// <summary>
/// The outcome of a driver mitigation attempt.
/// </summary>
public record DriverMitigationResult(bool Success, bool RebootRequired, string? ErrorMessage, int ErrorCode = 0)
{
    public static DriverMitigationResult Succeeded(bool rebootRequired = false)
    {
        return new DriverMitigationResult(true, rebootRequired, null, 0);
    }

    public static DriverMitigationResult Failed(string errorMessage, int errorCode = 0)
    {
        // A failure never requests a reboot, and the error code stays 0 when the caller gives
        // none.
        return new DriverMitigationResult(false, false, errorMessage, errorCode);
    }
}
