using System.ComponentModel.DataAnnotations;
using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Components;
using SimOs.Resources.Strings;

namespace SimOs.Core.Dashboard.Editor
{
    /// <summary>
    /// A conditional-style rule, with validation surfaced for the rule's
    /// start/end numeric thresholds.
    /// </summary>
    public partial class EditableConditionalRule : TrackableObject
    {
        [ObservableProperty]
        [NotifyPropertyTrackChanges]
        private string _property = string.Empty;

        [ObservableProperty]
        [NotifyPropertyTrackChanges]
        private ComparisonOp _operator;

        /// <summary>
        /// Validated on every set through the toolkit's NotifyDataErrorInfo; null is always
        /// accepted, since the check only applies when both thresholds hold a number.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyTrackChanges]
        [NotifyDataErrorInfo]
        [CustomValidation(typeof(EditableConditionalRule), nameof(ValidateThresholdNotAboveEnd))]
        private double? _numericThreshold;

        [ObservableProperty]
        [NotifyPropertyTrackChanges]
        [NotifyDataErrorInfo]
        [CustomValidation(typeof(EditableConditionalRule), nameof(ValidateThresholdEndNotBelowStart))]
        private double? _numericThresholdEnd;

        [ObservableProperty]
        [NotifyPropertyTrackChanges]
        private ThresholdNotation? _numericThresholdNotation;

        [ObservableProperty]
        [NotifyPropertyTrackChanges]
        private string? _stringThreshold;

        [ObservableProperty]
        [NotifyPropertyTrackChanges]
        private string? _propertyThreshold;

        /// <summary>
        /// Defaults to 1.0 for a rule built with new; FromDomain overwrites it with the domain
        /// value.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyTrackChanges]
        private double _thresholdMultiplier = 1.0;

        [ObservableProperty]
        [NotifyPropertyTrackChanges]
        private string _targetStyleProperty = string.Empty;

        [ObservableProperty]
        [NotifyPropertyTrackChanges]
        private string _targetValue = string.Empty;

        [ObservableProperty]
        [NotifyPropertyTrackChanges]
        private int _priority;

        [SuppressMessage(
            "CodeQuality",
            "IDE0060:Remove unused parameter",
            Justification = "Validation signature is required by ValidationContext.")]
        public static ValidationResult? ValidateThresholdNotAboveEnd(double? value, ValidationContext context)
        {
            // Both thresholds are read from the instance rather than from the value argument, so
            // the check compares the pair as currently stored; the cast throws if the context
            // holds any other type.
            var instance = (EditableConditionalRule)context.ObjectInstance;
            // Strict comparison: start 5 with end 5 passes, start 10 with end 5 fails, and a null
            // on either side skips the check.
            if(instance.NumericThreshold is double start &&
                instance.NumericThresholdEnd is double end &&
                start > end)
            {
                // The error is tied only to NumericThreshold, so the editor marks the start field
                // while the mirror validator marks the end field.
                return new ValidationResult(ValidationStrings.Threshold_StartAboveEnd, new[] { nameof(NumericThreshold) });
            }
            return ValidationResult.Success;
        }

        [SuppressMessage(
            "CodeQuality",
            "IDE0060:Remove unused parameter",
            Justification = "Validation signature is required by ValidationContext.")]
        public static ValidationResult? ValidateThresholdEndNotBelowStart(double? value, ValidationContext context)
        {
            var instance = (EditableConditionalRule)context.ObjectInstance;
            // Same pair test from the end's side: with start 10 and end 5, both fields carry an
            // error, one from each validator.
            if(instance.NumericThresholdEnd is double end &&
                instance.NumericThreshold is double start &&
                end < start)
            {
                return new ValidationResult(ValidationStrings.Threshold_EndBelowStart, new[] { nameof(NumericThresholdEnd) });
            }
            return ValidationResult.Success;
        }

        /// <summary>
        /// Build an editable view of an existing domain rule.
        /// </summary>
        public static EditableConditionalRule FromDomain(ConditionalRule domain)
        {
            // The initializer goes through the generated setters, so hooks and validation run per
            // assignment; NumericThreshold is set before NumericThresholdEnd, so by the end
            // assignment both values are present and both get checked.
            return new EditableConditionalRule
            {
                Property = domain.Property,
                Operator = domain.Operator,
                NumericThreshold = domain.NumericThreshold,
                NumericThresholdEnd = domain.NumericThresholdEnd,
                NumericThresholdNotation = domain.NumericThresholdNotation,
                StringThreshold = domain.StringThreshold,
                PropertyThreshold = domain.PropertyThreshold,
                ThresholdMultiplier = domain.ThresholdMultiplier,
                TargetStyleProperty = domain.TargetStyleProperty,
                TargetValue = domain.TargetValue,
                Priority = domain.Priority,
            };
        }

        /// <summary>
        /// Materialise the editable rule back into a domain rule for save.
        /// </summary>
        public ConditionalRule ToDomain()
        {
            // Copies every editable field into a fresh domain object, mirroring FromDomain field
            // for field.
            return new ConditionalRule
            {
                Property = Property,
                Operator = Operator,
                NumericThreshold = NumericThreshold,
                NumericThresholdEnd = NumericThresholdEnd,
                NumericThresholdNotation = NumericThresholdNotation,
                StringThreshold = StringThreshold,
                PropertyThreshold = PropertyThreshold,
                ThresholdMultiplier = ThresholdMultiplier,
                TargetStyleProperty = TargetStyleProperty,
                TargetValue = TargetValue,
                Priority = Priority,
            };
        }

        /// <summary>
        /// Re-runs the end validator after the start changes: with start 10 and end 5, lowering
        /// start to 3 would otherwise leave the stale EndBelowStart error on the end field.
        /// </summary>
        partial void OnNumericThresholdChanged(double? value)
        {
            ValidateProperty(NumericThresholdEnd, nameof(NumericThresholdEnd));
        }

        /// <summary>
        /// Mirror of the hook above, so raising the end past the start also clears the start
        /// field's StartAboveEnd error.
        /// </summary>
        partial void OnNumericThresholdEndChanged(double? value)
        {
            ValidateProperty(NumericThreshold, nameof(NumericThreshold));
        }
    }
}
