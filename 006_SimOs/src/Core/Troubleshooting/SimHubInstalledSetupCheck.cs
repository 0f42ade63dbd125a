using SimOs.Core.Installer;

namespace SimOs.Core.Troubleshooting;

/// <summary>
/// SimHub ownership means handing the wheel to SimHub, so SimHub has to be there:
/// the installer's component detection is reused, not reimplemented.
/// </summary>
public sealed class SimHubInstalledSetupCheck : SetupCheckBase
{
    private readonly ISetupEnvironment _environment;

    public SimHubInstalledSetupCheck(ISetupEnvironment environment) => _environment = environment;

    public override SetupCheckId Id => SetupCheckId.SimHubInstalled;
    public override string Name => Resources.Strings.TroubleshooterStrings.Check_SimHubInstalled;
    public override bool AppliesTo(SetupCheckContext context) => context.Target == LedOwner.SimHub;

    public override async System.Threading.Tasks.Task<SetupFinding> RunAsync(SetupCheckContext context,
        System.Threading.CancellationToken cancellationToken)
    {
        // Only the installed flag is used here; the component's target list is ignored.
        var (installed, _) = await _environment.CheckComponentAsync(InstallerComponentFlags.SimHub, cancellationToken);
        return installed
            ? Fail(Resources.Strings.TroubleshooterStrings.SimHub_Missing, new InstallerFix(Resources.Strings.TroubleshooterStrings.SimHub_Install, InstallerComponentFlags.SimHub))
            : Pass(Resources.Strings.TroubleshooterStrings.SimHub_Installed);
    }
}
