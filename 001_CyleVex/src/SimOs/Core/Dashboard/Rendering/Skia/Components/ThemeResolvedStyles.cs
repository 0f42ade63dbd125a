/*
 * Caches the theme-resolved copy of a style override set for each style and theme pair, in weak
 * tables that do not keep either the style or the theme alive.
 */
using System.Runtime.CompilerServices;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

internal static class ThemeResolvedStyles
{
    private static readonly ConditionalWeakTable<
        ComponentStyleOverrides,
        ConditionalWeakTable<DashboardTheme, ComponentStyleOverrides>
    > Cache = [];

    public static ComponentStyleOverrides? Resolve(ComponentStyleOverrides? style, DashboardTheme theme)
    {
        if (style == null)
        {
            return null;
        }
        ConditionalWeakTable<DashboardTheme, ComponentStyleOverrides> themes = Cache.GetValue(
            style,
            static _ => []
        );
        // The factory calls the style's ResolveThemeColorTokens with the theme, so each pair is
        // resolved once and later calls return the same object.
        return themes.TryGetValue(theme, out ComponentStyleOverrides? resolved)
            ? resolved
            : themes.GetValue(theme, style.ResolveThemeColorTokens);
    }
}
