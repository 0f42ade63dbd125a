/*
 * Converts the remaining layout sections: colorways, the theme, grids and their tracks, guides,
 * pod placements with their style overrides, overlay layouts and elements, and surface and
 * overlay-element style overrides. It also holds the shared helpers the other parts call:
 * CopyExtensionData, LegacyFontWeight and the enum parsers. ParseEnum trims the text and accepts
 * only a single member name compared case-insensitively. It reports anything else through
 * ReportUnknownValue, which only reaches a caller inside a ReportUnknownValues scope and reports
 * each distinct name once per scope. Reading pods also migrates cycle bindings through
 * LegacyPodMigration and fills designed spans from the current spans.
 */
using System.Text.Json;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Serialization;

public static partial class DashboardModelConverter
{
    // ---- Dashboard Colorway ----

    private static DashboardColorway ToDomain(JsonDashboardColorway json) => new()
    {
        Id = json.Id,
        Name = json.Name,
        ThemeColors = json.Colors == null
            ? new Dictionary<string, SimOs.Core.Led.Gradient.ArgbColor>(StringComparer.Ordinal)
            : new Dictionary<string, SimOs.Core.Led.Gradient.ArgbColor>(json.Colors, StringComparer.Ordinal),
        ComponentStyles = json.ComponentStyles?.ToDictionary(pair => pair.Key, pair => ToDomain(pair.Value), StringComparer.Ordinal)
                          ?? new Dictionary<string, SimOs.Core.Dashboard.Components.ComponentStyleOverrides>(StringComparer.Ordinal),
    };

    /// <summary>
    /// Each dictionary is written only when non-empty. The read side turns missing colors or
    /// component styles into empty ordinal dictionaries, so empty and missing are equivalent after
    /// a round trip.
    /// </summary>
    private static JsonDashboardColorway ToJson(DashboardColorway colorway) => new()
    {
        Id = colorway.Id,
        Name = colorway.Name,
        Colors = colorway.ThemeColors.Count > 0 ? new Dictionary<string, SimOs.Core.Led.Gradient.ArgbColor>(colorway.ThemeColors) : null,
        ComponentStyles = colorway.ComponentStyles.Count > 0 ? colorway.ComponentStyles.ToDictionary(pair => pair.Key, pair => ToJson(pair.Value), StringComparer.Ordinal) : null,
    };

    // ---- Theme ----

    private static DashboardTheme ToDomain(JsonDashboardTheme json) => new()
    {
        Id = json.Id, Name = json.Name,
        BackgroundColor = json.BackgroundColor, PodBackgroundColor = json.PodBackgroundColor,
        PanelBackgroundColor = json.PanelBackgroundColor,
        RaisedBackgroundColor = json.RaisedBackgroundColor, HoverBackgroundColor = json.HoverBackgroundColor,
        SurfaceOverlayColor = json.SurfaceOverlayColor, PillOverlayColor = json.PillOverlayColor,
        HairlineOverlayColor = json.HairlineOverlayColor, SeparatorOverlayColor = json.SeparatorOverlayColor,
        ForegroundColor = json.ForegroundColor, AccentColor = json.AccentColor,
        LabelColor = json.LabelColor, PositiveColor = json.PositiveColor, NegativeColor = json.NegativeColor,
        WarningColor = json.WarningColor, DangerColor = json.DangerColor,
        ThrottleColor = json.ThrottleColor, BrakeColor = json.BrakeColor, ClutchColor = json.ClutchColor,
        PrimaryFontFamily = json.PrimaryFontFamily, SecondaryFontFamily = json.SecondaryFontFamily,
        BaseFontSize = json.BaseFontSize, LabelFontSize = json.LabelFontSize,
        PodCornerRadius = json.PodCornerRadius, PodBorderThickness = json.PodBorderThickness,
        PodBorderColor = json.PodBorderColor, PodPadding = json.PodPadding,
        ShowGridLines = json.ShowGridLines, GridLineColor = json.GridLineColor,
        GridLineThickness = json.GridLineThickness,
        GridHorizontalLines = json.GridHorizontalLines, GridVerticalLines = json.GridVerticalLines,
        GridLineInset = json.GridLineInset,
        GridLineInsetHorizontal = json.GridLineInsetHorizontal,
        GridLineInsetVertical = json.GridLineInsetVertical,
        ShowGridIntersections = json.ShowGridIntersections,
        BackgroundImagePath = json.BackgroundImagePath,
        BackgroundImageStretch = ParseOrDefault(json.BackgroundImageStretch, BackgroundImageStretch.UniformToFill),
        BackgroundImageOpacity = json.BackgroundImageOpacity,
        PopupBackgroundColor = json.PopupBackgroundColor, PopupTextColor = json.PopupTextColor,
        PopupWidth = json.PopupWidth, PopupHeight = json.PopupHeight,
        PopupSpacing = json.PopupSpacing,
        PopupCornerRadius = json.PopupCornerRadius, PopupBorderThickness = json.PopupBorderThickness,
        PopupFontFamily = json.PopupFontFamily,
        PopupTitleFontSize = json.PopupTitleFontSize, PopupSubtitleFontSize = json.PopupSubtitleFontSize,
        PopupPadding = json.PopupPadding,
        PopupPaddingTop = json.PopupPaddingTop, PopupPaddingBottom = json.PopupPaddingBottom,
        PopupPaddingLeft = json.PopupPaddingLeft, PopupPaddingRight = json.PopupPaddingRight,
        PopupMarginTop = json.PopupMarginTop, PopupMarginLeft = json.PopupMarginLeft,
        PopupMarginRight = json.PopupMarginRight,
        PopupAccentBarWidth = json.PopupAccentBarWidth,
        AlertBannerHeight = json.AlertBannerHeight, AlertBannerFontSize = json.AlertBannerFontSize,
        AlertBannerIconSize = json.AlertBannerIconSize,
        AlertBannerCornerRadius = json.AlertBannerCornerRadius,
        AlertBannerBorderThickness = json.AlertBannerBorderThickness,
        OverlayBackgroundColor = json.OverlayBackgroundColor,
        OverlayBorderColor = json.OverlayBorderColor,
        OverlayBorderThickness = json.OverlayBorderThickness,
        OverlayCornerRadius = json.OverlayCornerRadius,
        OverlayFontFamily = json.OverlayFontFamily,
        OverlayBarBackgroundColor = json.OverlayBarBackgroundColor,
        OverlayBarFillColor = json.OverlayBarFillColor,
        FlagIndicatorSize = json.FlagIndicatorSize, FlagIndicatorOffset = json.FlagIndicatorOffset,
        FlagIndicatorOffsetX = json.FlagIndicatorOffsetX, FlagIndicatorOffsetY = json.FlagIndicatorOffsetY,
        FlagIndicatorPath = json.FlagIndicatorPath,
        FlagIndicatorFlash = json.FlagIndicatorFlash,
        FlagIndicatorFlashIntervalMs = json.FlagIndicatorFlashIntervalMs,
    };

    /// <summary>
    /// Field-for-field copy of the theme. Only BackgroundImageStretch changes form: it is written
    /// by name and read back with UniformToFill as the fallback for missing or unknown text.
    /// </summary>
    private static JsonDashboardTheme ToJson(DashboardTheme theme) => new()
    {
        Id = theme.Id, Name = theme.Name,
        BackgroundColor = theme.BackgroundColor, PodBackgroundColor = theme.PodBackgroundColor,
        PanelBackgroundColor = theme.PanelBackgroundColor,
        RaisedBackgroundColor = theme.RaisedBackgroundColor, HoverBackgroundColor = theme.HoverBackgroundColor,
        SurfaceOverlayColor = theme.SurfaceOverlayColor, PillOverlayColor = theme.PillOverlayColor,
        HairlineOverlayColor = theme.HairlineOverlayColor, SeparatorOverlayColor = theme.SeparatorOverlayColor,
        ForegroundColor = theme.ForegroundColor, AccentColor = theme.AccentColor,
        LabelColor = theme.LabelColor, PositiveColor = theme.PositiveColor, NegativeColor = theme.NegativeColor,
        WarningColor = theme.WarningColor, DangerColor = theme.DangerColor,
        ThrottleColor = theme.ThrottleColor, BrakeColor = theme.BrakeColor, ClutchColor = theme.ClutchColor,
        PrimaryFontFamily = theme.PrimaryFontFamily, SecondaryFontFamily = theme.SecondaryFontFamily,
        BaseFontSize = theme.BaseFontSize, LabelFontSize = theme.LabelFontSize,
        PodCornerRadius = theme.PodCornerRadius, PodBorderThickness = theme.PodBorderThickness,
        PodBorderColor = theme.PodBorderColor, PodPadding = theme.PodPadding,
        ShowGridLines = theme.ShowGridLines, GridLineColor = theme.GridLineColor,
        GridLineThickness = theme.GridLineThickness,
        GridHorizontalLines = theme.GridHorizontalLines, GridVerticalLines = theme.GridVerticalLines,
        GridLineInset = theme.GridLineInset,
        GridLineInsetHorizontal = theme.GridLineInsetHorizontal,
        GridLineInsetVertical = theme.GridLineInsetVertical,
        ShowGridIntersections = theme.ShowGridIntersections,
        BackgroundImagePath = theme.BackgroundImagePath,
        BackgroundImageStretch = theme.BackgroundImageStretch.ToString(),
        BackgroundImageOpacity = theme.BackgroundImageOpacity,
        PopupBackgroundColor = theme.PopupBackgroundColor, PopupTextColor = theme.PopupTextColor,
        PopupWidth = theme.PopupWidth, PopupHeight = theme.PopupHeight,
        PopupSpacing = theme.PopupSpacing,
        PopupCornerRadius = theme.PopupCornerRadius, PopupBorderThickness = theme.PopupBorderThickness,
        PopupFontFamily = theme.PopupFontFamily,
        PopupTitleFontSize = theme.PopupTitleFontSize, PopupSubtitleFontSize = theme.PopupSubtitleFontSize,
        PopupPadding = theme.PopupPadding,
        PopupPaddingTop = theme.PopupPaddingTop, PopupPaddingBottom = theme.PopupPaddingBottom,
        PopupPaddingLeft = theme.PopupPaddingLeft, PopupPaddingRight = theme.PopupPaddingRight,
        PopupMarginTop = theme.PopupMarginTop, PopupMarginLeft = theme.PopupMarginLeft,
        PopupMarginRight = theme.PopupMarginRight,
        PopupAccentBarWidth = theme.PopupAccentBarWidth,
        AlertBannerHeight = theme.AlertBannerHeight, AlertBannerFontSize = theme.AlertBannerFontSize,
        AlertBannerIconSize = theme.AlertBannerIconSize,
        AlertBannerCornerRadius = theme.AlertBannerCornerRadius,
        AlertBannerBorderThickness = theme.AlertBannerBorderThickness,
        OverlayBackgroundColor = theme.OverlayBackgroundColor,
        OverlayBorderColor = theme.OverlayBorderColor,
        OverlayBorderThickness = theme.OverlayBorderThickness,
        OverlayCornerRadius = theme.OverlayCornerRadius,
        OverlayFontFamily = theme.OverlayFontFamily,
        OverlayBarBackgroundColor = theme.OverlayBarBackgroundColor,
        OverlayBarFillColor = theme.OverlayBarFillColor,
        FlagIndicatorSize = theme.FlagIndicatorSize, FlagIndicatorOffset = theme.FlagIndicatorOffset,
        FlagIndicatorOffsetX = theme.FlagIndicatorOffsetX, FlagIndicatorOffsetY = theme.FlagIndicatorOffsetY,
        FlagIndicatorPath = theme.FlagIndicatorPath,
        FlagIndicatorFlash = theme.FlagIndicatorFlash,
        FlagIndicatorFlashIntervalMs = theme.FlagIndicatorFlashIntervalMs,
    };

    // ---- Grid ----

    private static SimOs.Core.Dashboard.Models.DashboardGridDefinition ToDomain(JsonGridDefinition json) => new()
    {
        Columns = json.Columns, Rows = json.Rows, Padding = json.Padding,
        PaddingTop = json.PaddingTop, PaddingBottom = json.PaddingBottom,
        PaddingLeft = json.PaddingLeft, PaddingRight = json.PaddingRight,
        CellGap = json.CellGap,
        ColumnWidths = json.ColumnWidths,
        RowHeights = json.RowHeights,
        ColumnDefinitions = json.ColumnDefinitions?.Select(TrackToDomain).ToList(),
        RowDefinitions = json.RowDefinitions?.Select(TrackToDomain).ToList(),
    };

    /// <summary>
    /// ColumnWidths and RowHeights are copied into new lists, and track definitions are converted
    /// one by one.
    /// </summary>
    private static JsonGridDefinition ToJson(SimOs.Core.Dashboard.Models.DashboardGridDefinition grid) => new()
    {
        Columns = grid.Columns, Rows = grid.Rows, Padding = grid.Padding,
        PaddingTop = grid.PaddingTop, PaddingBottom = grid.PaddingBottom,
        PaddingLeft = grid.PaddingLeft, PaddingRight = grid.PaddingRight,
        CellGap = grid.CellGap,
        ColumnWidths = grid.ColumnWidths?.ToList(),
        RowHeights = grid.RowHeights?.ToList(),
        ColumnDefinitions = grid.ColumnDefinitions?.Select(TrackToJson).ToList(),
        RowDefinitions = grid.RowDefinitions?.Select(TrackToJson).ToList(),
    };

    /// <summary>
    /// Only the text "Fixed", in any letter case, selects Fixed. Every other value, unknown ones
    /// included, becomes Auto without being reported, because this path bypasses ParseEnum. Mode
    /// must not be null, since Equals is called on it.
    /// </summary>
    private static GridTrackDefinition TrackToDomain(JsonGridTrackDefinition json) => new()
    {
        Mode = json.Mode.Equals("Fixed", StringComparison.OrdinalIgnoreCase)
            ? GridSizeMode.Fixed
            : GridSizeMode.Auto,
        Value = json.Value,
    };

    /// <summary>
    /// Writes the enum name, which TrackToDomain reads back to the same mode.
    /// </summary>
    private static JsonGridTrackDefinition TrackToJson(GridTrackDefinition track) => new()
    {
        Mode = track.Mode.ToString(),
        Value = track.Value,
    };

    // ---- Guides ----

    private static GuideDefinition GuideToDomain(JsonGuideDefinition json)
    {
        // Follows the track pattern: "Vertical" in any case gives Vertical, and anything else
        // gives Horizontal, with no unknown-value report.
        var orientation = json.Orientation.Equals("Vertical", StringComparison.OrdinalIgnoreCase)
            ? GuideOrientation.Vertical
            : GuideOrientation.Horizontal;
        // The guide is built through its positional constructor, with id, orientation and position
        // in that order.
        return new GuideDefinition(json.Id, orientation, json.Position);
    }

    /// <summary>
    /// The orientation name written here reads back to the same orientation.
    /// </summary>
    private static JsonGuideDefinition GuideToJson(GuideDefinition guide) => new()
    {
        Id = guide.Id,
        Orientation = guide.Orientation.ToString(),
        Position = guide.Position,
    };

    // ---- Pods ----

    internal static SimOs.Core.Dashboard.Models.PodPlacement ToDomain(JsonPodPlacement json)
    {
        // A designed span of zero or less falls back to the current span, so ColumnSpan 3 with
        // DesignedColumnSpan 0 reads as 3 for both. The JSON CycleBindings feed two places: they
        // go unchanged into Configuration.CycleBindings, and mapped through
        // LegacyPodMigration.MapLegacyBinding into the pod's own CycleBindings. A missing
        // IsTouchEnabled reads as true, and an unknown pod type reads as SingleValue.
        var pod = new SimOs.Core.Dashboard.Models.PodPlacement
        {
            PodId = json.PodId, Name = json.Name,
            Column = json.Column, Row = json.Row,
            ColumnSpan = json.ColumnSpan, RowSpan = json.RowSpan,
            DesignedColumnSpan = json.DesignedColumnSpan > 0 ? json.DesignedColumnSpan : json.ColumnSpan,
            DesignedRowSpan = json.DesignedRowSpan > 0 ? json.DesignedRowSpan : json.RowSpan,
            Configuration = new SimOs.Core.Dashboard.Models.PodConfiguration
            {
                Type = ParseOrDefault(json.Type, SimOs.Core.Dashboard.Models.PodType.SingleValue),
                DataBinding = json.DataBinding,
                SecondaryBindings = json.SecondaryBindings,
                CycleBindings = json.CycleBindings,
                IsTouchEnabled = json.IsTouchEnabled ?? true,
                Options = json.Options,
                StyleOverrides = json.StyleOverrides is not null ? ToDomain(json.StyleOverrides) : null,
            },
            IsVisible = json.IsVisible,
            ZIndex = json.ZIndex,
            IsLocked = json.IsLocked,
            PrimaryBinding = json.PrimaryBinding,
            CycleBindings = json.CycleBindings?.Select(LegacyPodMigration.MapLegacyBinding).ToList(),
            Bindings = json.Bindings,
            ComponentGrid = json.ComponentGrid is not null ? ToDomain(json.ComponentGrid) : null,
            Components = json.Components?.Select(ToDomain).ToList(),
            ComponentStyle = json.ComponentStyle is not null ? ToDomain(json.ComponentStyle) : null,
            Rules = json.Rules?.Select(ToDomain).ToList(),
            Bands = json.Bands?.Select(ToDomain).ToList(),
            Triggers = json.Triggers?.Select(ToDomain).ToList(),
        };
        // Missing or empty extension data is stored as null.
        pod.ExtensionData = CopyExtensionData(json.ExtensionData);
        return pod;
    }

    /// <summary>
    /// Designed spans are written as held, so spans filled in on read become explicit in the file.
    /// CycleBindings prefer the pod's mapped list over the configuration's raw one, so after a load
    /// and save the file holds the migrated bindings. Options, SecondaryBindings and Bindings are
    /// copied into new collections.
    /// </summary>
    internal static JsonPodPlacement ToJson(SimOs.Core.Dashboard.Models.PodPlacement pod)
    {
        var json = new JsonPodPlacement
        {
            PodId = pod.PodId, Name = pod.Name,
            Column = pod.Column, Row = pod.Row,
            ColumnSpan = pod.ColumnSpan, RowSpan = pod.RowSpan,
            DesignedColumnSpan = pod.DesignedColumnSpan,
            DesignedRowSpan = pod.DesignedRowSpan,
            Type = pod.Configuration.Type.ToString(),
            DataBinding = pod.Configuration.DataBinding,
            SecondaryBindings = pod.Configuration.SecondaryBindings?.ToList(),
            CycleBindings = (pod.CycleBindings ?? pod.Configuration.CycleBindings)?.ToList(),
            IsTouchEnabled = pod.Configuration.IsTouchEnabled,
            Options = pod.Configuration.Options is not null
                ? new Dictionary<string, string>(pod.Configuration.Options)
                : null,
            StyleOverrides = pod.Configuration.StyleOverrides is not null
                ? ToJson(pod.Configuration.StyleOverrides) : null,
            IsVisible = pod.IsVisible,
            ZIndex = pod.ZIndex,
            IsLocked = pod.IsLocked,
            PrimaryBinding = pod.PrimaryBinding,
            Bindings = pod.Bindings?.ToList(),
            ComponentGrid = pod.ComponentGrid is not null ? ToJson(pod.ComponentGrid) : null,
            Components = pod.Components?.Select(ToJson).ToList(),
            ComponentStyle = pod.ComponentStyle is not null ? ToJson(pod.ComponentStyle) : null,
            Rules = pod.Rules?.Select(ToJson).ToList(),
            Bands = pod.Bands?.Select(ToJson).ToList(),
            Triggers = pod.Triggers?.Select(ToJson).ToList(),
        };
        // Empty extension data is written as null.
        json.ExtensionData = CopyExtensionData(pod.ExtensionData);
        return json;
    }

    /// <summary>
    /// Returns null for a missing or empty dictionary, otherwise a new dictionary with ordinal keys
    /// holding the same entries. Both directions use it, so an empty extension bag is neither
    /// stored nor written.
    /// </summary>
    private static Dictionary<string, JsonElement>? CopyExtensionData(
        IReadOnlyDictionary<string, JsonElement>? extensionData)
        => extensionData is { Count: > 0 }
            ? new Dictionary<string, JsonElement>(extensionData, StringComparer.Ordinal)
            : null;

    /// <summary>
    /// Colors here are plain values rather than ThemeColorValue, so pod overrides carry no theme
    /// tokens. Missing gradient angles become 0, which the write side then emits as 0. Alignments
    /// go through ParseAlignment, so unknown names become null.
    /// </summary>
    private static SimOs.Core.Dashboard.Models.PodStyleOverrides ToDomain(
        JsonPodStyleOverrides json) => new()
    {
        BackgroundColor = json.BackgroundColor,
        ForegroundColor = json.ForegroundColor,
        AccentColor = json.AccentColor,
        LabelColor = json.LabelColor,
        FontSizeMultiplier = json.FontSizeMultiplier,
        LabelFontSizeMultiplier = json.LabelFontSizeMultiplier,
        ValueFontSizeMultiplier = json.ValueFontSizeMultiplier,
        CornerRadius = json.CornerRadius,
        CornerRadiusTopLeft = json.CornerRadiusTopLeft, CornerRadiusTopRight = json.CornerRadiusTopRight,
        CornerRadiusBottomLeft = json.CornerRadiusBottomLeft, CornerRadiusBottomRight = json.CornerRadiusBottomRight,
        Padding = json.Padding,
        PaddingTop = json.PaddingTop, PaddingBottom = json.PaddingBottom,
        PaddingLeft = json.PaddingLeft, PaddingRight = json.PaddingRight,
        ShowLabel = json.ShowLabel,
        CustomLabel = json.CustomLabel,
        LabelHorizontalAlignment = ParseAlignment<HorizontalContentAlignment>(json.LabelHorizontalAlignment),
        LabelVerticalAlignment = ParseAlignment<VerticalContentAlignment>(json.LabelVerticalAlignment),
        ValueHorizontalAlignment = ParseAlignment<HorizontalContentAlignment>(json.ValueHorizontalAlignment),
        ValueVerticalAlignment = ParseAlignment<VerticalContentAlignment>(json.ValueVerticalAlignment),
        LabelMarginTop = json.LabelMarginTop, LabelMarginBottom = json.LabelMarginBottom,
        LabelMarginLeft = json.LabelMarginLeft, LabelMarginRight = json.LabelMarginRight,
        ValueMarginTop = json.ValueMarginTop, ValueMarginBottom = json.ValueMarginBottom,
        ValueMarginLeft = json.ValueMarginLeft, ValueMarginRight = json.ValueMarginRight,
        DecimalPlaces = json.DecimalPlaces,
        ShowUnit = json.ShowUnit,
        ShowHeaderBar = json.ShowHeaderBar,
        HeaderBackgroundColor = json.HeaderBackgroundColor,
        HeaderForegroundColor = json.HeaderForegroundColor,
        HeaderHeight = json.HeaderHeight,
        BorderColor = json.BorderColor,
        BorderThickness = json.BorderThickness,
        BorderGradientStart = json.BorderGradientStart,
        BorderGradientEnd = json.BorderGradientEnd,
        BorderGradientAngle = json.BorderGradientAngle ?? 0,
        BackgroundGradientStart = json.BackgroundGradientStart,
        BackgroundGradientEnd = json.BackgroundGradientEnd,
        BackgroundGradientAngle = json.BackgroundGradientAngle ?? 0,
        BackgroundImagePath = json.BackgroundImagePath,
        GearPaths = json.GearPaths,
    };

    /// <summary>
    /// GearPaths is the only collection copied into a new dictionary. Alignments are written by
    /// name or as null.
    /// </summary>
    private static JsonPodStyleOverrides ToJson(SimOs.Core.Dashboard.Models.PodStyleOverrides overrides) => new()
    {
        BackgroundColor = overrides.BackgroundColor,
        ForegroundColor = overrides.ForegroundColor,
        AccentColor = overrides.AccentColor,
        LabelColor = overrides.LabelColor,
        FontSizeMultiplier = overrides.FontSizeMultiplier,
        LabelFontSizeMultiplier = overrides.LabelFontSizeMultiplier,
        ValueFontSizeMultiplier = overrides.ValueFontSizeMultiplier,
        CornerRadius = overrides.CornerRadius,
        CornerRadiusTopLeft = overrides.CornerRadiusTopLeft, CornerRadiusTopRight = overrides.CornerRadiusTopRight,
        CornerRadiusBottomLeft = overrides.CornerRadiusBottomLeft, CornerRadiusBottomRight = overrides.CornerRadiusBottomRight,
        Padding = overrides.Padding,
        PaddingTop = overrides.PaddingTop, PaddingBottom = overrides.PaddingBottom,
        PaddingLeft = overrides.PaddingLeft, PaddingRight = overrides.PaddingRight,
        ShowLabel = overrides.ShowLabel,
        CustomLabel = overrides.CustomLabel,
        LabelHorizontalAlignment = overrides.LabelHorizontalAlignment?.ToString(),
        LabelVerticalAlignment = overrides.LabelVerticalAlignment?.ToString(),
        ValueHorizontalAlignment = overrides.ValueHorizontalAlignment?.ToString(),
        ValueVerticalAlignment = overrides.ValueVerticalAlignment?.ToString(),
        LabelMarginTop = overrides.LabelMarginTop, LabelMarginBottom = overrides.LabelMarginBottom,
        LabelMarginLeft = overrides.LabelMarginLeft, LabelMarginRight = overrides.LabelMarginRight,
        ValueMarginTop = overrides.ValueMarginTop, ValueMarginBottom = overrides.ValueMarginBottom,
        ValueMarginLeft = overrides.ValueMarginLeft, ValueMarginRight = overrides.ValueMarginRight,
        DecimalPlaces = overrides.DecimalPlaces,
        ShowUnit = overrides.ShowUnit,
        ShowHeaderBar = overrides.ShowHeaderBar,
        HeaderBackgroundColor = overrides.HeaderBackgroundColor,
        HeaderForegroundColor = overrides.HeaderForegroundColor,
        HeaderHeight = overrides.HeaderHeight,
        BorderColor = overrides.BorderColor,
        BorderThickness = overrides.BorderThickness,
        BorderGradientStart = overrides.BorderGradientStart,
        BorderGradientEnd = overrides.BorderGradientEnd,
        BorderGradientAngle = overrides.BorderGradientAngle,
        BackgroundGradientStart = overrides.BackgroundGradientStart,
        BackgroundGradientEnd = overrides.BackgroundGradientEnd,
        BackgroundGradientAngle = overrides.BackgroundGradientAngle,
        BackgroundImagePath = overrides.BackgroundImagePath,
        GearPaths = overrides.GearPaths is not null ? new Dictionary<string, string>(overrides.GearPaths) : null,
    };

    // ---- Overlays ----

    private static SimOs.Core.Dashboard.Models.OverlayLayoutDefinition ToDomain(JsonOverlayLayoutDefinition json) => new()
    {
        Id = json.Id,
        OverlayType = ParseOrDefault(json.OverlayType, SimOs.Core.Dashboard.Overlays.OverlayType.None),
        Width = json.Width, Height = json.Height,
        Anchor = ParseOrDefault(json.Anchor, SimOs.Core.Dashboard.Models.OverlayAnchor.Center),
        OffsetX = json.OffsetX, OffsetY = json.OffsetY,
        Grid = ToDomain(json.Grid),
        Elements = json.Elements.Select(ToDomain).ToList(),
        StyleOverrides = json.StyleOverrides is not null ? ToDomain(json.StyleOverrides) : null,
    };

    /// <summary>
    /// On read, an unknown OverlayType falls back to None and an unknown Anchor to Center. Grid and
    /// Elements are required in both directions.
    /// </summary>
    private static JsonOverlayLayoutDefinition ToJson(SimOs.Core.Dashboard.Models.OverlayLayoutDefinition overlay) => new()
    {
        Id = overlay.Id,
        OverlayType = overlay.OverlayType.ToString(),
        Width = overlay.Width, Height = overlay.Height,
        Anchor = overlay.Anchor.ToString(),
        OffsetX = overlay.OffsetX, OffsetY = overlay.OffsetY,
        Grid = ToJson(overlay.Grid),
        Elements = [.. overlay.Elements.Select(ToJson)],
        StyleOverrides = overlay.StyleOverrides is not null ? ToJson(overlay.StyleOverrides) : null,
    };

    /// <summary>
    /// An unknown element type falls back to Text, while an unknown ButtonAction becomes null.
    /// </summary>
    private static SimOs.Core.Dashboard.Models.OverlayElementDefinition ToDomain(JsonOverlayElementDefinition json) => new()
    {
        ElementId = json.ElementId,
        Type = ParseOrDefault(json.Type, SimOs.Core.Dashboard.Models.OverlayElementType.Text),
        Column = json.Column, Row = json.Row,
        ColumnSpan = json.ColumnSpan, RowSpan = json.RowSpan,
        DataBinding = json.DataBinding,
        FormatTemplate = json.FormatTemplate,
        StaticText = json.StaticText,
        FormatString = json.FormatString,
        MinBinding = json.MinBinding, MaxBinding = json.MaxBinding,
        ValueBinding = json.ValueBinding,
        MarkerBinding = json.MarkerBinding, ShowMarkerLabel = json.ShowMarkerLabel,
        IconPath = json.IconPath,
        IsVertical = json.IsVertical,
        ButtonAction = ParseEnum<SimOs.Core.Dashboard.Models.OverlayButtonAction>(json.ButtonAction),
        TargetBinding = json.TargetBinding, StepValue = json.StepValue,
        ButtonLabel = json.ButtonLabel,
        CustomActionName = json.CustomActionName,
        SliderStep = json.SliderStep,
        IsSliderVertical = json.IsSliderVertical,
        StyleOverrides = json.StyleOverrides is not null ? ToDomain(json.StyleOverrides) : null,
    };

    /// <summary>
    /// Enum fields are written by name, and a null ButtonAction stays null so that it reads back as
    /// null.
    /// </summary>
    private static JsonOverlayElementDefinition ToJson(SimOs.Core.Dashboard.Models.OverlayElementDefinition element) => new()
    {
        ElementId = element.ElementId, Type = element.Type.ToString(),
        Column = element.Column, Row = element.Row,
        ColumnSpan = element.ColumnSpan, RowSpan = element.RowSpan,
        DataBinding = element.DataBinding,
        FormatTemplate = element.FormatTemplate,
        StaticText = element.StaticText,
        FormatString = element.FormatString,
        MinBinding = element.MinBinding, MaxBinding = element.MaxBinding,
        ValueBinding = element.ValueBinding,
        MarkerBinding = element.MarkerBinding, ShowMarkerLabel = element.ShowMarkerLabel,
        IconPath = element.IconPath,
        IsVertical = element.IsVertical,
        ButtonAction = element.ButtonAction?.ToString(),
        TargetBinding = element.TargetBinding, StepValue = element.StepValue,
        ButtonLabel = element.ButtonLabel,
        CustomActionName = element.CustomActionName,
        SliderStep = element.SliderStep,
        IsSliderVertical = element.IsSliderVertical,
        StyleOverrides = element.StyleOverrides is not null ? ToJson(element.StyleOverrides) : null,
    };

    // ---- Surface style overrides ----

    private static SimOs.Core.Dashboard.Models.SurfaceStyleOverrides ToDomain(
        JsonSurfaceStyleOverrides json) => new()
    {
        BackgroundColor = json.BackgroundColor,
        BackgroundOpacity = json.BackgroundOpacity,
        CornerRadius = json.CornerRadius,
        BorderColor = json.BorderColor,
        BorderThickness = json.BorderThickness,
        ForegroundColor = json.ForegroundColor,
        AccentColor = json.AccentColor,
        LabelColor = json.LabelColor,
        BarBackgroundColor = json.BarBackgroundColor,
        BarFillColor = json.BarFillColor,
        FontFamily = json.FontFamily,
        BaseFontSize = json.BaseFontSize,
        LabelFontSize = json.LabelFontSize,
    };

    /// <summary>
    /// Straight field copy in both directions; no defaults or conversions apply.
    /// </summary>
    private static JsonSurfaceStyleOverrides ToJson(SimOs.Core.Dashboard.Models.SurfaceStyleOverrides overrides) => new()
    {
        BackgroundColor = overrides.BackgroundColor,
        BackgroundOpacity = overrides.BackgroundOpacity,
        CornerRadius = overrides.CornerRadius,
        BorderColor = overrides.BorderColor,
        BorderThickness = overrides.BorderThickness,
        ForegroundColor = overrides.ForegroundColor,
        AccentColor = overrides.AccentColor,
        LabelColor = overrides.LabelColor,
        BarBackgroundColor = overrides.BarBackgroundColor,
        BarFillColor = overrides.BarFillColor,
        FontFamily = overrides.FontFamily,
        BaseFontSize = overrides.BaseFontSize,
        LabelFontSize = overrides.LabelFontSize,
    };

    /// <summary>
    /// FontWeight follows the same rule as component styles: the explicit number wins, otherwise
    /// IsBold maps to 700 or 400. Only FontWeight is written back, so a file using IsBold is saved
    /// with the number instead.
    /// </summary>
    private static SimOs.Core.Dashboard.Models.OverlayElementStyleOverrides ToDomain(
        JsonOverlayElementStyleOverrides json) => new()
    {
        ForegroundColor = json.ForegroundColor,
        BackgroundColor = json.BackgroundColor,
        AccentColor = json.AccentColor,
        FontSize = json.FontSize,
        FontWeight = json.FontWeight ?? LegacyFontWeight(json.IsBold),
        HorizontalAlignment = ParseAlignment<SimOs.Core.Dashboard.Models.HorizontalContentAlignment>(json.HorizontalAlignment),
        VerticalAlignment = ParseAlignment<SimOs.Core.Dashboard.Models.VerticalContentAlignment>(json.VerticalAlignment),
        Padding = json.Padding,
        MarginTop = json.MarginTop, MarginBottom = json.MarginBottom,
        MarginLeft = json.MarginLeft, MarginRight = json.MarginRight,
        BarFillColor = json.BarFillColor, BarBackgroundColor = json.BarBackgroundColor,
        MarkerColor = json.MarkerColor, BarHeight = json.BarHeight,
        BarCornerRadius = json.BarCornerRadius, MarkerThickness = json.MarkerThickness,
        Thickness = json.Thickness, IconSize = json.IconSize,
        ButtonBorderColor = json.ButtonBorderColor, ButtonCornerRadius = json.ButtonCornerRadius,
        SliderThumbColor = json.SliderThumbColor, SliderThumbSize = json.SliderThumbSize,
    };

    /// <summary>
    /// Alignments are written by name or as null, and all other fields are copied directly.
    /// </summary>
    private static JsonOverlayElementStyleOverrides ToJson(
        SimOs.Core.Dashboard.Models.OverlayElementStyleOverrides overrides) => new()
    {
        ForegroundColor = overrides.ForegroundColor,
        BackgroundColor = overrides.BackgroundColor,
        AccentColor = overrides.AccentColor,
        FontSize = overrides.FontSize,
        FontWeight = overrides.FontWeight,
        HorizontalAlignment = overrides.HorizontalAlignment?.ToString(),
        VerticalAlignment = overrides.VerticalAlignment?.ToString(),
        Padding = overrides.Padding,
        MarginTop = overrides.MarginTop, MarginBottom = overrides.MarginBottom,
        MarginLeft = overrides.MarginLeft, MarginRight = overrides.MarginRight,
        BarFillColor = overrides.BarFillColor, BarBackgroundColor = overrides.BarBackgroundColor,
        MarkerColor = overrides.MarkerColor, BarHeight = overrides.BarHeight,
        BarCornerRadius = overrides.BarCornerRadius, MarkerThickness = overrides.MarkerThickness,
        Thickness = overrides.Thickness, IconSize = overrides.IconSize,
        ButtonBorderColor = overrides.ButtonBorderColor, ButtonCornerRadius = overrides.ButtonCornerRadius,
        SliderThumbColor = overrides.SliderThumbColor, SliderThumbSize = overrides.SliderThumbSize,
    };

    /// <summary>
    /// Alias of ParseEnum with identical behavior, including unknown-value reporting.
    /// </summary>
    private static T? ParseAlignment<T>(string? value) where T : struct, Enum
        => ParseEnum<T>(value);

    /// <summary>
    /// true gives 700, false gives 400 and null gives null, so callers combining it with ?? leave
    /// the weight unset when neither field is present.
    /// </summary>
    private static int? LegacyFontWeight(bool? isBold)
        => isBold switch
        {
            true => 700,
            false => 400,
            _ => null,
        };

    /// <summary>
    /// Example: for an enum with a member named Center, "center" parses to it, while "Centre" is
    /// reported once per scope and yields null.
    /// </summary>
    private static T? ParseEnum<T>(string? value) where T : struct, Enum
    {
        // Null or empty text counts as absent and returns null without a report; whitespace-only
        // text is not caught here.
        if (string.IsNullOrEmpty(value))
            return null;
        // Only a single named member, matched case-insensitively after trimming, succeeds.
        if (TryParseDefined(value, out T parsed))
            return parsed;

        // Anything rejected, whitespace-only text included, is reported under the enum type's
        // simple name and then treated as absent.
        ReportUnknownValue(typeof(T).Name, value);
        return null;
    }

    /// <summary>
    /// The fallback covers missing and unrecognized text alike, and unrecognized text is still
    /// reported.
    /// </summary>
    private static T ParseOrDefault<T>(string? value, T fallback) where T : struct, Enum
        => ParseEnum<T>(value) ?? fallback;

    /// <summary>
    /// The leading-letter rule rejects numeric text such as "3" or "-1", which Enum.TryParse would
    /// otherwise accept even for values without a named member. The comma rule rejects combined
    /// lists such as "A,B".
    /// </summary>
    private static bool TryParseDefined<T>(string value, out T result) where T : struct, Enum
    {
        // Surrounding whitespace is ignored for matching, so " top " becomes "top" and matches a
        // member named Top.
        var trimmed = value.Trim();
        // result is set before the checks so that it holds a defined value on every failure path,
        // including the ones that never reach Enum.TryParse.
        result = default;
        return trimmed.Length > 0
            && char.IsLetter(trimmed[0])
            && !trimmed.Contains(',', StringComparison.Ordinal)
            && Enum.TryParse(trimmed, ignoreCase: true, out result);
    }

    /// <summary>
    /// Copies the thread-static fields into locals and does nothing outside a ReportUnknownValues
    /// scope.
    /// </summary>
    private static void ReportUnknownValue(string enumName, string value)
    {
        var reported = reportedUnknownValues;
        var sink = unknownValueSink;
        // HashSet.Add returns false for a pair already seen, so the sink hears each (enum type
        // name, raw text) pair once per scope. The key uses the untrimmed text, so " Foo" and
        // "Foo" are reported separately.
        if (sink is not null && reported is not null && reported.Add((enumName, value)))
            sink(enumName, value);
    }
}
