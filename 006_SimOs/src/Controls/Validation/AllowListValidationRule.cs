using System.Globalization;
using System.Windows.Controls;
using SimOs.Resources.Strings;

namespace SimOs.Controls.Validation;

/// <summary>
/// Validates text values against an approved item list.
/// </summary>
public sealed class AllowListValidationRule : ValidationRule
{
    /// <summary>
    /// Gets or sets approved values.
    /// </summary>
    public IEnumerable<string>? Items { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the comparison ignores case.
    /// </summary>
    public bool IgnoresCase { get; set; } = true;

    /// <summary>
    /// Gets or sets the error message.
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether an empty value is acceptable.
    /// </summary>
    public bool AllowsEmpty { get; set; }

    /// <inheritdoc />
    public override ValidationResult Validate(object? value, CultureInfo cultureInfo)
    {
        // Non-string values are matched by their ToString() text, and null becomes empty.
        // Surrounding whitespace is trimmed, so " abc " matches "abc".
        var text = (value as string ?? value?.ToString() ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return AllowsEmpty ? ValidationResult.ValidResult : Failure();
        }

        // With no list set, every non-empty value passes.
        if (Items is null)
        {
            return ValidationResult.ValidResult;
        }

        var comparison = IgnoresCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // Items are compared as stored, without trimming, so an approved entry with a leading
        // space can never match the trimmed input.
        var isValid = Items.Any(item => string.Equals(item, text, comparison));
        return isValid ? ValidationResult.ValidResult : Failure();
    }

    private ValidationResult Failure()
    {
        // A blank ErrorMessage is meant to fall back to the default allow-list text.
        return new ValidationResult(false, ValidationRuleMessages.Resolve(
            ErrorMessage,
            ValidationStrings.AllowList_NotAllowed));
    }
}
