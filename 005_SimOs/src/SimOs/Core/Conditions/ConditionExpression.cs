/*
 * Abstract base for condition trees, serialized polymorphically by System.Text.Json through a
 * "$condition" property naming the Simple, Compound or Not variant.
 */
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SimOs.Core.Conditions;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "$condition")]
[JsonDerivedType(typeof(SimpleCondition), typeDiscriminator: "Simple")]
[JsonDerivedType(typeof(CompoundCondition), typeDiscriminator: "Compound")]
[JsonDerivedType(typeof(NotCondition), typeDiscriminator: "Not")]
public abstract record ConditionExpression
{
    /// <summary>
    /// Keeps unrecognized JSON properties so they survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
