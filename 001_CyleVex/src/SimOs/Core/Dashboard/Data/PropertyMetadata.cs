using SimOs.Core.Conditions;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Data;

/// <summary>
/// Metadata about a discoverable dashboard property.
/// </summary>
public sealed record PropertyMetadata
{
    /// <summary>
    /// The full property path (e.g., "Telemetry.Turbo.Current", "Popup.Title").
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Human-readable name shown in pickers and bindings.
    /// </summary>
    public required string Label { get; init; }

    /// <summary>
    /// Abbreviated label shown in compact mode.
    /// </summary>
    public required string ShortLabel { get; init; }

    /// <summary>
    /// Unit symbol (e.g., "PSI", "°C", "RPM").
    /// </summary>
    public string? Unit { get; init; }

    /// <summary>
    /// The measurement dimension this property's unit label denotes (derived from
    /// <see cref="Unit"/>), or <c>null</c> when the converter doesn't recognise the label.
    /// </summary>
    public MeasurementDimension? Dimension => MeasurementUnitConverter.DimensionForUnitLabel(Unit);

    /// <summary>
    /// Multiplier from the slot's stored value to its displayed/compared value. Default <c>1</c>.
    /// </summary>
    public double DisplayScale { get; init; } = 1.0;

    /// <summary>
    /// True when this property scales its raw slot at the display boundary,
    /// i.e. <see cref="DisplayScale"/> differs from 1.
    /// </summary>
    public bool IsDisplayScaled => DisplayScale != 1.0;

    /// <summary>
    /// Stored notation, or <c>null</c> for notation-agnostic properties.
    /// </summary>
    public ThresholdNotation? StoredNotation { get; init; }

    /// <summary>
    /// Format string for numeric display (e.g., "0.0", "N0", "F").
    /// </summary>
    public string FormatString { get; init; } = "0";

    /// <summary>
    /// Category for grouping in UI pickers (e.g., "Turbo", "Engine", "Popup").
    /// </summary>
    public required string Category { get; init; }

    /// <summary>
    /// Optional description for tooltips.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// True if this property holds a numeric value that can be interpolated/formatted with FormatString.
    /// Most properties are numeric — only explicitly marked string properties are excluded.
    /// </summary>
    public bool IsNumeric { get; init; } = true;

    /// <summary>
    /// True if this is a duration property.
    /// </summary>
    public bool IsDuration { get; init; }

    /// <summary>
    /// Index of the primary value slot in the PropertyBag.
    /// </summary>
    public int SlotIndex { get; init; }

    /// <summary>
    /// Presence slot index. -1 means no presence slot.
    /// </summary>
    public int PresenceSlot { get; init; } = -1;
}
