using System;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Core.Dashboard.Components;

namespace SimOs.Core.Dashboard.Serialization;

// A length in one dimension, pairing a number with its unit. A number is pixels and a string
// ending in '%' is a percentage; the string form is parsed strictly, so a malformed or unitless
// string is rejected, never guessed at.
[JsonConverter(typeof(JsonComponentLengthConverter))]
public readonly record struct JsonComponentLength(double Value, ComponentLengthUnit Unit);

// Splits a percentage string into its number and its unit.
internal static class JsonComponentLengthParser
{
    // Succeeds only for a finite number followed by exactly one '%'. The number must be the whole
    // of everything before that single final '%', so digits buried behind a second percent sign
    // ("10%%") fail just as "123abc%" does.
    internal static bool TryParsePercentage(string? text, out double percentageValue)
    {
        // Length above one rules out a lone "%". The float style admits an exponent and
        // surrounding whitespace, so "1e2%" reads as 100.
        if (text is { Length: > 1 } && text[^1] == '%' &&
            double.TryParse(text.AsSpan(0, text.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) &&
            double.IsFinite(parsed))
        {
            percentageValue = parsed;
            return true;
        }

        percentageValue = 0;
        return false;
    }
}

public sealed class JsonComponentLengthConverter : JsonConverter<JsonComponentLength>
{
    // A number is read as pixels; a string must end in '%' and parse cleanly. Anything else — a
    // bare word, a number that overflows, or text with no unit — is rejected, so an author's
    // intent is never guessed from an ambiguous value.
    public override JsonComponentLength Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A number outside the double range, which cannot be read as a finite pixel count, falls
        // through to the error.
        if (reader.TokenType == JsonTokenType.Number &&
            reader.TryGetDouble(out double pointValue) &&
            double.IsFinite(pointValue))
        {
            return new JsonComponentLength(pointValue, ComponentLengthUnit.Pixels);
        }

        // A string is taken only as a percentage; "12" or "12px" in quotes is rejected.
        if (reader.TokenType == JsonTokenType.String && JsonComponentLengthParser.TryParsePercentage(reader.GetString(), out double percentageValue))
        {
            return new JsonComponentLength(percentageValue, ComponentLengthUnit.Percentage);
        }

        throw new JsonException("A component length must be a number or a percentage string.");
    }

    public override void Write(Utf8JsonWriter writer, JsonComponentLength value, JsonSerializerOptions options)
    {
        switch (value.Unit)
        {
            case ComponentLengthUnit.Pixels:
                writer.WriteNumberValue(value.Value);
                return;
            case ComponentLengthUnit.Percentage:
                // G17 round-trips the double exactly, so reading it back yields the same value;
                // 12.5 writes as "12.5%".
                writer.WriteStringValue(value.Value.ToString("G17", CultureInfo.InvariantCulture) + "%");
                return;
            default:
                // A length built through the constructor can carry a unit the serializer does not
                // recognize; refuse it rather than silently writing it as pixels.
                throw new JsonException("Unsupported component length unit.");
        }
    }
}
