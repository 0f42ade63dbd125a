/*
 * Loads JSON documents that carry an integer "schemaVersion" property, upgrades them one migration
 * at a time until they reach the target version, and then deserializes them into T. Malformed
 * JSON, a missing or non-integer version, a version newer than the target, or a gap in the
 * migration chain all give null instead of an exception. Save writes indented JSON with the same
 * serializer options. By default those options use camelCase names, string enums and an RGB colour
 * converter, and they leave out null properties.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SimOs.Core.Led.Profiles.Serialization;

namespace SimOs.Core.Serialization;

public sealed class VersionedJsonLoader<T> where T : class
{
    private static readonly JsonSerializerOptions DefaultOptions = CreateDefaultOptions();
    private readonly int _targetVersion;
    private readonly IReadOnlyList<IJsonMigration> _migrations;
    private readonly JsonSerializerOptions _options;

    public VersionedJsonLoader(
        int targetVersion,
        IReadOnlyList<IJsonMigration>? migrations = null,
        JsonSerializerOptions? options = null)
    {
        _targetVersion = targetVersion;
        // The migrations are sorted by FromVersion so the chain can be searched in order. OrderBy
        // is stable, so if two migrations share a FromVersion, the one registered first is used.
        _migrations = (migrations ?? []).OrderBy(m => m.FromVersion).ToArray();
        _options = options ?? DefaultOptions;
    }

    public T? Load(Stream json)
    {
        try
        {
            var node = JsonNode.Parse(json);
            if (node is not JsonObject root) return null;

            if (root["schemaVersion"] is not JsonValue versionValue
                || !versionValue.TryGetValue<int>(out var currentVersion))
                return null;

            // A document from a newer schema is rejected, because migrations only move forward.
            if (currentVersion > _targetVersion) return null;

            var current = (JsonNode)root;
            // Example: a document at version 1 with target 3 and migrations 1→2 and 2→3 loops
            // twice. A migration whose ToVersion is past the target ends the loop, and the result
            // is still deserialized.
            while (currentVersion < _targetVersion)
            {
                var step = _migrations.FirstOrDefault(m => m.FromVersion == currentVersion);
                if (step is null) return null;
                current = step.Migrate(current);
                currentVersion = step.ToVersion;
            }

            // The migrated tree, not the original stream, is what gets bound to T.
            return JsonSerializer.Deserialize<T>(current, _options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(T value, Stream output)
    {
        // Disposing the writer when the method ends flushes the buffered output into the stream.
        using var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = true });
        JsonSerializer.Serialize(writer, value, _options);
    }

    private static JsonSerializerOptions CreateDefaultOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            Converters =
            {
                new JsonStringEnumConverter(),
                new RgbColorJsonConverter()
            },
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }
}
