#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace SimOs.Shared
{
    /// <summary>
    /// Enumerates and looks up installed programs by scanning the Windows
    /// registry Uninstall keys. Source of truth for "is X installed?" checks.
    /// Reads both 32-bit and 64-bit registry views and both HKLM and HKCU hives.
    /// </summary>
    public sealed record InstalledProgram(
        string DisplayName,
        string? DisplayVersion,
        string? Publisher,
        string? UninstallString,
        string? QuietUninstallString,
        string? InstallLocation,
        string Hive,
        string View,
        string SubkeyPath);

    /// <summary>
    /// Lookups here rescan the registry on every call; nothing is cached, so results reflect
    /// installs or removals made since the previous call.
    /// </summary>
    public static class ProgramHelper
    {
        /// <summary>True if any installed program's display name contains the substring (case-insensitive).</summary>
        public static bool IsInstalledByName(string nameSubstring)
        {
            // The substring is matched against the trimmed display name; an empty substring
            // matches any entry, so this returns true whenever at least one program is listed.
            return Enumerate().Any(p =>
                p.DisplayName.Contains(nameSubstring, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True if any entry in any Uninstall hive matches the predicate.
        /// </summary>
        public static bool IsInstalled(Func<InstalledProgram, bool> predicate)
        {
            return Enumerate().Any(predicate);
        }

        /// <summary>
        /// Enumerates all installed-program registry entries. HKLM is the
        /// machine-wide hive and is cheap to read; HKCU is per-user and may
        /// throw or return null in service / standard-user contexts; per-call
        /// exceptions are wrapped in try/catch and the iteration continues.
        /// </summary>
        public static IEnumerable<InstalledProgram> Enumerate()
        {
            // Both the 32-bit and the 64-bit registry views are enumerated for
            // each hive (HKLM and HKCU). Both are deliberate.
            var hives = new (RegistryHive Hive, string Name)[]
            {
                (RegistryHive.LocalMachine, "HKLM"),
                (RegistryHive.CurrentUser, "HKCU")
            };
            // The same program can appear in more than one hive/view pair, so the sequence may
            // hold duplicates; Hive, View and SubkeyPath tell them apart.
            foreach (var (hive, hiveName) in hives)
            {
                foreach (var view in new (RegistryView View, string Name)[]
                {
                    (RegistryView.Registry64, "x64"),
                    (RegistryView.Registry32, "x86")
                })
                {
                    // Declared outside the try so the using on baseKey can dispose the base key
                    // while the opened subkey stays usable after the block.
                    RegistryKey? uninstallRoot = null;
                    try
                    {
                        using var baseKey = RegistryKey.OpenBaseKey(hive, view.View);
                        // OpenSubKey returns null when the Uninstall key is absent, which leads to
                        // the same skip as an exception.
                        uninstallRoot = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    }
                    catch
                    {
                        // Some hive/view combinations may be unavailable
                        // (e.g. no HKCU in a service context).
                    }
                    if (uninstallRoot is null)
                    {
                        continue;
                    }
                    // The sequence is lazy: keys are opened only as the caller iterates, and an
                    // early stop such as Any returning true leaves the current keys undisposed.
                    foreach (var subName in uninstallRoot.GetSubKeyNames())
                    {
                        RegistryKey? sub = null;
                        try
                        {
                            // A subkey that cannot be opened, for example because access is
                            // denied, is skipped so one bad entry does not end the scan.
                            sub = uninstallRoot.OpenSubKey(subName);
                        }
                        catch
                        {
                            continue;
                        }
                        if (sub is null)
                        {
                            continue;
                        }
                        var displayName = sub.GetValue("DisplayName") as string;
                        // Entries without a usable DisplayName are dropped, which is why
                        // DisplayName is non-nullable on the record.
                        if (string.IsNullOrWhiteSpace(displayName))
                        {
                            sub.Dispose();
                            continue;
                        }
                        // Values that are not strings, such as a DWORD stored under these names,
                        // come back as null rather than throwing.
                        yield return new InstalledProgram(
                            DisplayName: displayName.Trim(),
                            DisplayVersion: (sub.GetValue("DisplayVersion") as string)?.Trim(),
                            Publisher: (sub.GetValue("Publisher") as string)?.Trim(),
                            UninstallString: (sub.GetValue("UninstallString") as string)?.Trim(),
                            QuietUninstallString: (sub.GetValue("QuietUninstallString") as string)?.Trim(),
                            InstallLocation: (sub.GetValue("InstallLocation") as string)?.Trim(),
                            Hive: hiveName,
                            View: view.Name,
                            SubkeyPath: uninstallRoot.Name + @"\" + subName);
                        sub.Dispose();
                    }
                    uninstallRoot.Dispose();
                }
            }
        }
    }
}
