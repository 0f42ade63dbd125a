namespace SimOs.Core.Troubleshooting;

/// <summary>
/// Whether the wheel's LED path is actually being driven. A suppressed LED presenter
/// fails with a fix that switches the source back; a manual LED override that is
/// still active is shown as a non-blocking Warn.
/// </summary>
public sealed class LedsDrivenSetupCheck : SetupCheckBase
{
    public LedsDrivenSetupCheck(ILedSourceSwitcher switcher)
    {
        _switcher = switcher;
    }

    private readonly ILedSourceSwitcher _switcher;

    public override SetupCheckId Id => SetupCheckId.LedsDriven;
    public override string Name => Resources.Strings.TroubleshooterStrings.Check_Leds;
    public override System.Collections.Generic.IReadOnlyList<SetupCheckId> DependsOn { get; }
        = [SetupCheckId.Firmware, SetupCheckId.LedSource];
    public override bool AppliesTo(SetupCheckContext context) => context.Target == LedOwner.SimOs && context.Wheel.HasLeds;

    public override System.Threading.Tasks.Task<SetupFinding> RunAsync(SetupCheckContext context,
        System.Threading.CancellationToken cancellationToken)
    {
        var wheel = context.Wheel;
        // A suppressed presenter is checked before the manual override, so it yields a Fail even
        // when an override is also active.
        if (wheel.LedPresenterSuppressed)
        {
            return System.Threading.Tasks.Task.FromResult(Fail(Resources.Strings.TroubleshooterStrings.Leds_NotDriven,
                new DeviceFix(Resources.Strings.TroubleshooterStrings.Leds_Fix, _ => _switcher.SwitchAsync(wheel.Id, SimOs.Models.Enums.LedSourceMode.ForceSimOs))));
        }

        // A manual LED override is a deliberate toggle, never forced back: it is only
        // reported, as a Warn rather than a Fail.
        return System.Threading.Tasks.Task.FromResult(wheel.ManualLedOverrideActive
            ? Warn(Resources.Strings.TroubleshooterStrings.Leds_HeldTitle, null!, Resources.Strings.TroubleshooterStrings.Leds_Held)
            : Pass(Resources.Strings.TroubleshooterStrings.Leds_Ok));
    }
}
