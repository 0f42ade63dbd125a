using System;
using System.Globalization;
using System.Windows.Data;
using SimOs.Core.Localization;

namespace SimOs.Controls.Converters;

/// <summary>
/// Shows an enum value by its <see cref="EnumDisplayNames"/> label; one way only.
/// </summary>
[ValueConversion(typeof(Enum), typeof(string))]
public class EnumDisplayNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is Enum member ? EnumDisplayNames.Get(member) : value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
