namespace SimOs.Content.Sharing;

/// <summary>
/// Names Windows keeps for devices in every folder, so an id that becomes a file name must not be
/// one of them (compared case-insensitively).
/// </summary>
public static class WindowsDeviceNames
{
    public static IReadOnlySet<string> Reserved { get; } = new HashSet<string>(
        ["CON", "PRN", "AUX", "NUL",
         .. Enumerable.Range(1, 9).Select(n => "COM" + n),
         .. Enumerable.Range(1, 9).Select(n => "LPT" + n)],
        StringComparer.OrdinalIgnoreCase);
}
