/*
 * Places gradient-stop chips along a track: Convert maps a stop's 0–1 position to a chip's left
 * offset, and PositionAt maps a chip's centre back to a position.
 */
using System.Globalization;
using System.Windows.Data;

namespace SimOs.Views.Controls.LedEffects;

public sealed class GradientStopChipOffsetConverter : IMultiValueConverter
{
    public const double StripInset = 8;
    public const double ChipWidth = 16;

    public static double ChipLeft(double position, double trackWidth)
    {
        // The two StripInset terms cancel, leaving position times the usable width; for example,
        // position 0.5 on a 216-wide track gives 0.5 × 200 = 100, and a track narrower than a chip
        // gives 0.
        return StripInset + position * System.Math.Max(0, trackWidth - ChipWidth) - StripInset;
    }

    public static double PositionAt(double centerX, double trackWidth)
    {
        var ends = trackWidth - ChipWidth;
        // Returns NaN when the track is no wider than a chip, instead of dividing by zero or a
        // negative width.
        return ends <= 0 ? double.NaN : (centerX - StripInset) / ends;
    }

    public object Convert(object[] values, System.Type targetType, object parameter, CultureInfo culture)
    {
        // Any other input, such as an unset binding value, gives an offset of 0.
        return values is [double position, double trackWidth]
            ? ChipLeft(position, trackWidth)
            : 0.0;
    }

    public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new System.NotSupportedException();
    }
}
