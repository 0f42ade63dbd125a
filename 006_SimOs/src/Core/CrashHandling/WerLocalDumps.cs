/*
 * Finds where Windows Error Reporting writes local dumps for this process, from the LocalDumps key
 * under HKLM. A subkey named after the executable takes precedence over the key's own DumpFolder
 * value. A missing or blank value falls back to the default folder, with environment variables
 * expanded. A null result means the key is absent or could not be read.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace SimOs.Core.CrashHandling;

/// <summary>
/// Folder and file pattern under which Windows Error Reporting writes local dumps.
/// </summary>
public sealed record WerDumpSource(string Directory, string DumpSearchPattern);

/// <summary>
/// Reads the Windows Error Reporting local-dump configuration.
/// </summary>
public static class WerLocalDumps
{
    public const string RegistryKeyPath = "SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting\\LocalDumps";
    public const string DumpFolderValueName = "DumpFolder";
    public const string DefaultDumpFolder = "%LOCALAPPDATA%\\CrashDumps";

    public static string? ResolveDumpFolder(bool keyPresent, string? dumpFolderValue)
    {
        if (!keyPresent)
        {
            return null;
        }

        // A value of "  D:\Dumps " is trimmed to "D:\Dumps"; a blank value uses the default
        // folder.
        var folder = string.IsNullOrWhiteSpace(dumpFolderValue) ? DefaultDumpFolder : dumpFolderValue.Trim();
        try
        {
            return Environment.ExpandEnvironmentVariables(folder);
        }
        catch (Exception)
        {
            // If expansion throws, the unexpanded folder is returned instead of failing.
            return folder;
        }
    }

    public static string BuildDumpSearchPattern(string? executableFileName)
    {
        if (!string.IsNullOrEmpty(executableFileName))
        {
            // "App.exe" yields "App.exe.*.dmp", which narrows the search to this executable's
            // dumps.
            return executableFileName + ".*.dmp";
        }
        return "*.dmp";
    }

    public static string? ReadDumpFolder(string? executableFileName)
    {
        try
        {
            using var localDumps = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            if (localDumps == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(executableFileName))
            {
                // When a per-executable subkey exists, its value is used, or the default if it is
                // blank, even if the parent key has a DumpFolder.
                using var perApplication = localDumps.OpenSubKey(executableFileName);
                if (perApplication != null)
                {
                    return ResolveDumpFolder(true, perApplication.GetValue(DumpFolderValueName) as string);
                }
            }

            return ResolveDumpFolder(true, localDumps.GetValue(DumpFolderValueName) as string);
        }
        catch (Exception)
        {
            // Any registry failure, such as denied access, is reported the same way as an absent
            // key.
            return null;
        }
    }

    public static WerDumpSource? ReadSourceForCurrentProcess()
    {
        var processPath = Environment.ProcessPath;
        // Without a process path, no subkey is consulted and the pattern becomes "*.dmp".
        var executableFileName = string.IsNullOrEmpty(processPath) ? null : Path.GetFileName(processPath);
        var dumpFolder = ReadDumpFolder(executableFileName);
        if (dumpFolder != null)
        {
            return new WerDumpSource(dumpFolder, BuildDumpSearchPattern(executableFileName));
        }
        return null;
    }
}
