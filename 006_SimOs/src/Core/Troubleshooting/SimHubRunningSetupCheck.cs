/*
 * Reports, for the SimHub target only, whether SimHub is running. It reads the coordinator's
 * process state synchronously and wraps the result in a completed task. When SimHub is not
 * running, the failure carries a device fix that calls the coordinator's start routine, so running
 * the check itself never starts SimHub. The check depends on the SimHub-installed check.
 */
using SimOs.Core.Installer.Services;

namespace SimOs.Core.Troubleshooting;

/// <summary>
/// The LED bridge relies on a running SimHub; reading it never launches it — only
/// the offered fix starts it.
/// </summary>
public sealed class SimHubRunningSetupCheck : SetupCheckBase
{
    private readonly ISimHubProcessCoordinator _coordinator;

    public SimHubRunningSetupCheck(ISimHubProcessCoordinator coordinator) => _coordinator = coordinator;

    public override SetupCheckId Id => SetupCheckId.SimHubRunning;
    public override string Name => Resources.Strings.TroubleshooterStrings.Check_SimHubRunning;
    public override System.Collections.Generic.IReadOnlyList<SetupCheckId> DependsOn { get; }
        = [SetupCheckId.SimHubInstalled];
    public override bool AppliesTo(SetupCheckContext context) => context.Target == LedOwner.SimHub;

    /// <summary>
    /// The cancellation token goes unused because the process read is immediate. The fix lambda
    /// likewise ignores the token it is handed.
    /// </summary>
    public override System.Threading.Tasks.Task<SetupFinding> RunAsync(SetupCheckContext context,
        System.Threading.CancellationToken cancellationToken)
        => System.Threading.Tasks.Task.FromResult(_coordinator.IsSimHubRunning()
            ? Pass(Resources.Strings.TroubleshooterStrings.SimHub_Running)
            : Fail(Resources.Strings.TroubleshooterStrings.SimHub_NotRunning, new DeviceFix(Resources.Strings.TroubleshooterStrings.SimHub_Start, _ => _coordinator.TryStartAsync())));
}
