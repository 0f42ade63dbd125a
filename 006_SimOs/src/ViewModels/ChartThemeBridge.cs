using System.Windows;
using System.Windows.Media;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace SimOs.ViewModels;

/// <summary>
/// Chart paints taken from the app theme's text and stroke brushes.
/// </summary>
internal static class ChartThemeBridge
{
    public static ChartThemePaints FromAppTheme() => new(
        new SolidColorPaint(ResourceColor("TextFillColorSecondaryBrush", new SKColor(0xC5, 0xC5, 0xC5))),
        new SolidColorPaint(ResourceColor("ControlStrokeColorDefaultBrush", new SKColor(0x40, 0x40, 0x40))));

    private static SKColor ResourceColor(string key, SKColor fallback) =>
        Application.Current?.TryFindResource(key) is SolidColorBrush brush
            ? new SKColor(brush.Color.R, brush.Color.G, brush.Color.B, brush.Color.A)
            : fallback;
}

internal sealed record ChartThemePaints(SolidColorPaint AxisText, SolidColorPaint Gridline);
