using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.ViewModels.Led;

/// <summary>
/// One pill per LED group in the map. Stores the enabled bit, the group's identity,
/// highlight flags and a render colour slot.
/// </summary>
public partial class LedGroupPill : ObservableObject
{
    /// <summary>Stable map-local LED group identity.</summary>
    public required string GroupId { get; init; }

    /// <summary>Display name of the group.</summary>
    public required string GroupName { get; init; }

    /// <summary>Display name of the parent cluster.</summary>
    public required string ClusterName { get; init; }

    /// <summary>True when the group's source is telemetry-driven.</summary>
    public bool IsTelemetryDriven { get; init; }

    /// <summary>True when this pill's output is driven through a shared link output.</summary>
    [ObservableProperty] public partial bool IsUltraLinkDriven { get; set; }

    /// <summary>True to display the LED group; enabled by default.</summary>
    [ObservableProperty] public partial bool IsEnabled { get; set; } = true;

    /// <summary>True when this LED group has a per-LED override.</summary>
    public bool HasPerLedOverride { get; init; }

    /// <summary>True when this LED group is driven by at least one rule.</summary>
    public bool HasRules { get; init; }

    /// <summary>Resolved render colour for the pill.</summary>
    [ObservableProperty] public partial Color Swatch { get; set; }

    /// <summary>True when the pill is selected in the picker UI.</summary>
    [ObservableProperty] public partial bool IsSelected { get; set; }
}
