using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace SimOs.Services;

/// <summary>
/// A message a second SimOS process hands to the copy already running — asking
/// for that copy's main window and, optionally, offering an LED profile file for
/// its import preview.
/// </summary>
public sealed partial record AppInstanceMessage(AppInstanceMessageType Type, string? Path)
{
    /// <summary>
    /// The most a message may weigh when it arrives. The listener rejects anything
    /// over it rather than growing a buffer to match.
    /// </summary>
    public const int MaxBytes = 4096;

    /// <summary>
    /// The longest path accepted.
    /// </summary>
    internal const int MaxPathLength = 1024;

    /// <summary>
    /// The command-line switch a second launch carries a file path behind.
    /// </summary>
    internal const string OpenSwitch = "--open";

    /// <summary>
    /// These wire names are what peers on both sides compare against; renaming one breaks talking
    /// to other builds.
    /// </summary>
    private const string BringToFrontType = "bringToFront";
    private const string OpenImportCandidateType = "openImportCandidate";

    /// <summary>
    /// Strict encoder: it throws on a lone surrogate instead of substituting
    /// U+FFFD, so a path that cannot be encoded exactly is never sent altered.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Decodes one message, or returns <c>null</c> for anything this build does
    /// not recognize — an older peer, a newer one, or the wrong pipe entirely.
    /// </summary>
    public static AppInstanceMessage? TryParse(ReadOnlySpan<byte> utf8) =>
        TryParse(utf8, out _);

    internal static AppInstanceMessage? TryParse(ReadOnlySpan<byte> utf8, out string? rejection) =>
        TryParse(utf8, out rejection, out _);

    internal static AppInstanceMessage? TryParse(
        ReadOnlySpan<byte> utf8, out string? rejection, out bool importPathRefused)
    {
        importPathRefused = false;
        // Checked first so an oversized input never reaches the JSON reader.
        if (utf8.Length > MaxBytes)
        {
            rejection = "message is too long";
            return null;
        }

        string type;
        string? path;
        bool hasPath;
        try
        {
            if (!TryReadFields(utf8, out type, out path, out hasPath, out rejection))
            {
                return null;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException)
        {
            rejection = "message is not well-formed JSON";
            return null;
        }

        switch (type)
        {
            // bringToFront must have no path field at all; even "path": null counts as present and
            // is refused.
            case BringToFrontType when !hasPath:
                rejection = null;
                return new AppInstanceMessage(AppInstanceMessageType.BringToFront, null);

            case BringToFrontType:
                rejection = "bringToFront carries a path";
                return null;

            // A JSON null path arrives here as null and falls to the no-path case.
            case OpenImportCandidateType when path is not null:
                rejection = RejectImportCandidatePath(path);

                // A refused path is reported as such, not as an unrecognized
                // message: raising the window is still what the user who
                // double-clicked a file was hoping for, and the notice is what
                // says why a profile did not arrive.
                importPathRefused = rejection is not null;

                return rejection is null ? new AppInstanceMessage(AppInstanceMessageType.OpenImportCandidate, path) : null;

            case OpenImportCandidateType:
                rejection = "openImportCandidate has no path";
                return null;

            default:
                rejection = "message type is not recognized";
                return null;
        }
    }

    /// <summary>
    /// Captures what a second launch is asking for: <c>--open &lt;path&gt;</c> offers
    /// a file for import, and anything else falls back to a plain activation.
    /// </summary>
    public static AppInstanceMessage FromCommandLine(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        // Starts at 1, taking args[0] as the program, and stops one short of the end so a switch
        // always has a value after it; a trailing "--open" gives a plain activation.
        for (var i = 1; i < args.Count - 1; i++)
        {
            // The switch is matched without regard to letter case.
            if (string.Equals(args[i], OpenSwitch, StringComparison.OrdinalIgnoreCase))
            {
                // Whatever follows the switch is the path, passed on untouched to be
                // refused by the parser at the other end rather than guessed at here.
                return new AppInstanceMessage(AppInstanceMessageType.OpenImportCandidate, args[i + 1]);
            }
        }

        return new AppInstanceMessage(AppInstanceMessageType.BringToFront, null);
    }

    public byte[] ToUtf8()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("type", Type == AppInstanceMessageType.OpenImportCandidate
                ? OpenImportCandidateType
                : BringToFrontType);
            if (Path is not null)
            {
                // WriteString would replace a lone surrogate with U+FFFD and send the
                // path altered. Quoting by hand and encoding strictly makes such a path
                // throw instead, and control characters are escaped.
                writer.WritePropertyName("path");
                // Raw values are still validated, so a malformed quote would throw instead of
                // producing bad JSON.
                writer.WriteRawValue(StrictUtf8.GetBytes(QuoteMinimally(Path)), skipInputValidation: false);
            }
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    private static string QuoteMinimally(string value)
    {
        var quoted = new StringBuilder(value.Length + 2).Append('"');
        foreach (var c in value)
        {
            switch (c)
            {
                case '"': quoted.Append("\\\""); break;
                case '\\': quoted.Append("\\\\"); break;
                case < ' ':
                    quoted.Append(CultureInfo.InvariantCulture, $"\\u{(int)c:x4}");
                    break;
                default: quoted.Append(c); break;
            }
        }
        return quoted.Append('"').ToString();
    }

    /// <summary>
    /// Reads the two fields this protocol has — "type" and "path" — and nothing
    /// more: an unexpected or repeated field rejects the message.
    /// </summary>
    private static bool TryReadFields(
        ReadOnlySpan<byte> utf8, out string type, out string? path, out bool hasPath, out string? rejection)
    {
        type = null!;
        path = null;
        hasPath = false;
        var hasType = false;

        // A depth of 2 lets the top-level object hold only scalars; any nested object or array
        // throws a JsonException, caught as not well-formed.
        var reader = new Utf8JsonReader(utf8, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 2
        });

        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            rejection = "message is not a JSON object";
            return false;
        }

        // The loop ends at the first token that is not a property name, normally EndObject.
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            // A second "type" fails this test and drops to the unexpected-or-repeated branch.
            if (reader.ValueTextEquals("type"u8) && !hasType)
            {
                hasType = true;
                if (!reader.Read() || reader.TokenType != JsonTokenType.String)
                {
                    rejection = "type is not a string";
                    return false;
                }
                type = reader.GetString()!;
            }
            else if (reader.ValueTextEquals("path"u8) && !hasPath)
            {
                hasPath = true;
                if (!reader.Read() || reader.TokenType is not (JsonTokenType.String or JsonTokenType.Null))
                {
                    rejection = "path is not a string";
                    return false;
                }

                // JSON null reads back as an absent path.
                path = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
            }
            else
            {
                rejection = "message has an unexpected or repeated field";
                return false;
            }
        }

        // Any trailing token makes Read return true, so two objects back to back are rejected.
        if (reader.TokenType != JsonTokenType.EndObject || reader.Read())
        {
            rejection = "message has content after the object";
            return false;
        }

        if (!hasType)
        {
            rejection = "message has no type";
            return false;
        }

        rejection = null;
        return true;
    }
}
