using System;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.ViewModels;

/// <summary>
/// Represents how a debug telemetry setting should be presented as a slider.
/// </summary>
public sealed class DebugTelemetrySliderItem : ObservableObject
{
    /// <summary>
    /// Read on every access so the bound follows the owner's current state rather than a value
    /// captured at construction.
    /// </summary>
    private readonly Func<double> _getMaximum;
    private readonly Func<double> _getValue;
    /// <summary>
    /// Null when the maximum never changes, so no owner property name will match it.
    /// </summary>
    private readonly string? _maximumPropertyName;
    private readonly Action<double> _setValue;

    /// <summary>
    /// Initializes a new instance of the <see cref="DebugTelemetrySliderItem"/> class.
    /// </summary>
    /// <param name="owner">The view model that owns the telemetry value.</param>
    /// <param name="label">The short label shown above the slider.</param>
    /// <param name="valuePropertyName">The property name whose changes update this slider item.</param>
    /// <param name="minimum">The lower slider bound.</param>
    /// <param name="getMaximum">Gets the current upper slider bound.</param>
    /// <param name="getValue">Gets the current slider value.</param>
    /// <param name="setValue">Sets the slider value.</param>
    /// <param name="valueFormat">The .NET composite format used for display.</param>
    /// <param name="isSnapToTickEnabled">Whether the slider should snap values to ticks.</param>
    /// <param name="tickFrequency">The tick frequency used when snapping is enabled.</param>
    /// <param name="hint">The hover hint explaining the setting.</param>
    /// <param name="maximumPropertyName">The property name whose changes update the slider maximum.</param>
    public DebugTelemetrySliderItem(
        DebugTelemetryViewModel owner,
        string label,
        string valuePropertyName,
        double minimum,
        Func<double> getMaximum,
        Func<double> getValue,
        Action<double> setValue,
        string valueFormat,
        bool isSnapToTickEnabled,
        double tickFrequency,
        string hint,
        string? maximumPropertyName)
    {
        // Hint and maximumPropertyName are not checked, so both may be null.
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentException.ThrowIfNullOrEmpty(label);
        ArgumentException.ThrowIfNullOrEmpty(valuePropertyName);
        ArgumentNullException.ThrowIfNull(getMaximum);
        ArgumentNullException.ThrowIfNull(getValue);
        ArgumentNullException.ThrowIfNull(setValue);
        ArgumentException.ThrowIfNullOrEmpty(valueFormat);

        Label = label;
        ValuePropertyName = valuePropertyName;
        Minimum = minimum;
        ValueFormat = valueFormat;
        IsSnapToTickEnabled = isSnapToTickEnabled;
        TickFrequency = tickFrequency;
        Hint = hint;
        _getMaximum = getMaximum;
        _getValue = getValue;
        _setValue = setValue;
        _maximumPropertyName = maximumPropertyName;

        // The owner's event holds this item, so the item lives at least as long as the owner
        // unless the handler is removed.
        owner.PropertyChanged += OnOwnerPropertyChanged;
    }

    /// <summary>
    /// Gets the short slider label.
    /// </summary>
    public string Label { get; }

    /// <summary>
    /// Gets the source property name updated by this item.
    /// </summary>
    public string ValuePropertyName { get; }

    /// <summary>
    /// Gets the lower slider bound.
    /// </summary>
    public double Minimum { get; }

    /// <summary>
    /// Gets the upper slider bound.
    /// </summary>
    public double Maximum => _getMaximum();

    /// <summary>
    /// Gets or sets the slider value.
    /// </summary>
    public double Value
    {
        // Value holds no state of its own; reads and writes go straight to the owner through the
        // supplied delegates.
        get => _getValue();
        set => _setValue(value);
    }

    /// <summary>
    /// Gets the value formatted for the label.
    /// </summary>
    public string ValueDisplay =>
        string.Format(CultureInfo.CurrentCulture, ValueFormat, Value);

    /// <summary>
    /// Gets the .NET composite format applied to the value.
    /// </summary>
    public string ValueFormat { get; }

    /// <summary>
    /// Gets whether the slider stepper should snap to configured ticks.
    /// </summary>
    public bool IsSnapToTickEnabled { get; }

    /// <summary>
    /// Gets the slider stepper tick frequency.
    /// </summary>
    public double TickFrequency { get; }

    /// <summary>
    /// Gets the item description shown on hover.
    /// </summary>
    public string Hint { get; }

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Both change notifications are raised because ValueDisplay is derived from Value and the
        // binding cannot see that link.
        if (e.PropertyName == ValuePropertyName)
        {
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(ValueDisplay));
        }

        // Checked separately from the value so a single property can drive both the value and the
        // maximum.
        if (e.PropertyName == _maximumPropertyName)
        {
            OnPropertyChanged(nameof(Maximum));
        }
    }
}
