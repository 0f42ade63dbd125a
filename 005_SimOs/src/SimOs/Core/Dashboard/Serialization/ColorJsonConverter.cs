/*
 * Converts ArgbColor values to and from "#RRGGBB" or "#AARRGGBB" JSON strings.
 * NullableColorJsonConverter adds JSON null handling on top and hands every non-null value to the
 * same logic. On read, an empty string becomes transparent and an unrecognised length becomes
 * magenta, so odd input yields a visible colour instead of an error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Serialization;

public sealed class ColorJsonConverter : JsonConverter<ArgbColor>
{
    public override ArgbColor Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var hex = reader.GetString();
        if (string.IsNullOrEmpty(hex))
            return ArgbColors.Transparent;

        return ParseHexColor(hex);
    }

    public override void Write(Utf8JsonWriter writer, ArgbColor value, JsonSerializerOptions options)
    {
        // Opaque colours drop the alpha byte, so red at alpha 255 writes "#FF0000" and red at
        // alpha 128 writes "#80FF0000"; Read accepts both forms.
        var hex = value.A == 255
            ? $"#{value.R:X2}{value.G:X2}{value.B:X2}"
            : $"#{value.A:X2}{value.R:X2}{value.G:X2}{value.B:X2}";
        writer.WriteStringValue(hex);
    }

    private static ArgbColor ParseHexColor(string hex)
    {
        // TrimStart removes every leading '#'. In the 8-digit form the alpha byte comes first, and
        // a non-hex character makes Convert.ToByte throw FormatException.
        hex = hex.TrimStart('#');

        return hex.Length switch
        {
            6 => ArgbColor.FromRgb(
                Convert.ToByte(hex[..2], 16),
                Convert.ToByte(hex[2..4], 16),
                Convert.ToByte(hex[4..6], 16)),
            8 => ArgbColor.FromArgb(
                Convert.ToByte(hex[..2], 16),
                Convert.ToByte(hex[2..4], 16),
                Convert.ToByte(hex[4..6], 16),
                Convert.ToByte(hex[6..8], 16)),
            _ => ArgbColors.Magenta
        };
    }
}

public sealed class NullableColorJsonConverter : JsonConverter<ArgbColor?>
{
    private readonly ColorJsonConverter _inner = new();

    public override ArgbColor? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        return _inner.Read(ref reader, typeof(ArgbColor), options);
    }

    public override void Write(Utf8JsonWriter writer, ArgbColor? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        _inner.Write(writer, value.Value, options);
    }
}
