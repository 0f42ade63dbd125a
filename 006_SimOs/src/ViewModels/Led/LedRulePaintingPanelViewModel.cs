/*
 * Holds the view-side data for painting LED rules: colour swatches with ready-made brushes,
 * selectable LEDs, and the group and cluster records that nest them. Each LedPaintingLed can route
 * selection changes to a bound callback instead of storing them, while SetSelectionFromModel
 * writes the stored state directly and raises IsSelected change notification. Groups hold LEDs and
 * clusters hold groups as read-only lists.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Conditions;
using System.Windows.Media;

namespace SimOs.ViewModels.Led;

public sealed record LedPlacementLightOption(
    string Label,
    PlacementLight? Light);

public sealed class LedRuleColorSwatch
{
    public LedRuleColorSwatch(Color color, bool isSelected)
    {
        Color = color;
        IsSelected = isSelected;
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush immutable, so WPF can share it across bindings and threads
        // without change tracking.
        brush.Freeze();
        Brush = brush;
    }

    public Color Color { get; }
    public Brush Brush { get; }
    public bool IsSelected { get; }

    /// <summary>
    /// Nine fixed colours, white first, shared by every swatch as one static list.
    /// </summary>
    public static IReadOnlyList<Color> Presets { get; } =
    [
        Color.FromRgb(0xFF, 0xFF, 0xFF),
        Color.FromRgb(0xFF, 0x00, 0x00),
        Color.FromRgb(0xFF, 0x80, 0x00),
        Color.FromRgb(0xFF, 0xC8, 0x00),
        Color.FromRgb(0x00, 0xC8, 0x3C),
        Color.FromRgb(0x00, 0xA0, 0xA0),
        Color.FromRgb(0x00, 0x64, 0xFF),
        Color.FromRgb(0x82, 0x3C, 0xFF),
        Color.FromRgb(0xFF, 0x00, 0xAA)
    ];
}

public sealed class LedPaintingLed : ObservableObject
{
    private bool _isSelected;
    private Action<bool>? _selectionChanged;

    internal LedPaintingLed(
        string identity,
        string displayName,
        int hardwareIndex,
        int logicalIndex,
        int groupOffset,
        SimOs.Core.Led.LedPositionData? position,
        bool identityEditable)
    {
        Identity = identity;
        DisplayName = displayName;
        HardwareIndex = hardwareIndex;
        LogicalIndex = logicalIndex;
        GroupOffset = groupOffset;
        Position = position;
        IsIdentityEditable = identityEditable;
    }

    public string Identity { get; }
    public string DisplayName { get; }
    public int HardwareIndex { get; }
    public int LogicalIndex { get; }
    public int GroupOffset { get; }
    public SimOs.Core.Led.LedPositionData? Position { get; }
    public bool IsIdentityEditable { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Once a callback is bound, a set only forwards the requested value; the stored flag
            // and its notification stay unchanged until SetSelectionFromModel is called.
            if (_selectionChanged != null)
            {
                _selectionChanged(value);
                return;
            }

            SetProperty(ref _isSelected, value);
        }
    }

    internal void BindSelection(Action<bool> selectionChanged)
        => _selectionChanged = selectionChanged;

    /// <summary>
    /// Writes the flag directly, bypassing any bound callback, and raises change notification under
    /// the IsSelected name.
    /// </summary>
    internal void SetSelectionFromModel(bool value)
        => SetProperty(ref _isSelected, value, nameof(IsSelected));
}

public sealed record LedPaintingGroup(
    string Identity,
    string ClusterName,
    string Name,
    IReadOnlyList<LedPaintingLed> Leds);

public sealed record LedPaintingCluster(
    string Identity,
    string Name,
    IReadOnlyList<LedPaintingGroup> Groups);
