namespace SimOs.Core.Devices;

/// <summary>
/// Serial numbers as the devices report them: compared without case and ignoring surrounding
/// blanks; an empty serial matches nothing.
/// </summary>
public static class DeviceSerialNumber
{
    public static bool Match(string? first, string? second) =>
        !string.IsNullOrWhiteSpace(first)
        && !string.IsNullOrWhiteSpace(second)
        && string.Equals(first.Trim(), second.Trim(), StringComparison.OrdinalIgnoreCase);
}
