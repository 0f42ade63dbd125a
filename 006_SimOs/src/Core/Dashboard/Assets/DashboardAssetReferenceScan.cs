using SimOs.Content.Sharing;

namespace SimOs.Core.Dashboard.Assets;

// The reference-scan fallback: lowercase-hex matches that are not ids (ordinary names, digests
// for other purposes, layouts not yet migrated) collapse to the same retained reference.
internal static partial class DashboardAssetReferenceScan
{
    /// <summary>
    /// 32 MiB: a larger file stops the scan with null, so cleanup retains every image.
    /// </summary>
    private const long MaxFileBytes = 32L * 1024 * 1024;

    /// <summary>
    /// The lookahead captures every 64-hex run, overlapping ones included, so an id inside a longer
    /// hex string still counts.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?=([0-9a-f]{64}))", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex IdLikeText();

    // null when a candidate could not be read: the caller must retain rather than guess.
    internal static HashSet<string>? Collect(string dashboardsDirectory, IEnumerable<SimOs.Core.Dashboard.Models.DashboardLayout> layouts)
    {
        var referenced = new HashSet<string>(StringComparer.Ordinal);
        foreach (var layout in layouts)
        {
            foreach (var reference in DashboardImageReferences.Collect(layout))
            {
                // Layout keys are trimmed first; only keys that parse as ids are kept.
                if (DashboardAssetKeys.TryGetId(reference.Key.Trim(), out var id))
                {
                    referenced.Add(id);
                }
            }
        }

        try
        {
            foreach (var path in Directory.EnumerateFiles(dashboardsDirectory))
            {
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (file.Length > MaxFileBytes)
                {
                    return null; // too large to scan
                }

                using var reader = new StreamReader(file);
                foreach (System.Text.RegularExpressions.Match match in IdLikeText().Matches(reader.ReadToEnd()))
                {
                    // Lowercased so a match in either case hits the ordinal set of lowercase ids.
                    referenced.Add(match.Groups[1].Value.ToLowerInvariant());
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // One unreadable file makes the whole result null, never a partial set.
            return null;
        }

        return referenced;
    }
}
