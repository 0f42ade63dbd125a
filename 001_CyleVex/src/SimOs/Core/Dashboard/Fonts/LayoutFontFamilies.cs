/*
 * Gathers the font family names a dashboard layout uses and caches, per layout, the set of them
 * admitted as system fonts. Names come from the four theme properties first, then from a recursive
 * walk over the layout's serialized JSON. Admitted computes that set on first request and keeps it
 * for the layout's lifetime, while Register replaces it outright.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

using SimOs.Content.Dashboard.Sharing;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Dashboard.Serialization;

namespace SimOs.Core.Dashboard.Fonts;

/// Every font family name a dashboard layout can carry: the theme's families and the presentations' properties.
/// Presentations are opaque JSON, so this scans every string-valued key ending in "FontFamily".
internal static class LayoutFontFamilies {
    /// <summary>
    /// Keys are held weakly, so a cached set is released along with its layout and never keeps the
    /// layout alive.
    /// </summary>
    private static readonly ConditionalWeakTable<DashboardLayout, IReadOnlySet<string>> AdmittedFamilies = new();

    /// The families admitted for a layout, computed once and cached for the layout's lifetime unless registered.
    public static IReadOnlySet<string> Admitted(DashboardLayout layout, BrokeredSystemFontSet? systemFonts) {
        ArgumentNullException.ThrowIfNull(layout);
        return AdmittedFamilies.TryGetValue(layout, out var admitted) ? admitted : AdmitNew(layout, systemFonts);
    }

    private static IReadOnlySet<string> AdmitNew(DashboardLayout layout, BrokeredSystemFontSet? systemFonts) {
        // GetValue runs the factory only when no entry exists, so concurrent first requests all
        // receive the one stored set.
        return AdmittedFamilies.GetValue(layout, key => {
        var names = Collect(key, SerializeOrEmpty(key));
        // Without a font set, admission is just the first 8 collected names, unchecked against
        // installed fonts.
        var systemFamilies = systemFonts?.Admit(names) ?? names.Take(8);
        return new HashSet<string>(systemFamilies, StringComparer.OrdinalIgnoreCase);
        });
    }

    public static void Register(DashboardLayout layout, IEnumerable<string> families) {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(families);
        // Filtering comes before Take, so up to 8 acceptable names survive even when earlier ones
        // are rejected.
        AdmittedFamilies.AddOrUpdate(layout, new HashSet<string>(
            families.Where(BrokeredFontRules.IsAcceptableFamilyName).Select(name => name).Take(8),
            StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The name is trimmed, so " Foo " matches a bundled "foo".
    /// </summary>
    private static bool IsBundled(string family) => DashboardCuratedFonts.BundledFamilies.Contains(family.Trim(), StringComparer.OrdinalIgnoreCase);

    private static string SerializeOrEmpty(DashboardLayout layout) {
        try {
            return DashboardLayoutJson.Serialize(layout);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException or ArgumentException) {
            // An empty object makes the JSON walk find nothing, leaving only the theme families.
            return "{}";
        }
    }

    /// Collects the family names of the theme first and of the presentations after, in first-occurrence order, skipping
    /// bundled families and adding each name's bare family without its style suffix.
    public static IReadOnlyList<string> Collect(DashboardLayout layout, string layoutJson) {
        ArgumentNullException.ThrowIfNull(layout);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        void Add(string? name) {
            if (!BrokeredFontRules.IsAcceptableFamilyName(name)) {
                return;
            }
            var bare = SkiaRenderCache.StripStyleSuffix(name!);
            // If either the full name or its bare form is bundled, neither is collected.
            if (IsBundled(name!) || IsBundled(bare)) {
                return;
            }
            // When stripping changes nothing, the bare name is already seen and is not listed
            // twice.
            if (seen.Add(name!)) {
                names.Add(name!);
            }
            if (BrokeredFontRules.IsAcceptableFamilyName(bare) && seen.Add(bare)) {
                names.Add(bare);
            }
        }
        var theme = layout.Theme;
        Add(theme.PrimaryFontFamily);
        Add(theme.SecondaryFontFamily);
        Add(theme.PopupFontFamily);
        Add(theme.OverlayFontFamily);
        // A parse failure keeps the theme names already gathered.
        try {
            using var document = JsonDocument.Parse(layoutJson);
            CollectJson(document.RootElement, Add);
        }
        catch (JsonException) { }
        return names;
    }

    private static void CollectJson(JsonElement element, Action<string?> add) {
        switch (element.ValueKind) {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject()) {
                    // A matching key whose value is not a string is walked like any other value;
                    // strings, numbers and other scalars under other keys yield nothing.
                    if (property.Value.ValueKind == JsonValueKind.String && property.Name.EndsWith(FontFamilyPropertySuffix, StringComparison.OrdinalIgnoreCase)) {
                        add(property.Value.GetString());
                    }
                    else {
                        CollectJson(property.Value, add);
                    }
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray()) {
                    CollectJson(item, add);
                }
                break;
        }
    }

    private const string FontFamilyPropertySuffix = "FontFamily";
}
