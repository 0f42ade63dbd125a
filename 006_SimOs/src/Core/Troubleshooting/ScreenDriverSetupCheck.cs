using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Installer;
using SimOs.Resources.Strings;

namespace SimOs.Core.Troubleshooting;

/// <summary>
/// Fails when the wheel's display driver is missing.
/// </summary>
public sealed class ScreenDriverSetupCheck(ISetupEnvironment environment) : SetupCheckBase
{
    public override SetupCheckId Id => SetupCheckId.ScreenDriver;

    public override string Name => TroubleshooterStrings.Check_Driver;

    public override bool AppliesTo(SetupCheckContext context)
        => context.Wheel.DisplayType != DisplayType.None;

    public override async Task<SetupFinding> RunAsync(SetupCheckContext context, CancellationToken cancellationToken)
    {
        // Only a USBD480 display uses the USBD480 driver; every other display type other than None
        // falls back to the VoCore driver.
        var driver = context.Wheel.DisplayType is DisplayType.Usbd480
            ? InstallerComponentFlags.Usbd480Drivers
            : InstallerComponentFlags.VoCoreDrivers;

        // Only the missing flag decides the outcome; the second value returned is ignored.
        var (missing, _) = await environment.CheckComponentAsync(driver, cancellationToken);
        // The fix reinstalls the same component flag that was checked.
        return missing
            ? Fail(TroubleshooterStrings.Driver_Missing, new InstallerFix(TroubleshooterStrings.Driver_Fix, driver))
            : Pass(TroubleshooterStrings.Driver_Ok);
    }
}
