/*
 * Holds one dashboard look as an immutable record of colours, font names and sizes, pod and grid
 * geometry, and popup, alert banner, overlay and flag-indicator settings, with a default on every
 * member except the two identifiers. Each of the four static presets builds a new instance with an
 * object initializer. The initializer sets the required Id and Name and overrides only the members
 * that differ, so anything a preset leaves out keeps the default written on its property. Because
 * the properties are init-only, a variant is made with a with expression or a new initializer,
 * never by changing an existing theme.
 */
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// Being a record, two themes compare equal when every property matches. The int array properties
/// compare by reference, so two themes with equal but separate line arrays are not equal.
/// </summary>
public sealed record DashboardTheme
{
    /// <summary>
    /// Required, so any object initializer, each preset below included, fails to compile unless it
    /// sets both Id and Name.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// Colours written with FromRgb take no alpha argument, while the overlay values below use
    /// FromArgb with alpha first.
    /// </summary>
    public ArgbColor BackgroundColor { get; init; } = ArgbColor.FromRgb(0, 0, 0);
    public ArgbColor PodBackgroundColor { get; init; } = ArgbColor.FromRgb(30, 30, 30);
    public ArgbColor PanelBackgroundColor { get; init; } = ArgbColor.FromRgb(20, 20, 20);
    public ArgbColor RaisedBackgroundColor { get; init; } = ArgbColor.FromRgb(40, 40, 40);
    public ArgbColor HoverBackgroundColor { get; init; } = ArgbColor.FromRgb(50, 50, 50);
    /// <summary>
    /// The four overlay colours are white at low alpha: 10 of 255 is roughly 4 percent and 23 is
    /// roughly 9 percent.
    /// </summary>
    public ArgbColor SurfaceOverlayColor { get; init; } = ArgbColor.FromArgb(10, 255, 255, 255);
    public ArgbColor PillOverlayColor { get; init; } = ArgbColor.FromArgb(13, 255, 255, 255);
    public ArgbColor HairlineOverlayColor { get; init; } = ArgbColor.FromArgb(23, 255, 255, 255);
    public ArgbColor SeparatorOverlayColor { get; init; } = ArgbColor.FromArgb(13, 255, 255, 255);
    public ArgbColor ForegroundColor { get; init; } = ArgbColors.White;
    public ArgbColor AccentColor { get; init; } = ArgbColor.FromRgb(0, 255, 128);
    public ArgbColor LabelColor { get; init; } = ArgbColor.FromRgb(128, 128, 128);
    /// <summary>
    /// By default PositiveColor and ThrottleColor share one green, and NegativeColor, DangerColor
    /// and BrakeColor share one red. Each can still be overridden on its own.
    /// </summary>
    public ArgbColor PositiveColor { get; init; } = ArgbColor.FromRgb(0, 255, 0);
    public ArgbColor NegativeColor { get; init; } = ArgbColor.FromRgb(255, 0, 0);
    public ArgbColor WarningColor { get; init; } = ArgbColor.FromRgb(255, 165, 0);
    public ArgbColor DangerColor { get; init; } = ArgbColor.FromRgb(255, 0, 0);
    public ArgbColor ThrottleColor { get; init; } = ArgbColor.FromRgb(0, 255, 0);
    public ArgbColor BrakeColor { get; init; } = ArgbColor.FromRgb(255, 0, 0);
    public ArgbColor ClutchColor { get; init; } = ArgbColor.FromRgb(0, 128, 255);

    /// <summary>
    /// Font families are plain names, and nothing here checks that a font of that name exists.
    /// </summary>
    public string PrimaryFontFamily { get; init; } = "Consolas";
    public string SecondaryFontFamily { get; init; } = "Segoe UI";
    /// <summary>
    /// The default pairing is 32 for base text and 12 for labels, and HighContrast and
    /// LovelyDashboard both change the pair.
    /// </summary>
    public double BaseFontSize { get; init; } = 32;
    public double LabelFontSize { get; init; } = 12;

    public double PodCornerRadius { get; init; } = 4;
    /// <summary>
    /// The default thickness of 0 goes with a non-empty PodBorderColor, while Atlas sets the
    /// thickness to 1.
    /// </summary>
    public double PodBorderThickness { get; init; } = 0;
    public ArgbColor PodBorderColor { get; init; } = ArgbColor.FromRgb(60, 60, 60);
    public double PodPadding { get; init; } = 8;

    public bool ShowGridLines { get; init; } = false;
    public ArgbColor GridLineColor { get; init; } = ArgbColor.FromRgb(50, 50, 50);
    public double GridLineThickness { get; init; } = 2;
    /// <summary>
    /// Both line lists default to null and ShowGridLines defaults to false, so the default theme
    /// supplies no grid positions.
    /// </summary>
    public int[]? GridHorizontalLines { get; init; } = null;
    public int[]? GridVerticalLines { get; init; } = null;
    public double GridLineInset { get; init; } = 8;
    /// <summary>
    /// The per-axis insets are nullable and null by default, beside the non-null GridLineInset of
    /// 8.
    /// </summary>
    public double? GridLineInsetHorizontal { get; init; } = null;
    public double? GridLineInsetVertical { get; init; } = null;
    public bool ShowGridIntersections { get; init; } = false;

    public string? BackgroundImagePath { get; init; } = null;
    public BackgroundImageStretch BackgroundImageStretch { get; init; } = BackgroundImageStretch.UniformToFill;

    /// <summary>
    /// Alpha 230 of 255 is about 90 percent opaque.
    /// </summary>
    public ArgbColor PopupBackgroundColor { get; init; } =
        ArgbColor.FromArgb(230, 30, 30, 35);
    public ArgbColor PopupTextColor { get; init; } =
        ArgbColors.White;
    public double PopupWidth { get; init; } = 260;
    public double PopupHeight { get; init; } = 54;
    public double PopupSpacing { get; init; } = 6;
    public double PopupCornerRadius { get; init; } = 6;
    public double PopupBorderThickness { get; init; } = 2;
    public string PopupFontFamily { get; init; } = "Segoe UI";
    public double PopupTitleFontSize { get; init; } = 20;
    public double PopupSubtitleFontSize { get; init; } = 14;
    /// <summary>
    /// All five popup padding values default to 0, while the three popup margins default to 10.
    /// </summary>
    public double PopupPadding { get; init; } = 0;
    public double PopupPaddingTop { get; init; } = 0;
    public double PopupPaddingBottom { get; init; } = 0;
    public double PopupPaddingLeft { get; init; } = 0;
    public double PopupPaddingRight { get; init; } = 0;
    public double PopupMarginTop { get; init; } = 10;
    public double PopupMarginLeft { get; init; } = 10;
    public double PopupMarginRight { get; init; } = 10;
    public double PopupAccentBarWidth { get; init; } = 4;

    public double AlertBannerHeight { get; init; } = 70;
    public double AlertBannerFontSize { get; init; } = 32;
    public double AlertBannerIconSize { get; init; } = 32;
    public double AlertBannerCornerRadius { get; init; } = 12;
    public double AlertBannerBorderThickness { get; init; } = 3;

    /// <summary>
    /// Alpha 240 of 255 is about 94 percent opaque.
    /// </summary>
    public ArgbColor OverlayBackgroundColor { get; init; } = ArgbColor.FromArgb(240, 20, 20, 25);
    public ArgbColor OverlayBorderColor { get; init; } = ArgbColor.FromRgb(0, 191, 219);
    public double OverlayBorderThickness { get; init; } = 2;
    public double OverlayCornerRadius { get; init; } = 8;
    public string OverlayFontFamily { get; init; } = "Segoe UI";

    public ArgbColor OverlayBarBackgroundColor { get; init; } = ArgbColor.FromRgb(60, 60, 65);
    public ArgbColor OverlayBarFillColor { get; init; } = ArgbColor.FromRgb(80, 80, 85);

    /// <summary>
    /// FlagIndicatorPath defaults to null, and FlagIndicatorFlash defaults to true with a 400 ms
    /// interval value.
    /// </summary>
    public double FlagIndicatorSize { get; init; } = 40;
    public double FlagIndicatorOffset { get; init; } = 0;
    public double FlagIndicatorOffsetX { get; init; } = 0;
    public double FlagIndicatorOffsetY { get; init; } = 0;
    public string? FlagIndicatorPath { get; init; } = null;
    public bool FlagIndicatorFlash { get; init; } = true;
    public double FlagIndicatorFlashIntervalMs { get; init; } = 400;

    /// <summary>
    /// The default of 1.0 is full opacity, while BackgroundImagePath still defaults to null.
    /// </summary>
    public double BackgroundImageOpacity { get; init; } = 1.0;

    /// <summary>
    /// Expression-bodied, so each read builds a new instance, and two reads are equal as records
    /// but are different objects. Only Id and Name are set, so every other value is the property
    /// default.
    /// </summary>
    public static DashboardTheme Default => new DashboardTheme
    {
        Id = "default-dark",
        Name = "Default Dark"
    };

    /// <summary>
    /// Replaces most colours, both main fonts and the pod and popup shapes. Its four overlay
    /// colours repeat the defaults exactly, and its PopupBackgroundColor uses FromRgb in place of
    /// the default's alpha-230 value.
    /// </summary>
    public static DashboardTheme Atlas => new DashboardTheme
    {
        Id = "atlas",
        Name = "Atlas",
        BackgroundColor = ArgbColor.FromRgb(8, 7, 10),
        PodBackgroundColor = ArgbColor.FromRgb(24, 24, 27),
        PanelBackgroundColor = ArgbColor.FromRgb(10, 10, 13),
        RaisedBackgroundColor = ArgbColor.FromRgb(14, 14, 18),
        HoverBackgroundColor = ArgbColor.FromRgb(26, 26, 30),
        SurfaceOverlayColor = ArgbColor.FromArgb(10, 255, 255, 255),
        PillOverlayColor = ArgbColor.FromArgb(13, 255, 255, 255),
        HairlineOverlayColor = ArgbColor.FromArgb(23, 255, 255, 255),
        SeparatorOverlayColor = ArgbColor.FromArgb(13, 255, 255, 255),
        ForegroundColor = ArgbColor.FromRgb(245, 244, 247),
        AccentColor = ArgbColor.FromRgb(160, 241, 248),
        LabelColor = ArgbColor.FromRgb(143, 140, 156),
        PositiveColor = ArgbColor.FromRgb(53, 185, 166),
        NegativeColor = ArgbColor.FromRgb(248, 113, 113),
        WarningColor = ArgbColor.FromRgb(250, 204, 21),
        DangerColor = ArgbColor.FromRgb(248, 113, 113),
        ThrottleColor = ArgbColor.FromRgb(53, 185, 166),
        BrakeColor = ArgbColor.FromRgb(248, 113, 113),
        ClutchColor = ArgbColor.FromRgb(160, 241, 248),
        PrimaryFontFamily = "IBM Plex Mono",
        SecondaryFontFamily = "Inter",
        PodCornerRadius = 14,
        PodBorderThickness = 1,
        PodBorderColor = ArgbColor.FromRgb(50, 52, 60),
        PodPadding = 12,
        GridLineColor = ArgbColor.FromRgb(28, 28, 33),
        PopupBackgroundColor = ArgbColor.FromRgb(24, 24, 27),
        PopupTextColor = ArgbColor.FromRgb(245, 244, 247),
        PopupCornerRadius = 14,
        PopupBorderThickness = 1,
        PopupFontFamily = "Inter",
        OverlayBackgroundColor = ArgbColor.FromArgb(240, 8, 7, 10),
        OverlayBorderColor = ArgbColor.FromRgb(50, 52, 60),
        OverlayBarBackgroundColor = ArgbColor.FromRgb(14, 14, 18),
        OverlayBarFillColor = ArgbColor.FromRgb(160, 241, 248)
    };

    /// <summary>
    /// Changes only the pod background to 20,20,20, the label colour to 180 grey, and the font
    /// sizes to 28 and 14. ForegroundColor restates the default white.
    /// </summary>
    public static DashboardTheme HighContrast => new DashboardTheme
    {
        Id = "high-contrast",
        Name = "High Contrast",
        PodBackgroundColor = ArgbColor.FromRgb(20, 20, 20),
        ForegroundColor = ArgbColors.White,
        LabelColor = ArgbColor.FromRgb(180, 180, 180),
        BaseFontSize = 28,
        LabelFontSize = 14
    };

    /// <summary>
    /// Keeps the default fonts and grid settings, darkens the background and pod colours, and
    /// shrinks text to 22 and 10 with a pod corner radius of 2.
    /// </summary>
    public static DashboardTheme LovelyDashboard => new DashboardTheme
    {
        Id = "lovely-dashboard",
        Name = "LovelyDashboard",
        BackgroundColor = ArgbColor.FromRgb(10, 10, 10),
        PodBackgroundColor = ArgbColor.FromRgb(25, 25, 25),
        ForegroundColor = ArgbColors.White,
        AccentColor = ArgbColor.FromRgb(0, 200, 100),
        LabelColor = ArgbColor.FromRgb(100, 100, 100),
        PodCornerRadius = 2,
        BaseFontSize = 22,
        LabelFontSize = 10
    };
}
