using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Editor;

public partial class EditableDashboardScreen : TrackableObject
{
    [ObservableProperty]
    public partial string Id { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Name { get; set; } = string.Empty;

    [ObservableProperty]
    public partial EditableGridDefinition? Grid { get; set; }

    public ObservableCollection<EditableScreenLayer> Layers { get; set; } = new();

    public IReadOnlyList<OverlayDefinition> ScreenOverlays { get; set; }
    public IReadOnlyList<PopupDefinition> ScreenPopups { get; set; }
    public IReadOnlyList<ScreenSwitchRule> SwitchRules { get; set; }
    public IReadOnlyDictionary<string, JsonElement> ExtensionData { get; set; }

    public static EditableDashboardScreen FromDomain(DashboardScreen domain, EditableGridDefinition? inheritedGrid = null)
    {
        var editable = new EditableDashboardScreen
        {
            Id = domain.Id,
            Name = domain.Name,
            ScreenOverlays = domain.ScreenOverlays,
            ScreenPopups = domain.ScreenPopups,
            SwitchRules = domain.SwitchRules,
            ExtensionData = domain.ExtensionData
        };

        if (domain.Grid is not null)
        {
            editable.Grid = EditableGridDefinition.FromDomain(domain.Grid);
        }

        // The screen's own grid takes precedence over the inherited one; layers get null only when
        // neither exists.
        var effectiveGrid = editable.Grid ?? inheritedGrid;

        foreach (var layer in domain.Layers)
        {
            editable.Layers.Add(EditableScreenLayer.FromDomain(layer, effectiveGrid));
        }

        return editable;
    }

    public DashboardScreen ToDomain()
    {
        return new DashboardScreen
        {
            Id = Id,
            Name = Name,
            Grid = Grid?.ToDomain(),
            Layers = Layers.Select(l => l.ToDomain()).ToList(),
            ScreenOverlays = ScreenOverlays,
            ScreenPopups = ScreenPopups,
            SwitchRules = SwitchRules,
            ExtensionData = ExtensionData
        };
    }
}
