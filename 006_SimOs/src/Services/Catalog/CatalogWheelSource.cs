using SimOs.Core.Led;
using SimOs.Core.Devices.Adapters;

namespace SimOs.Services.Catalog;

/// <summary>Reads the device service's current wheel and resolves its mapping address.</summary>
[ServiceRegistration(Lifetime.Transient, ServiceType = typeof(ICatalogWheelSource))]
public sealed class CatalogWheelSource(IDeviceManagerService devices, LedMapRegistry ledMaps)
    : ICatalogWheelSource
{
    private readonly IDeviceManagerService _devices = devices ?? throw new ArgumentNullException(nameof(devices));
    private readonly LedMapRegistry _ledMaps = ledMaps ?? throw new ArgumentNullException(nameof(ledMaps));

    /// <inheritdoc/>
    public CatalogWheel? Current
    {
        get
        {
            // The first device that resolves to a full map address wins. Others are not reported.
            foreach (var device in _devices.Devices)
            {
                // Only a connected USB adapter reports a wheel.
                if (_devices.GetUsbDeviceAdapterById(device.AdapterId) is not UsbDeviceAdapterBase { IsConnected: true, Wheel: { } wheel })
                    continue;

                // No key means there is no map to name.
                if (wheel.LedMapKey is not { Length: > 0 } key || string.IsNullOrEmpty(device.DeviceId))
                    continue;

                // An unknown key in the registry means no catalog address, so the device is
                // skipped rather than failing.
                if (_ledMaps.TryGetLedMap(key) is not { } map)
                    continue;

                // Any key the factory cannot describe yields null and the next device is tried.
                var descriptor = LedMapDescriptorFactory.Create(map, key);
                if (descriptor is null)
                    continue;

                return new CatalogWheel(device, key, descriptor.Id, descriptor.Version);
            }

            // Null when no connected device yields a resolvable map.
            return null;
        }
    }
}
