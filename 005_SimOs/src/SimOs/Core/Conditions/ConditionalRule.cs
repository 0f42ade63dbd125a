using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.Conditions;

/// <summary>
/// A rule applies the Then effect to Target while When holds; IsEnabled defaults to true and Source
/// to User.
/// </summary>
public sealed record ConditionalRule<TEffect>
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required ConditionExpression When { get; init; }
    public required TEffect Then { get; init; }
    public required RuleTarget Target { get; init; }
    public int Priority { get; init; }
    public int? MaxDisplayMs { get; init; }
    public int? RedisplayAfterMs { get; init; }
    public bool AllowCoDisplay { get; init; }
    public bool IsEnabled { get; init; } = true;
    public RuleSource Source { get; init; } = RuleSource.User;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SectionId { get; init; }

    /// <summary>
    /// Unknown JSON properties are kept here so they survive a read and write back.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
