using System.Text.Json;
using SimOs.Core.Dashboard.Components;

namespace SimOs.Core.Dashboard.Serialization;

public static partial class DashboardModelConverter
{
    // ---- Component definitions ----

    internal static ComponentDefinition ToDomain(JsonComponentDefinition json)
    {
        // An empty, null or unrecognized type string yields null here. For a non-blank unknown
        // name such as "Gauge2", Type falls back to the enum default and the raw text is kept in
        // UnrecognizedType, so ToJson writes "Gauge2" back unchanged. A whitespace-only type
        // string is reported as unknown but nothing is kept, and it is written back as the default
        // type's name.
        var parsedType = ParseEnum<ComponentType>(json.Type);
        // Every nested object and list is converted by the matching overload, and Children recurse
        // into this same method, so a tree of components converts at any depth. Optional
        // collections that are absent stay null rather than becoming empty lists, and the write
        // side keeps that distinction. ButtonAction is nullable, so an unknown action name leaves
        // it null instead of picking a default.
        return new ComponentDefinition
        {
            Id = json.Id,
            Type = parsedType ?? default,
            UnrecognizedType = parsedType is null && !string.IsNullOrWhiteSpace(json.Type) ? json.Type : null,
            Column = json.Column, Row = json.Row,
            ColumnSpan = json.ColumnSpan, RowSpan = json.RowSpan,
            ZIndex = json.ZIndex, IsLocked = json.IsLocked,
            Width = json.Width, Height = json.Height,
            DataBinding = json.DataBinding,
            CycleBindings = json.CycleBindings,
            FormatTemplate = json.FormatTemplate,
            FormatString = json.FormatString,
            StaticText = json.StaticText,
            MinBinding = json.MinBinding, MaxBinding = json.MaxBinding,
            ValueBinding = json.ValueBinding,
            HistorySamples = json.HistorySamples,
            HistorySeconds = json.HistorySeconds,
            MarkerBinding = json.MarkerBinding,
            ShowMarkerLabel = json.ShowMarkerLabel,
            StartAngle = json.StartAngle, SweepAngle = json.SweepAngle,
            Thickness = json.Thickness,
            IconPath = json.IconPath,
            IconBinding = json.IconBinding,
            ImageKey = json.ImageKey,
            IsVertical = json.IsVertical,
            ButtonAction = ParseEnum<ButtonAction>(json.ButtonAction),
            TargetBinding = json.TargetBinding,
            StepValue = json.StepValue,
            ButtonLabel = json.ButtonLabel,
            SliderStep = json.SliderStep,
            IsSliderVertical = json.IsSliderVertical,
            Grid = json.Grid is not null ? ToDomain(json.Grid) : null,
            Children = json.Children?.Select(ToDomain).ToList(),
            Style = json.Style is not null ? ToDomain(json.Style) : null,
            StyleRef = json.StyleRef,
            Rules = json.Rules?.Select(ToDomain).ToList(),
            Bands = json.Bands?.Select(ToDomain).ToList(),
            ZoneMarkers = json.ZoneMarkers?.Select(ToDomain).ToList(),
            Triggers = json.Triggers?.Select(ToDomain).ToList(),
            OriginX = json.OriginX, OriginY = json.OriginY,
            FreeformX = json.FreeformX, FreeformY = json.FreeformY,
            FreeformWidth = json.FreeformWidth, FreeformHeight = json.FreeformHeight,
            VisibilityBinding = json.VisibilityBinding,
            VisibilityCondition = json.VisibilityCondition is not null
                ? ConditionToDomain(json.VisibilityCondition) : null,
            ExtensionData = CopyExtensionData(json.ExtensionData),
        };
    }

    /// <summary>
    /// Mirror of the read above. UnrecognizedType takes precedence over Type, so an unknown type
    /// name survives a load and save. Lists are rebuilt with ToList or by the nested ToJson
    /// overloads. Extension data goes through CopyExtensionData, which writes null instead of an
    /// empty dictionary.
    /// </summary>
    internal static JsonComponentDefinition ToJson(ComponentDefinition component) => new()
    {
        Id = component.Id,
        Type = component.UnrecognizedType ?? component.Type.ToString(),
        Column = component.Column, Row = component.Row,
        ColumnSpan = component.ColumnSpan, RowSpan = component.RowSpan,
        ZIndex = component.ZIndex, IsLocked = component.IsLocked,
        Width = component.Width, Height = component.Height,
        DataBinding = component.DataBinding,
        CycleBindings = component.CycleBindings?.ToList(),
        FormatTemplate = component.FormatTemplate,
        FormatString = component.FormatString,
        StaticText = component.StaticText,
        MinBinding = component.MinBinding, MaxBinding = component.MaxBinding,
        ValueBinding = component.ValueBinding,
        HistorySamples = component.HistorySamples,
        HistorySeconds = component.HistorySeconds,
        MarkerBinding = component.MarkerBinding,
        ShowMarkerLabel = component.ShowMarkerLabel,
        StartAngle = component.StartAngle, SweepAngle = component.SweepAngle,
        Thickness = component.Thickness,
        IconPath = component.IconPath,
        IconBinding = component.IconBinding,
        ImageKey = component.ImageKey,
        IsVertical = component.IsVertical,
        ButtonAction = component.ButtonAction?.ToString(),
        TargetBinding = component.TargetBinding,
        StepValue = component.StepValue,
        ButtonLabel = component.ButtonLabel,
        SliderStep = component.SliderStep,
        IsSliderVertical = component.IsSliderVertical,
        Grid = component.Grid is not null ? ToJson(component.Grid) : null,
        Children = component.Children?.Select(ToJson).ToList(),
        Style = component.Style is not null ? ToJson(component.Style) : null,
        StyleRef = component.StyleRef,
        Rules = component.Rules?.Select(ToJson).ToList(),
        Bands = component.Bands?.Select(ToJson).ToList(),
        ZoneMarkers = component.ZoneMarkers?.Select(ToJson).ToList(),
        Triggers = component.Triggers?.Select(ToJson).ToList(),
        OriginX = component.OriginX, OriginY = component.OriginY,
        FreeformX = component.FreeformX, FreeformY = component.FreeformY,
        FreeformWidth = component.FreeformWidth, FreeformHeight = component.FreeformHeight,
        VisibilityBinding = component.VisibilityBinding,
        VisibilityCondition = component.VisibilityCondition is not null
            ? ConditionToJson(component.VisibilityCondition) : null,
        ExtensionData = CopyExtensionData(component.ExtensionData),
    };

    // ---- Component style overrides ----

    private static ComponentStyleOverrides ToDomain(JsonComponentStyleOverrides json)
    {
        // Each color arrives as a ThemeColorValue, and only its literal Color is stored in the
        // matching property; any token is gathered separately by CreateThemeColorTokens. Lengths
        // such as FontSize and the four margins are split into a value field and a unit field.
        // FontWeight prefers the explicit number and otherwise derives one from the older IsBold
        // flag, so IsBold true with no FontWeight gives 700. Enum strings go through
        // ParseAlignment, which turns unknown names into null. Shadow and Glow are rebuilt field
        // by field when present.
        return new ComponentStyleOverrides
        {
            BackgroundColor = json.BackgroundColor?.Color,
            ForegroundColor = json.ForegroundColor?.Color,
            TextColor = json.TextColor?.Color,
            AccentColor = json.AccentColor?.Color,
            LabelColor = json.LabelColor?.Color,
            BorderColor = json.BorderColor?.Color,
            ThemeColorTokens = CreateThemeColorTokens(json),
            FontSize = json.FontSize?.Value,
            FontSizeUnit = json.FontSize?.Unit,
            FontSizeMode = ParseAlignment<FontSizeMode>(json.FontSizeMode),
            FontWeight = json.FontWeight ?? LegacyFontWeight(json.IsBold),
            TabularNums = json.TabularNums,
            IsLabel = json.IsLabel,
            FontFamily = json.FontFamily,
            FontRenderMode = ParseAlignment<FontRenderMode>(json.FontRenderMode),
            SvgFontId = json.SvgFontId,
            HorizontalAlignment = ParseAlignment<SimOs.Core.Dashboard.Models.HorizontalContentAlignment>(json.HorizontalAlignment),
            VerticalAlignment = ParseAlignment<SimOs.Core.Dashboard.Models.VerticalContentAlignment>(json.VerticalAlignment),
            Padding = json.Padding,
            PaddingTop = json.PaddingTop, PaddingBottom = json.PaddingBottom,
            PaddingLeft = json.PaddingLeft, PaddingRight = json.PaddingRight,
            MarginTop = json.MarginTop?.Value,
            MarginTopUnit = json.MarginTop?.Unit,
            MarginBottom = json.MarginBottom?.Value,
            MarginBottomUnit = json.MarginBottom?.Unit,
            MarginLeft = json.MarginLeft?.Value,
            MarginLeftUnit = json.MarginLeft?.Unit,
            MarginRight = json.MarginRight?.Value,
            MarginRightUnit = json.MarginRight?.Unit,
            BorderThickness = json.BorderThickness,
            CornerRadius = json.CornerRadius,
            CornerRadiusTopLeft = json.CornerRadiusTopLeft, CornerRadiusTopRight = json.CornerRadiusTopRight,
            CornerRadiusBottomLeft = json.CornerRadiusBottomLeft, CornerRadiusBottomRight = json.CornerRadiusBottomRight,
            Opacity = json.Opacity,
            BackgroundGradientStart = json.BackgroundGradientStart?.Color,
            BackgroundGradientEnd = json.BackgroundGradientEnd?.Color,
            BackgroundGradientAngle = json.BackgroundGradientAngle,
            BackgroundImageKey = json.BackgroundImageKey,
            BorderGradientStart = json.BorderGradientStart?.Color,
            BorderGradientEnd = json.BorderGradientEnd?.Color,
            BorderGradientAngle = json.BorderGradientAngle,
            ShowHeaderBar = json.ShowHeaderBar,
            HeaderBackgroundColor = json.HeaderBackgroundColor?.Color,
            HeaderForegroundColor = json.HeaderForegroundColor?.Color,
            HeaderHeight = json.HeaderHeight,
            BarFillColor = json.BarFillColor?.Color,
            BarBackgroundColor = json.BarBackgroundColor?.Color,
            MarkerColor = json.MarkerColor?.Color,
            BarHeight = json.BarHeight,
            BarCornerRadius = json.BarCornerRadius,
            MarkerThickness = json.MarkerThickness,
            TraceStrokeWidth = json.TraceStrokeWidth,
            GaugeStartAngle = json.GaugeStartAngle,
            GaugeSweepAngle = json.GaugeSweepAngle,
            GaugeThickness = json.GaugeThickness,
            IconSize = json.IconSize,
            IconMap = json.IconMap,
            IconPathOverride = json.IconPathOverride,
            SeparatorThickness = json.SeparatorThickness,
            ButtonBorderColor = json.ButtonBorderColor?.Color,
            ButtonCornerRadius = json.ButtonCornerRadius,
            SliderThumbColor = json.SliderThumbColor?.Color,
            SliderThumbSize = json.SliderThumbSize,
            BlendMode = ParseAlignment<BlendMode>(json.BlendMode),
            Shadow = json.Shadow is not null ? new SimOs.Core.Dashboard.Components.ComponentShadow
            {
                OffsetX = json.Shadow.OffsetX,
                OffsetY = json.Shadow.OffsetY,
                BlurRadius = json.Shadow.BlurRadius,
                Color = json.Shadow.Color,
                Opacity = json.Shadow.Opacity,
            } : null,
            Glow = json.Glow is not null ? new SimOs.Core.Dashboard.Components.ComponentGlow
            {
                BlurRadius = json.Glow.BlurRadius,
                Color = json.Glow.Color,
                Opacity = json.Glow.Opacity,
            } : null,
            GearPaths = json.GearPaths,
            ShowLabel = json.ShowLabel,
            CustomLabel = json.CustomLabel,
            DecimalPlaces = json.DecimalPlaces,
            ShowUnit = json.ShowUnit,
        };
    }

    /// <summary>
    /// Builds the property-name-to-token map that ToThemeColorValue reads when writing, covering
    /// the seventeen color properties listed below. Keys come from nameof on the domain properties,
    /// and the write side looks up the same nameof strings. A color property added to the style
    /// model therefore has to be listed both here and in ToJson for its token to round-trip.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? CreateThemeColorTokens(
        JsonComponentStyleOverrides json)
    {
        // A value without a token adds nothing. For JSON in which only TextColor carries a token,
        // the result is a single entry keyed "TextColor".
        var tokens = new Dictionary<string, string>();
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.BackgroundColor), json.BackgroundColor);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.ForegroundColor), json.ForegroundColor);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.TextColor), json.TextColor);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.AccentColor), json.AccentColor);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.LabelColor), json.LabelColor);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.BorderColor), json.BorderColor);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.BackgroundGradientStart), json.BackgroundGradientStart);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.BackgroundGradientEnd), json.BackgroundGradientEnd);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.BorderGradientStart), json.BorderGradientStart);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.BorderGradientEnd), json.BorderGradientEnd);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.HeaderBackgroundColor), json.HeaderBackgroundColor);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.HeaderForegroundColor), json.HeaderForegroundColor);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.BarFillColor), json.BarFillColor);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.BarBackgroundColor), json.BarBackgroundColor);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.MarkerColor), json.MarkerColor);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.ButtonBorderColor), json.ButtonBorderColor);
        AddThemeColorToken(tokens, nameof(ComponentStyleOverrides.SliderThumbColor), json.SliderThumbColor);

        // Returns null rather than an empty map when no color uses a token, so style objects built
        // only from plain colors carry no token dictionary.
        return tokens.Count > 0 ? tokens : null;
    }

    /// <summary>
    /// Records the token only when the value exists and carries one. The indexer assignment
    /// overwrites instead of throwing if the same property name were passed twice.
    /// </summary>
    private static void AddThemeColorToken(
        IDictionary<string, string> tokens,
        string propertyName,
        ThemeColorValue? value)
    {
        if (value?.Token is { } token)
            tokens[propertyName] = token;
    }

    /// <summary>
    /// Chooses how one color property is written. A recorded token wins outright: the JSON value
    /// then holds only the token, and the literal color is dropped even if both are set. Without a
    /// token the literal color is wrapped, and with neither the property is written as null.
    /// </summary>
    private static ThemeColorValue? ToThemeColorValue(
        ComponentStyleOverrides overrides,
        string propertyName,
        SimOs.Core.Led.Gradient.ArgbColor? color)
    {
        // A null ThemeColorTokens dictionary counts as no match through the ?? false, which sends
        // control to the literal-color branch.
        if (!(overrides.ThemeColorTokens?.TryGetValue(propertyName, out var token) ?? false))
            return color is { } value ? new ThemeColorValue { Color = value } : null;

        return new ThemeColorValue { Token = token };
    }

    /// <summary>
    /// A missing value writes no length at all, discarding any unit that was set on its own. A
    /// value without a unit takes the enum default, so FontSize 14 with a null unit becomes a
    /// length of 14 in the default unit.
    /// </summary>
    private static JsonComponentLength? ToJsonComponentLength(
        double? value,
        SimOs.Core.Dashboard.Components.ComponentLengthUnit? unit)
        => value is { } length
            ? new JsonComponentLength(length, unit ?? default)
            : null;

    /// <summary>
    /// Reverse of the style read. Colors go through ToThemeColorValue so that tokens are preferred,
    /// value and unit pairs are joined by ToJsonComponentLength, and enums become their names or
    /// null. IconMap and GearPaths are copied into fresh dictionaries, so the JSON object does not
    /// hold the domain's dictionary instances.
    /// </summary>
    private static JsonComponentStyleOverrides ToJson(ComponentStyleOverrides overrides) => new()
    {
        BackgroundColor = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.BackgroundColor), overrides.BackgroundColor),
        ForegroundColor = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.ForegroundColor), overrides.ForegroundColor),
        TextColor = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.TextColor), overrides.TextColor),
        AccentColor = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.AccentColor), overrides.AccentColor),
        LabelColor = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.LabelColor), overrides.LabelColor),
        BorderColor = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.BorderColor), overrides.BorderColor),
        FontSize = ToJsonComponentLength(overrides.FontSize, overrides.FontSizeUnit),
        FontSizeMode = overrides.FontSizeMode?.ToString(),
        FontWeight = overrides.FontWeight,
        TabularNums = overrides.TabularNums,
        IsLabel = overrides.IsLabel,
        FontFamily = overrides.FontFamily,
        FontRenderMode = overrides.FontRenderMode?.ToString(),
        SvgFontId = overrides.SvgFontId,
        HorizontalAlignment = overrides.HorizontalAlignment?.ToString(),
        VerticalAlignment = overrides.VerticalAlignment?.ToString(),
        Padding = overrides.Padding,
        PaddingTop = overrides.PaddingTop, PaddingBottom = overrides.PaddingBottom,
        PaddingLeft = overrides.PaddingLeft, PaddingRight = overrides.PaddingRight,
        MarginTop = ToJsonComponentLength(overrides.MarginTop, overrides.MarginTopUnit),
        MarginBottom = ToJsonComponentLength(overrides.MarginBottom, overrides.MarginBottomUnit),
        MarginLeft = ToJsonComponentLength(overrides.MarginLeft, overrides.MarginLeftUnit),
        MarginRight = ToJsonComponentLength(overrides.MarginRight, overrides.MarginRightUnit),
        BorderThickness = overrides.BorderThickness,
        CornerRadius = overrides.CornerRadius,
        CornerRadiusTopLeft = overrides.CornerRadiusTopLeft, CornerRadiusTopRight = overrides.CornerRadiusTopRight,
        CornerRadiusBottomLeft = overrides.CornerRadiusBottomLeft, CornerRadiusBottomRight = overrides.CornerRadiusBottomRight,
        Opacity = overrides.Opacity,
        BackgroundGradientStart = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.BackgroundGradientStart), overrides.BackgroundGradientStart),
        BackgroundGradientEnd = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.BackgroundGradientEnd), overrides.BackgroundGradientEnd),
        BackgroundGradientAngle = overrides.BackgroundGradientAngle,
        BackgroundImageKey = overrides.BackgroundImageKey,
        BorderGradientStart = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.BorderGradientStart), overrides.BorderGradientStart),
        BorderGradientEnd = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.BorderGradientEnd), overrides.BorderGradientEnd),
        BorderGradientAngle = overrides.BorderGradientAngle,
        ShowHeaderBar = overrides.ShowHeaderBar,
        HeaderBackgroundColor = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.HeaderBackgroundColor), overrides.HeaderBackgroundColor),
        HeaderForegroundColor = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.HeaderForegroundColor), overrides.HeaderForegroundColor),
        HeaderHeight = overrides.HeaderHeight,
        BarFillColor = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.BarFillColor), overrides.BarFillColor),
        BarBackgroundColor = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.BarBackgroundColor), overrides.BarBackgroundColor),
        MarkerColor = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.MarkerColor), overrides.MarkerColor),
        BarHeight = overrides.BarHeight,
        BarCornerRadius = overrides.BarCornerRadius,
        MarkerThickness = overrides.MarkerThickness,
        TraceStrokeWidth = overrides.TraceStrokeWidth,
        GaugeStartAngle = overrides.GaugeStartAngle,
        GaugeSweepAngle = overrides.GaugeSweepAngle,
        GaugeThickness = overrides.GaugeThickness,
        IconSize = overrides.IconSize,
        IconMap = overrides.IconMap is not null
            ? new Dictionary<string, string>(overrides.IconMap) : null,
        IconPathOverride = overrides.IconPathOverride,
        SeparatorThickness = overrides.SeparatorThickness,
        ButtonBorderColor = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.ButtonBorderColor), overrides.ButtonBorderColor),
        ButtonCornerRadius = overrides.ButtonCornerRadius,
        SliderThumbColor = ToThemeColorValue(overrides, nameof(ComponentStyleOverrides.SliderThumbColor), overrides.SliderThumbColor),
        SliderThumbSize = overrides.SliderThumbSize,
        BlendMode = overrides.BlendMode?.ToString(),
        Shadow = overrides.Shadow is not null ? new JsonComponentShadow
        {
            OffsetX = overrides.Shadow.OffsetX,
            OffsetY = overrides.Shadow.OffsetY,
            BlurRadius = overrides.Shadow.BlurRadius,
            Color = overrides.Shadow.Color,
            Opacity = overrides.Shadow.Opacity,
        } : null,
        Glow = overrides.Glow is not null ? new JsonComponentGlow
        {
            BlurRadius = overrides.Glow.BlurRadius,
            Color = overrides.Glow.Color,
            Opacity = overrides.Glow.Opacity,
        } : null,
        GearPaths = overrides.GearPaths is not null
            ? new Dictionary<string, string>(overrides.GearPaths) : null,
        ShowLabel = overrides.ShowLabel,
        CustomLabel = overrides.CustomLabel,
        DecimalPlaces = overrides.DecimalPlaces,
        ShowUnit = overrides.ShowUnit,
    };

    // ---- Conditional rules ----

    private static ConditionalRule ToDomain(JsonConditionalRule json)
    {
        // Both checks run before the rule is built. A rule with an unsupported target property, or
        // with an '@' token value that is not valid for its property, fails the whole conversion
        // with JsonException.
        ValidateConditionalTargetStyleProperty(json.TargetStyleProperty);
        ValidateConditionalTargetValue(json.TargetStyleProperty, json.TargetValue);

        // A missing or unknown operator falls back to Equals, and a missing multiplier falls back
        // to 1; ToJson reverses the multiplier default.
        return new ConditionalRule
        {
            Property = json.Property,
            Operator = ParseOrDefault(json.Operator, SimOs.Core.Conditions.ComparisonOp.Equals),
            NumericThreshold = json.NumericThreshold,
            NumericThresholdEnd = json.NumericThresholdEnd,
            NumericThresholdNotation = json.NumericThresholdNotation,
            StringThreshold = json.StringThreshold,
            PropertyThreshold = json.PropertyThreshold,
            ThresholdMultiplier = json.ThresholdMultiplier ?? 1,
            TargetStyleProperty = json.TargetStyleProperty,
            TargetValue = json.TargetValue,
            Priority = json.Priority,
        };
    }

    /// <summary>
    /// A multiplier of exactly 1 is written as null, matching the read default, so a rule read
    /// without a multiplier is written back without one.
    /// </summary>
    private static JsonConditionalRule ToJson(ConditionalRule rule) => new()
    {
        Property = rule.Property,
        Operator = rule.Operator.ToString(),
        NumericThreshold = rule.NumericThreshold,
        NumericThresholdEnd = rule.NumericThresholdEnd,
        NumericThresholdNotation = rule.NumericThresholdNotation,
        StringThreshold = rule.StringThreshold,
        PropertyThreshold = rule.PropertyThreshold,
        ThresholdMultiplier = rule.ThresholdMultiplier == 1 ? null : rule.ThresholdMultiplier,
        TargetStyleProperty = rule.TargetStyleProperty,
        TargetValue = rule.TargetValue,
        Priority = rule.Priority,
    };

    /// <summary>
    /// Rules are converted first, which already applies the general target checks, and are then
    /// narrowed further. A missing color becomes Transparent, and its token, if any, is kept
    /// separately in ColorToken. Edge falls back to Top and MarkerPlacement to Start.
    /// </summary>
    private static ZoneMarkerDefinition ToDomain(JsonZoneMarkerDefinition json)
    {
        var rules = json.Rules?.Select(ToDomain).ToList();
        // The property names are compared case-sensitively, and only AccentColor or Visibility
        // pass; a single rule with any other target rejects the whole marker.
        if (rules is not null && rules.Any(rule =>
                rule.TargetStyleProperty is not ("AccentColor" or "Visibility")))
        {
            throw new JsonException("Zone marker rules may target only AccentColor or Visibility.");
        }

        return new ZoneMarkerDefinition
        {
            Edge = ParseOrDefault(json.Edge, ZoneMarkerEdge.Top),
            Color = json.Color?.Color ?? SimOs.Core.Led.Gradient.ArgbColors.Transparent,
            ColorToken = json.Color?.Token,
            Thickness = json.Thickness,
            MarkerPath = json.MarkerPath,
            MarkerWidth = json.MarkerWidth,
            MarkerHeight = json.MarkerHeight,
            MarkerPlacement = ParseOrDefault(json.MarkerPlacement, ZoneMarkerPlacement.Start),
            Rules = rules,
        };
    }

    /// <summary>
    /// A non-empty ColorToken is written as a token-only value; otherwise the literal color is
    /// written. Color is therefore never null in the output, so a marker read with no color is
    /// saved with an explicit Transparent.
    /// </summary>
    private static JsonZoneMarkerDefinition ToJson(ZoneMarkerDefinition marker) => new()
    {
        Edge = marker.Edge.ToString(),
        Color = marker.ColorToken is { Length: > 0 } token
            ? new ThemeColorValue { Token = token }
            : new ThemeColorValue { Color = marker.Color },
        Thickness = marker.Thickness,
        MarkerPath = marker.MarkerPath,
        MarkerWidth = marker.MarkerWidth,
        MarkerHeight = marker.MarkerHeight,
        MarkerPlacement = marker.MarkerPlacement.ToString(),
        Rules = marker.Rules?.Select(ToJson).ToList(),
    };

    /// <summary>
    /// The band's target property is validated once. Each entry's TargetValue is then validated
    /// against it while the entries are projected, and the first invalid entry throws out of
    /// ToList. Entries is read without a null check, so it must be present in the JSON. Unlike
    /// ConditionalRule, an entry's ThresholdMultiplier is passed through with no default of 1.
    /// </summary>
    private static ConditionalRuleBand ToDomain(JsonConditionalRuleBand json)
    {
        ValidateConditionalTargetStyleProperty(json.TargetStyleProperty);
        return new ConditionalRuleBand
        {
            Property = json.Property,
            PropertyThreshold = json.PropertyThreshold,
            TargetStyleProperty = json.TargetStyleProperty,
            Entries = json.Entries.Select(entry => new ConditionalRuleBandEntry
            {
                Operator = ParseOrDefault(entry.Operator, SimOs.Core.Conditions.ComparisonOp.Equals),
                NumericThreshold = entry.NumericThreshold,
                NumericThresholdEnd = entry.NumericThresholdEnd,
                NumericThresholdNotation = entry.NumericThresholdNotation,
                StringThreshold = entry.StringThreshold,
                ThresholdMultiplier = entry.ThresholdMultiplier,
                TargetValue = ValidateConditionalRuleBandEntry(json.TargetStyleProperty, entry),
                Priority = entry.Priority,
            }).ToList(),
        };
    }

    /// <summary>
    /// Runs the value check as an expression so it can sit inside the entry initializer, then
    /// returns the value unchanged.
    /// </summary>
    private static string ValidateConditionalRuleBandEntry(
        string targetStyleProperty, JsonConditionalRuleBandEntry entry)
    {
        ValidateConditionalTargetValue(targetStyleProperty, entry.TargetValue);
        return entry.TargetValue;
    }

    /// <summary>
    /// ConditionalRuleVocabulary decides membership. Anything it rejects becomes a JsonException
    /// naming the property.
    /// </summary>
    private static void ValidateConditionalTargetStyleProperty(string targetStyleProperty)
    {
        if (!ConditionalRuleVocabulary.IsSupportedTargetStyleProperty(targetStyleProperty))
            throw new JsonException($"Unsupported conditional style property '{targetStyleProperty}'.");
    }

    /// <summary>
    /// Only values beginning with '@' are treated as theme color tokens; any other value returns
    /// without checks. The value must not be null, since StartsWith is called on it.
    /// </summary>
    private static void ValidateConditionalTargetValue(string targetStyleProperty, string targetValue)
    {
        if (!targetValue.StartsWith('@'))
            return;

        // A token is accepted only when the target is a color style property, so a value such as
        // an '@' token aimed at Visibility is rejected here.
        if (!Models.DashboardThemeColorTokens.IsColorStyleProperty(targetStyleProperty))
        {
            throw new JsonException(
                $"Dashboard theme color token '{targetValue}' requires a color conditional style property, not '{targetStyleProperty}'.");
        }

        try
        {
            // The resolved color is discarded; the call only checks that the token resolves
            // against DashboardTheme.Default. An ArgumentException from it is rethrown as
            // JsonException, with the original as inner exception, so callers of the converter
            // have one exception type to catch.
            _ = Models.DashboardThemeColorTokens.Resolve(
                Models.DashboardTheme.Default, targetValue);
        }
        catch (ArgumentException exception)
        {
            throw new JsonException(
                $"Invalid dashboard theme color token '{targetValue}' for conditional style property '{targetStyleProperty}'.",
                exception);
        }
    }

    /// <summary>
    /// Entries are written back as stored, with no validation on this side.
    /// </summary>
    private static JsonConditionalRuleBand ToJson(ConditionalRuleBand band) => new()
    {
        Property = band.Property,
        PropertyThreshold = band.PropertyThreshold,
        TargetStyleProperty = band.TargetStyleProperty,
        Entries = band.Entries.Select(entry => new JsonConditionalRuleBandEntry
        {
            Operator = entry.Operator.ToString(),
            NumericThreshold = entry.NumericThreshold,
            NumericThresholdEnd = entry.NumericThresholdEnd,
            NumericThresholdNotation = entry.NumericThresholdNotation,
            StringThreshold = entry.StringThreshold,
            ThresholdMultiplier = entry.ThresholdMultiplier,
            TargetValue = entry.TargetValue,
            Priority = entry.Priority,
        }).ToList(),
    };

    /// <summary>
    /// Animation is converted without a null check, so every trigger needs one.
    /// </summary>
    private static EventTrigger ToDomain(JsonEventTrigger json) => new()
    {
        EventName = json.EventName,
        Animation = ToDomain(json.Animation),
    };

    private static JsonEventTrigger ToJson(EventTrigger trigger) => new()
    {
        EventName = trigger.EventName,
        Animation = ToJson(trigger.Animation),
    };

    /// <summary>
    /// Missing or unknown animation and easing names fall back to Flash and Linear. Both are
    /// written back by name, so a fallback value appears explicitly after a save.
    /// </summary>
    private static AnimationDefinition ToDomain(JsonAnimationDefinition json) => new()
    {
        Type = ParseOrDefault(json.Type, AnimationType.Flash),
        DurationMs = json.DurationMs,
        Easing = ParseOrDefault(json.Easing, EasingType.Linear),
        RepeatCount = json.RepeatCount, TargetProperty = json.TargetProperty,
        FromValue = json.FromValue, ToValue = json.ToValue,
    };

    private static JsonAnimationDefinition ToJson(AnimationDefinition animation) => new()
    {
        Type = animation.Type.ToString(),
        DurationMs = animation.DurationMs,
        Easing = animation.Easing.ToString(),
        RepeatCount = animation.RepeatCount,
        TargetProperty = animation.TargetProperty,
        FromValue = animation.FromValue, ToValue = animation.ToValue,
    };

    // ---- Component templates ----

    public static ComponentTemplate ToDomain(JsonComponentTemplate json) => new()
    {
        TemplateId = json.TemplateId, Name = json.Name,
        Target = ParseOrDefault(json.Target, TemplateTarget.Pod),
        IsSystem = json.IsSystem,
        Grid = ToDomain(json.Grid),
        Components = json.Components.Select(ToDomain).ToList(),
        DefaultStyle = json.DefaultStyle is not null ? ToDomain(json.DefaultStyle) : null,
        DefaultRules = json.DefaultRules?.Select(ToDomain).ToList(),
        Description = json.Description,
        DefaultPrimaryBinding = json.DefaultPrimaryBinding,
        Group = json.Group,
        DefaultColumnSpan = json.DefaultColumnSpan,
        DefaultRowSpan = json.DefaultRowSpan,
    };

    /// <summary>
    /// Writes a template. On read, an unknown Target becomes Pod, and Grid and Components are
    /// required because they are converted without null checks; DefaultStyle and DefaultRules stay
    /// null when absent.
    /// </summary>
    public static JsonComponentTemplate ToJson(ComponentTemplate template) => new()
    {
        TemplateId = template.TemplateId, Name = template.Name,
        Target = template.Target.ToString(),
        IsSystem = template.IsSystem,
        Grid = ToJson(template.Grid),
        Components = [.. template.Components.Select(ToJson)],
        DefaultStyle = template.DefaultStyle is not null ? ToJson(template.DefaultStyle) : null,
        DefaultRules = template.DefaultRules?.Select(ToJson).ToList(),
        Description = template.Description,
        DefaultPrimaryBinding = template.DefaultPrimaryBinding,
        Group = template.Group,
        DefaultColumnSpan = template.DefaultColumnSpan,
        DefaultRowSpan = template.DefaultRowSpan,
    };
}
