/*
 * WPF ValidationRule types for editor inputs: ranged doubles and integers, font weights, hex and
 * RGB colours, identifiers, required text, and comma-separated integer lists. Each rule normalises
 * the incoming value, usually to trimmed text, tests it, and returns ValidResult or a failed
 * result. The failure message comes from ValidationRuleMessages.Resolve, which uses the authored
 * ErrorMessage when it is non-empty and otherwise a localized ValidationStrings fallback. The two
 * integer-range rules instead return ErrorMessage directly. The double-range rules share
 * NumericValue, which detects blank input and converts boxed numbers or culture-parsed strings to
 * double.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SimOs.Resources.Strings;
using Wpf.Ui.Controls;

namespace SimOs.Controls.Validation;

/// <summary>
/// Accepts a numeric value or numeric string within Minimum..Maximum inclusive. The defaults span
/// the whole double range, so with unset bounds the rule only rejects non-numbers.
/// </summary>
public sealed class DoubleRangeValidationRule : ValidationRule
{
    public double Minimum { get; set; } = double.MinValue;

    public double Maximum { get; set; } = double.MaxValue;

    public string Units { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;

    public bool AllowsEmpty { get; set; }

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        // Null or whitespace counts as empty. When AllowsEmpty is false, empty input reports the
        // not-a-number message rather than a separate missing-value message.
        if (NumericValue.IsEmpty(value))
        {
            return AllowsEmpty
                ? ValidationResult.ValidResult
                : new ValidationResult(
                    false,
                    ValidationRuleMessages.Resolve(ErrorMessage, ValidationStrings.Range_NotANumber));
        }

        if (!NumericValue.TryRead(value, cultureInfo, out var number))
        {
            return new ValidationResult(
                false,
                ValidationRuleMessages.Resolve(ErrorMessage, ValidationStrings.Range_NotANumber));
        }

        // Example: with Minimum 0, Maximum 100 and Units "%", the input "150" fails with the range
        // message, which Range builds from 0, 100 and "%".
        if (number < Minimum || number > Maximum)
        {
            return new ValidationResult(
                false,
                ValidationRuleMessages.Resolve(
                    ErrorMessage,
                    ValidationRuleMessages.Range(Minimum, Maximum, Units)));
        }

        return ValidationResult.ValidResult;
    }
}

/// <summary>
/// Accepts a name listed in Items, compared case-insensitively after trimming, or an
/// invariant-culture integer within Minimum..Maximum inclusive.
/// </summary>
public sealed class FontWeightValidationRule : ValidationRule
{
    public string ErrorMessage { get; set; } = string.Empty;

    public IEnumerable<string> Items { get; set; }

    /// <summary>
    /// Both bounds default to 0, so unless they are set, only the integer 0 passes the numeric
    /// branch.
    /// </summary>
    public int Minimum { get; set; }

    public int Maximum { get; set; }

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        var text = (value as string ?? value?.ToString() ?? string.Empty).Trim();
        if (Items is not null && Items.Any(item => string.Equals(item, text, StringComparison.OrdinalIgnoreCase)))
        {
            return ValidationResult.ValidResult;
        }

        // Example: with Minimum 100 and Maximum 900, "bold" can pass only through Items. "700"
        // passes, "950" fails the range check, and "7.5" fails to parse.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) &&
            number >= Minimum &&
            number <= Maximum)
        {
            return ValidationResult.ValidResult;
        }

        return new ValidationResult(
            false,
            ValidationRuleMessages.Resolve(ErrorMessage, ValidationStrings.FontWeight_Invalid));
    }
}

public sealed class HexColorValidationRule : ValidationRule
{
    public string ErrorMessage { get; set; } = string.Empty;

    public bool AllowsEmpty { get; set; }

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        // Non-string values are checked by their ToString text, and null becomes empty.
        var text = (value as string ?? value?.ToString() ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return AllowsEmpty ? ValidationResult.ValidResult : Failure();
        }

        // A single leading '#' is optional; only the text after it is counted and checked.
        if (text.StartsWith('#'))
        {
            text = text[1..];
        }

        // Accepts 3, 6 or 8 hex digits in either case, such as "#FFF", "ff8800" or "#80FF8800".
        // Four digits or any non-hex character fail.
        if (text.Length is not (3 or 6 or 8) || text.Any(character => !Uri.IsHexDigit(character)))
        {
            return Failure();
        }

        return ValidationResult.ValidResult;
    }

    private ValidationResult Failure()
    {
        return new ValidationResult(
            false,
            ValidationRuleMessages.Resolve(ErrorMessage, ValidationStrings.HexColor_Invalid));
    }
}

public sealed class IdentifierValidationRule : ValidationRule
{
    public string ErrorMessage { get; set; } = string.Empty;

    public bool AllowsSpaces { get; set; }

    public int MaximumLength { get; set; }

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        var text = (value as string ?? value?.ToString() ?? string.Empty).Trim();
        // Text that is empty after trimming reports the required-text message, not the identifier
        // message.
        if (text.Length == 0)
        {
            return new ValidationResult(
                false,
                ValidationRuleMessages.Resolve(ErrorMessage, ValidationStrings.RequiredText_Missing));
        }

        // A MaximumLength of 0 or less means no length limit.
        if (MaximumLength > 0 && text.Length > MaximumLength)
        {
            return Failure();
        }

        // char.IsLetterOrDigit accepts non-ASCII letters and digits too. Only interior spaces can
        // occur here, because leading and trailing ones were trimmed, and they pass only when
        // AllowsSpaces is set.
        foreach (var character in text)
        {
            var valid = char.IsLetterOrDigit(character) ||
                        character == '-' ||
                        character == '_' ||
                        (character == ' ' && AllowsSpaces);
            if (!valid)
            {
                return Failure();
            }
        }

        return ValidationResult.ValidResult;
    }

    private ValidationResult Failure()
    {
        return new ValidationResult(
            false,
            ValidationRuleMessages.Resolve(ErrorMessage, ValidationStrings.Identifier_Invalid));
    }
}

public sealed class IntegerListValidationRule : ValidationRule
{
    /// <summary>
    /// Unlike the other rules, this one accepts empty input by default.
    /// </summary>
    public bool AllowsEmpty { get; set; } = true;

    public string ErrorMessage { get; set; } = string.Empty;

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        var text = (value as string ?? value?.ToString() ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return AllowsEmpty ? ValidationResult.ValidResult : Failure();
        }

        // Empty segments are dropped, so "1,,2" and "1,2," pass. Text made only of commas leaves
        // no parts and fails.
        var parts = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return Failure();
        }

        foreach (var part in parts)
        {
            // Each part is parsed with the supplied culture, so "-3" passes, while "1.5", "2 3" or
            // a value beyond the int range fails.
            if (!int.TryParse(part, NumberStyles.Integer, cultureInfo, out _))
            {
                return Failure();
            }
        }

        return ValidationResult.ValidResult;
    }

    private ValidationResult Failure()
    {
        return new ValidationResult(
            false,
            ValidationRuleMessages.Resolve(ErrorMessage, ValidationStrings.IntegerList_Invalid));
    }
}

/// <summary>
/// Only boxed int or double values can pass; strings and other numeric types such as long always
/// fail. A double passes only when it is whole and within range, so 5.0 passes and 5.5 fails.
/// </summary>
public sealed class IntegerRangeValidationRule : ValidationRule
{
    public int Minimum { get; set; }

    public int Maximum { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        if (value is int integer && integer >= Minimum && integer <= Maximum)
        {
            return ValidationResult.ValidResult;
        }

        if (value is double number && number >= Minimum && number <= Maximum && number == Math.Truncate(number))
        {
            return ValidationResult.ValidResult;
        }

        // ErrorMessage is returned as is with no fallback, so an unset message gives an empty
        // error text.
        return new ValidationResult(false, ErrorMessage);
    }
}

public sealed class NullableIntegerRangeValidationRule : ValidationRule
{
    public int Minimum { get; set; }

    public int Maximum { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        // Null means no value and is valid. Otherwise the same checks as
        // IntegerRangeValidationRule apply.
        if (value is null)
        {
            return ValidationResult.ValidResult;
        }

        if (value is int integer && integer >= Minimum && integer <= Maximum)
        {
            return ValidationResult.ValidResult;
        }

        if (value is double number && number >= Minimum && number <= Maximum && number == Math.Truncate(number))
        {
            return ValidationResult.ValidResult;
        }

        return new ValidationResult(false, ErrorMessage);
    }
}

public sealed class NumberBoxRangeValidationRule : ValidationRule
{
    public string Units { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;

    public bool AllowsEmpty { get; set; }

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        // Without a binding owner the bounds are the full double range, so only emptiness and
        // parseability are checked.
        return Validate(value, cultureInfo, double.MinValue, double.MaxValue);
    }

    /// <summary>
    /// WPF calls this overload with the binding expression. When the binding's target is a
    /// NumberBox, that control's Minimum and Maximum become the bounds, so they need not be
    /// repeated on the rule.
    /// </summary>
    public override ValidationResult Validate(object value, CultureInfo cultureInfo, System.Windows.Data.BindingExpressionBase owner)
    {
        if (owner?.Target is not NumberBox numberBox)
        {
            return Validate(value, cultureInfo);
        }

        return Validate(value, cultureInfo, numberBox.Minimum, numberBox.Maximum);
    }

    private ValidationResult Validate(object value, CultureInfo cultureInfo, double minimum, double maximum)
    {
        if (NumericValue.IsEmpty(value))
        {
            return AllowsEmpty
                ? ValidationResult.ValidResult
                : new ValidationResult(
                    false,
                    ValidationRuleMessages.Resolve(ErrorMessage, ValidationStrings.Range_NotANumber));
        }

        if (!NumericValue.TryRead(value, cultureInfo, out var number))
        {
            return new ValidationResult(
                false,
                ValidationRuleMessages.Resolve(ErrorMessage, ValidationStrings.Range_NotANumber));
        }

        if (number < minimum || number > maximum)
        {
            return new ValidationResult(
                false,
                ValidationRuleMessages.Resolve(
                    ErrorMessage,
                    ValidationRuleMessages.Range(minimum, maximum, Units)));
        }

        return ValidationResult.ValidResult;
    }
}

internal static class NumericValue
{
    /// <summary>
    /// Only null and blank strings count as empty; a boxed 0 is a number, not empty.
    /// </summary>
    internal static bool IsEmpty(object value)
    {
        return value is null || (value is string text && string.IsNullOrWhiteSpace(text));
    }

    internal static bool TryRead(object value, CultureInfo cultureInfo, out double number)
    {
        switch (value)
        {
            // A double NaN is rejected here, while infinities are left to the caller's range
            // check.
            case double doubleValue:
                number = doubleValue;
                return !double.IsNaN(doubleValue);
            case float floatValue:
                number = floatValue;
                return true;
            case int integer:
                number = integer;
                return true;
            case long longValue:
                number = longValue;
                return true;
            case short shortValue:
                number = shortValue;
                return true;
            case byte byteValue:
                number = byteValue;
                return true;
            // The decimal cast stays within double range but may round digits beyond double
            // precision.
            case decimal decimalValue:
                number = (double)decimalValue;
                return true;
            case string text:
                // Strings are parsed with NumberStyles.Float in the given culture, or the current
                // culture when none is passed. Thousands separators are not allowed, so "1,000"
                // fails in en-US, while de-DE reads "1,5" as 1.5.
                return double.TryParse(text.Trim(), NumberStyles.Float, cultureInfo ?? CultureInfo.CurrentCulture, out number);
            default:
                number = default;
                return false;
        }
    }
}

public sealed class RequiredTextValidationRule : ValidationRule
{
    /// <summary>
    /// MinimumLength defaults to 1, so empty or whitespace-only text fails. A MaximumLength of 0
    /// means no upper limit.
    /// </summary>
    public int MinimumLength { get; set; } = 1;

    public int MaximumLength { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        // Length is measured after trimming, so "  ab " counts as 2 characters.
        var text = (value as string ?? value?.ToString() ?? string.Empty).Trim();
        if (text.Length < MinimumLength)
        {
            return Failure();
        }

        if (MaximumLength > 0 && text.Length > MaximumLength)
        {
            return Failure();
        }

        return ValidationResult.ValidResult;
    }

    private ValidationResult Failure()
    {
        return new ValidationResult(
            false,
            ValidationRuleMessages.Resolve(ErrorMessage, ValidationStrings.RequiredText_Missing));
    }
}

public sealed class RgbColorValidationRule : ValidationRule
{
    /// <summary>
    /// Components may be separated by commas, spaces or semicolons, in any mix.
    /// </summary>
    private static readonly char[] Separators = [',', ' ', ';'];

    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// Returns the parsed components as well as success. The outputs are assigned only after all
    /// three parts parse, so on any failure they stay 0.
    /// </summary>
    public static bool TryParse(string text, out byte red, out byte green, out byte blue)
    {
        red = green = blue = 0;
        // Example: "255, 128;0" splits into three parts and succeeds, while "255 128" or "1,2,3,4"
        // fails the count check.
        var parts = (text ?? string.Empty)
            .Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 3)
        {
            return false;
        }

        var values = new byte[3];
        for (var index = 0; index < 3; index++)
        {
            // NumberStyles.None rejects signs, decimal points and thousands separators, and byte
            // rejects values above 255, so "256" or "-1" fails.
            if (!byte.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out values[index]))
            {
                return false;
            }
        }

        red = values[0];
        green = values[1];
        blue = values[2];
        return true;
    }

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        return TryParse(value as string ?? value?.ToString(), out _, out _, out _)
            ? ValidationResult.ValidResult
            : new ValidationResult(
                false,
                ValidationRuleMessages.Resolve(ErrorMessage, ValidationStrings.RgbColor_Invalid));
    }
}

internal static class ValidationRuleMessages
{
    /// <summary>
    /// An empty authored message, which is every rule's default, selects the localized fallback.
    /// </summary>
    internal static string Resolve(string authored, string fallback)
    {
        return string.IsNullOrEmpty(authored) ? fallback : authored;
    }

    /// <summary>
    /// Bounds are formatted in the current culture. A null or blank unit selects the two-argument
    /// format; otherwise the unit is passed as a third argument.
    /// </summary>
    internal static string Range(object minimum, object maximum, string unit)
    {
        return string.IsNullOrWhiteSpace(unit)
            ? string.Format(
                CultureInfo.CurrentCulture,
                ValidationStrings.Range_OutOfRangeFormat,
                minimum,
                maximum)
            : string.Format(
                CultureInfo.CurrentCulture,
                ValidationStrings.Range_OutOfRangeWithUnitFormat,
                minimum,
                maximum,
                unit);
    }
}
