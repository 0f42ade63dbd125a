using SimOs.Core.Devices.Core;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led;

/// <summary>
/// Writes LED frames as one <see cref="SetLedCommand"/> per planned window, the last window
/// flagged as the frame's last.
/// </summary>
internal static class LedMessageSender
{
    public static Task<LedFrameSendOutcome> SendLedDataAsync(
        IUsbDeviceAdapter adapter,
        RgbColor[] colors,
        LedWriteRole roleOverride = LedWriteRole.Startup,
        Func<bool>? isCurrent = null)
    {
        ArgumentNullException.ThrowIfNull(colors);
        var windows = new LedFrameWindow[LedFramePlanner.MaxWindows(colors.Length)];
        var windowCount = LedFramePlanner.PlanFull(colors.Length, windows);
        return SendLedWindowsAsync(adapter, colors, windows, windowCount, roleOverride, isCurrent);
    }

    /// <summary>
    /// Skipped when nothing is written (no window, or <paramref name="isCurrent"/> is false);
    /// Failed when a write fails; Success when every window was written.
    /// </summary>
    public static async Task<LedFrameSendOutcome> SendLedWindowsAsync(
        IUsbDeviceAdapter adapter,
        RgbColor[] colors,
        LedFrameWindow[] windows,
        int windowCount,
        LedWriteRole role,
        Func<bool>? isCurrent = null)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(colors);
        ArgumentNullException.ThrowIfNull(windows);
        if (isCurrent is not null && !isCurrent())
            return LedFrameSendOutcome.Skipped;
        for (var i = 0; i < windowCount; i++)
        {
            var window = windows[i];
            byte[] command = StructHelper.GetBytes(new SetLedCommand(
                (byte)window.Start,
                (byte)window.Count,
                colors.AsSpan(window.Start, window.Count),
                i == windowCount - 1));
            var result = await adapter.WriteAsync(command, true).ConfigureAwait(false);
            if (!result.Success)
                return LedFrameSendOutcome.Failed;
        }
        return windowCount == 0 ? LedFrameSendOutcome.Skipped : LedFrameSendOutcome.Success;
    }

    // The send runs on the thread pool, so a caller on the UI thread does not block on a write
    // whose continuation needs that thread.
    public static void SendLedData(IUsbDeviceAdapter adapter, RgbColor[] colors) =>
        Task.Run(() => SendLedDataAsync(adapter, colors)).GetAwaiter().GetResult();
}
