using SimOs.ViewModels;

namespace SimOs.Services.Catalog;

/// <summary>One connected wheel's current LED map address, as the catalog query names it.</summary>
/// <param name="Device">The device the wheel is connected through.</param>
/// <param name="WheelKey">The wheel's current LED map key.</param>
/// <param name="MapId">The id naming that map in the catalog.</param>
/// <param name="MapVersion">The version of that map.</param>
public sealed record CatalogWheel(DeviceViewModel Device, string WheelKey, Guid MapId, int MapVersion);
