using SimOs.Core.Logging;
using SimOs.Models.Enums;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using Wpf.Ui.Controls;

namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// Moves a USBD480 wheel to the VoCore wheel type after an initial delay, once, showing a notice first.
/// </summary>
public sealed class FpeV1WheelTypeConsolidation
{
    /// <summary>How long the notice stays up.</summary>
    public static readonly TimeSpan NoticeTimeout = TimeSpan.FromSeconds(12);

    /// <summary>How long the switch waits after the notice has first raised.</summary>
    public static readonly TimeSpan SwitchDelay = TimeSpan.FromSeconds(11);

    private readonly IThreadContextAwareSnackbarService _snackbar;
    private readonly ILoggerAdapter _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// 0 until a switch has begun, then 1 for the life of this instance. It is never reset, so a
    /// failed switch is not retried.
    /// </summary>
    private int _started;

    public FpeV1WheelTypeConsolidation(IThreadContextAwareSnackbarService snackbar, ILoggerAdapter logger, TimeProvider timeProvider)
    {
        _snackbar = snackbar;
        _logger = logger;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Begins the switch for the given wheel when it is a USBD480 wheel and nothing has been begun yet.
    /// Returns the task driving the switch - or null when nothing happens.
    /// </summary>
    public Task? Begin(IWheelTypeSwitchTarget wheel)
    {
        // Interlocked.Exchange lets only the first qualifying call through, even when calls race.
        // A wheel of another type returns before the flag is touched, so it does not use up the
        // one switch.
        if (wheel.WheelType != WheelType.FpeV1Usbd480 || Interlocked.Exchange(ref _started, 1) == 1)
        {
            return null;
        }

        // The notice is shown before the task starts. The 11-second delay is shorter than the
        // 12-second notice, so the switch happens while the notice is still up.
        _snackbar.Show(DialogStrings.WheelTypeConsolidation_Title, DialogStrings.WheelTypeConsolidation_Message,
            ControlAppearance.Info, null, NoticeTimeout);

        return Task.Run(async () =>
        {
            try
            {
                // Waiting on the injected TimeProvider lets tests advance the delay instead of
                // waiting for it.
                await Task.Delay(SwitchDelay, _timeProvider).ConfigureAwait(false);
                var applied = await wheel.SetDeviceVersionAsync(WheelType.FpeV1VoCore).ConfigureAwait(false);
                _logger.LogInformation("Moved the USBD480 wheel type to VoCore: applied {0}", applied);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the returned task always completes without a fault.
                _logger.LogWarning("Moving the USBD480 wheel type to VoCore failed: {0}", ex.Message);
            }
        });
    }
}
