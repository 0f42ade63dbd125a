/*
 * Checks, per wheel and for the SimHub target only, whether the SimHub device profile is in place.
 * It first asks the package service for the staged package state and maps each named state
 * directly onto a finding. Only a state outside those cases falls through to ActivationAsync. That
 * method filters the profile service's preview rows to this wheel's type and ranks their outcomes.
 * Both paths offer the AtsrDeviceProfiles installer component as the fix.
 */
using SimOs.Core.Installer;
using SimOs.Core.Installer.Services;

namespace SimOs.Core.Troubleshooting;

/// <summary>
/// Device profile presence per wheel, through the same services the installer
/// component action uses. The staged package state decides first; only an
/// unrecognised package state falls through to the activation preview of the
/// running SimHub.
/// </summary>
public sealed class DeviceProfileSetupCheck : SetupCheckBase
{
    private readonly ISimHubDeviceProfileService _profileService;
    private readonly ISimHubDevicePackageService _packageService;

    public DeviceProfileSetupCheck(ISimHubDeviceProfileService profileService, ISimHubDevicePackageService packageService)
    {
        _profileService = profileService;
        _packageService = packageService;
    }

    public override SetupCheckId Id => SetupCheckId.DeviceProfile;
    public override string Name => Resources.Strings.TroubleshooterStrings.Check_DeviceProfile;
    public override System.Collections.Generic.IReadOnlyList<SetupCheckId> DependsOn { get; }
        = [SetupCheckId.SimHubInstalled];
    public override bool AppliesTo(SetupCheckContext context) => context.Target == LedOwner.SimHub;

    public override async System.Threading.Tasks.Task<SetupFinding> RunAsync(SetupCheckContext context,
        System.Threading.CancellationToken cancellationToken)
    {
        var component = InstallerComponentFlags.AtsrDeviceProfiles;
        var installPackage = new InstallerFix(Resources.Strings.TroubleshooterStrings.Profile_PackageFix, component);

        // Missing and Outdated fail with the same install-package fix, while Current and Installed
        // both pass. The cancellation token is passed on to the package service.
        return (await _packageService.GetStateAsync(context.Wheel.WheelType, cancellationToken)) switch
        {
            SimHubDevicePackageState.Missing
                => Fail(Resources.Strings.TroubleshooterStrings.Profile_PackageMissing, installPackage),
            SimHubDevicePackageState.Outdated
                => Fail(Resources.Strings.TroubleshooterStrings.Profile_PackageOutdated, installPackage),
            SimHubDevicePackageState.PackageUnreadable
                => CantCheck(Resources.Strings.TroubleshooterStrings.Profile_PackageUnreadable, null!),
            SimHubDevicePackageState.SimHubNotInstalled => Skipped(string.Empty),
            SimHubDevicePackageState.Current or SimHubDevicePackageState.Installed
                => Pass(Resources.Strings.TroubleshooterStrings.Profile_Ok),
            _ => await ActivationAsync(context, cancellationToken)
        };
    }

    private async System.Threading.Tasks.Task<SetupFinding> ActivationAsync(SetupCheckContext context, System.Threading.CancellationToken cancellationToken)
    {
        // Preview rows for other wheel types are dropped, so only this wheel's outcomes decide the
        // result. For example, rows of Applied for this wheel and Failed for another wheel type
        // leave just Applied, which fails below with the install fix.
        var outcomes = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(
                    await _profileService.PreviewAsync(cancellationToken),
                    r => r.WheelType == context.Wheel.WheelType),
                r => r.Outcome));

        // The checks below run in order of precedence. A profile that would be applied or
        // upgraded is reported first, even when other rows failed.
        if (System.Linq.Enumerable.Any(outcomes, o => o is SimHubDeviceProfileOutcome.Applied or SimHubDeviceProfileOutcome.Upgraded))
            return Fail(Resources.Strings.TroubleshooterStrings.Profile_Missing,
                new InstallerFix(Resources.Strings.TroubleshooterStrings.Profile_Fix, InstallerComponentFlags.AtsrDeviceProfiles));

        // Reached only when no row would be applied or upgraded. A missing SimHub instance fails
        // without a fix and carries a detail that explains it.
        if (outcomes.Contains(SimHubDeviceProfileOutcome.NoSimHubInstance))
            return Fail(Resources.Strings.TroubleshooterStrings.Profile_Missing, null!, Resources.Strings.TroubleshooterStrings.Profile_NoInstance);

        // A store-not-found or failed row means the profile state could not be determined, so the
        // result is CantCheck rather than Fail.
        if (System.Linq.Enumerable.Any(outcomes, o => o is SimHubDeviceProfileOutcome.StoreNotFound or SimHubDeviceProfileOutcome.Failed))
            return CantCheck(Resources.Strings.TroubleshooterStrings.Profile_NotFound, null!);

        // No rows, or rows that are only skipped-no-payload, unmapped-wheel-type or
        // SimHub-not-installed, mean there is nothing to check here. For example, SkippedNoPayload
        // plus UnmappedWheelType is Skipped. Any other remaining outcome passes.
        return outcomes.Count == 0 || System.Linq.Enumerable.All(outcomes, o => o
                is SimHubDeviceProfileOutcome.SkippedNoPayload
                or SimHubDeviceProfileOutcome.UnmappedWheelType
                or SimHubDeviceProfileOutcome.SimHubNotInstalled)
            ? Skipped(string.Empty)
            : Pass(Resources.Strings.TroubleshooterStrings.Profile_Ok);
    }
}
