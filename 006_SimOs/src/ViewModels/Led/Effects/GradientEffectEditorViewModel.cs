using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Media;

using CommunityToolkit.Mvvm.ComponentModel;

using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Gradient;

namespace SimOs.ViewModels.Led.Effects;

/// <summary>
/// Edits a <see cref="GradientEffect" />: its stops, direction, custom angle and distribution.
/// Animation and group anchors of a loaded effect are kept as they were.
/// </summary>
public partial class GradientEffectEditorViewModel : ObservableObject, IEffectEditorViewModel
{
    private GradientAnimationMode? _animationMode;
    private IReadOnlyDictionary<string, GradientGroupAnchor>? _groupAnchors;

    public GradientEffectEditorViewModel()
    {
        Stops.CollectionChanged += OnStopsCollectionChanged;
        StopList = new GradientStopListViewModel(Stops, stop => SelectedStop = stop);
        Stops.Add(new GradientStopViewModel(0, Colors.Red));
        Stops.Add(new GradientStopViewModel(1, Colors.Blue));
        SelectedStop = Stops[0];
    }

    public event EventHandler? Changed;

    public ObservableCollection<GradientStopViewModel> Stops { get; } = new();

    public GradientStopListViewModel StopList { get; }

    public IReadOnlyList<GradientDirectionOption> AvailableDirections { get; } = GradientDirectionOption.CreateLocalizedOptions();

    /// <summary>Hidden where the host fixes the distribution itself, e.g. the per-LED grid.</summary>
    public bool IsDistributionPickerVisible { get; init; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomDirection))]
    private GradientDirection _direction = GradientDirection.LeftToRight;

    public bool IsCustomDirection => Direction == GradientDirection.Custom;

    [ObservableProperty]
    private double _customAngleDegrees;

    [ObservableProperty]
    private GradientDistribution _distribution;

    [ObservableProperty]
    private GradientStopViewModel? _selectedStop;

    public ILedEffect BuildEffect() => new GradientEffect
    {
        Stops = Stops.OrderBy(s => s.Position).Select(s => s.ToModel()).ToArray(),
        Direction = Direction,
        CustomAngleDegrees = CustomAngleDegrees,
        AnimationMode = _animationMode,
        Distribution = Distribution,
        GroupAnchors = _groupAnchors!,
    };

    public void LoadEffect(ILedEffect effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        var gradient = (GradientEffect)effect;
        _animationMode = gradient.AnimationMode;
        _groupAnchors = gradient.GroupAnchors;
        Direction = gradient.Direction;
        CustomAngleDegrees = gradient.CustomAngleDegrees;
        Distribution = gradient.Distribution;
        foreach (var stop in Stops)
        {
            stop.PropertyChanged -= OnStopChanged;
        }
        Stops.Clear();
        foreach (var stop in gradient.Stops.OrderBy(s => s.Position))
        {
            Stops.Add(new GradientStopViewModel(stop.Position, stop.Color.ToMediaColor()) { ExtensionData = stop.ExtensionData });
        }
        SelectedStop = Stops.FirstOrDefault();
    }

    private void OnStopChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(GradientStopViewModel.Color) or nameof(GradientStopViewModel.Position))
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnStopsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (var item in e.OldItems?.OfType<GradientStopViewModel>() ?? [])
        {
            item.PropertyChanged -= OnStopChanged;
        }
        foreach (var item in e.NewItems?.OfType<GradientStopViewModel>() ?? [])
        {
            item.PropertyChanged += OnStopChanged;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    partial void OnDirectionChanged(GradientDirection value) => Changed?.Invoke(this, EventArgs.Empty);

    partial void OnCustomAngleDegreesChanged(double value) => Changed?.Invoke(this, EventArgs.Empty);

    partial void OnDistributionChanged(GradientDistribution value) => Changed?.Invoke(this, EventArgs.Empty);

    partial void OnSelectedStopChanged(GradientStopViewModel? oldValue, GradientStopViewModel? newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
    }
}
