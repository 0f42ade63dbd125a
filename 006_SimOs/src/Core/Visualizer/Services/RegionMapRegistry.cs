using System.Collections.Concurrent;
using System.Text.Json;
using SimOs.Core.Visualizer.Models;
using SimOs.Models;
using SimOs.Models.Enums;

namespace SimOs.Core.Visualizer.Services;

/// <summary>
/// Device region maps from this assembly's "*.regionmap.json" resources, keyed by their device
/// type, which names the <see cref="WheelType"/> they draw.
/// </summary>
public sealed class RegionMapRegistry
{
    private const string ResourceSuffix = ".regionmap.json";

    private readonly ConcurrentDictionary<string, DeviceRegionMap> _maps = new(StringComparer.OrdinalIgnoreCase);

    public RegionMapRegistry()
    {
        var assembly = typeof(RegionMapRegistry).Assembly;
        foreach (var name in assembly.GetManifestResourceNames())
        {
            if (!name.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase)) continue;
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream is not null && JsonSerializer.Deserialize<DeviceRegionMap>(stream) is { } map)
                _maps.TryAdd(map.DeviceType, map);
        }
    }

    public DeviceRegionMap? GetMapForWheelType(WheelType wheelType)
        => _maps.TryGetValue(wheelType.ToString(), out var map) ? map : null;

    public DeviceRegionMap? GetMapForWheel(Wheel wheel)
        => wheel.WheelType is { } wheelType ? GetMapForWheelType(wheelType) : null;
}
