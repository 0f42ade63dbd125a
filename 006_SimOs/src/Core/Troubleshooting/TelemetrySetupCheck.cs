/*
 * Checks, for the SimOS target only, whether telemetry processing is switched on by reading the
 * configuration's TelemetryEnabled flag. It passes when the flag is set. Otherwise it fails with a
 * device fix that asks the telemetry processing service to enable itself. The game-source check
 * declares this check as its dependency.
 */
using SimOs.Core.Installer;

namespace SimOs.Core.Troubleshooting;

/// <summary>
/// Telemetry processing must be on for SimOS's game leg; the fix switches it on.
/// </summary>
public sealed class TelemetrySetupCheck : SetupCheckBase
{
    private readonly ISetupEnvironment _environment;
    private readonly SimOs.Services.ITelemetryProcessingService _telemetryProcessing;

    public TelemetrySetupCheck(ISetupEnvironment environment, SimOs.Services.ITelemetryProcessingService telemetryProcessing)
    {
        _environment = environment;
        _telemetryProcessing = telemetryProcessing;
    }

    public override SetupCheckId Id => SetupCheckId.Telemetry;
    public override string Name => Resources.Strings.TroubleshooterStrings.Check_Telemetry;
    public override bool AppliesTo(SetupCheckContext context) => context.Target == LedOwner.SimOs;

    /// <summary>
    /// Evaluation is synchronous: the result is wrapped in a completed task and the cancellation
    /// token is not used.
    /// </summary>
    public override System.Threading.Tasks.Task<SetupFinding> RunAsync(SetupCheckContext context,
        System.Threading.CancellationToken cancellationToken)
        => System.Threading.Tasks.Task.FromResult(_environment.Configuration.TelemetryEnabled
            ? Pass(Resources.Strings.TroubleshooterStrings.Telemetry_On)
            : Fail(Resources.Strings.TroubleshooterStrings.Telemetry_Off, new DeviceFix(Resources.Strings.TroubleshooterStrings.Telemetry_Fix, _ => _telemetryProcessing.SetEnabledAsync(true))));
}
