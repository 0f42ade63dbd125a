/*
 * Reports whether a bound double width is at or below a threshold given as the converter
 * parameter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SimOs.Controls.Converters;

/// <summary>
/// Boolean converter that returns whether a width value is at or below a threshold.
/// Accepts double, int, or string threshold via ConverterParameter.
/// </summary>
public sealed class WidthAtMostConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-double value, including null, or an unreadable parameter gives false instead of an
        // exception. For example, width 480 with parameter "600" gives true, and width 720 with
        // "600" gives false.
        if (value is double width && TryReadThreshold(parameter, culture, out double threshold))
        {
            return width <= threshold;
        }

        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static bool TryReadThreshold(object parameter, CultureInfo culture, out double threshold)
    {
        switch (parameter)
        {
            case double number:
                threshold = number;
                return true;
            case int number:
                threshold = number;
                return true;
            // The binding culture is tried first and invariant culture second. So "600.5" still
            // parses under a culture that uses a comma as its decimal separator, because
            // NumberStyles.Float does not allow thousands separators.
            case string text when double.TryParse(text, System.Globalization.NumberStyles.Float, culture, out threshold):
                return true;
            case string text when double.TryParse(text, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out threshold):
                return true;
        }

        threshold = 0;
        return false;
    }
}
