namespace SimOs.Helper;

/// <summary>
/// Result record for driver update operations.
/// </summary>
internal record DriverUpdateResult(bool Success, int ErrorCode = 0, string? ErrorMessage = null, bool RebootRequired = false)
{
    /// <summary>
    /// Returns formatted string for CLI output.
    /// </summary>
    public string ToCliString()
    {
        // On success ErrorCode and ErrorMessage are ignored, so only RebootRequired picks the
        // text.
        if (Success)
            return RebootRequired ? "Driver updated (reboot required)" : "Driver updated successfully";

        return $"Error ({ErrorCode}): {ErrorMessage}";
    }

    /// <summary>
    /// Returns legacy string format for backward compatibility.
    /// Format: "OK" or "ERROR:code:message" or "REBOOT"
    /// </summary>
    public string ToLegacyString()
    {
        if (Success)
            return RebootRequired ? "REBOOT" : "OK";

        // A null ErrorMessage yields a trailing colon, e.g. "ERROR:5:". The message may itself
        // hold colons, so split only on the first two.
        return $"ERROR:{ErrorCode}:{ErrorMessage}";
    }
}
