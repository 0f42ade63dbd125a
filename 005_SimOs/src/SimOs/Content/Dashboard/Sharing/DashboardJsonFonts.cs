using System.Text.Json.Nodes;

namespace SimOs.Content.Dashboard.Sharing;

/// <summary>
/// The curation step: re-points the font family references an imported dashboard carries onto curated faces, and
/// removes SVG font ids that are not among the curated ones.
/// </summary>
/// <remarks>
/// A family reference is replaced by its canonical curated name, or failing that by the nearest curated face, using
/// <see cref="DashboardCuratedFonts"/>. An <c>svgFontId</c> that the curated set does not hold is removed.
/// </remarks>
public static class DashboardJsonFonts
{
    /// <summary>
    /// The property names, compared ignoring case, whose string value names a font family.
    /// </summary>
    private static readonly HashSet<string> FamilyFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "primaryFontFamily",
        "secondaryFontFamily",
        "popupFontFamily",
        "overlayFontFamily",
        "fontFamily"
    };

    private const string SvgFontField = "svgFontId";

    /// <summary>
    /// Substitutes every non-curated font reference in <paramref name="root"/>, in place, and reports the distinct
    /// substitutions made, in the order they were first met. The result is empty when nothing needed changing, so a
    /// caller can tell a curated dashboard from a correction apart by ordinary emptiness.
    /// </summary>
    /// <param name="root">The dashboard document to correct. Nothing outside its font references is changed.</param>
    /// <exception cref="ArgumentNullException"><paramref name="root"/> is <see langword="null"/>.</exception>
    public static IReadOnlyList<DashboardFontSubstitution> Substitute(JsonObject root)
    {
        ArgumentNullException.ThrowIfNull(root);

        var substitutions = new List<DashboardFontSubstitution>();
        // The walk mutates root in place; the list only reports what changed.
        Visit(root, substitutions);
        return substitutions;
    }

    private static void Visit(JsonNode? node, List<DashboardFontSubstitution> substitutions)
    {
        if (node is JsonArray array)
        {
            foreach (var child in array)
            {
                Visit(child, substitutions);
            }

            return;
        }

        if (node is not JsonObject obj)
        {
            return;
        }

        // Collect first: removing an unknown svgFontId while walking the object's own property list is not allowed.
        foreach (var name in obj.Select(static property => property.Key).ToArray())
        {
            var value = obj[name];

            // A whitespace-only or non-string value is never substituted; a non-string value is
            // walked instead, so nested objects under a family field are still searched.
            if (value is JsonValue scalar && scalar.TryGetValue<string>(out var reference) && !string.IsNullOrWhiteSpace(reference))
            {
                if (FamilyFields.Contains(name))
                {
                    var curated = DashboardCuratedFonts.Canonical(reference) ?? DashboardCuratedFonts.Nearest(reference);

                    // Ordinal comparison, so a reference differing from its curated name only in
                    // case is still rewritten and reported.
                    if (!string.Equals(curated, reference, StringComparison.Ordinal))
                    {
                        obj[name] = curated;
                        Add(substitutions, new DashboardFontSubstitution(reference, curated));
                    }
                }
                else if (string.Equals(name, SvgFontField, StringComparison.OrdinalIgnoreCase)
                         && !DashboardCuratedFonts.SvgFontIds.Contains(reference, StringComparer.Ordinal))
                {
                    // Dropped rather than remapped: there is no curated SVG asset to stand in for it.
                    obj.Remove(name);
                    // A dropped id is reported with a null target, which is how callers tell
                    // removal from substitution.
                    Add(substitutions, new DashboardFontSubstitution(reference, null));
                }

                // A string property never holds nested references, so the walk stops here.
                continue;
            }

            Visit(value, substitutions);
        }
    }

    private static void Add(List<DashboardFontSubstitution> substitutions, DashboardFontSubstitution substitution)
    {
        // Record equality compares both fields, so the same reference meeting the same outcome
        // twice is reported once, keeping first-met order.
        if (!substitutions.Contains(substitution))
        {
            substitutions.Add(substitution);
        }
    }
}
