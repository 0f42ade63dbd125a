using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Minimal parser for Valve's text-based config formats (libraryfolders.vdf,
/// appmanifest_*.acf) - regex-based rather than a full VDF grammar since
/// these formats always serialize each relevant key as one flat
/// <c>"key" "value"</c> line.
/// </summary>
internal static partial class ValveDataFormatParser
{
    /// <summary>
    /// Extracts every Steam library folder path from
    /// <c>config\libraryfolders.vdf</c>, including Steam's own default
    /// install location.
    ///
    /// libraryfolders.vdf doubles backslashes, so doubled backslashes are
    /// normalized to single here.
    /// </summary>
    public static IReadOnlyList<string> ParseLibraryPaths(string vdfContent)
    {
        // Every "path" line is returned in file order with no check that the folder exists.
        // Callers get null from FindGameInLibrary for dead entries.
        if (string.IsNullOrWhiteSpace(vdfContent))
        {
            return Array.Empty<string>();
        }

        var paths = new List<string>();
        foreach (Match match in PathPattern().Matches(vdfContent))
        {
            // A doubled backslash collapses to one. For example, "D:\\SteamLibrary" becomes
            // "D:\SteamLibrary".
            var path = match.Groups[1].Value.Replace(@"\\", @"\");
            paths.Add(path);
        }

        return paths;
    }

    /// <summary>
    /// Extracts an appmanifest's <c>installdir</c> - the game's actual folder
    /// name under <c>steamapps\common</c>, which can differ from the game's
    /// display name.
    /// </summary>
    public static string? ParseInstallDir(string acfContent)
    {
        if (string.IsNullOrWhiteSpace(acfContent))
        {
            return null;
        }

        var match = InstallDirPattern().Match(acfContent);
        if (!match.Success)
        {
            return null;
        }

        // Only the first installdir match is used, and the value isn't unescaped the way library
        // paths are.
        return match.Groups[1].Value;
    }

    /// <summary>
    /// The value can't contain a quote, so an escaped quote inside a value would cut the match
    /// short.
    /// </summary>
    [GeneratedRegex("\"path\"\\s+\"([^\"]+)\"")]
    private static partial Regex PathPattern();

    [GeneratedRegex("\"installdir\"\\s+\"([^\"]+)\"")]
    private static partial Regex InstallDirPattern();
}
