/*
 * Copies one overlay state object into a PropertyBag so overlay widgets can bind to named
 * "Overlay.*" properties. GetPropertyDefinitions supplies the metadata that goes into the
 * registry, and Create then resolves each name to a slot index once. Update writes the title for
 * every state, then switches on the concrete state type to fill only that type's slots. Slots not
 * written by an update keep whatever value the bag already held. Any name missing from the
 * registry resolves to -1, and writes to that slot are skipped.
 */
using SimOs.Core.Dashboard.Overlays;

namespace SimOs.Core.Dashboard.Data;

/// <summary>
/// Provides typed PropertyBag access for overlay properties.
/// All overlay slots are pre-filled in PropertyBag before SkiaPrimitiveTreeRenderer.Layout().
/// Slot IDs are cached at construction for zero string lookup during rendering.
/// </summary>
public sealed class OverlayPropertyProvider
{
    /// <summary>
    /// Slot indices into the bag, resolved once from the registry. PropertyRegistry.GetSlot returns
    /// -1 for an unregistered name, so every write below is guarded by a &gt;= 0 check.
    /// </summary>
    private readonly int _titleSlot;
    private readonly int _valueSlot;
    private readonly int _unitSlot;
    private readonly int _minValueSlot;
    private readonly int _maxValueSlot;
    private readonly int _currentValueSlot;
    private readonly int _clutchModeSlot;
    private readonly int _bitePointSlot;
    private readonly int _currentClutchPositionSlot;
    private readonly int _isAdjustingSlot;
    private readonly int _adjustDirectionSlot;

    /// <summary>
    /// Private, so instances come from Create. These names must match the Name values in
    /// GetPropertyDefinitions, or the slot resolves to -1 and that property is never written.
    /// </summary>
    private OverlayPropertyProvider(PropertyRegistry registry)
    {
        // Cache slot IDs for zero string lookup during rendering
        _titleSlot = registry.GetSlot("Overlay.Title");
        _valueSlot = registry.GetSlot("Overlay.Value");
        _unitSlot = registry.GetSlot("Overlay.Unit");
        _minValueSlot = registry.GetSlot("Overlay.MinValue");
        _maxValueSlot = registry.GetSlot("Overlay.MaxValue");
        _currentValueSlot = registry.GetSlot("Overlay.CurrentValue");
        _clutchModeSlot = registry.GetSlot("Overlay.ClutchMode");
        _bitePointSlot = registry.GetSlot("Overlay.BitePoint");
        _currentClutchPositionSlot = registry.GetSlot("Overlay.CurrentClutchPosition");
        _isAdjustingSlot = registry.GetSlot("Overlay.IsAdjusting");
        _adjustDirectionSlot = registry.GetSlot("Overlay.AdjustDirection");
    }

    /// <summary>
    /// Updates a PropertyBag with overlay state data.
    /// Uses cached slot IDs - zero string lookup during rendering.
    /// </summary>
    public void Update(PropertyBag bag, IOverlayState state)
    {
        // Title is always available
        if (_titleSlot >= 0)
            bag.SetString(_titleSlot, state.Title);

        // Type-specific properties
        switch (state)
        {
            // A state matching none of these cases gets only its Title written; the other overlay
            // slots keep their earlier values.
            case SimpleValueOverlayState simple:
                UpdateSimpleValue(bag, simple);
                break;

            case BitePointOverlayState bitePoint:
                UpdateBitePoint(bag, bitePoint);
                break;

            case ClutchModeOverlayState clutchMode:
                UpdateClutchMode(bag, clutchMode);
                break;
        }
    }

    /// <summary>
    /// Fills the text and slider slots. Null numeric bounds fall back to a 0–100 range with the
    /// current value at 0. For example, MinValue null, MaxValue 250 and CurrentValue null write 0,
    /// 250 and 0.
    /// </summary>
    private void UpdateSimpleValue(PropertyBag bag, SimpleValueOverlayState state)
    {
        // Value is always a string (formatted by the caller)
        if (_valueSlot >= 0)
            bag.SetString(_valueSlot, state.Value);

        if (_unitSlot >= 0)
            bag.SetString(_unitSlot, state.Unit);

        // Numeric slider properties (defaults if not set)
        if (_minValueSlot >= 0)
            bag.SetNumeric(_minValueSlot, state.MinValue ?? 0);

        if (_maxValueSlot >= 0)
            bag.SetNumeric(_maxValueSlot, state.MaxValue ?? 100);

        if (_currentValueSlot >= 0)
            bag.SetNumeric(_currentValueSlot, state.CurrentValue ?? 0);

        // AdjustDirection is written for simple-value overlays only; bite-point and clutch-mode
        // updates leave this slot untouched.
        if (_adjustDirectionSlot >= 0)
            bag.SetNumeric(_adjustDirectionSlot, state.AdjustDirection);
    }

    /// <summary>
    /// Writes the clutch mode as a display string, plus the bite point and clutch position as
    /// numbers for the slider and readout.
    /// </summary>
    private void UpdateBitePoint(PropertyBag bag, BitePointOverlayState state)
    {
        // Clutch mode as string
        if (_clutchModeSlot >= 0)
            bag.SetString(_clutchModeSlot, GetClutchModeDisplayName(state.ClutchMode));

        // Bite point as numeric (for slider widget)
        if (_bitePointSlot >= 0)
            bag.SetNumeric(_bitePointSlot, state.BitePoint);

        // Current clutch position as numeric (for display)
        if (_currentClutchPositionSlot >= 0)
            bag.SetNumeric(_currentClutchPositionSlot, state.CurrentClutchPosition);

        // The bag stores only doubles and strings, so the flag is encoded as 1 for true and 0 for
        // false.
        if (_isAdjustingSlot >= 0)
            bag.SetNumeric(_isAdjustingSlot, state.IsAdjusting ? 1 : 0);
    }

    /// <summary>
    /// Writes only the mode name. The bite-point and position slots keep values from any earlier
    /// bite-point update, because the bag is not cleared here.
    /// </summary>
    private void UpdateClutchMode(PropertyBag bag, ClutchModeOverlayState state)
    {
        if (_clutchModeSlot >= 0)
            bag.SetString(_clutchModeSlot, GetClutchModeDisplayName(state.ClutchMode));
    }

    /// <summary>
    /// Gets the static property definitions for registry building.
    /// </summary>
    public static IReadOnlyList<PropertyMetadata> GetPropertyDefinitions() =>
    [
        new()
        {
            // Entries without IsNumeric = false default to numeric and to FormatString "0". This
            // covers IsAdjusting and AdjustDirection, which show as whole numbers.
            Name = "Overlay.Title",
            Label = "Overlay Title",
            ShortLabel = "TITLE",
            Category = "Overlay",
            IsNumeric = false
        },
        new()
        {
            Name = "Overlay.Value",
            Label = "Overlay Value",
            ShortLabel = "VALUE",
            Category = "Overlay",
            IsNumeric = false
        },
        new()
        {
            Name = "Overlay.Unit",
            Label = "Overlay Unit",
            ShortLabel = "UNIT",
            Category = "Overlay",
            IsNumeric = false
        },
        new()
        {
            Name = "Overlay.MinValue",
            Label = "Overlay Min",
            ShortLabel = "MIN",
            Category = "Overlay",
            FormatString = "0"
        },
        new()
        {
            Name = "Overlay.MaxValue",
            Label = "Overlay Max",
            ShortLabel = "MAX",
            Category = "Overlay",
            FormatString = "0"
        },
        new()
        {
            Name = "Overlay.CurrentValue",
            Label = "Overlay Current",
            ShortLabel = "CUR",
            Category = "Overlay",
            FormatString = "0"
        },
        new()
        {
            Name = "Overlay.ClutchMode",
            Label = "Clutch Mode",
            ShortLabel = "MODE",
            Category = "Overlay",
            IsNumeric = false
        },
        new()
        {
            Name = "Overlay.BitePoint",
            Label = "Bite Point",
            ShortLabel = "BP",
            Category = "Overlay",
            FormatString = "0.0"
        },
        new()
        {
            Name = "Overlay.CurrentClutchPosition",
            Label = "Clutch Position",
            ShortLabel = "CLT",
            Category = "Overlay",
            FormatString = "0.0"
        },
        new()
        {
            Name = "Overlay.IsAdjusting",
            Label = "Is Adjusting",
            ShortLabel = "ADJ",
            Category = "Overlay"
        },
        new()
        {
            Name = "Overlay.AdjustDirection",
            Label = "Adjust Direction",
            ShortLabel = "DIR",
            Category = "Overlay"
        },
    ];

    /// <summary>
    /// Creates an OverlayPropertyProvider for slot-based lookup.
    /// </summary>
    public static OverlayPropertyProvider Create(PropertyRegistry registry) => new(registry);

    /// <summary>
    /// Maps each listed enum member to its display text. Any other value, such as an undefined cast
    /// integer, falls through to "Unknown".
    /// </summary>
    private static string GetClutchModeDisplayName(SimOs.Models.Enums.ClutchMode mode) => mode switch
    {
        SimOs.Models.Enums.ClutchMode.Combined => "Combined",
        SimOs.Models.Enums.ClutchMode.Separate => "Separate",
        SimOs.Models.Enums.ClutchMode.Auto => "Auto Clutch",
        SimOs.Models.Enums.ClutchMode.Launch => "Launch Control",
        SimOs.Models.Enums.ClutchMode.Button => "Button Mode",
        SimOs.Models.Enums.ClutchMode.None => "Disabled",
        _ => "Unknown"
    };
}
