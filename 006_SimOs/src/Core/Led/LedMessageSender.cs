// Stands in for the wheel's LED-frame write: the LED data command and its packet layout are not
// in the repository, so no frame is written and every send reports Failed.
using SimOs.Core.Devices.Core;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led;

internal static class LedMessageSender
{
    public static Task<LedFrameSendOutcome> SendLedDataAsync(
        IUsbDeviceAdapter adapter,
        RgbColor[] colors,
        LedWriteRole roleOverride = LedWriteRole.Startup,
        Func<bool>? isCurrent = null)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(colors);
        return Task.FromResult(isCurrent is not null && !isCurrent() ? LedFrameSendOutcome.Skipped : LedFrameSendOutcome.Failed);
    }

    public static Task<LedFrameSendOutcome> SendLedWindowsAsync(
        IUsbDeviceAdapter adapter,
        RgbColor[] colors,
        LedFrameWindow[] windows,
        int windowCount,
        LedWriteRole role,
        Func<bool>? isCurrent = null)
    {
        ArgumentNullException.ThrowIfNull(windows);
        return SendLedDataAsync(adapter, colors, role, isCurrent);
    }

    public static void SendLedData(IUsbDeviceAdapter adapter, RgbColor[] colors) =>
        SendLedDataAsync(adapter, colors).GetAwaiter().GetResult();
}
