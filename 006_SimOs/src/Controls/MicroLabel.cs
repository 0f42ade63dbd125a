using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SimOs.Controls;

/// <summary>
/// A small caption label with letter tracking; reports its widest word so tables can size columns.
/// </summary>
public class MicroLabel : TextBlock
{
    public static readonly DependencyProperty TrackingProperty =
        DependencyProperty.Register(
            nameof(Tracking),
            typeof(double),
            typeof(MicroLabel),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Extra space after each character, in device-independent pixels.
    /// </summary>
    public double Tracking
    {
        get => (double)GetValue(TrackingProperty);
        set => SetValue(TrackingProperty, value);
    }

    /// <summary>
    /// Width of the widest word with tracking; the narrowest width that wraps without breaking a word.
    /// </summary>
    public double LongestWordWidth
    {
        get
        {
            var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            double widest = 0;
            foreach (string word in (Text ?? string.Empty).Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
            {
                var text = new FormattedText(word, CultureInfo.CurrentCulture, FlowDirection, typeface,
                    FontSize, Foreground, pixelsPerDip);
                widest = System.Math.Max(widest, text.WidthIncludingTrailingWhitespace + Tracking * word.Length);
            }

            return widest;
        }
    }
}
