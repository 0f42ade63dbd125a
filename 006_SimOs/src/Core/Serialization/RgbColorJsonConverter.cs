using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Serialization;

/// <summary>
/// Writes an <see cref="RgbColor"/> as "#RRGGBB" and reads it back.
/// </summary>
public sealed class RgbColorJsonConverter : JsonConverter<RgbColor>
{
    public override RgbColor Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.GetString();
        if (text is null || text.Length != 7 || text[0] != '#'
            || !uint.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            throw new JsonException($"Invalid color '{text}'; expected #RRGGBB.");
        return new RgbColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    public override void Write(Utf8JsonWriter writer, RgbColor value, JsonSerializerOptions options)
        => writer.WriteStringValue(string.Create(CultureInfo.InvariantCulture, $"#{value.R:X2}{value.G:X2}{value.B:X2}"));
}
