/*
 * Reports, for the SimHub target only, whether the companion plugin is present and current. It
 * asks the setup environment for the plugin's presence and maps each value onto a finding. One
 * installer fix for the plugin component is built up front and attached to both the update warning
 * and the missing failure. The check declares the SimHub-installed check as its dependency.
 */
using SimOs.Core.Installer;

namespace SimOs.Core.Troubleshooting;

/// <summary>
/// ATSR Plugin presence/staleness: whether the plugin is installed and current is
/// measured, never assumed.
/// </summary>
public sealed class CompanionSetupCheck : SetupCheckBase
{
    private readonly ISetupEnvironment _environment;

    public CompanionSetupCheck(ISetupEnvironment environment) => _environment = environment;

    public override SetupCheckId Id => SetupCheckId.Companion;
    public override string Name => Resources.Strings.TroubleshooterStrings.Check_Companion;
    public override System.Collections.Generic.IReadOnlyList<SetupCheckId> DependsOn { get; }
        = [SetupCheckId.SimHubInstalled];
    public override bool AppliesTo(SetupCheckContext context) => context.Target == LedOwner.SimHub;

    public override async System.Threading.Tasks.Task<SetupFinding> RunAsync(SetupCheckContext context,
        System.Threading.CancellationToken cancellationToken)
    {
        const InstallerComponentFlags component = InstallerComponentFlags.AtsrPlugin;
        var install = new InstallerFix(Resources.Strings.TroubleshooterStrings.Companion_Fix, component);
        var presence = await _environment.GetCompanionPresenceAsync();
        // A SimHub-not-installed answer yields Skipped with the shared default detail, because
        // Skipped substitutes that text for a null detail. Any presence value not named here falls
        // to the default arm and is reported as missing.
        return presence switch
        {
            AtsrPluginPresence.Installed => Pass(Resources.Strings.TroubleshooterStrings.Companion_Ok),
            AtsrPluginPresence.UpdateAvailable => Warn(Resources.Strings.TroubleshooterStrings.Companion_Update, install),
            AtsrPluginPresence.SimHubNotInstalled => Skipped(),
            _ => Fail(Resources.Strings.TroubleshooterStrings.Companion_Missing, install),
        };
    }
}
