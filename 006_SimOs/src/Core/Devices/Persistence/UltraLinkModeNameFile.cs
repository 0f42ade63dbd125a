/*
 * Holds one decoded mode-name file: schema, serial, revision, update stamps and five rows of
 * twelve names. TryParse reads JSON through the node API and fails only on unparsable text, a
 * non-object root or a bad schema, turning other bad values into defaults. The constructor passes
 * names through Shape, and Serialize writes the same fields back as indented JSON. Shape and
 * NormalizeSerial are also used on their own.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace SimOs.Core.Devices.Persistence;

/// <summary>
/// One immutable schema-2 UltraLink mode-name vault decoded from disk.
/// Every ring always has twelve display-order strings.
/// </summary>
public sealed class UltraLinkModeNameFile
{
    /// <summary>
    /// Schema 1 stores rows by physical slot and schema 2 by label order; a file without a schema
    /// field is read as the current one.
    /// </summary>
    public const int CurrentSchema = 2;
    public const int SlotOrderSchema = 1;
    public const int LabelOrderSchema = 2;

    private static readonly JsonWriterOptions WriterOptions = new() { Indented = true };

    public UltraLinkModeNameFile(int schema, string serial, long revision,
        string? updatedUtc, string? updatedBy, IReadOnlyList<IReadOnlyList<string>>? encoders)
    {
        Schema = schema;
        Serial = serial;
        Revision = revision;
        UpdatedUtc = updatedUtc;
        UpdatedBy = updatedBy;
        // Encoders is always five rows of twelve non-null strings, whatever shape the caller
        // passes.
        Encoders = Shape(encoders);
    }

    public int Schema { get; }
    public string Serial { get; }
    public long Revision { get; }
    public string? UpdatedUtc { get; }
    public string? UpdatedBy { get; }
    public IReadOnlyList<IReadOnlyList<string>> Encoders { get; }

    /// <summary>Schema one is migrated in place; greater schemas are read-only.</summary>
    public bool IsRewritable => Schema <= CurrentSchema;

    /// <summary>
    /// Parses supported structural data leniently: invalid values become blanks but do not disable save.
    /// Malformed JSON returns false and is quarantined by the store.
    /// </summary>
    public static bool TryParse(string json, out UltraLinkModeNameFile? file)
    {
        file = null;
        System.Text.Json.Nodes.JsonObject? root;
        try
        {
            // The literal null parses to a null node and any other non-object root fails the cast,
            // so both return false below.
            root = System.Text.Json.Nodes.JsonNode.Parse(json) as System.Text.Json.Nodes.JsonObject;
        }
        catch (JsonException)
        {
            return false;
        }

        if (root is null)
        {
            return false;
        }

        int schema = CurrentSchema;
        var schemaNode = root["schema"];
        if (schemaNode is not null)
        {
            // A schema that is not a JSON number, is below 1 or exceeds int range rejects the
            // file; schemas above 2 still parse.
            if (!TryReadInteger(schemaNode, out long schemaValue) ||
                schemaValue is < SlotOrderSchema or > int.MaxValue)
            {
                return false;
            }

            schema = (int)schemaValue;
        }

        var revisionNode = root["revision"];
        // A missing, non-numeric or negative revision falls back to 0 instead of failing the
        // parse.
        long revision = revisionNode is not null && TryReadInteger(revisionNode, out long revisionValue) &&
            revisionValue >= 0 ? revisionValue : 0;
        file = new UltraLinkModeNameFile(
            schema,
            ReadString(root["serial"]) ?? string.Empty,
            revision,
            ReadString(root["updatedUtc"]),
            ReadString(root["updatedBy"]),
            ReadEncoders(root["encoders"]));
        return true;
    }

    public static string? NormalizeSerial(string? serial)
    {
        // A serial of " ab12" followed by a NUL trims to "ab12" and returns "AB12"; "AB-12"
        // returns null because of the hyphen.
        string? trimmed = serial?.Trim(' ', '\0', '\t', '\r', '\n');
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        foreach (char ch in trimmed)
        {
            if (!char.IsAsciiLetterOrDigit(ch))
            {
                return null;
            }
        }

        return trimmed.ToUpperInvariant();
    }

    public static List<List<string>> Shape(IReadOnlyList<IReadOnlyList<string>>? names)
    {
        var shaped = new List<List<string>>(5);
        for (int encoder = 0; encoder < 5; encoder++)
        {
            // Rows past five and names past twelve are dropped; missing rows, missing names and
            // null names become empty strings, so two rows of three names yield two rows with nine
            // blanks and three all-blank rows.
            var source = names is not null && encoder < names.Count
                ? names[encoder]
                : null;
            var row = new List<string>(12);
            for (int slot = 0; slot < 12; slot++)
            {
                row.Add(source is not null && slot < source.Count ? source[slot] ?? string.Empty : string.Empty);
            }

            shaped.Add(row);
        }

        return shaped;
    }

    public string Serialize()
    {
        using var stream = new MemoryStream();
        // Disposing the writer at the end of this block flushes it before stream.ToArray reads the
        // bytes.
        using (var writer = new Utf8JsonWriter(stream, WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schema", Schema);
            writer.WriteString("serial", Serial);
            writer.WriteNumber("revision", Revision);
            // A null UpdatedUtc or UpdatedBy is written as JSON null.
            writer.WriteString("updatedUtc", UpdatedUtc);
            writer.WriteString("updatedBy", UpdatedBy);
            writer.WriteStartArray("encoders");
            foreach (IReadOnlyList<string> encoder in Encoders)
            {
                writer.WriteStartArray();
                foreach (string name in encoder)
                {
                    // Names are trimmed only on output; Encoders in memory keep their whitespace.
                    writer.WriteStringValue(name.Trim());
                }

                writer.WriteEndArray();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static bool TryReadInteger(System.Text.Json.Nodes.JsonNode node, out long value)
    {
        value = 0;
        // Only JSON numbers readable as long succeed; a string such as "2" does not.
        return node is System.Text.Json.Nodes.JsonValue jsonValue &&
            jsonValue.GetValueKind() == JsonValueKind.Number && jsonValue.TryGetValue(out value);
    }

    private static string? ReadString(System.Text.Json.Nodes.JsonNode? node)
    {
        return node is System.Text.Json.Nodes.JsonValue jsonValue &&
            jsonValue.GetValueKind() == JsonValueKind.String
            ? jsonValue.GetValue<string>() : null;
    }

    private static List<List<string>> ReadEncoders(System.Text.Json.Nodes.JsonNode? node)
    {
        var result = new List<List<string>>();
        // A missing or non-array encoders field gives no rows, which Shape later fills with
        // blanks.
        if (node is not System.Text.Json.Nodes.JsonArray array)
        {
            return result;
        }

        foreach (var encoderNode in array)
        {
            var row = new List<string>();
            // A non-array row stays as an empty row, and a non-string name as a blank, so later
            // entries keep their index.
            if (encoderNode is System.Text.Json.Nodes.JsonArray encoderArray)
            {
                foreach (var nameNode in encoderArray)
                {
                    row.Add(ReadString(nameNode) ?? string.Empty);
                }
            }

            result.Add(row);
        }

        return result;
    }
}
