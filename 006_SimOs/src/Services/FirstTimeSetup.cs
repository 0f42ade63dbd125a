/*
 * Runs first-launch onboarding in a fixed order: ask the LED-source question, check whether
 * firmware needs updating, run the component installer, mark setup complete, then apply follow-up
 * choices and show a success notice. The public constructor binds the pending check and completion
 * to ApplicationCore. The internal one takes these as delegates, so they can be supplied without
 * it. An exception from the question or the installer step leaves IsPending unchanged, because
 * completion is recorded only after both succeed.
 */
using SimOs.Core;
using SimOs.Core.Installer;
using SimOs.Core.Logging;
using SimOs.Core.Troubleshooting;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using Wpf.Ui.Controls;

namespace SimOs.Services;

/// <summary>
/// Runs the guided first launch: asks about the LED source and installs it.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IFirstTimeSetup))]
public sealed class FirstTimeSetup : IFirstTimeSetup
{
    /// <summary>
    /// Read on every IsPending access, so the value tracks the current setup state.
    /// </summary>
    private readonly Func<bool> _isPending;
    /// <summary>
    /// Called once, only after the installer step returns.
    /// </summary>
    private readonly Action _completeSetup;
    private readonly IComponentUpdateService _componentUpdateService;
    private readonly ILedSourceOnboarding _ledSourceOnboarding;
    private readonly INewWheelSetup _newWheelSetup;
    private readonly ISetupEnvironment _environment;
    private readonly ITelemetryProcessingService _telemetryProcessing;
    private readonly IThreadContextAwareSnackbarService _snackbarService;
    private readonly ILoggerAdapter<FirstTimeSetup> _logger;

    public FirstTimeSetup(ApplicationCore applicationCore,
                          IComponentUpdateService componentUpdateService,
                          ILedSourceOnboarding ledSourceOnboarding,
                          INewWheelSetup newWheelSetup,
                          ISetupEnvironment environment,
                          ITelemetryProcessingService telemetryProcessing,
                          IThreadContextAwareSnackbarService snackbarService,
                          ILoggerAdapter<FirstTimeSetup> logger)
        : this(applicationCore.IsFirstTimeSetup,
               applicationCore.CompleteSetup,
               componentUpdateService,
               ledSourceOnboarding,
               newWheelSetup,
               environment,
               telemetryProcessing,
               snackbarService,
               logger)
    {
    }

    internal FirstTimeSetup(Func<bool> isPending,
                            Action completeSetup,
                            IComponentUpdateService componentUpdateService,
                            ILedSourceOnboarding ledSourceOnboarding,
                            INewWheelSetup newWheelSetup,
                            ISetupEnvironment environment,
                            ITelemetryProcessingService telemetryProcessing,
                            IThreadContextAwareSnackbarService snackbarService,
                            ILoggerAdapter<FirstTimeSetup> logger)
    {
        _isPending = isPending;
        _completeSetup = completeSetup;
        _componentUpdateService = componentUpdateService;
        _ledSourceOnboarding = ledSourceOnboarding;
        _newWheelSetup = newWheelSetup;
        _environment = environment;
        _telemetryProcessing = telemetryProcessing;
        _snackbarService = snackbarService;
        _logger = logger;
    }

    public bool IsPending => _isPending();

    /// <summary>
    /// Callers are expected to check IsPending first; RunAsync itself does not.
    /// </summary>
    public async Task RunAsync()
    {
        _logger.LogInformation("First-time setup detected. Running onboarding");
        var answer = await _ledSourceOnboarding.AskAsync();

        // Include firmware now only if the check reports that an update is
        // needed. It runs after the LED-source question.
        var firmwareFlag = await FirmwareComponentAsync();

        // The first set is what the installer offers; the second is what starts selected. The
        // firmware flag is added to both, so when an update is needed it is offered and
        // preselected.
        await _componentUpdateService.RunWithSelectionAsync(
            InstallerComponentFlags.VoCoreDrivers
                | InstallerComponentFlags.Usbd480Drivers
                | InstallerComponentFlags.SimHub
                | InstallerComponentFlags.LoveCarDataProfiles
                | InstallerComponentFlags.AtsrPlugin
                | InstallerComponentFlags.AtsrDeviceProfiles
                | firmwareFlag,
            LedSourceOnboarding.PreselectedComponents(answer) | firmwareFlag,
            InstallerStrings.Onboarding_SelectionMessage,
            InstallerStrings.Onboarding_Title,
            InstallerStrings.Onboarding_SuccessTitle,
            InstallerStrings.Onboarding_SuccessMessage);

        _completeSetup();
        _logger.LogInformation("First-time setup completed");

        var message = InstallerStrings.Onboarding_SetupCompleteMessage;
        // Telemetry processing is enabled, and the notice extended, only for the SimOs answer.
        if (answer == LedSourceOnboardingAnswer.SimOs)
        {
            await _telemetryProcessing.SetEnabledAsync(true);
            message = message + " "
                + InstallerStrings.Onboarding_SetupCompleteTelemetryOn;
        }
        // Runs after completion is recorded, so the onboarding and new-wheel services see setup as
        // finished.
        _ledSourceOnboarding.Finish(answer);
        _newWheelSetup.CompleteFirstTimeSetup(answer);

        // Success notice shown for six seconds with no icon.
        _snackbarService.Show(
            InstallerStrings.Onboarding_SetupCompleteTitle,
            message,
            ControlAppearance.Success,
            null,
            TimeSpan.FromSeconds(6));
    }

    /// <summary>
    /// The Firmware flag, but only when the environment check reports that
    /// an update is needed. When the check fails, no flag is returned.
    /// </summary>
    private async Task<InstallerComponentFlags> FirmwareComponentAsync()
    {
        try
        {
            // Here ok means an update is needed: true adds the FirmwareUpdate flag, false adds
            // None.
            var outcome = await _environment.CheckComponentAsync(
                InstallerComponentFlags.FirmwareUpdate, CancellationToken.None);
            _logger.LogInformation(
                "First-time setup firmware check: update needed {0}",
                outcome.ok);
            return outcome.ok
                ? InstallerComponentFlags.FirmwareUpdate
                : InstallerComponentFlags.None;
        }
        catch (Exception ex)
        {
            // A failed check is logged as a warning and not rethrown, so onboarding continues
            // without firmware.
            _logger.LogWarning(
                "First-time setup firmware check failed: {0}", ex.Message);
            return InstallerComponentFlags.None;
        }
    }
}
