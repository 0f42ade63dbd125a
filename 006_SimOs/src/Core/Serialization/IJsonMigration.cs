/*
 * Declares one JSON migration step between two numbered versions that returns a rewritten
 * JsonNode.
 */
using System.Text.Json.Nodes;

namespace SimOs.Core.Serialization;

public interface IJsonMigration
{
    int FromVersion { get; }
    int ToVersion { get; }

    JsonNode Migrate(JsonNode node);
}
