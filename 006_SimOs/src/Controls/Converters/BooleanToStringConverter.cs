using System;
using System.Globalization;
using System.Windows.Data;

namespace SimOs.Controls.Converters;

/// <summary>
/// Converts a boolean value to a string based on whether it's true or false.
/// </summary>
[ValueConversion(typeof(bool), typeof(string))]
public class BooleanToStringConverter : IValueConverter
{
    /// <summary>
    /// Gets or sets the string value to return when the input is true.
    /// </summary>
    public string TrueValue { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the string value to return when the input is false.
    /// </summary>
    public string FalseValue { get; set; } = string.Empty;

    /// <summary>
    /// Converts a boolean value to a string.
    /// </summary>
    /// <param name="value">The boolean value to convert.</param>
    /// <param name="targetType">The target type (should be string).</param>
    /// <param name="parameter">Optional parameter to override the true/false strings, separated by '|'.</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>The converted string.</returns>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or any non-boolean value shows the false text.
        if (value is not bool boolValue)
        {
            return FalseValue ?? string.Empty;
        }

        // Parameter can be used to specify custom values like "Un-Maximize|Maximize"
        if (parameter is string param && param.Contains('|'))
        {
            // Splits only at the first bar, so "A|B|C" shows "A" for true and "B|C" for false; a
            // parameter without a bar uses TrueValue and FalseValue.
            var parts = param.Split('|', 2);
            return boolValue ? parts[0] : parts[1];
        }

        return boolValue ? TrueValue : FalseValue;
    }

    /// <summary>
    /// Converts a string back to a boolean value. Not implemented.
    /// </summary>
    /// <param name="value">The string value to convert back.</param>
    /// <param name="targetType">The target type.</param>
    /// <param name="parameter">Optional parameter.</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>Not implemented.</returns>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
