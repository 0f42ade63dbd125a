/*
 * Maps a bound value to a WPF UI control appearance: only a boxed true gives Primary, while false,
 * null or any non-bool gives Secondary, and ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SimOs.Controls.Converters;

public class BoolToAppearanceConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true
            ? Wpf.Ui.Controls.ControlAppearance.Primary
            : Wpf.Ui.Controls.ControlAppearance.Secondary;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
