/*
 * Plain data classes mapped to JSON keys by System.Text.Json attributes; JsonConditionExpression
 * nests itself through Conditions and Inner, so one type describes a whole condition tree, with
 * simple and compound fields side by side on every node.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using SimOs.Core.Conditions;

namespace SimOs.Core.Dashboard.Serialization;

/// <summary>
/// JSON schema type for screen cycle configuration.
/// </summary>
public sealed class JsonScreenCycleConfig
{
    [JsonPropertyName("autoRotateEnabled")]
    public bool AutoRotateEnabled { get; set; }

    /// <summary>
    /// When a key is missing, System.Text.Json keeps the initializer, so button and swipe cycling
    /// default on while auto-rotation defaults off.
    /// </summary>
    [JsonPropertyName("buttonCycleEnabled")]
    public bool ButtonCycleEnabled { get; set; } = true;

    [JsonPropertyName("touchSwipeEnabled")]
    public bool TouchSwipeEnabled { get; set; } = true;

    /// <summary>
    /// In milliseconds; an absent key gives 10000, a 10-second rotation.
    /// </summary>
    [JsonPropertyName("autoRotateIntervalMs")]
    public int AutoRotateIntervalMs { get; set; } = 10000;
}

/// <summary>
/// JSON schema type for a conditional expression tree.
/// </summary>
public sealed class JsonConditionExpression
{
    /// <summary>"simple" or "compound".</summary>
    [JsonPropertyName("type")]
    public string? Type { get; set; } = "simple";

    // Simple condition fields

    [JsonPropertyName("property")]
    public string? Property { get; set; }

    [JsonPropertyName("operator")]
    public string? Operator { get; set; }

    /// <summary>
    /// Nullable, so an absent threshold stays null instead of reading as 0.
    /// </summary>
    [JsonPropertyName("numericThreshold")]
    public double? NumericThreshold { get; set; }

    [JsonPropertyName("numericThresholdEnd")]
    public double? NumericThresholdEnd { get; set; }

    [JsonPropertyName("numericThresholdNotation")]
    public ThresholdNotation? NumericThresholdNotation { get; set; }

    [JsonPropertyName("stringThreshold")]
    public string? StringThreshold { get; set; }

    // Compound condition fields

    [JsonPropertyName("logic")]
    public string? Logic { get; set; }

    [JsonPropertyName("conditions")]
    public List<JsonConditionExpression>? Conditions { get; set; }

    /// <summary>
    /// A single nested node, held apart from the Conditions list.
    /// </summary>
    [JsonPropertyName("inner")]
    public JsonConditionExpression? Inner { get; set; }
}
