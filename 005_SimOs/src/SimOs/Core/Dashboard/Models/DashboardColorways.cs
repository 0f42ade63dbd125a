using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// A themed colour set for a dashboard layout: theme-role overrides plus
/// per-component style overrides resolved against that layout's theme tokens.
/// </summary>
public sealed record DashboardColorway
{
    /// <summary>Identifier of the colorway within its layout.</summary>
    public required string Id { get; init; }

    /// <summary>Display name of the colorway.</summary>
    public required string Name { get; init; }

    /// <summary>Theme colors keyed by role. Unspecified roles keep the layout theme's color.</summary>
    public IReadOnlyDictionary<string, ArgbColor> ThemeColors { get; init; } =
        new Dictionary<string, ArgbColor>(StringComparer.Ordinal);

    /// <summary>
    /// Component style overrides keyed by component id; merged over the
    /// base layout component's own style.
    /// </summary>
    public IReadOnlyDictionary<string, ComponentStyleOverrides> ComponentStyles { get; init; } =
        new Dictionary<string, ComponentStyleOverrides>(StringComparer.Ordinal);

    /// <summary>
    /// An empty colorway makes Apply return the base layout itself instead of building and caching
    /// a copy.
    /// </summary>
    public bool IsEmpty => ThemeColors.Count == 0 && ComponentStyles.Count == 0;
}

/// <summary>
/// Builds derived <see cref="DashboardLayout"/> snapshots for selected colorways
/// without mutating the base layout.
/// </summary>
public static class DashboardColorways
{
    /// <summary>
    /// Composed keys are "layoutId#colorwayId", for example "builtin-relay-endurance#ember".
    /// </summary>
    private const char KeySeparator = '#';

    private const string RetiredRelayEmberLayoutId = "builtin-relay-ember";
    private const string RelayLayoutId = "builtin-relay-endurance";
    private const string EmberColorwayId = "ember";

    /// <summary>
    /// Weak keys tie each cache of derived layouts to the lifetime of its base layout, so a
    /// replaced layout instance drops its variants without explicit eviction.
    /// </summary>
    private static readonly ConditionalWeakTable<DashboardLayout, ConcurrentDictionary<string, DashboardLayout>> Variants = new();

    /// <summary>
    /// An empty colorway id leaves the key as the bare layout id, which SplitKey reads back with no
    /// colorway.
    /// </summary>
    public static string ComposeKey(string layoutId, string colorwayId) =>
        string.IsNullOrEmpty(colorwayId) ? layoutId : layoutId + KeySeparator + colorwayId;

    public static (string LayoutId, string? ColorwayId) SplitKey(string key)
    {
        // The last separator is used, so a layout id that itself contains '#' still splits
        // correctly as long as the colorway id does not.
        var separator = key.LastIndexOf(KeySeparator);
        // A separator at the start or end gives no split: "#ember" and "relay#" come back whole
        // with a null colorway.
        return separator > 0 && separator < key.Length - 1
            ? (key[..separator], key[(separator + 1)..])
            : (key, null);
    }

    public static string MigrateLegacyLayoutId(string layoutId) =>
        string.Equals(layoutId, RetiredRelayEmberLayoutId, StringComparison.Ordinal) ? RelayLayoutId : layoutId;

    public static (string LayoutId, string ColorwayId) MigrateLegacySelection(string layoutId, string colorwayId)
    {
        // The retired combined layout becomes the relay layout with its ember colorway, so saved
        // selections keep their look.
        return string.Equals(layoutId, RetiredRelayEmberLayoutId, StringComparison.Ordinal)
            ? (RelayLayoutId, EmberColorwayId)
            : (layoutId, colorwayId);
    }

    /// <summary>
    /// Selects a colorway by id, falling back to the first declared colorway when
    /// the id is unknown; null only when the layout declares none.
    /// </summary>
    public static DashboardColorway? Select(DashboardLayout layout, string colorwayId)
    {
        // Matching is ordinal and case-sensitive; an unmatched id silently selects the first
        // colorway instead of failing.
        return layout.Colorways.FirstOrDefault(
            colorway => string.Equals(colorway.Id, colorwayId, StringComparison.Ordinal))
            ?? layout.Colorways.FirstOrDefault();
    }

    /// <summary>
    /// Applies a colorway's theme tokens, component styles, and marker colors
    /// over a base layout. Unknown ids fall back to the first declared colorway;
    /// the base layout is returned when no colorway applies or it is empty.
    /// Derived layouts are cached per base layout and colorway.
    /// </summary>
    public static DashboardLayout Apply(DashboardLayout layout, string colorwayId)
    {
        ArgumentNullException.ThrowIfNull(layout);

        var selected = Select(layout, colorwayId);

        if (selected is null || selected.IsEmpty)
        {
            return layout;
        }

        var variants = Variants.GetOrCreateValue(layout);
        // The cache is keyed by the selected colorway's id rather than the requested one, so
        // unknown ids share the fallback's entry. GetOrAdd may run Build more than once under
        // contention, but only one result is kept.
        return variants.GetOrAdd(selected.Id, _ => Build(layout, selected));
    }

    private static DashboardLayout Build(DashboardLayout layout, DashboardColorway colorway)
    {
        var theme = layout.Theme;
        foreach (var (role, color) in colorway.ThemeColors)
        {
            // Roles are applied one at a time on top of the layout's theme, so roles the colorway
            // omits keep their base color.
            theme = DashboardThemeColorTokens.Apply(theme, role, color);
        }

        // Both top-level pods and every pod inside screen layers are rewritten, since a component
        // can appear in either place.
        return layout with
        {
            Id = ComposeKey(layout.Id, colorway.Id),
            Theme = theme,
            Pods = layout.Pods.Select(pod => ApplyToPod(pod, colorway)).ToList(),
            Screens = layout.Screens
                .Select(screen => screen with { Layers = screen.Layers.Select(screenLayer => screenLayer with { Pods = screenLayer.Pods.Select(pod => ApplyToPod(pod, colorway)).ToList() }).ToList() })
                .ToList()
        };
    }

    private static PodPlacement ApplyToPod(PodPlacement pod, DashboardColorway colorway)
    {
        return pod.Components is null
            ? pod
            : pod with { Components = pod.Components.Select(component => ApplyToComponent(component, colorway)).ToList() };
    }

    private static ComponentDefinition ApplyToComponent(ComponentDefinition component, DashboardColorway colorway)
    {
        // Children are recolored first and reattached in every branch, so overrides reach nested
        // components even when the parent has no override.
        var children = component.Children?.Select(child => ApplyToComponent(child, colorway)).ToList();

        if (!colorway.ComponentStyles.TryGetValue(component.Id, out var colors))
        {
            return component with { Children = children };
        }

        var styled = component with { Style = OverlayColors(component.Style, colors) };
        if (colors.MarkerColor is { } markerColor)
        {
            // A marker color replaces every zone marker's color and clears its token, so the theme
            // can no longer retint the markers.
            styled.ZoneMarkers = component.ZoneMarkers?
                .Select(marker => marker with { Color = markerColor, ColorToken = null })
                .ToList();
        }

        styled.Children = children;

        return styled;
    }

    private static ComponentStyleOverrides OverlayColors(ComponentStyleOverrides? style, ComponentStyleOverrides colors)
    {
        style ??= new ComponentStyleOverrides();

        // The token map is copied so that removing entries never alters the base layout's style.
        var tokens = style.ThemeColorTokens is null ? null : new Dictionary<string, string>(style.ThemeColorTokens);

        ArgbColor? Take(string property, ArgbColor? replacement, ArgbColor? current)
        {
            if (replacement is null)
            {
                return current;
            }

            // A concrete override drops that property's theme token; otherwise the token would
            // still resolve at render time and hide the override.
            tokens?.Remove(property);
            return replacement;
        }

        return style with
        {
            BackgroundColor = Take(nameof(ComponentStyleOverrides.BackgroundColor), colors.BackgroundColor, style.BackgroundColor),
            ForegroundColor = Take(nameof(ComponentStyleOverrides.ForegroundColor), colors.ForegroundColor, style.ForegroundColor),
            TextColor = Take(nameof(ComponentStyleOverrides.TextColor), colors.TextColor, style.TextColor),
            AccentColor = Take(nameof(ComponentStyleOverrides.AccentColor), colors.AccentColor, style.AccentColor),
            LabelColor = Take(nameof(ComponentStyleOverrides.LabelColor), colors.LabelColor, style.LabelColor),
            BorderColor = Take(nameof(ComponentStyleOverrides.BorderColor), colors.BorderColor, style.BorderColor),
            BarFillColor = Take(nameof(ComponentStyleOverrides.BarFillColor), colors.BarFillColor, style.BarFillColor),
            BarBackgroundColor = Take(nameof(ComponentStyleOverrides.BarBackgroundColor), colors.BarBackgroundColor, style.BarBackgroundColor),
            ThemeColorTokens = tokens
        };
    }
}
