namespace SimOs.Core.Devices.UsbApis;

/// <summary>
/// Tracks claims on physical USB devices by their normalized tree key, so an
/// uncatalogued IXTADOR device that presents several HID collections is bound once:
/// the first arrival that passes every filter claims the device and the rest are
/// skipped. Claims are short critical sections around dictionary work only.
/// </summary>
internal sealed class UncataloguedDeviceClaims
{
    private readonly Func<string, string?> _usbDeviceKeyResolver;
    private readonly Dictionary<string, string> _claimantByKey =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public UncataloguedDeviceClaims(Func<string, string?> usbDeviceKeyResolver)
    {
        _usbDeviceKeyResolver = usbDeviceKeyResolver;
    }

    /// <summary>
    /// Claims the physical device for this device path. A path whose key cannot be
    /// derived is never gated — there is nothing sensible to match its siblings on.
    /// </summary>
    public bool TryClaim(string devicePath)
    {
        // A key that cannot be derived is never recorded, so Release later finds nothing to remove
        // for it.
        var key = _usbDeviceKeyResolver(devicePath);
        if (string.IsNullOrEmpty(key))
        {
            return true;
        }

        lock (_gate)
        {
            // TryAdd fails when the key is already held, even by this same path.
            return _claimantByKey.TryAdd(key, devicePath);
        }
    }

    /// <summary>
    /// Releases the claim held by this device path, if any.
    /// </summary>
    public void Release(string devicePath)
    {
        lock (_gate)
        {
            // Claims are looked up by claimant path, not by key, so release costs a scan of all
            // held claims.
            foreach (var entry in _claimantByKey)
            {
                if (string.Equals(entry.Value, devicePath, StringComparison.OrdinalIgnoreCase))
                {
                    _claimantByKey.Remove(entry.Key);
                    // Breaking right after Remove ends the enumeration before the changed
                    // dictionary is read again, which would otherwise throw.
                    break;
                }
            }
        }
    }
}
