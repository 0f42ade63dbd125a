using System.IO;
using System.Text.Json;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Profiles.Serialization;
namespace SimOs.Core.Led.Profiles;

/// <summary>Bundled pack file shape; MapKey is derived from the file name.</summary>
public sealed record BundledLedProfilePack
{
    /// <summary>
    /// Explicit camelCase names keep the pack readable whatever naming policy the shared serializer
    /// options apply.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("deviceTypeName")]
    public required string DeviceTypeName { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("defaultProfileId")]
    public Guid DefaultProfileId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("profiles")]
    public IReadOnlyList<LedProfile> Profiles { get; init; } = Array.Empty<LedProfile>();
}

/// <summary>
/// Loads editable LED profile seeds from <c>Assets/LedProfiles/*.ledprofiles.json</c>.
/// A missing bundled file or missing map leaves that default absent; no fallback profile is synthesized.
/// </summary>
public static class BundledLedProfileLoader
{
    /// <summary>LED map keys seeded by each bundled device type. The GT-MAX32 and
    /// Hyper P1 ship two map variants each, so one pack seeds every map listed
    /// for its device.</summary>
    private static readonly IReadOnlyDictionary<string, string[]> LedMapKeysByDeviceType =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["IXTADOR Formula Pro Elite"] = ["FpeV1"],
            ["IXTADOR Formula Pro Elite (USBD480)"] = ["FpeV1"],
            ["IXTADOR Formula Pro Elite V2"] = ["FpeV2"],
            ["IXTADOR GT-MAX32"] = ["GtMax32", "GtMax32RevbB"],
            ["IXTADOR GXL V2"] = ["GxlV2"],
            ["IXTADOR Hyper P1"] = ["HyperP1RevA", "HyperP1RevB"],
            ["IXTADOR Hyper SL"] = ["HyperSl"],
            ["IXTADOR Interlock"] = ["Interlock"]
        };

    /// <summary>
    /// Returns every map key a bundled pack seeds for the given device type, or an empty
    /// list when no bundled pack targets that device.
    /// </summary>
    public static IReadOnlyList<string> LedMapKeysFor(string deviceTypeName) =>
        LedMapKeysByDeviceType.TryGetValue(deviceTypeName, out var keys) ? keys : [];

    /// <summary>
    /// Reads every *.ledprofiles.json under Assets/LedProfiles and returns one editable
    /// seed per (pack, mapped map). The shipped rule sections are applied to each
    /// returned profile.
    /// </summary>
    public static IReadOnlyList<LedProfile> LoadDefaults()
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "Assets", "LedProfiles");
        return LoadDefaultsFromDirectory(directory);
    }

    internal static IReadOnlyList<LedProfile> LoadDefaultsFromDirectory(string directory)
    {
        return LoadDefaultsFromDirectory(directory, path => Directory.EnumerateFiles(path, "*.ledprofiles.json"), File.ReadAllText);
    }

    internal static IReadOnlyList<LedProfile> LoadDefaultsFromDirectory(
        string directory,
        Func<string, IEnumerable<string>> enumerateFiles,
        Func<string, string> readAllText)
    {
        // A missing asset folder yields an empty list, so builds without bundled packs still
        // start.
        if (!Directory.Exists(directory))
        {
            return Array.Empty<LedProfile>();
        }

        var profiles = new List<LedProfile>();
        try
        {
            // Ordinal sorting makes the seed order the same on every file system, because
            // directory enumeration order is not guaranteed.
            foreach (var path in enumerateFiles(directory).OrderBy(path => path, StringComparer.Ordinal))
            {
                var pack = ReadPack(path, readAllText);
                // Unreadable packs and device types absent from the key table are skipped without
                // error.
                if (pack is null || !LedMapKeysByDeviceType.TryGetValue(pack.DeviceTypeName, out var mapKeys))
                {
                    continue;
                }

                // Only the pack's declared default profile is seeded; any other profiles in the
                // pack are not returned.
                var shipped = pack.Profiles.FirstOrDefault(profile => profile.Id == pack.DefaultProfileId);
                if (shipped is null)
                {
                    continue;
                }

                // One seed per mapped map key, each tagged with its own WheelKey.
                foreach (var mapKey in mapKeys)
                {
                    // A device with two map variants gets two copies of the same seed that differ
                    // only in WheelKey.
                    profiles.Add(ShippedLedRuleSections.Apply(shipped) with { WheelKey = mapKey });
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Keep older/partial builds usable: a missing bundled catalog leaves editable
            // defaults absent rather than failing startup.
            return profiles;
        }

        return profiles;
    }

    private static BundledLedProfilePack? ReadPack(string path, Func<string, string> readAllText)
    {
        try
        {
            var json = readAllText(path);
            return JsonSerializer.Deserialize<BundledLedProfilePack>(
                json, LedProfileSerializerOptions.Default);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A malformed or unreadable pack returns null, so one bad file skips only that pack
            // instead of aborting the whole load.
            return null;
        }
    }

}
