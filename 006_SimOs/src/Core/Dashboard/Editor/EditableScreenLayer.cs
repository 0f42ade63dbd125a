using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Editor;

public partial class EditableScreenLayer : TrackableObject
{
    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private int _zOrder;

    [ObservableProperty]
    private bool _isVisible = true;

    [ObservableProperty]
    private EditableConditionExpression? _visibilityRuleEditable;

    public ObservableCollection<EditablePodPlacement> Pods { get; set; } = new();

    public static EditableScreenLayer FromDomain(ScreenLayer domain, EditableGridDefinition? grid)
    {
        var layer = new EditableScreenLayer
        {
            Id = domain.Id,
            Name = domain.Name,
            ZOrder = domain.ZOrder,
            IsVisible = domain.IsVisible,
            VisibilityRuleEditable = domain.VisibilityRule != null ? EditableConditionExpression.FromDomain(domain.VisibilityRule) : null
        };
        foreach (var placement in domain.Pods)
        {
            // Without a grid definition, each placement is converted with the fixed values 8 and 5
            // passed to the other overload.
            var pod = grid != null
                ? EditablePodPlacement.FromDomain(placement, grid)
                : EditablePodPlacement.FromDomain(placement, 8, 5);
            layer.Pods.Add(pod);
        }
        return layer;
    }

    /// <summary>
    /// Pods are converted again on every call into a new collection; a missing visibility rule
    /// stays null.
    /// </summary>
    public ScreenLayer ToDomain() => new()
    {
        Id = Id,
        Name = Name,
        ZOrder = ZOrder,
        IsVisible = IsVisible,
        VisibilityRule = VisibilityRuleEditable?.ToDomain(),
        Pods = [.. Pods.Select(p => p.ToDomain())]
    };
}
