using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Editor
{
    /// <summary>
    /// Editable version of DashboardTheme for the dashboard editor.
    /// Uses Media.Color for UI binding instead of domain ArgbColor.
    /// </summary>
    public partial class EditableDashboardTheme : TrackableObject
    {
        // ── Identity ──
        [ObservableProperty] private string _id = "custom";
        /// <summary>
        /// Id and Name are plain strings copied unchanged in both directions, so the "custom" and
        /// "Custom" defaults only survive on an instance created with new; FromDomain always
        /// overwrites both.
        /// </summary>
        [ObservableProperty] private string _name = "Custom";

        // ── Surface Colors (Media.Color for UI) ──
        [ObservableProperty] private Color _backgroundColor = Color.FromRgb(0, 0, 0);
        /// <summary>
        /// Color.FromRgb sets alpha to 255, so each surface default is fully opaque, and equal
        /// channels give neutral grays, such as 30,30,30 for the pod background against the pure
        /// black 0,0,0 page background.
        /// </summary>
        [ObservableProperty] private Color _podBackgroundColor = Color.FromRgb(30, 30, 30);
        [ObservableProperty] private Color _panelBackgroundColor = Color.FromRgb(20, 20, 20);
        [ObservableProperty] private Color _raisedBackgroundColor = Color.FromRgb(40, 40, 40);
        [ObservableProperty] private Color _hoverBackgroundColor = Color.FromRgb(50, 50, 50);

        // ── Overlay Colors ──
        [ObservableProperty] private Color _surfaceOverlayColor = Color.FromArgb(10, 255, 255, 255);
        /// <summary>
        /// Color.FromArgb takes alpha first, so these overlay defaults are white at low opacity: 13
        /// of 255 is about 5 percent, 23 about 9 percent, and the surface overlay's 10 about 4
        /// percent. Keep the alpha when editing these, or the overlay turns solid white.
        /// </summary>
        [ObservableProperty] private Color _pillOverlayColor = Color.FromArgb(13, 255, 255, 255);
        [ObservableProperty] private Color _hairlineOverlayColor = Color.FromArgb(23, 255, 255, 255);
        [ObservableProperty] private Color _separatorOverlayColor = Color.FromArgb(13, 255, 255, 255);

        // ── Text & Accent Colors ──
        [ObservableProperty] private Color _foregroundColor = Colors.White;
        /// <summary>
        /// Accent and label defaults are opaque like the surfaces above; the foreground uses the
        /// predefined Colors.White.
        /// </summary>
        [ObservableProperty] private Color _accentColor = Color.FromRgb(0, 255, 128);
        [ObservableProperty] private Color _labelColor = Color.FromRgb(128, 128, 128);

        // ── Semantic Colors ──
        [ObservableProperty] private Color _positiveColor = Color.FromRgb(0, 255, 0);
        /// <summary>
        /// Negative, danger and brake all default to the same red, but each is its own property and
        /// is converted separately, so changing one never changes the others.
        /// </summary>
        [ObservableProperty] private Color _negativeColor = Color.FromRgb(255, 0, 0);
        [ObservableProperty] private Color _warningColor = Color.FromRgb(255, 165, 0);
        [ObservableProperty] private Color _dangerColor = Color.FromRgb(255, 0, 0);
        [ObservableProperty] private Color _throttleColor = Color.FromRgb(0, 255, 0);
        [ObservableProperty] private Color _brakeColor = Color.FromRgb(255, 0, 0);
        [ObservableProperty] private Color _clutchColor = Color.FromRgb(0, 128, 255);

        // ── Typography ──
        [ObservableProperty] private string _primaryFontFamily = "Consolas";
        /// <summary>
        /// Font families are stored as plain name strings and copied as-is both ways; nothing in
        /// this type checks that the name matches an installed font.
        /// </summary>
        [ObservableProperty] private string _secondaryFontFamily = "Segoe UI";
        /// <summary>
        /// Font sizes are doubles with no range check here; the generated setters accept any value,
        /// including zero or negative sizes.
        /// </summary>
        [ObservableProperty] private double _baseFontSize = 24.0;
        [ObservableProperty] private double _labelFontSize = 12.0;

        // ── Geometry ──
        [ObservableProperty] private double _podCornerRadius = 4.0;
        /// <summary>
        /// Pod border thickness defaults to 0.0 while PodBorderColor still has its own gray
        /// default, so the two are set independently and both round-trip even when the thickness is
        /// zero.
        /// </summary>
        [ObservableProperty] private double _podBorderThickness = 0.0;
        [ObservableProperty] private Color _podBorderColor = Color.FromRgb(60, 60, 60);
        /// <summary>
        /// Padding, like the other geometry values, is one uniform double; there are no per-side
        /// pod padding fields.
        /// </summary>
        [ObservableProperty] private double _podPadding = 8.0;

        // ── Grid ──
        [ObservableProperty] private bool _showGridLines = false;
        /// <summary>
        /// Grid line color and thickness keep their values whether ShowGridLines is true or false,
        /// so turning the flag off and on again restores the earlier look.
        /// </summary>
        [ObservableProperty] private Color _gridLineColor = Color.FromRgb(50, 50, 50);
        [ObservableProperty] private double _gridLineThickness = 2.0;
        /// <summary>
        /// The line arrays default to null and are handed across by both conversion methods without
        /// any cloning step of their own, so if both sides end up holding the same array, editing
        /// its elements in place is visible through both objects.
        /// </summary>
        [ObservableProperty] private int[]? _gridHorizontalLines;
        [ObservableProperty] private int[]? _gridVerticalLines;
        /// <summary>
        /// GridLineInset is a plain double, while the horizontal and vertical insets below are
        /// nullable.
        /// </summary>
        [ObservableProperty] private double _gridLineInset = 8.0;
        [ObservableProperty] private double? _gridLineInsetHorizontal;
        [ObservableProperty] private double? _gridLineInsetVertical;
        /// <summary>
        /// Intersections have their own flag, independent of ShowGridLines; this type does not tie
        /// the two together.
        /// </summary>
        [ObservableProperty] private bool _showGridIntersections = false;

        // ── Background Image ──
        [ObservableProperty] private string? _backgroundImagePath;
        /// <summary>
        /// The stretch mode is the domain enum itself, so no conversion is needed; it defaults to
        /// Uniform.
        /// </summary>
        [ObservableProperty] private BackgroundImageStretch _backgroundImageStretch = BackgroundImageStretch.Uniform;
        /// <summary>
        /// Opacity defaults to 1.0 and is not clamped here, so values outside 0 to 1 pass through
        /// unchanged.
        /// </summary>
        [ObservableProperty] private double _backgroundImageOpacity = 1.0;

        // ── Popup Colors ──
        [ObservableProperty] private Color _popupBackgroundColor = Color.FromArgb(230, 30, 30, 35);
        /// <summary>
        /// The popup background two lines up has alpha 230 of 255, about 90 percent opacity, over a
        /// near-black 30,30,35; the text color is opaque white.
        /// </summary>
        [ObservableProperty] private Color _popupTextColor = Colors.White;

        // ── Popup Geometry ──
        [ObservableProperty] private double _popupWidth = 260.0;
        /// <summary>
        /// Popup width and height default to 260 by 54 and, like the rest of the popup geometry,
        /// are stored without bounds.
        /// </summary>
        [ObservableProperty] private double _popupHeight = 54.0;
        [ObservableProperty] private double _popupSpacing = 6.0;
        [ObservableProperty] private double _popupCornerRadius = 6.0;
        /// <summary>
        /// Popup border thickness defaults to 2.0; it is a separate setting from the pod and
        /// overlay border thicknesses.
        /// </summary>
        [ObservableProperty] private double _popupBorderThickness = 2.0;

        // ── Popup Typography ──
        [ObservableProperty] private string _popupFontFamily = "Segoe UI";
        /// <summary>
        /// Title and subtitle sizes are separate doubles, defaulting to 20 and 14, both tied to the
        /// single PopupFontFamily string.
        /// </summary>
        [ObservableProperty] private double _popupTitleFontSize = 20.0;
        [ObservableProperty] private double _popupSubtitleFontSize = 14.0;

        // ── Popup Spacing ──
        [ObservableProperty] private double _popupPadding = 0.0;
        /// <summary>
        /// The uniform PopupPadding and the four per-side values are separate fields, all
        /// defaulting to 0.0; this type does not derive one from the others, and each is copied on
        /// its own in both directions.
        /// </summary>
        [ObservableProperty] private double _popupPaddingTop = 0.0;
        [ObservableProperty] private double _popupPaddingBottom = 0.0;
        [ObservableProperty] private double _popupPaddingLeft = 0.0;
        [ObservableProperty] private double _popupPaddingRight = 0.0;
        /// <summary>
        /// Only top, left and right popup margins exist, each defaulting to 10.0; there is no
        /// bottom margin field to convert.
        /// </summary>
        [ObservableProperty] private double _popupMarginTop = 10.0;
        [ObservableProperty] private double _popupMarginLeft = 10.0;
        [ObservableProperty] private double _popupMarginRight = 10.0;
        /// <summary>
        /// The accent bar width defaults to 4.0 and is copied as a plain double.
        /// </summary>
        [ObservableProperty] private double _popupAccentBarWidth = 4.0;

        // ── Alert Banner ──
        [ObservableProperty] private double _alertBannerHeight = 70.0;
        /// <summary>
        /// Alert banner font and icon size both default to 32.0 but are separate properties, so
        /// resizing the text leaves the icon size alone.
        /// </summary>
        [ObservableProperty] private double _alertBannerFontSize = 32.0;
        [ObservableProperty] private double _alertBannerIconSize = 32.0;
        [ObservableProperty] private double _alertBannerCornerRadius = 12.0;
        /// <summary>
        /// The banner border thickness of 3.0 is independent of the popup and overlay border
        /// settings.
        /// </summary>
        [ObservableProperty] private double _alertBannerBorderThickness = 3.0;

        // ── Overlay ──
        [ObservableProperty] private Color _overlayBackgroundColor = Color.FromArgb(240, 20, 20, 25);
        /// <summary>
        /// The overlay background a line up has alpha 240 of 255, about 94 percent opacity; the
        /// border color here is opaque.
        /// </summary>
        [ObservableProperty] private Color _overlayBorderColor = Color.FromRgb(0, 191, 219);
        [ObservableProperty] private double _overlayBorderThickness = 2.0;
        [ObservableProperty] private double _overlayCornerRadius = 8.0;
        /// <summary>
        /// The overlay has its own font family string, separate from the popup and secondary fonts
        /// even though all three default to "Segoe UI".
        /// </summary>
        [ObservableProperty] private string _overlayFontFamily = "Segoe UI";

        // ── Overlay Bar ──
        [ObservableProperty] private Color _overlayBarBackgroundColor = Color.FromRgb(60, 60, 65);
        /// <summary>
        /// Both bar colors are opaque grays, with the fill at 80,80,85 slightly lighter than the
        /// 60,60,65 background.
        /// </summary>
        [ObservableProperty] private Color _overlayBarFillColor = Color.FromRgb(80, 80, 85);

        // ── Flag Indicator ──
        [ObservableProperty] private double _flagIndicatorSize = 40.0;
        /// <summary>
        /// FlagIndicatorOffset is stored next to OffsetX and OffsetY as a third independent value;
        /// nothing in this type combines them.
        /// </summary>
        [ObservableProperty] private double _flagIndicatorOffset = 0.0;
        [ObservableProperty] private double _flagIndicatorOffsetX = 0.0;
        [ObservableProperty] private double _flagIndicatorOffsetY = 0.0;
        /// <summary>
        /// The flag path is nullable and defaults to null; it is copied as-is, so null survives
        /// both conversions.
        /// </summary>
        [ObservableProperty] private string? _flagIndicatorPath;
        [ObservableProperty] private bool _flagIndicatorFlash = true;
        /// <summary>
        /// The flash interval is a double in milliseconds, defaulting to 400.0, and is kept even
        /// while FlagIndicatorFlash is false.
        /// </summary>
        [ObservableProperty] private double _flagIndicatorFlashIntervalMs = 400.0;

        // ====== Conversion Methods ======

        public static EditableDashboardTheme FromDomain(DashboardTheme domain)
        {
            // The object initializer runs each generated setter on a brand-new instance, so the
            // change notifications it raises reach no outside handlers yet. A null domain throws
            // NullReferenceException at the first read of domain.Id. The domain object itself is
            // not stored, so later edits here never touch it, apart from any array shared through
            // the grid line properties.
            return new EditableDashboardTheme
            {
                Id = domain.Id,
                Name = domain.Name,

                BackgroundColor = domain.BackgroundColor.ToMediaColor(),
                PodBackgroundColor = domain.PodBackgroundColor.ToMediaColor(),
                PanelBackgroundColor = domain.PanelBackgroundColor.ToMediaColor(),
                RaisedBackgroundColor = domain.RaisedBackgroundColor.ToMediaColor(),
                HoverBackgroundColor = domain.HoverBackgroundColor.ToMediaColor(),

                SurfaceOverlayColor = domain.SurfaceOverlayColor.ToMediaColor(),
                PillOverlayColor = domain.PillOverlayColor.ToMediaColor(),
                HairlineOverlayColor = domain.HairlineOverlayColor.ToMediaColor(),
                SeparatorOverlayColor = domain.SeparatorOverlayColor.ToMediaColor(),

                ForegroundColor = domain.ForegroundColor.ToMediaColor(),
                AccentColor = domain.AccentColor.ToMediaColor(),
                LabelColor = domain.LabelColor.ToMediaColor(),

                PositiveColor = domain.PositiveColor.ToMediaColor(),
                NegativeColor = domain.NegativeColor.ToMediaColor(),
                WarningColor = domain.WarningColor.ToMediaColor(),
                DangerColor = domain.DangerColor.ToMediaColor(),
                ThrottleColor = domain.ThrottleColor.ToMediaColor(),
                BrakeColor = domain.BrakeColor.ToMediaColor(),
                ClutchColor = domain.ClutchColor.ToMediaColor(),

                PrimaryFontFamily = domain.PrimaryFontFamily,
                SecondaryFontFamily = domain.SecondaryFontFamily,
                BaseFontSize = domain.BaseFontSize,
                LabelFontSize = domain.LabelFontSize,

                PodCornerRadius = domain.PodCornerRadius,
                PodBorderThickness = domain.PodBorderThickness,
                PodBorderColor = domain.PodBorderColor.ToMediaColor(),
                PodPadding = domain.PodPadding,

                ShowGridLines = domain.ShowGridLines,
                GridLineColor = domain.GridLineColor.ToMediaColor(),
                GridLineThickness = domain.GridLineThickness,
                GridHorizontalLines = domain.GridHorizontalLines,
                GridVerticalLines = domain.GridVerticalLines,
                GridLineInset = domain.GridLineInset,
                GridLineInsetHorizontal = domain.GridLineInsetHorizontal,
                GridLineInsetVertical = domain.GridLineInsetVertical,
                ShowGridIntersections = domain.ShowGridIntersections,

                BackgroundImagePath = domain.BackgroundImagePath,
                BackgroundImageStretch = domain.BackgroundImageStretch,
                BackgroundImageOpacity = domain.BackgroundImageOpacity,

                PopupBackgroundColor = domain.PopupBackgroundColor.ToMediaColor(),
                PopupTextColor = domain.PopupTextColor.ToMediaColor(),
                PopupWidth = domain.PopupWidth,
                PopupHeight = domain.PopupHeight,
                PopupSpacing = domain.PopupSpacing,
                PopupCornerRadius = domain.PopupCornerRadius,
                PopupBorderThickness = domain.PopupBorderThickness,
                PopupFontFamily = domain.PopupFontFamily,
                PopupTitleFontSize = domain.PopupTitleFontSize,
                PopupSubtitleFontSize = domain.PopupSubtitleFontSize,
                PopupPadding = domain.PopupPadding,
                PopupPaddingTop = domain.PopupPaddingTop,
                PopupPaddingBottom = domain.PopupPaddingBottom,
                PopupPaddingLeft = domain.PopupPaddingLeft,
                PopupPaddingRight = domain.PopupPaddingRight,
                PopupMarginTop = domain.PopupMarginTop,
                PopupMarginLeft = domain.PopupMarginLeft,
                PopupMarginRight = domain.PopupMarginRight,
                PopupAccentBarWidth = domain.PopupAccentBarWidth,

                AlertBannerHeight = domain.AlertBannerHeight,
                AlertBannerFontSize = domain.AlertBannerFontSize,
                AlertBannerIconSize = domain.AlertBannerIconSize,
                AlertBannerCornerRadius = domain.AlertBannerCornerRadius,
                AlertBannerBorderThickness = domain.AlertBannerBorderThickness,

                OverlayBackgroundColor = domain.OverlayBackgroundColor.ToMediaColor(),
                OverlayBorderColor = domain.OverlayBorderColor.ToMediaColor(),
                OverlayBorderThickness = domain.OverlayBorderThickness,
                OverlayCornerRadius = domain.OverlayCornerRadius,
                OverlayFontFamily = domain.OverlayFontFamily,
                OverlayBarBackgroundColor = domain.OverlayBarBackgroundColor.ToMediaColor(),
                OverlayBarFillColor = domain.OverlayBarFillColor.ToMediaColor(),

                FlagIndicatorSize = domain.FlagIndicatorSize,
                FlagIndicatorOffset = domain.FlagIndicatorOffset,
                FlagIndicatorOffsetX = domain.FlagIndicatorOffsetX,
                FlagIndicatorOffsetY = domain.FlagIndicatorOffsetY,
                FlagIndicatorPath = domain.FlagIndicatorPath,
                FlagIndicatorFlash = domain.FlagIndicatorFlash,
                FlagIndicatorFlashIntervalMs = domain.FlagIndicatorFlashIntervalMs
            };
        }

        public DashboardTheme ToDomain()
        {
            // A new DashboardTheme is built on each call, so two calls return two separate
            // objects; changes made to one returned theme never flow back into this editable copy.
            return new DashboardTheme
            {
                Id = Id,
                Name = Name,

                BackgroundColor = BackgroundColor.ToArgbColor(),
                PodBackgroundColor = PodBackgroundColor.ToArgbColor(),
                PanelBackgroundColor = PanelBackgroundColor.ToArgbColor(),
                RaisedBackgroundColor = RaisedBackgroundColor.ToArgbColor(),
                HoverBackgroundColor = HoverBackgroundColor.ToArgbColor(),

                SurfaceOverlayColor = SurfaceOverlayColor.ToArgbColor(),
                PillOverlayColor = PillOverlayColor.ToArgbColor(),
                HairlineOverlayColor = HairlineOverlayColor.ToArgbColor(),
                SeparatorOverlayColor = SeparatorOverlayColor.ToArgbColor(),

                ForegroundColor = ForegroundColor.ToArgbColor(),
                AccentColor = AccentColor.ToArgbColor(),
                LabelColor = LabelColor.ToArgbColor(),

                PositiveColor = PositiveColor.ToArgbColor(),
                NegativeColor = NegativeColor.ToArgbColor(),
                WarningColor = WarningColor.ToArgbColor(),
                DangerColor = DangerColor.ToArgbColor(),
                ThrottleColor = ThrottleColor.ToArgbColor(),
                BrakeColor = BrakeColor.ToArgbColor(),
                ClutchColor = ClutchColor.ToArgbColor(),

                PrimaryFontFamily = PrimaryFontFamily,
                SecondaryFontFamily = SecondaryFontFamily,
                BaseFontSize = BaseFontSize,
                LabelFontSize = LabelFontSize,

                PodCornerRadius = PodCornerRadius,
                PodBorderThickness = PodBorderThickness,
                PodBorderColor = PodBorderColor.ToArgbColor(),
                PodPadding = PodPadding,

                ShowGridLines = ShowGridLines,
                GridLineColor = GridLineColor.ToArgbColor(),
                GridLineThickness = GridLineThickness,
                GridHorizontalLines = GridHorizontalLines,
                GridVerticalLines = GridVerticalLines,
                GridLineInset = GridLineInset,
                GridLineInsetHorizontal = GridLineInsetHorizontal,
                GridLineInsetVertical = GridLineInsetVertical,
                ShowGridIntersections = ShowGridIntersections,

                BackgroundImagePath = BackgroundImagePath,
                BackgroundImageStretch = BackgroundImageStretch,
                BackgroundImageOpacity = BackgroundImageOpacity,

                PopupBackgroundColor = PopupBackgroundColor.ToArgbColor(),
                PopupTextColor = PopupTextColor.ToArgbColor(),
                PopupWidth = PopupWidth,
                PopupHeight = PopupHeight,
                PopupSpacing = PopupSpacing,
                PopupCornerRadius = PopupCornerRadius,
                PopupBorderThickness = PopupBorderThickness,
                PopupFontFamily = PopupFontFamily,
                PopupTitleFontSize = PopupTitleFontSize,
                PopupSubtitleFontSize = PopupSubtitleFontSize,
                PopupPadding = PopupPadding,
                PopupPaddingTop = PopupPaddingTop,
                PopupPaddingBottom = PopupPaddingBottom,
                PopupPaddingLeft = PopupPaddingLeft,
                PopupPaddingRight = PopupPaddingRight,
                PopupMarginTop = PopupMarginTop,
                PopupMarginLeft = PopupMarginLeft,
                PopupMarginRight = PopupMarginRight,
                PopupAccentBarWidth = PopupAccentBarWidth,

                AlertBannerHeight = AlertBannerHeight,
                AlertBannerFontSize = AlertBannerFontSize,
                AlertBannerIconSize = AlertBannerIconSize,
                AlertBannerCornerRadius = AlertBannerCornerRadius,
                AlertBannerBorderThickness = AlertBannerBorderThickness,

                OverlayBackgroundColor = OverlayBackgroundColor.ToArgbColor(),
                OverlayBorderColor = OverlayBorderColor.ToArgbColor(),
                OverlayBorderThickness = OverlayBorderThickness,
                OverlayCornerRadius = OverlayCornerRadius,
                OverlayFontFamily = OverlayFontFamily,
                OverlayBarBackgroundColor = OverlayBarBackgroundColor.ToArgbColor(),
                OverlayBarFillColor = OverlayBarFillColor.ToArgbColor(),

                FlagIndicatorSize = FlagIndicatorSize,
                FlagIndicatorOffset = FlagIndicatorOffset,
                FlagIndicatorOffsetX = FlagIndicatorOffsetX,
                FlagIndicatorOffsetY = FlagIndicatorOffsetY,
                FlagIndicatorPath = FlagIndicatorPath,
                FlagIndicatorFlash = FlagIndicatorFlash,
                FlagIndicatorFlashIntervalMs = FlagIndicatorFlashIntervalMs
            };
        }
    }
}
