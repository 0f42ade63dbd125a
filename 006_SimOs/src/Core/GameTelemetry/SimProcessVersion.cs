/*
 * Reads the file version of the main module of the first running process with the given name,
 * returning null when no process is found, the version is empty, or one of three caught exceptions
 * occurs.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace SimOs.Core.GameTelemetry;

internal static class SimProcessVersion
{
    public static string? ForProcess(string processName)
    {
        try
        {
            string? version = Process.GetProcessesByName(processName).FirstOrDefault()?.MainModule?.FileVersionInfo.FileVersion;
            // An empty version string becomes null, so callers test for a single "unknown" value.
            return string.IsNullOrEmpty(version) ? null : version;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }
}
