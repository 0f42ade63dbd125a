/*
 * Contract that captures an adapter's dashboard as an ImageSource within the given maximum size,
 * or returns null.
 */
using System.Windows.Media;
using SimOs.Core.Display;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.State;

namespace SimOs.Core.Expo;

public interface IExpoDashboardThumbnailSource
{
    ImageSource? Capture(IUsbDeviceAdapter adapter, int maxWidth, int maxHeight);
}
