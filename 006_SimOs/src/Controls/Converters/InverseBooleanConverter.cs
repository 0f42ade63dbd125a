using System;
using System.Globalization;
using System.Windows.Data;

namespace SimOs.Controls.Converters;

/// <summary>
/// Converts a boolean value to its inverse, both ways.
/// </summary>
[ValueConversion(typeof(bool), typeof(bool))]
public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is not true;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is not true;
    }
}
