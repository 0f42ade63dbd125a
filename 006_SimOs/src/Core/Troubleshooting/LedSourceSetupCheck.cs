using SimOs.Models.Enums;

namespace SimOs.Core.Troubleshooting;

/// <summary>
/// Which application currently drives the wheel's LEDs, read live from the device.
/// A device that does not answer in time leaves the owner unknown, never a guess.
/// A saved source mode that differs from the device's offers restoring the saved one;
/// otherwise the fix switches the source to the target application.
/// </summary>
public sealed class LedSourceSetupCheck : SetupCheckBase
{
    /// <summary>Longest the device gets to answer the source query.</summary>
    public static readonly System.TimeSpan ReadTimeout = System.TimeSpan.FromSeconds(2);

    private readonly ILedSourceSwitcher _switcher;
    /// <summary>
    /// When this is null the system clock is used, so the timeout can be driven from a test clock.
    /// </summary>
    private readonly System.TimeProvider? _timeProvider;

    public LedSourceSetupCheck(ILedSourceSwitcher switcher, System.TimeProvider? timeProvider = null)
    {
        _switcher = switcher;
        _timeProvider = timeProvider;
    }

    public override SetupCheckId Id => SetupCheckId.LedSource;
    public override string Name => Resources.Strings.TroubleshooterStrings.Check_LedSource;
    public override System.Collections.Generic.IReadOnlyList<SetupCheckId> DependsOn { get; }
        = [SetupCheckId.Firmware];
    public override bool AppliesTo(SetupCheckContext context) => context.Wheel.HasLedSource;

    public override async System.Threading.Tasks.Task<SetupFinding> RunAsync(SetupCheckContext context,
        System.Threading.CancellationToken cancellationToken)
    {
        var wheel = context.Wheel;

        SimOs.Models.Enums.LedSourceMode owner;
        try
        {
            // A device that does not answer within ReadTimeout throws TimeoutException.
            // Cancellation is not caught and propagates to the caller.
            owner = await wheel.ReadLedSourceModeAsync(cancellationToken)
                .WaitAsync(ReadTimeout, _timeProvider ?? System.TimeProvider.System, cancellationToken);
        }
        catch (System.TimeoutException)
        {
            return CantCheck(Resources.Strings.TroubleshooterStrings.Source_NoAnswer, Resources.Strings.TroubleshooterStrings.Reconnect_Detail);
        }

        var targetMode = ForceModeFor(context.Target);
        // With only two owners, the rival is always the one that is not the target.
        var rivalOwner = context.Target == LedOwner.SimHub ? LedOwner.SimOs : LedOwner.SimHub;
        // Built before the branches so the rival and Auto findings share the same switch-to-target
        // fix.
        var use = new DeviceFix(
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.Strings.TroubleshooterStrings.Source_UseFormat, AppName(context.Target)),
            _ => _switcher.SwitchAsync(wheel.Id, targetMode));

        // A saved mode that the device does not hold: offer restoring the saved mode
        // rather than writing the target over it.
        if (context.Settings is { } settings
            && settings.LedSourceMode != owner)
        {
            // Captured in a local so the fix applies the saved mode as read during this
            // evaluation.
            var saved = settings.LedSourceMode;
            return Fail(Resources.Strings.TroubleshooterStrings.Source_Mismatch,
                new DeviceFix(Resources.Strings.TroubleshooterStrings.Source_Apply,
                    _ => _switcher.SwitchAsync(wheel.Id, saved)));
        }

        // The rival's forced mode is a Fail. Auto is only a Warn, and any other mode passes.
        if (owner == ForceModeFor(rivalOwner))
        {
            return Fail(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.Strings.TroubleshooterStrings.Source_OtherApp, AppName(rivalOwner)),
                use);
        }
        if (owner == LedSourceMode.Auto)
        {
            return Warn(Resources.Strings.TroubleshooterStrings.Source_Auto, use);
        }

        return Pass(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.Strings.TroubleshooterStrings.Source_Ok, AppName(context.Target)));
    }
}
