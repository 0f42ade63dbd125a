using SimOs.Core.Devices.FirmwareGate;
using SimOs.Core.Installer;

namespace SimOs.Core.Troubleshooting;

/// <summary>
/// The firmware evidence is the shared <see cref="IFirmwareGate"/> result. The check
/// only decides Pass or the exact fix.
/// </summary>
public sealed class FirmwareSetupCheck : SetupCheckBase
{
    private readonly IFirmwareGate _firmwareGate;
    private readonly ISetupEnvironment _environment;

    public FirmwareSetupCheck(IFirmwareGate firmwareGate, ISetupEnvironment environment)
    {
        _firmwareGate = firmwareGate;
        _environment = environment;
    }

    public override SetupCheckId Id => SetupCheckId.Firmware;
    public override string Name => Resources.Strings.TroubleshooterStrings.Check_Firmware;

    public override async System.Threading.Tasks.Task<SetupFinding> RunAsync(SetupCheckContext context,
        System.Threading.CancellationToken cancellationToken)
    {
        var update = new InstallerFix(Resources.Strings.TroubleshooterStrings.Firmware_Fix, InstallerComponentFlags.FirmwareUpdate);

        // The shared gate decides whether firmware blocks the wheel; this check only maps its
        // verdict to a finding.
        var gate = await _firmwareGate.EvaluateAsync(context.Wheel.Adapter, cancellationToken);
        if (gate.IsWalled)
        {
            // Unreadable firmware gets no installer fix, only a reconnect hint. Any other walled
            // reason offers the firmware update.
            return gate.Reason == FirmwareGateReason.UnreadableFirmware
                ? Fail(Resources.Strings.TroubleshooterStrings.Firmware_Unreadable, null, Resources.Strings.TroubleshooterStrings.Reconnect_Detail)
                : Fail(Resources.Strings.TroubleshooterStrings.Firmware_Required, update);
        }

        // Firmware is acceptable. Does the firmware-update component have a newer
        // payload for this exact wheel? Its own target list is the evidence.
        var (_, targets) = await _environment.CheckComponentAsync(InstallerComponentFlags.FirmwareUpdate, cancellationToken);
        // The wheel id is compared as text to each target's DeviceId, ignoring case.
        var wheelId = context.Wheel.Id.ToString();
        // Only a target for this wheel with Available status counts. A missing entry or any other
        // status falls through to Pass.
        var pending = System.Linq.Enumerable.Any(targets,
            t => string.Equals(t.DeviceId, wheelId, System.StringComparison.OrdinalIgnoreCase)
                 && t.Status == UpdateTargetStatus.Available);
        if (pending)
        {
            // An available newer image, not a broken current one: warn, do not block.
            return Warn(Resources.Strings.TroubleshooterStrings.Firmware_Available, update);
        }

        return Pass(Resources.Strings.TroubleshooterStrings.Firmware_Ok);
    }
}
