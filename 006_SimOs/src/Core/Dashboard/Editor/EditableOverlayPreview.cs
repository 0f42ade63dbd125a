/*
 * Holds editable sample values for an overlay preview and turns them into one of three overlay
 * state objects, picked by Kind. MinValue and MaxValue each carry a static custom validator that
 * reads both bounds from the instance, so the pair is checked together. The three factory presets
 * seed typical values for each kind.
 */
using System.ComponentModel.DataAnnotations;
using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Resources.Strings;
using SimOs.Models.Enums;
using SimOs.Core.Dashboard.Overlays;

namespace SimOs.Core.Dashboard.Editor;

public sealed partial class EditableOverlayPreview : TrackableObject
{
    /// <summary>
    /// Changing Kind also raises IsSimpleValue, IsBitePoint and IsClutchMode, so views bound to
    /// those flags switch together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSimpleValue))]
    [NotifyPropertyChangedFor(nameof(IsBitePoint))]
    [NotifyPropertyChangedFor(nameof(IsClutchMode))]
    private OverlayPreviewKind kind;

    [ObservableProperty]
    private string title = "VALUE";

    [ObservableProperty]
    private string value = "50";

    [ObservableProperty]
    private string? unit;

    /// <summary>
    /// The validator ignores the value it is passed and compares the instance's current MinValue
    /// and MaxValue instead.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [CustomValidation(typeof(EditableOverlayPreview), nameof(ValidateMinNotAboveMax))]
    private double? minValue;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [CustomValidation(typeof(EditableOverlayPreview), nameof(ValidateMaxNotBelowMin))]
    private double? maxValue;

    [ObservableProperty]
    private double? currentValue;

    [ObservableProperty]
    private OverlayType overlayType = OverlayType.LedBrightness;

    [ObservableProperty]
    private ClutchMode clutchMode = ClutchMode.Combined;

    [ObservableProperty]
    private double bitePoint = 62.5;

    [ObservableProperty]
    private double clutchPosition = 45;

    [ObservableProperty]
    private bool isAdjusting;

    public bool IsSimpleValue => Kind == OverlayPreviewKind.SimpleValue;
    public bool IsBitePoint => Kind == OverlayPreviewKind.BitePoint;
    public bool IsClutchMode => Kind == OverlayPreviewKind.ClutchMode;

    /// <summary>
    /// Fails only when both bounds are set and min is greater than max: 80 and 20 fails, while 20
    /// and 20, or a null bound, passes.
    /// </summary>
    public static ValidationResult? ValidateMinNotAboveMax(double? value, ValidationContext context)
    {
        var vm = (EditableOverlayPreview)context.ObjectInstance;
        return vm.MinValue is { } min && vm.MaxValue is { } max && min > max
            ? new ValidationResult(ValidationStrings.Overlay_MinAboveMax, [nameof(MinValue)])
            : ValidationResult.Success;
    }

    /// <summary>
    /// Same comparison as the MinValue check, but the error is keyed to MaxValue so it appears on
    /// that field.
    /// </summary>
    public static ValidationResult? ValidateMaxNotBelowMin(double? value, ValidationContext context)
    {
        var vm = (EditableOverlayPreview)context.ObjectInstance;
        return vm.MinValue is { } min && vm.MaxValue is { } max && max < min
            ? new ValidationResult(ValidationStrings.Overlay_MaxBelowMin, [nameof(MaxValue)])
            : ValidationResult.Success;
    }

    public IOverlayState ToOverlayState()
    {
        // Any Kind other than BitePoint or ClutchMode, SimpleValue included, falls to the simple
        // value state, and all three states set AutoDismissMs to null.
        return Kind switch
        {
            OverlayPreviewKind.BitePoint => new BitePointOverlayState
            {
                ClutchMode = ClutchMode,
                BitePoint = BitePoint,
                CurrentClutchPosition = ClutchPosition,
                IsAdjusting = IsAdjusting,
                AutoDismissMs = null
            },
            OverlayPreviewKind.ClutchMode => new ClutchModeOverlayState
            {
                ClutchMode = ClutchMode,
                AutoDismissMs = null
            },
            _ => new SimpleValueOverlayState
            {
                Type = OverlayType,
                Title = Title,
                Value = Value,
                Unit = string.IsNullOrWhiteSpace(Unit) ? null : Unit,
                MinValue = MinValue,
                MaxValue = MaxValue,
                CurrentValue = CurrentValue,
                AutoDismissMs = null
            }
        };
    }

    /// <summary>
    /// Value "75" matches CurrentValue 75 inside the 0 to 100 range.
    /// </summary>
    public static EditableOverlayPreview CreateSimpleValuePreset() => new()
    {
        Kind = OverlayPreviewKind.SimpleValue,
        Title = "LED BRIGHTNESS",
        Value = "75",
        Unit = "%",
        MinValue = 0,
        MaxValue = 100,
        CurrentValue = 75,
        OverlayType = OverlayType.LedBrightness
    };

    /// <summary>
    /// These match the field defaults, so this preset differs from a new instance only in Kind.
    /// </summary>
    public static EditableOverlayPreview CreateBitePointPreset() => new()
    {
        Kind = OverlayPreviewKind.BitePoint,
        ClutchMode = ClutchMode.Combined,
        BitePoint = 62.5,
        ClutchPosition = 45
    };

    public static EditableOverlayPreview CreateClutchModePreset() => new()
    {
        Kind = OverlayPreviewKind.ClutchMode,
        ClutchMode = ClutchMode.Combined
    };
}
