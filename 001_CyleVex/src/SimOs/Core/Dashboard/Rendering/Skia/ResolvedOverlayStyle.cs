/*
 * Builds one flat set of overlay drawing values that need no further null checks. For each value,
 * a per-surface override wins where it is set, and otherwise the theme value is used. Colours are
 * converted from ArgbColor to SkiaSharp's SKColor once, at construction. Sizes are cast to float,
 * the type Skia drawing calls take. The element renderer receives this struct and uses these
 * values as its fallbacks whenever an element has no override of its own.
 */
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Led.Gradient;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Fully resolved visual style for overlay rendering. Merges DashboardTheme defaults
/// with SurfaceStyleOverrides so the renderer never has to check for null overrides.
/// </summary>
public record struct ResolvedOverlayStyle
{
    public SKColor BackgroundColor;
    public SKColor BorderColor;
    public float BorderThickness;
    public float CornerRadius;
    public SKColor ForegroundColor;
    public SKColor AccentColor;
    public SKColor LabelColor;
    public SKColor BarBackgroundColor;
    public SKColor BarFillColor;
    public string FontFamily;
    public float BaseFontSize;
    public float LabelFontSize;
    public float BackgroundOpacity;

    /// <summary>
    /// Creates a resolved style by merging theme defaults with per-surface overrides.
    /// </summary>
    public ResolvedOverlayStyle(DashboardTheme theme, SurfaceStyleOverrides? overrides)
    {
        BackgroundColor = Resolve(overrides?.BackgroundColor, theme.OverlayBackgroundColor);
        BorderColor = Resolve(overrides?.BorderColor, theme.OverlayBorderColor);
        // A null overrides object makes every `overrides?.X` null, so each field falls back to the
        // theme, and the whole style equals the theme defaults.
        BorderThickness = (float)(overrides?.BorderThickness ?? theme.OverlayBorderThickness);
        CornerRadius = (float)(overrides?.CornerRadius ?? theme.OverlayCornerRadius);
        ForegroundColor = Resolve(overrides?.ForegroundColor, theme.ForegroundColor);
        AccentColor = Resolve(overrides?.AccentColor, theme.AccentColor);
        LabelColor = Resolve(overrides?.LabelColor, theme.LabelColor);
        BarBackgroundColor = Resolve(overrides?.BarBackgroundColor, theme.OverlayBarBackgroundColor);
        BarFillColor = Resolve(overrides?.BarFillColor, theme.OverlayBarFillColor);
        FontFamily = overrides?.FontFamily ?? theme.OverlayFontFamily;
        BaseFontSize = (float)(overrides?.BaseFontSize ?? theme.BaseFontSize);
        LabelFontSize = (float)(overrides?.LabelFontSize ?? theme.LabelFontSize);
        // The theme supplies no opacity, so without an override the background is fully opaque
        // (1.0).
        BackgroundOpacity = (float)(overrides?.BackgroundOpacity ?? 1.0);
    }

    /// <summary>
    /// The override wins whenever it has a value, and the colour is converted to SKColor in either
    /// case.
    /// </summary>
    private static SKColor Resolve(ArgbColor? overlayOverride, ArgbColor themeDefault)
    {
        return (overlayOverride ?? themeDefault).ToSkColor();
    }
}
