/*
 * Holds one editable band entry of a conditional rule, with cross-field validation that keeps a
 * numeric threshold start from exceeding its end. Each threshold property has a custom validator
 * that reads both bounds from the entry. Each change handler revalidates the other bound, so an
 * error on the partner field appears or clears when either side moves.
 */
using System.ComponentModel.DataAnnotations;
using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Components;
using SimOs.Resources.Strings;

namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// An editable entry in a conditional rule's bands — mirrors <see cref="ConditionalRuleBandEntry"/>.
/// Typed new-panel tree, validation included.
/// </summary>
public partial class EditableConditionalRuleBandEntry : TrackableObject
{
    [ObservableProperty]
    public partial ComparisonOp Operator { get; set; }

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [CustomValidation(typeof(EditableConditionalRuleBandEntry), nameof(ValidateThresholdNotAboveEnd))]
    public partial double? NumericThreshold { get; set; }

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [CustomValidation(typeof(EditableConditionalRuleBandEntry), nameof(ValidateThresholdEndNotBelowStart))]
    public partial double? NumericThresholdEnd { get; set; }

    [ObservableProperty]
    public partial ThresholdNotation? NumericThresholdNotation { get; set; }

    [ObservableProperty]
    public partial string? StringThreshold { get; set; }

    [ObservableProperty]
    public partial double? ThresholdMultiplier { get; set; }

    [ObservableProperty]
    public partial string TargetValue { get; set; } = string.Empty;

    [ObservableProperty]
    public partial int? Priority { get; set; }

    /// <summary>
    /// Revalidating the end here keeps its error current: with start 10 and end 5 the end is
    /// flagged, and lowering the start to 3 clears that error without touching the end.
    /// </summary>
    partial void OnNumericThresholdChanged(double? value) =>
        ValidateProperty(NumericThresholdEnd, nameof(NumericThresholdEnd));

    partial void OnNumericThresholdEndChanged(double? value) =>
        ValidateProperty(NumericThreshold, nameof(NumericThreshold));

    /// <summary>
    /// The passed value is ignored; both bounds are read from the instance, so the check sees the
    /// pair as it is now. It passes when either bound is null, so only a fully specified range can
    /// fail.
    /// </summary>
    public static ValidationResult? ValidateThresholdNotAboveEnd(
        double? value, ValidationContext context)
    {
        // The validation context carries the entry being validated, which gives access to the
        // sibling bound.
        var entry = (EditableConditionalRuleBandEntry)context.ObjectInstance;
        // Equal bounds pass: start 5 and end 5 is valid, while start 8 and end 5 fails.
        if (entry.NumericThreshold is { } start
            && entry.NumericThresholdEnd is { } end
            && start > end)
            return new ValidationResult(ValidationStrings.Threshold_StartAboveEnd,
                [nameof(NumericThreshold)]);
        return ValidationResult.Success;
    }

    /// <summary>
    /// Same comparison as the start check, with the message attached to NumericThresholdEnd so each
    /// field shows its own error.
    /// </summary>
    public static ValidationResult? ValidateThresholdEndNotBelowStart(
        double? value, ValidationContext context)
    {
        var entry = (EditableConditionalRuleBandEntry)context.ObjectInstance;
        if (entry.NumericThreshold is { } start
            && entry.NumericThresholdEnd is { } end
            && end < start)
            return new ValidationResult(ValidationStrings.Threshold_EndBelowStart,
                [nameof(NumericThresholdEnd)]);
        return ValidationResult.Success;
    }

    /// <summary>Boundary: domain entry → editable entry.</summary>
    public static EditableConditionalRuleBandEntry FromDomain(ConditionalRuleBandEntry domain) => new()
    {
        Operator = domain.Operator,
        NumericThreshold = domain.NumericThreshold,
        NumericThresholdEnd = domain.NumericThresholdEnd,
        NumericThresholdNotation = domain.NumericThresholdNotation,
        StringThreshold = domain.StringThreshold,
        ThresholdMultiplier = domain.ThresholdMultiplier,
        TargetValue = domain.TargetValue,
        Priority = domain.Priority,
    };

    /// <summary>Boundary: back to a domain entry for serialization.</summary>
    public ConditionalRuleBandEntry ToDomain() => new()
    {
        Operator = Operator,
        NumericThreshold = NumericThreshold,
        NumericThresholdEnd = NumericThresholdEnd,
        NumericThresholdNotation = NumericThresholdNotation,
        StringThreshold = StringThreshold,
        ThresholdMultiplier = ThresholdMultiplier,
        TargetValue = TargetValue,
        Priority = Priority,
    };
}
