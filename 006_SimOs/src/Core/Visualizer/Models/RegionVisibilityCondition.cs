/*
 * A serialized rule for when a region is shown: a condition type, a property name and an expected
 * value. With System.Text.Json an object-typed ExpectedValue is read back as a JsonElement, not a
 * primitive.
 */
using System.Text.Json.Serialization;

namespace SimOs.Core.Visualizer.Models;

public sealed class RegionVisibilityCondition
{
    [JsonPropertyName("type")]
    public VisibilityConditionType Type { get; init; }

    [JsonPropertyName("propertyName")]
    public string PropertyName { get; init; }

    [JsonPropertyName("expectedValue")]
    public object ExpectedValue { get; init; }
}
