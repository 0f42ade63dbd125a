/*
 * Record describing one dashboard screen: its grid, layered content, screen-wide overlays and
 * popups, switch rules, and extra named JSON values.
 */
using System.Text.Json;

namespace SimOs.Core.Dashboard.Models;

public sealed record DashboardScreen
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public DashboardGridDefinition Grid { get; init; }

    public required IReadOnlyList<ScreenLayer> Layers { get; init; }
    /// <summary>
    /// Unlike Layers, these lists are not required, so they stay null when an initializer omits
    /// them.
    /// </summary>
    public IReadOnlyList<OverlayDefinition> ScreenOverlays { get; init; }
    public IReadOnlyList<PopupDefinition> ScreenPopups { get; init; }
    public IReadOnlyList<ScreenSwitchRule> SwitchRules { get; init; }
    /// <summary>
    /// Unlike the init-only members, this can be reassigned after construction.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> ExtensionData { get; set; }
}
