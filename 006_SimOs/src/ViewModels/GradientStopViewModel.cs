using System.Collections.Generic;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Led.Gradient;
using GradientStop = SimOs.Core.Led.Gradient.GradientStop;

namespace SimOs.ViewModels;

/// <summary>
/// One stop in the gradient editor: a position and a colour, with extension data preserved so an
/// unrecognised field survives a round trip.
/// </summary>
public partial class GradientStopViewModel : ObservableObject
{
    public GradientStopViewModel(double position, Color color)
    {
        // Setting Position also raises the PositionPercent change, so the label is correct from
        // the start.
        Position = position;
        Color = color;
    }

    /// <remarks>
    /// Also notifies <c>PositionPercent</c>, so its readout follows the position.
    /// </remarks>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PositionPercent))]
    public partial double Position { get; set; }

    [ObservableProperty]
    public partial Color Color { get; set; }

    /// <remarks>
    /// Only the label is rounded; the stored <see cref="Position"/> keeps its precision.
    /// </remarks>
    public string PositionPercent => $"{Position * 100d:F0}%";

    /// <remarks>
    /// Carries <see cref="ExtensionData"/> over so it survives the round trip.
    /// </remarks>
    public GradientStop ToModel() => new GradientStop(Position, Color.ToArgbColor()) { ExtensionData = ExtensionData };

    /// <summary>
    /// True for the editor's current stop.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>
    /// Everything the view model does not model, preserved across the round trip.
    /// </summary>
    public IDictionary<string, JsonElement>? ExtensionData { get; set; }
}
