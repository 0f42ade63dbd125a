/*
 * Identifies setup checks and declares their contract: each has an id, lists the check ids it
 * depends on, says whether it applies to a context, and runs asynchronously to produce a finding.
 */
namespace SimOs.Core.Troubleshooting;

public enum SetupCheckId
{
    Firmware,
    LedSource,
    SimHubInstalled,
    Companion,
    DeviceProfile,
    SimHubRunning,
    ScreenOwnership,
    Telemetry,
    GameSource,
    LedsDriven,
    ScreenDriver,
    WheelCheck,
}

public interface ISetupCheck
{
    SetupCheckId Id { get; }
    IReadOnlyList<SetupCheckId> DependsOn { get; }
    bool AppliesTo(SetupCheckContext context);
    Task<SetupFinding> RunAsync(SetupCheckContext context, CancellationToken cancellationToken);
}
