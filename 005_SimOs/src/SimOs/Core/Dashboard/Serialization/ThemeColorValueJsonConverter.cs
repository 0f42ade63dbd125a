using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Serialization;

/// <summary>
/// Accepts dashboard color values that can be either a concrete ARGB color or a
/// named theme-color token such as <c>"@background"</c>. The latter resolves
/// against the layout's active <see cref="Models.DashboardTheme"/>,
/// so changing the theme retints the component without each component having to
/// repeat the concrete hex.
/// </summary>
[JsonConverter(typeof(ThemeColorValueJsonConverter))]
public sealed class ThemeColorValue
{
    /// <summary>Concrete ARGB color, populated when the JSON value is a color string that is not a token.</summary>
    public ArgbColor? Color { get; init; }

    /// <summary>
    /// Theme-color token, including its leading <c>@</c>, populated when the
    /// JSON value is an <c>"@..."</c> string.
    /// </summary>
    public string? Token { get; init; }
}

/// <summary>
/// JSON converter for <see cref="ThemeColorValue"/>. Strings beginning with
/// <c>@</c> are captured as theme-color tokens and validated against the known
/// <see cref="DashboardThemeColorTokens"/> set, so misspellings fail at parse
/// time.
/// </summary>
public sealed class ThemeColorValueJsonConverter : JsonConverter<ThemeColorValue?>
{
    private readonly NullableColorJsonConverter _colorConverter = new();

    public override ThemeColorValue? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException("Dashboard color values must be strings.");
        }

        // A JSON string can't yield null here, so the fallback only satisfies the nullable type;
        // an empty string falls through to the color converter.
        var text = reader.GetString() ?? string.Empty;

        if (text.StartsWith('@'))
        {
            // A token is validated by resolving it against the default theme, so an unknown name
            // fails the load even though the real theme is chosen later.
            ValidateThemeColorToken(text);
            return new ThemeColorValue { Token = text };
        }

        // Hand the reader back to the ArgbColor converter so hex parsing /
        // null-safe handling stay in one place.
        var color = _colorConverter.Read(ref reader, typeof(ArgbColor?), options);
        // The reader is still on the same string token, so the color converter re-reads the value
        // that was inspected above.
        return new ThemeColorValue { Color = color };
    }

    public override void Write(Utf8JsonWriter writer, ThemeColorValue? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // A token takes precedence over a color when both are set, so writing keeps the token and
        // the concrete color is lost.
        if (value.Token is not null)
        {
            writer.WriteStringValue(value.Token);
            return;
        }

        _colorConverter.Write(writer, value.Color, options);
    }

    internal static void ValidateThemeColorToken(string value)
    {
        try
        {
            // Only the thrown exception matters; the resolved color is discarded.
            DashboardThemeColorTokens.Resolve(DashboardTheme.Default, value);
        }
        catch (ArgumentException exception)
        {
            // Wrapping as JsonException makes the serializer report it as a parse failure of the
            // layout file, with the original error kept as the inner exception.
            throw new JsonException($"Invalid dashboard theme color token '{value}' in a component style color value.", exception);
        }
    }
}

/// <summary>
/// Pass-through converter for string-typed dashboard color values. Validates
/// any <c>"@..."</c> theme-color token at parse time so misspellings fail
/// the layout loader.
/// </summary>
public sealed class ThemeColorTokenStringJsonConverter : JsonConverter<string?>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Unlike the value converter, JSON null is rejected here rather than mapped to a null
        // string.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException("Dashboard color values must be strings.");
        }

        var text = reader.GetString() ?? string.Empty;
        // Plain strings, including hex colors, pass through unchecked; only token-shaped values
        // are validated.
        if (text.StartsWith('@'))
        {
            ThemeColorValueJsonConverter.ValidateThemeColorToken(text);
        }

        return text;
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value);
    }
}
