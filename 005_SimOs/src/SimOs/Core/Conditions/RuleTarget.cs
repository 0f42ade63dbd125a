/*
 * Describes which LEDs a rule acts on: a kind plus ids, an optional role and optional per-light
 * placement data, with static factories building the usual shapes.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Defaults;

namespace SimOs.Core.Conditions;

public sealed record RuleTarget
{
    public required RuleTargetKind Kind { get; init; }
    public required IReadOnlyList<string> Ids { get; init; }
    public LedGroupRole? Role { get; init; }
    /// <summary>
    /// Lights is left out of written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, PlacementLight>? Lights { get; init; }

    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }

    public static RuleTarget WholeDevice()
        => new() { Kind = RuleTargetKind.WholeDevice, Ids = [] };

    public static RuleTarget Cluster(string clusterName)
        => new() { Kind = RuleTargetKind.Cluster, Ids = [clusterName] };

    public static RuleTarget Group(string groupId)
        => new() { Kind = RuleTargetKind.Group, Ids = [groupId] };

    /// <summary>
    /// Stores the caller's list as given, so Ids may hold any number of group ids, including none.
    /// </summary>
    public static RuleTarget Groups(IReadOnlyList<string> groupIds)
        => new() { Kind = RuleTargetKind.Group, Ids = groupIds };

    public static RuleTarget IndividualLeds()
        => new() { Kind = RuleTargetKind.Selection, Ids = [] };

    /// <summary>
    /// Ids stays empty here; Role alone says what to match.
    /// </summary>
    public static RuleTarget ByRole(LedGroupRole role)
        => new() { Kind = RuleTargetKind.ByRole, Ids = [], Role = role };
}
