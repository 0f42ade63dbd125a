using System;
using System.Collections.Generic;
using System.Linq;

namespace SimOs.Content.Dashboard.Sharing;

/// <summary>Capabilities a dashboard package may declare. The names are the wire.</summary>
public static class DashboardContentCapabilities
{
    /// <summary>Element definitions and placements.</summary>
    public const string Layout1 = "dashboard.layout:1";

    /// <summary>Image assets are part of the layout.</summary>
    public const string Images1 = "dashboard.images:1";

    /// <summary>The runtime this port implements (spec 1, §B).</summary>
    public const int RuntimeVersion = 1;

    /// <summary>Everything this file together needs, derived from what it contains.</summary>
    public static IReadOnlyList<string> Derive(bool hasImages) =>
        hasImages ? [Layout1, Images1] : [Layout1];

    /// <summary>
    /// Every capability this runtime implements: an import's missing-capability list is what is left
    /// after removing these.
    /// </summary>
    public static IReadOnlySet<string> Known { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        Layout1,
        Images1,
    };
}

/// <summary>
/// The fonts a dashboard may name (spec 1, §E): a name is either one the app carries — bundled, or a
/// family the operating system has — or it is substituted with the nearest curated family.
/// </summary>
public static class DashboardCuratedFonts
{
    /// <summary>Whether a family name resolves to a font the app carries (case-insensitively).</summary>
    public static bool IsCurated(string family) => Canonical(family) is not null;

    /// <summary>The curated family named, in the app's canonical spelling, or <c>null</c>.</summary>
    public static string? Canonical(string family)
    {
        var name = Strip(family);
        // Bundled families are searched before platform ones, so a name present in both returns
        // the bundled spelling.
        return BundledFamilies.Concat(PlatformFamilies).FirstOrDefault(curated => string.Equals(curated, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The curated family closest to the one named — used when substituting one (spec 1, §E).</summary>
    public static string Nearest(string family)
    {
        // Nearest splits the raw name, unstripped, so style words such as "Bold" take part but
        // match no hint.
        string[] words = family.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries);
        // Table order decides ties: a name matching several rows takes the first, so "Mono
        // Condensed" gives IBM Plex Mono.
        foreach ((string[] hints, string curated) in NearestTable)
        {
            // Hints match whole words only, case-insensitively; "Monotype" contains "mono" but
            // does not match it.
            if (words.Any(token => hints.Contains(token, StringComparer.OrdinalIgnoreCase)))
            {
                return curated;
            }
        }

        // Anything without a recognised word falls back to the neutral sans.
        return "Inter";
    }

    /// <summary>
    /// A family name is matched loosely (spec 1, §E): the weight or style a desktop appends is shape,
    /// not the family — "Roboto Mono Regular" names Roboto Mono.
    /// </summary>
    private static string Strip(string family)
    {
        // Only one suffix is removed: "Roboto Mono Bold Italic" loses " Italic" and keeps " Bold",
        // so it is not curated.
        string name = family.Trim();
        foreach (string suffix in StyleSuffixes)
        {
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                // The remaining name is trimmed again so extra spaces before the suffix do not
                // defeat the match.
                return name[..^suffix.Length].Trim();
            }
        }

        return name;
    }

    private static readonly char[] WordSeparators = [' ', '-', '_', '.', ','];

    /// <summary>
    /// Each suffix starts with a space, so a family whose name ends in one of these words without a
    /// space is never cut.
    /// </summary>
    private static readonly string[] StyleSuffixes =
        [" Regular", " Bold", " Italic", " Light", " Medium", " Thin", " Black", " SemiBold", " ExtraBold", " ExtraLight"];

    /// <summary>
    /// Nearest by the kind of face a name suggests; anything the table does not recognise takes the
    /// neutral sans (spec 1, §E).
    /// </summary>
    private static readonly (string[] Hints, string Curated)[] NearestTable =
    [
        (["mono", "monospace", "monospaced", "consolas", "console", "courier", "code", "fixed", "terminal"], "IBM Plex Mono"),
        (["condensed", "narrow", "compressed", "oswald", "bebas", "impact", "gothic", "din"], "Oswald"),
        (["orbitron", "oxanium", "digital", "segment", "lcd", "tech", "square"], "Oxanium"),
        (["jost", "futura", "avenir", "montserrat", "poppins", "century"], "Jost"),
    ];

    /// <summary>The faces the app itself carries (spec 1, §E).</summary>
    public static IReadOnlyList<string> BundledFamilies { get; } =
        [
            "IBM Plex Mono",
            "Inter",
            "Jost",
            "Oswald",
            "Oxanium",
            "Roboto Mono",
        ];

    /// <summary>The faces Windows always has, whatever else is installed.</summary>
    public static IReadOnlyList<string> PlatformFamilies { get; } =
        [
            "Consolas",
            "Segoe UI",
        ];

    /// <summary>Fonts an element type bundles itself, named in its <i>anchor</i> (spec 1, §E).</summary>
    public static IReadOnlyList<string> SvgFontIds { get; } =
        [
            "gear-text",
        ];
}
