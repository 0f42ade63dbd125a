using System.Text.Json.Serialization;

namespace SimOs.Core.Dashboard.Serialization;

/// <summary>
/// JSON schema type for a screen switch rule.
/// </summary>
public sealed class JsonScreenSwitchRule
{
    [JsonPropertyName("targetScreenId")]
    public string TargetScreenId { get; set; } = string.Empty;

    [JsonPropertyName("condition")]
    public JsonConditionExpression Condition { get; set; } = new();

    [JsonPropertyName("priority")]
    public int Priority { get; set; }
}
