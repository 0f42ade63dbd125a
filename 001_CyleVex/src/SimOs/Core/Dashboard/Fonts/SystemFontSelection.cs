using System.Collections.Generic;

namespace SimOs.Core.Dashboard.Fonts;

/// <summary>Pure selection logic for installed system fonts: decides which families
/// ship at all, under the byte budget, deduplicated by file.</summary>
internal static class SystemFontSelection
{
    /// <summary>Walks the families in document order and keeps each one whose face
    /// files are not already selected — unless the file bytes would push the total
    /// past <paramref name="budget"/>. One warning per dropped family, naming it and
    /// the budget. At most <paramref name="maxFamilies"/> named families are considered.</summary>
    public static IReadOnlyList<SelectedFamily> Select(
        IReadOnlyList<string> families, ISystemFontFiles files, long budget,
        int maxFamilies, System.Action<string>? warn = null)
    {
        ArgumentNullException.ThrowIfNull(families);
        ArgumentNullException.ThrowIfNull(files);
        var selected = new List<SelectedFamily>();
        var counted = new HashSet<(string, string)>();
        long used = 0;
        for (var i = 0; i < families.Count; i++)
        {
            // Checked before resolving, so families beyond the limit are never resolved; the
            // warning is given once for the first of them.
            if (i == maxFamilies)
            {
                if (warn == null) break;
                warn($"More than {maxFamilies} font families are named; " +
                     $"'{families[i]}' and later families get no installed system font.");
                break;
            }
            var faces = files.Resolve(families[i]);
            // Only files not already counted by an earlier family add to the total, so shared
            // faces are paid for once.
            var newKeys = faces.Select(FileKey).Distinct().Where(key => !counted.Contains(key)).ToArray();
            // A file listed twice within one family counts once, using the length of its first
            // listing.
            var delta = newKeys.Sum(key => (long)faces.First(face => FileKey(face) == key).Length);
            // A rejected family contributes nothing, and later smaller families may still fit.
            if (used + delta > budget)
            {
                if (warn != null)
                    warn($"The font family '{families[i]}' gets no installed system font; " +
                         $"the layout's fonts exceed {budget} bytes.");
                continue;
            }
            used += delta;
            counted.UnionWith(newKeys);
            selected.Add(new SelectedFamily(families[i], faces));
        }
        return selected;
    }

    /// <summary>File identity by path and content hash: same path but different bytes
    /// is a different file.</summary>
    public static (string Path, string Hash) FileKey(ResolvedSystemFace face)
    {
        ArgumentNullException.ThrowIfNull(face);
        // Upper-casing makes the path comparison case-insensitive.
        return (face.Path.ToUpperInvariant(), Convert.ToHexString(face.Hash));
    }
}

/// <summary>A font family that survived the budget: its name and its installed faces.</summary>
internal sealed record SelectedFamily(string Family, ResolvedSystemFace[] Faces);
