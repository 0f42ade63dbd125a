using System;
using System.IO;
using System.Security.Cryptography;

namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Checks the status of shared memory plugins in game folders.
/// Distinguishes between our plugin and SimHub's to prevent conflicts.
/// </summary>
internal static class PluginStatusChecker
{
    /// <summary>
    /// Ownership is decided only by the DLL's CompanyName, compared ignoring case. A DLL built with
    /// a different company string reads as Unknown.
    /// </summary>
    private const string OurCompanyName = "Talneria Sim Industries";

    /// <summary>
    /// Checks the installation status of a plugin in the specified game folder.
    /// </summary>
    /// <param name="pluginFolderPath">Folder the game loads plugins from.</param>
    /// <param name="pluginFilename">File name of the plugin DLL.</param>
    /// <returns>Current plugin installation status.</returns>
    public static PluginStatus CheckPluginStatus(string pluginFolderPath, string pluginFilename)
    {
        // A missing folder and a missing file both read as NotInstalled. Unknown is kept for a
        // file that exists but can't be attributed.
        if (!Directory.Exists(pluginFolderPath))
        {
            return PluginStatus.NotInstalled;
        }

        var pluginPath = Path.Combine(pluginFolderPath, pluginFilename);
        if (!File.Exists(pluginPath))
        {
            return PluginStatus.NotInstalled;
        }

        // Check version info to determine which plugin it is
        try
        {
            // Our plugin is checked before SimHub's. A DLL matching both is therefore reported as
            // Ours.
            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(pluginPath);

            if (IsOurPlugin(versionInfo))
            {
                return PluginStatus.Ours;
            }

            if (IsSimHubPlugin(versionInfo))
            {
                return PluginStatus.SimHub;
            }
        }
        catch (Exception)
        {
            // If we can't read version info, we can't determine ownership
        }

        return PluginStatus.Unknown;
    }

    /// <summary>
    /// Gets the version string of the installed plugin.
    /// </summary>
    /// <param name="pluginFolderPath">Folder the game loads plugins from.</param>
    /// <param name="pluginFilename">File name of the plugin DLL.</param>
    /// <returns>Version string or null if not installed/readable.</returns>
    public static string? GetInstalledVersion(string pluginFolderPath, string pluginFilename)
    {
        var pluginPath = Path.Combine(pluginFolderPath, pluginFilename);
        if (!File.Exists(pluginPath))
        {
            return null;
        }

        try
        {
            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(pluginPath);
            // FileVersion can itself be null when the DLL has no version resource, so null doesn't
            // always mean "not installed".
            return versionInfo.FileVersion;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Gets the version string of the bundled plugin.
    /// </summary>
    /// <param name="pluginFilename">File name of the plugin DLL.</param>
    /// <returns>Version string or null if bundled plugin not found.</returns>
    public static string? GetBundledVersion(string pluginFilename)
    {
        // This path matches PluginInstallService's default BundledPluginsDirectory. Overriding
        // that property in tests doesn't affect this path.
        var bundledPluginsDirectory = Path.Combine(AppContext.BaseDirectory, "Resources", "Plugins");
        return GetInstalledVersion(bundledPluginsDirectory, pluginFilename);
    }

    /// <summary>
    /// Gets a SHA-256 content hash of the installed plugin file.
    ///
    /// Plugin changes don't always bump the DLL's FileVersion, so
    /// <see cref="GetInstalledVersion"/>'s version comparison is a good first
    /// signal but not a complete one - the installed DLL needs to be compared
    /// by actual content against what this executable ships.
    /// </summary>
    /// <returns>Uppercase hex SHA-256, or null if the file isn't readable.</returns>
    public static string? GetInstalledHash(string pluginFolderPath, string pluginFilename)
    {
        var pluginPath = Path.Combine(pluginFolderPath, pluginFilename);
        if (!File.Exists(pluginPath))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(pluginPath);
            // The hash is uppercase hex with no separators, so any string comparison against it
            // must match that form or ignore case.
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Gets a SHA-256 content hash of the bundled plugin.
    ///
    /// Read directly from disk every call rather than memoized process-locally,
    /// so a bundle replaced while the process runs never yields a stale hash.
    /// </summary>
    public static string? GetBundledHash(string pluginFilename)
    {
        var bundledPluginsDirectory = Path.Combine(AppContext.BaseDirectory, "Resources", "Plugins");
        return GetInstalledHash(bundledPluginsDirectory, pluginFilename);
    }

    private static bool IsOurPlugin(System.Diagnostics.FileVersionInfo versionInfo)
    {
        return string.Equals(
            versionInfo.CompanyName,
            OurCompanyName,
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSimHubPlugin(System.Diagnostics.FileVersionInfo versionInfo)
    {
        // SimHub plugins typically have "SimHub" in the product name or company name
        if (versionInfo.CompanyName?.Contains("SimHub", StringComparison.OrdinalIgnoreCase) == true)
        {
            return true;
        }

        if (versionInfo.ProductName?.Contains("SimHub", StringComparison.OrdinalIgnoreCase) == true)
        {
            return true;
        }

        return false;
    }
}
