using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Reads Steam's library-folder structure to find game installs outside
/// Steam's own default folder (<c>C:\Program Files (x86)\Steam</c>).
///
/// Steam libraries can live on entirely different drives. Neither the plain
/// Uninstall registry key nor a hardcoded <c>Program Files (x86)</c> guess can
/// find those - walking Steam's own library list can.
/// </summary>
internal static class SteamLibraryScanner
{
    private const string SteamRegistryKey = @"SOFTWARE\Valve\Steam";
    private const string SteamPathValue = "SteamPath";
    private const string LibraryFoldersFile = @"config\libraryfolders.vdf";

    /// <summary>
    /// Returns every library folder path Steam knows about, including the
    /// default Steam install folder itself. Empty if Steam isn't installed or
    /// its install location couldn't be determined.
    /// </summary>
    public static IReadOnlyList<string> GetLibraryPaths()
    {
        // A missing registry value falls back to the default folder. Only when neither exists does
        // scanning return nothing.
        var steamPath = GetSteamInstallPath();
        if (steamPath == null)
        {
            return Array.Empty<string>();
        }

        var vdfPath = Path.Combine(steamPath, LibraryFoldersFile);
        if (!File.Exists(vdfPath))
        {
            return Array.Empty<string>();
        }

        // Only IOException is caught. A permission failure on the vdf propagates to the caller.
        try
        {
            var content = File.ReadAllText(vdfPath);
            return ValveDataFormatParser.ParseLibraryPaths(content);
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Looks for a game's install folder within a single library folder, using
    /// Steam's own appmanifest metadata when present instead of assuming the
    /// folder name inside <c>steamapps\common</c> matches anything Steam would
    /// normally produce.
    /// </summary>
    /// <returns>The full install folder path, or null if not found here.</returns>
    public static string? FindGameInLibrary(string libraryPath, int appId)
    {
        // The manifest decides presence. A leftover folder under common with no appmanifest is not
        // found.
        var manifestPath = Path.Combine(libraryPath, "steamapps", $"appmanifest_{appId}.acf");
        if (!File.Exists(manifestPath))
        {
            return null;
        }

        try
        {
            var manifestContent = File.ReadAllText(manifestPath);
            var installDir = ValveDataFormatParser.ParseInstallDir(manifestContent);
            if (installDir == null)
            {
                return null;
            }

            var fullPath = Path.Combine(libraryPath, "steamapps", "common", installDir);
            // A manifest that points at a folder that's gone yields null rather than a dead path.
            return Directory.Exists(fullPath) ? fullPath : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Searches every known Steam library folder for a game. See
    /// <see cref="FindGameInLibrary"/>.
    /// </summary>
    public static string? FindGameAcrossLibraries(int appId)
    {
        // Libraries are searched in vdf order and the first hit wins. An app with manifests in two
        // libraries resolves to the earlier one.
        foreach (var library in GetLibraryPaths())
        {
            var found = FindGameInLibrary(library, appId);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Only HKCU is read. Any registry failure is swallowed and the default location is used.
    /// </summary>
    private static string? GetSteamInstallPath()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(SteamRegistryKey);
            if (key?.GetValue(SteamPathValue) is string steamPath)
            {
                // Steam writes forward slashes here, unlike its own files.
                return steamPath.Replace('/', '\\');
            }
        }
        catch (Exception)
        {
            // Fall through to the hardcoded default below.
        }

        // Default Steam install folder on 64-bit Windows.
        var defaultPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Steam");

        return Directory.Exists(defaultPath) ? defaultPath : null;
    }
}
