using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Serialization;

namespace SimOs.Core.Led;

/// <summary>
/// LED maps by LED map key (case-insensitive); the first map registered for a key wins.
/// </summary>
public sealed class LedMapRegistry
{
    private const string ResourceSuffix = ".ledmap.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly ConcurrentDictionary<string, LedMap> _maps = new(StringComparer.OrdinalIgnoreCase);

    public LedMap? TryGetLedMap(string? key)
        => !string.IsNullOrEmpty(key) && _maps.TryGetValue(key, out var map) ? map : null;

    private long _version;

    /// <summary>Grows with every registered map, so cached lookups know when to rebuild.</summary>
    public long Version => Interlocked.Read(ref _version);

    public bool TryRegisterLedMap(string key, LedMap map)
    {
        if (!_maps.TryAdd(key, map)) return false;
        Interlocked.Increment(ref _version);
        return true;
    }

    /// <summary>Resolves an LED id against the map registered for the wheel key.</summary>
    public LedIdentityResolution ResolveLed(string? wheelKey, string? mapId, string? ledId)
        => TryGetLedMap(wheelKey) is { } map
            ? LedMapIdentityResolver.Resolve(map, mapId, ledId)
            : new LedIdentityResolution(LedIdentityResolutionStatus.MapNotFound);

    /// <summary>Registers every "*.ledmap.json" resource of this assembly under its stored key.</summary>
    public void LoadFromEmbeddedResources()
    {
        var assembly = typeof(LedMapRegistry).Assembly;
        foreach (var name in assembly.GetManifestResourceNames())
        {
            if (!name.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase)) continue;
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream is null) continue;
            using var reader = new StreamReader(stream);
            if (LoadFromJson(reader.ReadToEnd()) is { } json && !string.IsNullOrEmpty(json.Key))
                TryRegisterLedMap(json.Key, LedMapJsonConverter.ToLedMap(json));
        }
    }

    /// <summary>Number of LEDs in the map's RPM groups; null without a map, an RPM group, or when RPM groups differ in size.</summary>
    public int? GetRpmLedCount(string wheelKey)
    {
        if (TryGetLedMap(wheelKey) is not { } map) return null;
        int? count = null;
        foreach (var group in map.GetAllGroups())
        {
            if (group.Role != LedGroupRole.Rpm) continue;
            if (count.HasValue && count != group.Indices.Length) return null;
            count = group.Indices.Length;
        }
        return count;
    }

    public static LedMapJson? LoadFromJson(string json) => JsonSerializer.Deserialize<LedMapJson>(json, JsonOptions);

    public static string SaveToJson(LedMapJson map) => JsonSerializer.Serialize(map, JsonOptions);
}
