/*
 * Checks dashboard theme and component colors against minimum contrast ratios and reports each
 * failing or unprovable pair. It first works out the solid color behind each painted layer, going
 * from the dashboard background to the pod, the component and the bar. A translucent layer is
 * blended over its parent, an opaque one replaces it, and an image or gradient makes the surface
 * indeterminate. AddIfFailing then picks the text or non-text minimum and records an issue when
 * the surface is unknown or ContrastRatio falls short. ContrastRatio blends translucent colors
 * into opaque ones and compares their relative luminances.
 */
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Dashboard.Rendering.Skia.Components;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// The WCAG role of a painted pixel. Text needs 4.5:1 against its immediate surface; graphics need 3:1.
/// </summary>
public enum DashboardContrastRequirement
{
    Text,
    NonText,
}

/// <summary>
/// A contrast failure or an inability to prove contrast because the surface is an image or gradient.
/// </summary>
public sealed record DashboardContrastIssue(
    string Scope,
    string ForegroundName,
    string BackgroundName,
    DashboardContrastRequirement Requirement,
    double Ratio,
    double RequiredRatio,
    bool IsIndeterminate = false)
{
    public string PairName => $"{ForegroundName} on {BackgroundName}";
    public string RequirementName => Requirement == DashboardContrastRequirement.Text ? "text" : "non-text graphics";
    /// <summary>
    /// Indeterminate issues carry a NaN ratio, so their message leaves the ratio out and states
    /// only the requirement.
    /// </summary>
    public string Message => IsIndeterminate
        ? $"{PairName} contrast cannot be verified because the background is an image or gradient; {RequiredRatio:F1}:1 is required for {RequirementName}."
        : $"{PairName} contrast is {Ratio:F1}:1; {RequiredRatio:F1}:1 is required for {RequirementName}.";
}

/// <summary>
/// The solid color immediately behind a painted pixel, or an indication that no color can be proven.
/// </summary>
internal readonly record struct EffectiveSurface(SKColor Color, bool IsIndeterminate)
{
    /// <summary>
    /// Its color is the default transparent black; code in this file checks IsIndeterminate before
    /// reading Color.
    /// </summary>
    public static readonly EffectiveSurface Indeterminate = new(default, true);

    public static EffectiveSurface Solid(SKColor color) => new(color, false);
}

/// <summary>
/// Applies the editor runtime's cascade and WCAG relative-luminance equation without reading UI controls or theme resources.
/// </summary>
public static class DashboardContrastAnalyzer
{
    private const double TextContrastMinimum = 4.5;
    private const double NonTextContrastMinimum = 3.0;

    /// <summary>
    /// A null theme gives an empty list rather than an exception.
    /// </summary>
    public static IReadOnlyList<DashboardContrastIssue> AnalyzeTheme(EditableDashboardTheme? theme)
        => theme is null ? Array.Empty<DashboardContrastIssue>() : AnalyzeTheme(theme.ToDomain());

    public static IReadOnlyList<DashboardContrastIssue> AnalyzeTheme(DashboardTheme theme)
    {
        var issues = new List<DashboardContrastIssue>();
        var dashboardSurface = ResolveDashboardSurface(theme);
        // Every theme color is checked against the pod background as it appears on the dashboard,
        // for example a half-transparent pod color blended with a solid dashboard color. Pod-level
        // overrides play no part here.
        var podSurface = CompositeOver(theme.PodBackgroundColor.ToSkColor(), dashboardSurface);

        AddIfFailing(issues, "Theme", "Foreground", "Pod Background", theme.ForegroundColor.ToSkColor(), podSurface, DashboardContrastRequirement.Text);
        AddIfFailing(issues, "Theme", "Label", "Pod Background", theme.LabelColor.ToSkColor(), podSurface, DashboardContrastRequirement.Text);
        AddIfFailing(issues, "Theme", "Accent", "Pod Background", theme.AccentColor.ToSkColor(), podSurface, DashboardContrastRequirement.NonText);
        AddIfFailing(issues, "Theme", "Positive", "Pod Background", theme.PositiveColor.ToSkColor(), podSurface, DashboardContrastRequirement.NonText);
        AddIfFailing(issues, "Theme", "Negative", "Pod Background", theme.NegativeColor.ToSkColor(), podSurface, DashboardContrastRequirement.NonText);
        AddIfFailing(issues, "Theme", "Warning", "Pod Background", theme.WarningColor.ToSkColor(), podSurface, DashboardContrastRequirement.NonText);
        AddIfFailing(issues, "Theme", "Danger", "Pod Background", theme.DangerColor.ToSkColor(), podSurface, DashboardContrastRequirement.NonText);
        AddIfFailing(issues, "Theme", "Throttle", "Pod Background", theme.ThrottleColor.ToSkColor(), podSurface, DashboardContrastRequirement.NonText);
        AddIfFailing(issues, "Theme", "Brake", "Pod Background", theme.BrakeColor.ToSkColor(), podSurface, DashboardContrastRequirement.NonText);
        AddIfFailing(issues, "Theme", "Clutch", "Pod Background", theme.ClutchColor.ToSkColor(), podSurface, DashboardContrastRequirement.NonText);
        AddIfFailing(issues, "Theme", "Pod Border", "Pod Background", theme.PodBorderColor.ToSkColor(), podSurface, DashboardContrastRequirement.NonText);

        // The raw pod color is the foreground here, so a translucent pod background is blended
        // over the dashboard color by ContrastRatio itself.
        AddIfFailing(issues, "Theme", "Pod Background", "Dashboard Background", theme.PodBackgroundColor.ToSkColor(), dashboardSurface, DashboardContrastRequirement.NonText);
        return issues;
    }

    public static IReadOnlyList<DashboardContrastIssue> AnalyzeComponent(EditableDashboardTheme? theme, EditableComponentDefinition? component, EditablePodStyleOverrides? podOverride = null)
    {
        if (theme is null || component is null)
        {
            return Array.Empty<DashboardContrastIssue>();
        }

        // A null theme or component gives an empty list; the editable types are converted to their
        // domain models first.
        return AnalyzeComponent(theme.ToDomain(), component.Style.ToDomain(), podOverride?.ToDomain());
    }

    public static IReadOnlyList<DashboardContrastIssue> AnalyzeComponent(DashboardTheme theme, ComponentStyleOverrides componentStyle, PodStyleOverrides? podOverride = null)
    {
        var resolved = ResolvedComponentStyle.FromTheme(theme).Cascade(componentStyle);
        var issues = new List<DashboardContrastIssue>();

        var dashboardSurface = ResolveDashboardSurface(theme);
        // Without a pod override, the component is checked directly on the dashboard surface. Only
        // with an override is the override or theme pod background layered in between.
        var podSurface = podOverride is null ? dashboardSurface : ResolvePodSurface(theme, podOverride, dashboardSurface);
        // A component's own image or gradient makes its surface indeterminate whatever lies below.
        // Otherwise its resolved background is blended over the pod surface, and a fully
        // transparent one simply shows the pod surface.
        var componentSurface = HasIndeterminateOwnSurface(componentStyle) ? EffectiveSurface.Indeterminate : CompositeOver(resolved.Background, podSurface);

        // A default SKColor, which is transparent black, counts as no text color, so Foreground is
        // used instead.
        var textColor = resolved.TextColor != default ? resolved.TextColor : resolved.Foreground;
        AddIfFailing(issues, "Component", "Text", "Component Background", textColor, componentSurface, DashboardContrastRequirement.Text);
        AddIfFailing(issues, "Component", "Label", "Component Background", resolved.Label, componentSurface, DashboardContrastRequirement.Text);
        AddIfFailing(issues, "Component", "Accent", "Component Background", resolved.Accent, componentSurface, DashboardContrastRequirement.Text);
        AddIfFailing(issues, "Component", "Border", "Component Background", resolved.Border, componentSurface, DashboardContrastRequirement.NonText);

        // An opaque bar background gives a solid bar surface even when the component surface is
        // indeterminate.
        var barSurface = CompositeOver(resolved.BarBackground, componentSurface);
        AddIfFailing(issues, "Component", "Bar Fill", "Bar Background", resolved.BarFill, barSurface, DashboardContrastRequirement.NonText);
        AddIfFailing(issues, "Component", "Marker", "Bar Background", resolved.Marker, barSurface, DashboardContrastRequirement.NonText);
        return issues;
    }

    /// <summary>
    /// The WCAG contrast ratio between two colors. A translucent foreground is first composited over its
    /// background; a translucent background is composited over black.
    /// </summary>
    public static double ContrastRatio(SKColor foreground, SKColor background)
    {
        // For example, a half-translucent red background (255,0,0,128) becomes (128,0,0) over
        // black before luminance is computed.
        var opaqueBackground = background.Alpha < byte.MaxValue ? Composite(background, SKColors.Black) : background;
        var opaqueForeground = foreground.Alpha < byte.MaxValue ? Composite(foreground, opaqueBackground) : foreground;
        var foregroundLuminance = RelativeLuminance(opaqueForeground);
        var backgroundLuminance = RelativeLuminance(opaqueBackground);
        var lighter = Math.Max(foregroundLuminance, backgroundLuminance);
        var darker = Math.Min(foregroundLuminance, backgroundLuminance);
        // The result runs from 1 for equal luminances to 21 for white on black: (1 + 0.05) / (0 +
        // 0.05).
        return (lighter + 0.05) / (darker + 0.05);
    }

    /// <summary>
    /// Any non-empty image path makes the dashboard surface indeterminate, even if a background
    /// color is also set.
    /// </summary>
    private static EffectiveSurface ResolveDashboardSurface(DashboardTheme theme)
        => string.IsNullOrEmpty(theme.BackgroundImagePath)
            ? EffectiveSurface.Solid(theme.BackgroundColor.ToSkColor())
            : EffectiveSurface.Indeterminate;

    private static EffectiveSurface ResolvePodSurface(DashboardTheme theme, PodStyleOverrides podOverride, EffectiveSurface parent)
    {
        if (HasIndeterminateOwnSurface(podOverride))
        {
            return EffectiveSurface.Indeterminate;
        }

        // Uses the override color when given, otherwise the theme pod color, blended over the
        // parent surface.
        return CompositeOver((podOverride?.BackgroundColor ?? theme.PodBackgroundColor).ToSkColor(), parent);
    }

    /// <summary>
    /// An opaque surface hides its parent entirely, so it is solid even over an indeterminate
    /// parent. A translucent one is solid only when its parent is.
    /// </summary>
    private static EffectiveSurface CompositeOver(SKColor surfaceColor, EffectiveSurface parent)
    {
        if (surfaceColor.Alpha == byte.MaxValue)
        {
            return EffectiveSurface.Solid(surfaceColor);
        }

        if (!parent.IsIndeterminate)
        {
            return EffectiveSurface.Solid(Composite(surfaceColor, parent.Color));
        }

        return EffectiveSurface.Indeterminate;
    }

    /// <summary>
    /// A gradient counts only when both its start and its end are set; with only one end set, the
    /// background color is used instead. The &amp;&amp; binds tighter than the ||.
    /// </summary>
    private static bool HasIndeterminateOwnSurface(PodStyleOverrides? overrides)
        => !string.IsNullOrEmpty(overrides?.BackgroundImagePath)
           || overrides?.BackgroundGradientStart is not null && overrides.BackgroundGradientEnd is not null;

    /// <summary>
    /// Same rule as for pods, except that components name their image by BackgroundImageKey.
    /// </summary>
    private static bool HasIndeterminateOwnSurface(ComponentStyleOverrides? overrides)
        => !string.IsNullOrEmpty(overrides?.BackgroundImageKey)
           || overrides?.BackgroundGradientStart is not null && overrides.BackgroundGradientEnd is not null;

    private static void AddIfFailing(
        ICollection<DashboardContrastIssue> issues,
        string scope,
        string foregroundName,
        string backgroundName,
        SKColor foreground,
        EffectiveSurface background,
        DashboardContrastRequirement requirement)
    {
        var requiredRatio = requirement == DashboardContrastRequirement.Text ? TextContrastMinimum : NonTextContrastMinimum;
        if (background.IsIndeterminate)
        {
            // An unknown surface always adds an issue with a NaN ratio, because passing cannot be
            // proven.
            issues.Add(new DashboardContrastIssue(scope, foregroundName, backgroundName, requirement, double.NaN, requiredRatio, true));
            return;
        }

        var ratio = ContrastRatio(foreground, background.Color);
        // The comparison is strict, so a ratio of exactly 4.5 passes the text minimum.
        if (ratio < requiredRatio)
        {
            issues.Add(new DashboardContrastIssue(scope, foregroundName, backgroundName, requirement, ratio, requiredRatio));
        }
    }

    /// <summary>
    /// Blends each channel by the foreground's alpha and returns a color with full alpha; the
    /// background's own alpha is not used.
    /// </summary>
    private static SKColor Composite(SKColor foreground, SKColor background)
    {
        var alpha = foreground.Alpha / 255.0;
        var red = (byte)Math.Round((foreground.Red * alpha) + (background.Red * (1 - alpha)));
        var green = (byte)Math.Round((foreground.Green * alpha) + (background.Green * (1 - alpha)));
        var blue = (byte)Math.Round((foreground.Blue * alpha) + (background.Blue * (1 - alpha)));
        return new SKColor(red, green, blue);
    }

    /// <summary>
    /// Weights the linearized channels so green counts most and blue least; white gives 1 and black
    /// gives 0.
    /// </summary>
    private static double RelativeLuminance(SKColor color)
        => 0.2126 * Linearize(color.Red) + 0.7152 * Linearize(color.Green) + 0.0722 * Linearize(color.Blue);

    /// <summary>
    /// Converts a 0 to 255 sRGB channel to linear light. Small values use the straight segment and
    /// larger ones the power curve, so 0 gives 0 and 255 gives 1.
    /// </summary>
    private static double Linearize(byte channel)
    {
        var scaled = channel / 255.0;
        return scaled <= 0.03928 ? scaled / 12.92 : Math.Pow((scaled + 0.055) / 1.055, 2.4);
    }
}
