/*
 * Checks the top-level shape of a dashboard JSON document before it is resolved, and throws
 * JsonException with a JSONPath-style location for the first problem found. The schema version
 * comes from "schemaVersion", else from "version", else defaults to 1. id and name must be
 * strings, while grid and pods are optional but have their type checked when present. Property
 * lookups ignore case, matching how the documents are deserialized.
 */
using System.Text.Json;

namespace SimOs.Core.Dashboard.Serialization;

internal static class DashboardDocumentSchema
{
    internal const int CurrentVersion = 2;

    internal static void Validate(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Dashboard document must be an object at $.");
        }

        // ReadVersion runs even when only "version" is present, so a legacy version outside Int32
        // still throws here, although its value is never compared with CurrentVersion.
        var version = ReadVersion(root);
        // Only an explicit schemaVersion is held to CurrentVersion: "schemaVersion": 3 fails as
        // newer and 1 fails as older, yet "version": 5 on its own passes.
        if (TryGetProperty(root, "schemaVersion", out _) && version != CurrentVersion)
        {
            var relation = version > CurrentVersion ? "newer" : "older";
            throw new JsonException(
                $"Dashboard document schemaVersion {version} is {relation} than supported version {CurrentVersion} at $.schemaVersion.");
        }

        RequireString(root, "id", "$");
        RequireString(root, "name", "$");

        // When grid is absent the document is accepted with no column or row counts checked.
        if (TryGetProperty(root, "grid", out var grid))
        {
            if (grid.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("Dashboard document requires an object at $.grid.");
            }
            RequireInteger(grid, "columns", "$.grid");
            RequireInteger(grid, "rows", "$.grid");
        }

        if (TryGetProperty(root, "pods", out var pods) && pods.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("Dashboard document requires an array at $.pods.");
        }
    }

    private static int ReadVersion(JsonElement root)
    {
        if (TryGetProperty(root, "schemaVersion", out var schemaVersion))
        {
            return ReadInteger(schemaVersion, "$.schemaVersion");
        }
        if (TryGetProperty(root, "version", out var version))
        {
            return ReadInteger(version, "$.version");
        }
        return 1;
    }

    private static void RequireString(JsonElement parent, string name, string path)
    {
        if (!TryGetProperty(parent, name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new JsonException($"Dashboard document requires a string at {path}.{name}.");
        }
    }

    private static void RequireObject(JsonElement parent, string name, string path)
    {
        if (!TryGetProperty(parent, name, out var value) || value.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException($"Dashboard document requires an object at {path}.{name}.");
        }
    }

    private static void RequireArray(JsonElement parent, string name, string path)
    {
        if (!TryGetProperty(parent, name, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException($"Dashboard document requires an array at {path}.{name}.");
        }
    }

    private static void RequireInteger(JsonElement parent, string name, string path)
    {
        if (!TryGetProperty(parent, name, out var value))
        {
            throw new JsonException($"Dashboard document requires an integer at {path}.{name}.");
        }
        ReadInteger(value, path + "." + name);
    }

    /// <summary>
    /// TryGetInt32 fails for numbers with a fraction or beyond Int32 range, such as 2.5 or
    /// 3000000000, and those raise JsonException here.
    /// </summary>
    private static int ReadInteger(JsonElement value, string path)
    {
        if (!value.TryGetInt32(out var integer))
        {
            throw new JsonException($"Dashboard document requires an integer at {path}.");
        }
        return integer;
    }

    /// <summary>
    /// Returns the first property in document order whose name matches regardless of case, so when
    /// both "Id" and "id" appear only the earlier one is checked.
    /// </summary>
    private static bool TryGetProperty(JsonElement parent, string name, out JsonElement value)
    {
        foreach (var property in parent.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
