using System.Management;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// The processor, motherboard and BIOS as Windows Management Instrumentation reports them;
/// "Unknown" when WMI cannot be asked.
/// </summary>
internal static class HardwareInfo
{
    private const string Unknown = "Unknown";

    public static string GetProcessorInfo() => Query("SELECT Name FROM Win32_Processor", o => o["Name"]?.ToString());

    public static string GetMotherboardInfo() =>
        Query("SELECT Manufacturer, Product FROM Win32_BaseBoard", o => $"{o["Manufacturer"]} {o["Product"]}".Trim());

    public static string GetBiosVersion() =>
        Query("SELECT Manufacturer, SMBIOSBIOSVersion FROM Win32_BIOS", o => $"{o["Manufacturer"]} {o["SMBIOSBIOSVersion"]}".Trim());

    private static string Query(string wql, Func<ManagementBaseObject, string?> describe)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(wql);
            using var results = searcher.Get();
            var values = results.Cast<ManagementBaseObject>()
                .Select(describe)
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .ToList();
            return values.Count == 0 ? Unknown : string.Join("; ", values);
        }
        catch (Exception ex) when (ex is ManagementException or PlatformNotSupportedException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException or TypeInitializationException)
        {
            return Unknown;
        }
    }
}
