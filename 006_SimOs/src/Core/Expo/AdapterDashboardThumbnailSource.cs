using System;
using System.Windows.Media;

using Microsoft.Extensions.DependencyInjection;

using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;

namespace SimOs.Core.Expo;

/// <summary>
/// Captures a dashboard thumbnail from the wheel adapter, using its installed dashboard.
/// </summary>
[ServiceRegistration(Lifetime.Transient, false, ServiceType = typeof(IExpoDashboardThumbnailSource))]
public sealed class AdapterDashboardThumbnailSource : IExpoDashboardThumbnailSource
{
    /// <inheritdoc />
    public ImageSource? Capture(IUsbDeviceAdapter adapter, int maxWidth, int maxHeight)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        // Only the shared base adapter can render a thumbnail; any other adapter yields null
        // rather than an error, so callers must handle a missing image.
        return adapter is UsbDeviceAdapterBase simOsAdapter
            ? simOsAdapter.CaptureDashboardThumbnail(maxWidth, maxHeight)
            : null;
    }
}
