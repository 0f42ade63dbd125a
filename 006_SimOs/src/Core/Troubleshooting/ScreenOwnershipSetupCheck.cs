using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Display;
using SimOs.Core.Installer.Services;
using SimOs.Models.Enums;

namespace SimOs.Core.Troubleshooting;

/// <summary>
/// Movable-screen ownership, measured from <see cref="ISimHubDeviceApi"/>'s device
/// list: whether SimHub's device app for this wheel (<see cref="SimHubWheelDeviceMap"/>)
/// is enabled. Toward SimOS, an enabled device app or a suppressed dashboard presenter
/// means SimHub holds the screen; toward SimHub, a disabled device app offers handing
/// the screen back through <see cref="ISimHubScreenOwnershipService"/>.
/// </summary>
public sealed class ScreenOwnershipSetupCheck : SetupCheckBase
{
    private readonly ISimHubProcessCoordinator _coordinator;
    private readonly ISimHubDeviceApi _deviceApi;
    private readonly ISimHubScreenOwnershipService _ownership;

    // Per-process memory across evaluations: a hand-back proved nothing to restore
    // for a wheel type, so the next evaluation stops re-offering the same corrective
    // action. Removed after a successful pass, so a later change on the same wheel
    // gets the action offered again.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<WheelType, bool> _nothingToRestore = new();

    public ScreenOwnershipSetupCheck(ISimHubProcessCoordinator coordinator, ISimHubDeviceApi deviceApi, ISimHubScreenOwnershipService ownership)
    {
        _coordinator = coordinator;
        _deviceApi = deviceApi;
        _ownership = ownership;
    }

    public override SetupCheckId Id => SetupCheckId.ScreenOwnership;
    public override string Name => Resources.Strings.TroubleshooterStrings.Check_Screen;
    public override System.Collections.Generic.IReadOnlyList<SetupCheckId> DependsOn { get; }
        = [SetupCheckId.Firmware, SetupCheckId.SimHubRunning];
    public override bool AppliesTo(SetupCheckContext context) => context.Wheel.DisplayType != DisplayType.None;

    public override async System.Threading.Tasks.Task<SetupFinding> RunAsync(SetupCheckContext context,
        System.Threading.CancellationToken cancellationToken)
    {
        var wheel = context.Wheel;
        // Shared by both SimOS-target failures below.
        var toSimOs = new DeviceFix(Resources.Strings.TroubleshooterStrings.Screen_ToSimOs, _ => wheel.RestoreScreenForSimOsAsync());

        // SimOS owns the cockpit: a suppressed dashboard presenter means SimHub holds
        // the screen; without a running SimHub nothing else can hold it.
        if (context.Target == LedOwner.SimOs)
        {
            // A suppressed presenter is decisive on its own, even before SimHub is asked.
            if (wheel.DashboardPresenterSuppressed)
                return Fail(Resources.Strings.TroubleshooterStrings.Screen_HeldBySimHub, toSimOs);
            // With no SimHub process, SimOS passes without querying the device API. The SimHub
            // target continues either way.
            if (!_coordinator.IsSimHubRunning())
                return Pass(Resources.Strings.TroubleshooterStrings.Screen_Ok);
        }

        // A wheel type with no SimHub device mapping passes for either target.
        if (!SimHubWheelDeviceMap.TryGetDeviceTypeName(wheel.WheelType, out var deviceTypeName))
            return Pass(Resources.Strings.TroubleshooterStrings.Screen_Ok); // no OLED pages, nothing to own

        var devices = await _deviceApi.ListDevicesAsync(cancellationToken);
        // A null list means SimHub could not be reached. An empty list is a valid answer and means
        // no device app is enabled.
        if (devices == null)
            return CantCheck(Name, Resources.Strings.TroubleshooterStrings.SimHub_Unreachable);

        // IsEnabled must be exactly true; an unknown (null) state counts as not enabled.
        var deviceAppEnabled = System.Linq.Enumerable.Any(devices,
            d => string.Equals(d.DeviceTypeName, deviceTypeName, System.StringComparison.OrdinalIgnoreCase)
                 && d.IsEnabled == true);

        if (context.Target == LedOwner.SimOs)
        {
            return deviceAppEnabled
                ? Fail(Resources.Strings.TroubleshooterStrings.Screen_HeldBySimHub, toSimOs)
                : Pass(Resources.Strings.TroubleshooterStrings.Screen_Ok);
        }

        // A pass clears the remembered no-restore result, so a later loss of ownership gets the
        // hand-back fix again.
        if (deviceAppEnabled)
        {
            _nothingToRestore.TryRemove(wheel.WheelType, out _);
            return Pass(Resources.Strings.TroubleshooterStrings.Screen_Ok);
        }

        // After a hand-back reported nothing to restore, only manual enabling in SimHub is
        // suggested.
        if (_nothingToRestore.ContainsKey(wheel.WheelType))
        {
            return Fail(Resources.Strings.TroubleshooterStrings.Screen_NotSimHub, null, Resources.Strings.TroubleshooterStrings.Screen_EnableInSimHub);
        }

        return Fail(Resources.Strings.TroubleshooterStrings.Screen_NotSimHub,
            new DeviceFix(Resources.Strings.TroubleshooterStrings.Screen_ToSimHub, async ct =>
            {
                // Remembered per wheel type, only when the hand-back outcome is NothingToRestore.
                if (await _ownership.ReturnScreenToSimHubAsync(wheel.WheelType, ct) == SimHubScreenHandoffOutcome.NothingToRestore)
                    _nothingToRestore[wheel.WheelType] = true;
            }));
    }
}
