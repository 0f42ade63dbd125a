using Microsoft.Win32;

namespace SimOs.Core;

/// <summary>
/// Whether an administrator has turned the app's own updates off by machine policy
/// (HKLM\SOFTWARE\Policies\IXTADOR\simOS, DWORD DisableSelfUpdate = 1).
/// </summary>
public static class SelfUpdatePolicy
{
    internal const string PolicyKeyPath = @"SOFTWARE\Policies\IXTADOR\simOS";
    internal const string DisableSelfUpdateValue = "DisableSelfUpdate";

    private static readonly Lazy<bool> Disabled = new(Read);

    public static bool IsSelfUpdateDisabled => Disabled.Value;

    private static bool Read()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(PolicyKeyPath);
            return key?.GetValue(DisableSelfUpdateValue) is int value && value != 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
