/*
 * Runs an ordered list of setup checks for one wheel and can apply fixes for chosen findings. The
 * public constructor fixes the order at eleven checks. The internal one accepts any list, with an
 * optional update service and logger. RunAsync walks the checks in list order and records each
 * finding by id. Later checks use those records to decide whether their dependencies passed.
 * FixAsync runs all installer fixes as one combined install, then applies device fixes one by one,
 * and finally calls RunAsync again so the caller gets fresh findings.
 */
using Microsoft.Extensions.DependencyInjection;
using SimOs.Core.Devices.FirmwareGate;
using SimOs.Core.Installer.Services;
using SimOs.Core.Logging;
using Microsoft.Extensions.Hosting;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Display;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Installer;
using SimOs.Resources.Strings;
using SimOs.Services;

namespace SimOs.Core.Troubleshooting;

/// <summary>
/// Runs the setup checks in order, skipping any check whose dependencies did not pass, and
/// applies the selected fixes. After fixing, the checks are run again from the top.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ISetupTroubleshooter))]
public sealed class SetupTroubleshooter : ISetupTroubleshooter
{
    private readonly ISetupWheelSource _wheelSource;
    private readonly IDevicePersistence _devicePersistence;
    /// <summary>
    /// Order matters here. A check's dependencies are judged only from checks that ran earlier in
    /// this list.
    /// </summary>
    private readonly IReadOnlyList<ISetupCheck> _checks;
    /// <summary>
    /// This stays null when the internal constructor is called without it. In that case IsBusy is
    /// false and installer fixes are dropped without being run.
    /// </summary>
    private readonly IComponentUpdateService? _componentUpdateService;
    private readonly ILoggerAdapter<SetupTroubleshooter>? _logger;

    public SetupTroubleshooter(
        ISetupWheelSource wheelSource,
        IDevicePersistence devicePersistence,
        IFirmwareGate firmwareGate,
        ISetupEnvironment environment,
        ILedSourceSwitcher switcher,
        ISimHubProcessCoordinator coordinator,
        ISimHubDeviceProfileService profileService,
        ISimHubDevicePackageService packageService,
        ISimHubDeviceApi deviceApi,
        ISimHubScreenOwnershipService ownership,
        ITelemetryProcessingService telemetryProcessing,
        IGameTelemetryManager telemetryManager,
        IComponentUpdateService componentUpdateService,
        ILoggerAdapter<SetupTroubleshooter> logger)
        : this(
            wheelSource,
            devicePersistence,
            new ISetupCheck[]
            {
                new FirmwareSetupCheck(firmwareGate, environment),
                new LedSourceSetupCheck(switcher),
                new SimHubInstalledSetupCheck(environment),
                new CompanionSetupCheck(environment),
                new DeviceProfileSetupCheck(profileService, packageService),
                new SimHubRunningSetupCheck(coordinator),
                new ScreenOwnershipSetupCheck(coordinator, deviceApi, ownership),
                new TelemetrySetupCheck(environment, telemetryProcessing),
                new GameSourceSetupCheck(environment, telemetryManager),
                new LedsDrivenSetupCheck(switcher),
                new ScreenDriverSetupCheck(environment),
            },
            componentUpdateService,
            logger)
    {
    }

    /// <summary>
    /// Used with a custom check list. The update service and logger may be null, and both are
    /// null-checked wherever they are used.
    /// </summary>
    internal SetupTroubleshooter(
        ISetupWheelSource wheelSource,
        IDevicePersistence devicePersistence,
        IReadOnlyList<ISetupCheck> checks,
        IComponentUpdateService? componentUpdateService = null,
        ILoggerAdapter<SetupTroubleshooter>? logger = null)
    {
        _wheelSource = wheelSource;
        _devicePersistence = devicePersistence;
        _checks = checks;
        _componentUpdateService = componentUpdateService;
        _logger = logger;
    }

    public IReadOnlyList<ISetupWheel> GetEligibleWheels() => _wheelSource.GetEligibleWheels();

    public async Task<IReadOnlyList<SetupFinding>> RunAsync(
        Guid adapterId,
        LedOwner target,
        IProgress<SetupFinding>? progress,
        CancellationToken cancellationToken)
    {
        // An unknown adapter id returns an empty list, and nothing is reported to progress.
        var wheel = _wheelSource.Find(adapterId);
        if (wheel is null)
        {
            return Array.Empty<SetupFinding>();
        }

        // The settings may be null. They are passed into the context unchanged, for each check to
        // handle.
        DeviceSettings? deviceSettings = await _devicePersistence.LoadDeviceSettingsAsync(adapterId, cancellationToken);

        var context = new SetupCheckContext(wheel, deviceSettings, target);
        var byId = new Dictionary<SetupCheckId, SetupFinding>();
        var findings = new List<SetupFinding>();

        foreach (ISetupCheck check in _checks)
        {
            // A check that does not apply produces no finding and no byId entry. Any check that
            // depends on it therefore is not blocked by it.
            if (!check.AppliesTo(context))
            {
                continue;
            }

            // If a dependency id has no entry yet, Any treats it as not failing and the check
            // runs. That happens when the dependency comes later in the list or did not apply.
            SetupFinding finding;
            // Only Pass and Warn count as passing; Skipped, CantCheck or any other status of
            // a dependency makes this check skip too, so one failure cascades down the chain.
            if (check.DependsOn.Any(dependency => byId.TryGetValue(dependency, out SetupFinding? earlier)
                                                  && earlier.Status is not (CheckStatus.Pass or CheckStatus.Warn)))
            {
                finding = SkippedFinding(check);
            }
            else
            {
                finding = await RunCheckAsync(check, context, cancellationToken);
            }

            // If two checks share an id, the later one overwrites the byId entry, but both
            // findings stay in the returned list.
            byId[check.Id] = finding;
            findings.Add(finding);
            progress?.Report(finding);
        }

        return findings;
    }

    /// <summary>
    /// This is true while the update service is already running an update. FixAsync then applies
    /// nothing and only re-runs the checks.
    /// </summary>
    public bool IsBusy => _componentUpdateService?.IsRunning ?? false;

    public async Task<IReadOnlyList<SetupFinding>> FixAsync(
        Guid adapterId,
        LedOwner target,
        IReadOnlyList<SetupFinding> selected,
        CancellationToken cancellationToken)
    {
        // If the update service is running, this whole block is skipped. The method goes straight
        // to the re-check.
        if (!IsBusy)
        {

        // Findings without a fix have a null Fix, and OfType drops those.
        var fixes = selected.Select(f => f.Fix).OfType<SetupFix>().ToList();

        // Drop firmware fixes when more than one fix is selected
        if (fixes.Count > 1)
        {
            // For example, a firmware fix selected with an LED fix leaves only the LED fix. Two
            // firmware fixes selected together are both removed.
            fixes.RemoveAll(fix => fix is InstallerFix firmwareFix && firmwareFix.IsFirmware);
        }

        // Gather all flags from the installer fixes into one sweeping blocking installation call
        InstallerComponentFlags aggregated = fixes.OfType<InstallerFix>().Aggregate(InstallerComponentFlags.None,
            (all, fix) => all | fix.Flags);

        // If no installer fix is left, or there is no update service, the install step is skipped.
        if (aggregated != InstallerComponentFlags.None && _componentUpdateService != null)
        {
            // Run the required installers
            await _componentUpdateService.RunBlockingAsync(
                aggregated,
                ct: cancellationToken);
        }

        // Apply device fixes
        foreach (DeviceFix fix in fixes.OfType<DeviceFix>())
        {
            // A failing device fix is logged and the rest still run. Cancellation is not caught,
            // so it stops the loop.
            try
            {
                await fix.ApplyAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogWarning("Setup fix {0} failed: {1}", fix.Label, ex.Message);
            }
        }

        }

        // Re-check from the top against fresh persisted data, so later steps aren't
        // judged on state the fix may have just made inert.
        return await RunAsync(adapterId, target, null, cancellationToken);
    }

    /// <summary>
    /// Checks built on SetupCheckBase supply their own skipped finding. Other checks get a generic
    /// one named after their id.
    /// </summary>
    private static SetupFinding SkippedFinding(ISetupCheck check)
        => check is SetupCheckBase scb
            ? scb.Skipped()
            : new SetupFinding(check.Id, CheckStatus.Skipped, check.Id.ToString(), TroubleshooterStrings.Skipped_Detail, null);

    /// <summary>
    /// Any exception except cancellation becomes a CantCheck finding. CantCheck does not count as
    /// passing, so checks that depend on this one are skipped.
    /// </summary>
    private async Task<SetupFinding> RunCheckAsync(ISetupCheck check, SetupCheckContext context, CancellationToken cancellationToken)
    {
        try
        {
            return await check.RunAsync(context, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning("Setup check {0} failed: {1}", check.Id, ex.Message);
            // SetupCheckBase supplies a display name. Any other check falls back to its id text.
            string failName = check is SetupCheckBase scb ? scb.Name : check.Id.ToString();
            return new SetupFinding(check.Id, CheckStatus.CantCheck, failName, TroubleshooterStrings.Check_Failed, null);
        }
    }
}
