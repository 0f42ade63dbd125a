using SimOs.Core.Conditions;

namespace SimOs.Core.Dashboard.Components;

/// <summary>
/// The operators and style properties a component's conditional rule may use.
/// </summary>
public static class ConditionalRuleVocabulary
{
    public static readonly IReadOnlyList<ComparisonOp> SupportedNumericOperators =
    [
        ComparisonOp.Equals, ComparisonOp.NotEquals, ComparisonOp.LessThan, ComparisonOp.GreaterThan,
        ComparisonOp.LessOrEqual, ComparisonOp.GreaterOrEqual, ComparisonOp.Between, ComparisonOp.Outside,
        ComparisonOp.Approx,
    ];

    public static readonly IReadOnlyList<ComparisonOp> SupportedStringOperators =
    [
        ComparisonOp.Equals, ComparisonOp.NotEquals, ComparisonOp.Contains, ComparisonOp.StartsWith,
        ComparisonOp.EndsWith,
    ];

    /// <summary>The style properties the rule engine applies.</summary>
    public static readonly IReadOnlyList<string> SupportedTargetStyleProperties =
    [
        "BackgroundColor", "ForegroundColor", "TextColor", "AccentColor", "LabelColor", "BorderColor",
        "BarFillColor", "BackgroundGradientStart", "BackgroundGradientEnd", "BorderGradientStart",
        "BorderGradientEnd", "HeaderBackgroundColor", "HeaderForegroundColor", "BarBackgroundColor",
        "MarkerColor", "ButtonBorderColor", "SliderThumbColor", "FontSize", "Opacity", "FontWeight",
        "IsBold", "Visibility", "IconPath", "CustomLabel",
    ];

    public static bool IsSupportedTargetStyleProperty(string targetStyleProperty)
        => SupportedTargetStyleProperties.Contains(targetStyleProperty, StringComparer.Ordinal);
}
