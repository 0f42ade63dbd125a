using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SimOs.Controls.Converters;

/// <summary>
/// Two-value converter that computes fit margins for the shell content viewport.
/// Values: [0] = available width, [1] = measured content width.
/// Returns half the horizontal margin (left or right) to centre the content.
/// </summary>
public sealed class UniformFitMarginConverter : IMultiValueConverter
{
    /// <summary>
    /// Fewer than two values, a non-double value or NaN in either slot gives a zero margin instead
    /// of throwing.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length >= 2 &&
            values[0] is double availableWidth &&
            values[1] is double contentWidth &&
            !double.IsNaN(availableWidth) &&
            !double.IsNaN(contentWidth))
        {
            // The margin is clamped at zero so content wider than the viewport never gets a
            // negative margin. For example, 1000 available and 800 content gives 100 per side.
            return Math.Max(0.0, (availableWidth - contentWidth) / 2.0);
        }

        return 0.0;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
