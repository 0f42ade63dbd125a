/*
 * Maps layout ids to file names in a dashboards folder and recognizes the reserved settings file,
 * which DashboardJsonService leaves out of listings and related-document reads.
 */
using System.IO;

namespace SimOs.Core.Dashboard.Serialization;

internal static class DashboardLayoutFilePath
{
    private const string SettingsFileName = "dashboardSettings.json";

    public static bool TryGet(string directory, string layoutId, out string layoutPath)
    {
        layoutPath = string.Empty;

        if (string.IsNullOrWhiteSpace(layoutId))
        {
            return false;
        }

        // Escaping keeps the id to one file name segment: "My Layout" becomes "My%20Layout.json",
        // and "/" becomes "%2F".
        var fileName = Uri.EscapeDataString(layoutId) + ".json";
        // An id of "dashboardSettings", in any letter case, would produce the settings file name,
        // so it is refused.
        if (string.Equals(fileName, SettingsFileName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        layoutPath = Path.Combine(directory, fileName);
        return true;
    }

    public static bool IsSettingsFile(string filePath)
    {
        return string.Equals(Path.GetFileName(filePath), SettingsFileName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The file name is matched case-insensitively and the path is returned as enumerated, so
    /// "race.json" finds "Race.json". Directories whose names end in .json can also match.
    /// </summary>
    public static string? FindExistingPath(string directory, string layoutPath)
    {
        if (!Directory.Exists(directory))
        {
            return null;
        }

        var fileName = Path.GetFileName(layoutPath);
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory, "*.json"))
        {
            if (string.Equals(Path.GetFileName(entry), fileName, StringComparison.OrdinalIgnoreCase))
            {
                return entry;
            }
        }

        return null;
    }
}
