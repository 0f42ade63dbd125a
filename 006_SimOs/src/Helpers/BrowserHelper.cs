using Microsoft.Win32;
using SimOs.Core.Logging;

namespace SimOs.Helpers;

/// <summary>
/// Finds the executable of the user's default web browser from the https association.
/// </summary>
public sealed class BrowserHelper
{
    private const string UserChoiceKey = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice";

    /// <summary>The browser's executable path, or null when no default browser is registered.</summary>
    public static string? GetDefaultBrowserPath(ILoggerAdapter? logger)
    {
        try
        {
            using var choice = Registry.CurrentUser.OpenSubKey(UserChoiceKey);
            var progId = choice?.GetValue("ProgId") as string;
            if (string.IsNullOrWhiteSpace(progId)) return null;

            using var command = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command");
            var line = command?.GetValue(null) as string;
            if (string.IsNullOrWhiteSpace(line)) return null;

            // The command is "path" args or path args; only the executable is kept.
            line = line.Trim();
            if (line.StartsWith('"'))
            {
                var end = line.IndexOf('"', 1);
                return end > 1 ? line[1..end] : null;
            }
            var exe = line.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exe > 0 ? line[..(exe + 4)] : line.Split(' ')[0];
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            logger?.LogWarning("The default browser could not be read: {0}", ex.Message);
            return null;
        }
    }
}
