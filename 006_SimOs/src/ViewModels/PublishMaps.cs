/*
 * Groups an LED map with its descriptor and device region map.
 */
using SimOs.Content.Led.Maps;
using SimOs.Core.Led;
using SimOs.Core.Visualizer.Models;

namespace SimOs.ViewModels;

internal sealed record PublishMaps(LedMap Map, LedMapDescriptor Descriptor, DeviceRegionMap RegionMap);
