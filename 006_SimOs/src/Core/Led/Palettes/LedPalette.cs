/*
 * Describes a saved colour palette for JSON storage with camelCase property names. Id, Name, Kind
 * and Colors are required at construction, and the rest are optional.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Palettes;

public sealed record LedPalette
{
    [JsonPropertyName("id")] public required Guid Id { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("author")] public string? Author { get; init; }
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("kind")] public required PaletteKind Kind { get; init; }
    [JsonPropertyName("colors")] public required ImmutableArray<RgbColor> Colors { get; init; }
    /// <summary>
    /// When absent, these hold the default DateTime. PaletteApplier sets LastUsedAt to UTC time
    /// when the palette is applied.
    /// </summary>
    [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; init; }
    [JsonPropertyName("lastUsedAt")] public DateTime LastUsedAt { get; init; }
    /// <summary>
    /// Falls back to 1 when not set on construction.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; } = 1;
}
