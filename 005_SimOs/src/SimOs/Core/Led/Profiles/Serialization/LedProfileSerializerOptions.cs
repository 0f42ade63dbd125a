using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.Led.Profiles.Serialization;

/// <summary>
/// The one JSON form of LED profiles: camelCase names, enums as names, effects tagged by "$effect".
/// </summary>
public static class LedProfileSerializerOptions
{
    public static JsonSerializerOptions Default { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new LedEffectJsonConverter(), new JsonStringEnumConverter() },
    };
}
