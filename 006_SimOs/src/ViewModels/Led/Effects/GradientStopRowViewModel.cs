using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Resources.Strings;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;

namespace SimOs.ViewModels.Led.Effects;

/// <summary>
/// One row of <see cref="GradientStopListViewModel"/> — a stop's color chip,
/// editable percent field, and remove action as a unit. Label, CanRemove, and
/// the Name-bound automation strings are owned and re-evaluated by the
/// containing list. Label is internal so it cannot drift from the list's
/// numbering; Position and Percent write through to the shared
/// <see cref="GradientStopViewModel"/>, so dragging on the strip and editing
/// the field are one state.
/// </summary>
public sealed partial class GradientStopRowViewModel : ObservableObject
{
    /// <summary>
    /// Subscribes to the stop for the row's lifetime; the list calls Detach when the stop leaves.
    /// </summary>
    public GradientStopRowViewModel(GradientStopViewModel stop)
    {
        ArgumentNullException.ThrowIfNull(stop);
        Stop = stop;
        Stop.PropertyChanged += OnStopPropertyChanged;
    }

    public GradientStopViewModel Stop { get; }

    /// <summary>The stop's row number, e.g. "Stop 3", or "Start" / "End" for the two ends.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChipAutomationName))]
    [NotifyPropertyChangedFor(nameof(ColorAutomationName))]
    [NotifyPropertyChangedFor(nameof(PercentAutomationName))]
    [NotifyPropertyChangedFor(nameof(RemoveAutomationName))]
    public partial string Label { get; internal set; } = string.Empty;

    /// <summary>False while the list holds only the minimum two stops (a gradient keeps at least two).</summary>
    [ObservableProperty]
    public partial bool CanRemove { get; internal set; }

    public Color Color
    {
        get => Stop.Color;
        set => Stop.Color = value;
    }

    /// <summary>0–1 position along the gradient strip.</summary>
    public double Position => Stop.Position;

    /// <summary>The 0–100 percent field, shown rounded to 1%; writing it moves the stop (clamped to 0–100).</summary>
    public double? Percent
    {
        // Shows whole percents while Position keeps its finer value, e.g. 0.456 shows as 46.
        get => Math.Round(Stop.Position * 100);
        set
        {
            // Null or NaN from the field leaves the stop where it is.
            if (value is double percent && !double.IsNaN(percent))
            {
                // Writes back unrounded, unlike the list's MoveStop, so typing 12.5 stores 0.125.
                Stop.Position = Math.Clamp(percent, 0, 100) / 100;
            }
        }
    }

    /// <summary>True when this row's stop is selected.</summary>
    public bool IsSelected => Stop.IsSelected;

    public string ChipAutomationName => Format(LedEffectEditorStrings.StopList_Chip_AutomationNameFormat);
    public string ColorAutomationName => Format(LedEffectEditorStrings.StopList_Color_AutomationNameFormat);
    public string PercentAutomationName => Format(LedEffectEditorStrings.StopList_Percent_AutomationNameFormat);
    public string RemoveAutomationName => Format(LedEffectEditorStrings.StopList_Remove_AutomationNameFormat);

    /// <summary>Called by the containing list when this stop leaves the list.</summary>
    internal void Detach() => Stop.PropertyChanged -= OnStopPropertyChanged;

    /// <summary>
    /// All four automation names embed the Label, which is why Label notifies each of them.
    /// </summary>
    private string Format(string format) => string.Format(CultureInfo.CurrentCulture, format, Label);

    /// <summary>
    /// Relays the shared stop's changes under the row's own property names, so a drag on the strip
    /// updates the percent field and the list's OnRowPropertyChanged sees Position.
    /// </summary>
    private void OnStopPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(GradientStopViewModel.Color):
                OnPropertyChanged(nameof(Color));
                return;
            case nameof(GradientStopViewModel.Position):
                OnPropertyChanged(nameof(Position));
                OnPropertyChanged(nameof(Percent));
                return;
            case nameof(GradientStopViewModel.IsSelected):
                OnPropertyChanged(nameof(IsSelected));
                return;
        }
    }
}
