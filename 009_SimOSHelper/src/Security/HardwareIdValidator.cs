namespace SimOs.Helper.Security;

/// <summary>
/// Validates that a hardwareId is on the allowed device list.
/// Only devices we control should ever be targeted by driver-update.
/// </summary>
internal static class HardwareIdValidator
{
    /// <summary>
    /// Allowed USB device.
    /// USB vendor/product IDs are dec 1155 / 57105, which equal 0x0483 / 0xDF11.
    /// </summary>
    internal static readonly IReadOnlyList<string> AllowedHardwareIds =
    [
        $@"USB\VID_{(ushort)1155:X4}&PID_{(ushort)57105:X4}"
    ];

    /// <summary>
    /// Returns (isValid, errorMessage).
    /// errorMessage is empty when isValid is true.
    /// </summary>
    public static (bool IsValid, string ErrorMessage) Validate(string hardwareId)
    {
        if (string.IsNullOrWhiteSpace(hardwareId))
            return (false, "hardwareId is null or empty");

        foreach (var allowed in AllowedHardwareIds)
        {
            // Only an exact, case-insensitive match passes. Longer ids with suffixes such as &REV_
            // are rejected.
            if (hardwareId.Equals(allowed, StringComparison.OrdinalIgnoreCase))
                return (true, string.Empty);
        }

        // The rejected id goes into the message unchanged. It reaches the audit log through Write,
        // which sanitizes it.
        return (false, $"hardwareId is not in the allowed device list: {hardwareId}");
    }
}
