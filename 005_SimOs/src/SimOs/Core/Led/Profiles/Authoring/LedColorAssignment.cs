/*
 * Describes a single color choice: a required kind, an optional color and effect role, a revision
 * number, and a bag for unknown JSON properties.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Profiles.Authoring;

public sealed record LedColorAssignment
{
    public required LedColorAssignmentKind Kind { get; init; }
    public RgbColor? Color { get; init; }
    public string? EffectRole { get; init; }
    /// <summary>
    /// Reads as 0 when the JSON omits it.
    /// </summary>
    public long Revision { get; init; }

    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
