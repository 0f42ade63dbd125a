using System.Windows.Media;

namespace SimOs.Views.Controls.Led;

/// <summary>
/// Picks a legible caption brush for text painted on a lit LED dot: black or white,
/// chosen from the dot's fill after compositing any translucency over a gray backdrop.
/// </summary>
public static class LedDotContrast
{
    // Relative luminance at which black and white text give about equal contrast.
    private const double LuminanceThreshold = 0.179;

    // Gray (#AAAAAA) that translucent fills are composited over.
    private const byte CheckerboardBackdrop = 170;

    /// <summary>
    /// Black when the composited fill is light enough; white otherwise.
    /// </summary>
    public static Color ForegroundFor(Color fill)
    {
        // Translucent fills are judged by what shows on screen, not by their raw channels.
        var effective = CompositeOverBackdrop(fill);
        if (RelativeLuminance(effective) > LuminanceThreshold)
        {
            return Colors.Black;
        }
        return Colors.White;
    }

    public static Brush ForegroundBrushFor(Color fill)
    {
        var brush = new SolidColorBrush(ForegroundFor(fill));
        // Frozen so the brush can be shared across threads without change tracking.
        brush.Freeze();
        return brush;
    }

    private static Color CompositeOverBackdrop(Color fill)
    {
        double a = fill.A / 255.0;
        return Color.FromRgb(
            Blend(fill.R, a),
            Blend(fill.G, a),
            Blend(fill.B, a));
    }

    /// <summary>
    /// Alpha 0 gives the backdrop 170 and alpha 1 the channel itself.
    /// </summary>
    private static byte Blend(byte channel, double alpha)
        => (byte)Math.Round(channel * alpha + CheckerboardBackdrop * (1.0 - alpha));

    private static double RelativeLuminance(Color color)
        => 0.2126 * Linearize(color.R)
         + 0.7152 * Linearize(color.G)
         + 0.0722 * Linearize(color.B);

    private static double Linearize(byte channel)
    {
        double c = channel / 255.0;
        // sRGB decoding. A fully transparent fill becomes 170 gray: 170/255 ≈ 0.667, which
        // linearizes to ≈ 0.40, above 0.179, so the text is black.
        return c <= 0.04045
            ? c / 12.92
            : Math.Pow((c + 0.055) / 1.055, 2.4);
    }
}
