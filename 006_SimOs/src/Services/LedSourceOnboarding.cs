/*
 * Asks the user once which application owns the wheel LEDs and stores the answer in configuration
 * as an onboarding mode. It then applies that mode to every eligible wheel that has not yet
 * received it. AskAsync shows the question on the troubleshooter page and waits for the page to
 * complete a TaskCompletionSource. Finish then navigates according to the answer. Start hooks the
 * device collection and each device's ConnectionState, so wheels that appear later are also
 * switched. Handled wheel IDs are kept in configuration, so a wheel whose ID is recorded is not
 * switched again.
 */
using SimOs.Core.Installer;
using SimOs.Core.Logging;
using SimOs.Core.Troubleshooting;
using SimOs.Models.Enums;
using SimOs.ViewModels;
using SimOs.Views.Pages;
using System.Collections.Specialized;
using System.ComponentModel;

namespace SimOs.Services
{
    [ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ILedSourceOnboarding))]
    public sealed class LedSourceOnboarding : ILedSourceOnboarding
    {
        /// <summary>
        /// All components the installer offers during this onboarding. PreselectedComponents
        /// narrows this set for the SimOs answer.
        /// </summary>
        public const InstallerComponentFlags OfferedComponents =
            InstallerComponentFlags.VoCoreDrivers
            | InstallerComponentFlags.Usbd480Drivers
            | InstallerComponentFlags.SimHub
            | InstallerComponentFlags.LoveCarDataProfiles
            | InstallerComponentFlags.AtsrPlugin
            | InstallerComponentFlags.AtsrDeviceProfiles;

        /// <summary>
        /// The subset of OfferedComponents that belongs to SimHub and its ATSR plugin and profiles.
        /// </summary>
        internal const InstallerComponentFlags SimHubComponents =
            InstallerComponentFlags.SimHub
            | InstallerComponentFlags.AtsrPlugin
            | InstallerComponentFlags.AtsrDeviceProfiles;

        private readonly ISetupTroubleshooter _troubleshooter;
        private readonly ILedSourceSwitcher _switcher;
        private readonly global::Wpf.Ui.INavigationService _navigationService;
        private readonly ISetupEnvironment _environment;
        private readonly IDeviceManagerService _deviceManagerService;
        private readonly ILoggerAdapter<LedSourceOnboarding>? _logger;

        /// <summary>
        /// Guards _started, _watched and the read-and-write of the applied-wheels list, because
        /// device events and AskAsync can call ApplyPendingAsync concurrently.
        /// </summary>
        private readonly Lock _gate = new();
        private readonly HashSet<DeviceViewModel> _watched = new();
        /// <summary>
        /// Set by AskAsync so that Finish can target the same wheel that was first when the
        /// question was answered.
        /// </summary>
        private Guid? _firstWheelId;
        private bool _started;

        public LedSourceOnboarding(
            ISetupTroubleshooter troubleshooter,
            ILedSourceSwitcher switcher,
            global::Wpf.Ui.INavigationService navigationService,
            ISetupEnvironment environment,
            IDeviceManagerService deviceManagerService,
            ILoggerAdapter<LedSourceOnboarding>? logger = null)
        {
            _troubleshooter = troubleshooter;
            _switcher = switcher;
            _navigationService = navigationService;
            _environment = environment;
            _deviceManagerService = deviceManagerService;
            _logger = logger;
        }

        /// <summary>
        /// A SimOs answer preselects the drivers and car data profiles and leaves out SimHub and
        /// ATSR. Any other answer, including Later, preselects every offered component.
        /// </summary>
        public static InstallerComponentFlags PreselectedComponents(LedSourceOnboardingAnswer answer)
            => answer == LedSourceOnboardingAnswer.SimOs
                ? InstallerComponentFlags.VoCoreDrivers
                  | InstallerComponentFlags.Usbd480Drivers
                  | InstallerComponentFlags.LoveCarDataProfiles
                : OfferedComponents;

        public async Task<LedSourceOnboardingAnswer> AskAsync()
        {
            // RunContinuationsAsynchronously keeps the rest of AskAsync from running inline inside
            // the page's call that completes the task.
            var completion = new TaskCompletionSource<LedOwner?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _navigationService.Navigate(typeof(TroubleshooterPage), new LedOwnerQuestion(completion));

            var chosen = await completion.Task;
            // A null answer means the user deferred, so the configuration is left unchanged and
            // Later is returned.
            if (chosen == null)
            {
                return LedSourceOnboardingAnswer.Later;
            }

            _environment.Configuration.LedSourceOnboardingMode = SetupCheckBase.ForceModeFor(chosen.Value);

            _firstWheelId = _troubleshooter.GetEligibleWheels().FirstOrDefault()?.Id;

            // Applies the new mode right away instead of waiting for a device event.
            await ApplyPendingAsync();

            return chosen == LedOwner.SimHub ? LedSourceOnboardingAnswer.SimHub : LedSourceOnboardingAnswer.SimOs;
        }

        public void Finish(LedSourceOnboardingAnswer answer)
        {
            // Falls back to the current first eligible wheel when AskAsync recorded none, for
            // example when no wheel was eligible at that time.
            var wheelId = _firstWheelId ?? _troubleshooter.GetEligibleWheels().FirstOrDefault()?.Id;

            // With SimOs or SimHub and a known wheel, the troubleshooter opens for that wheel.
            // SimOs with no wheel goes to the dashboard. Later navigates nowhere.
            if (answer is LedSourceOnboardingAnswer.SimOs or LedSourceOnboardingAnswer.SimHub
                && wheelId is Guid chosenWheelId)
            {
                var led = answer == LedSourceOnboardingAnswer.SimHub ? LedOwner.SimHub : LedOwner.SimOs;
                _navigationService.Navigate(typeof(TroubleshooterPage),
                    new TroubleshooterRequest(chosenWheelId, led));
            }
            else if (answer != LedSourceOnboardingAnswer.Later)
            {
                _navigationService.Navigate(typeof(DashboardPage));
            }
        }

        public void Start()
        {
            // The flag is checked and set under the lock so that only the first caller subscribes.
            // Later calls return without doing anything.
            using (_gate.EnterScope())
            {
                if (_started)
                {
                    return;
                }

                _started = true;
            }

            _deviceManagerService.Devices.CollectionChanged += OnDevicesChanged;
            // Iterates over a snapshot so that additions raised during the loop cannot invalidate
            // the enumeration.
            foreach (var device in _deviceManagerService.Devices.ToArray())
            {
                Watch(device);
            }

            // Fire-and-forget is acceptable here because ApplyPendingAsync catches and logs its
            // own exceptions.
            _ = ApplyPendingAsync();
        }

        private async Task ApplyPendingAsync()
        {
            try
            {
                var configuration = _environment.Configuration;
                var mode = configuration.LedSourceOnboardingMode;
                // Auto means no onboarding choice was made, so there is nothing to apply.
                if (mode == LedSourceMode.Auto)
                {
                    return;
                }

                List<ISetupWheel> unhandled;
                using (_gate.EnterScope())
                {
                    // applied.Add returns false for IDs already recorded, so the Where keeps only
                    // new wheels and records them in the same pass. Example: if {A} is recorded
                    // and the eligible wheels are [A, B], then unhandled is [B] and {A, B} is
                    // stored.
                    var applied = new HashSet<Guid>(configuration.LedSourceOnboardingAppliedWheels);
                    unhandled = _troubleshooter.GetEligibleWheels().Where(wheel => applied.Add(wheel.Id)).ToList();
                    if (unhandled.Count == 0)
                    {
                        return;
                    }

                    // The list is written back before any switching starts, so a concurrent pass
                    // cannot pick the same wheels. A wheel whose switch throws stays recorded.
                    configuration.LedSourceOnboardingAppliedWheels = applied.ToList();
                }

                foreach (var wheel in unhandled)
                {
                    // Wheels are switched one at a time. An exception ends the loop and is logged
                    // below.
                    await _switcher.SwitchAsync(wheel.Id, mode);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("Applying the first-time setup LED source failed: {0}", ex.Message);
            }
        }

        private void OnDevicesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // NewItems is null for Reset and similar actions, which are treated as no additions.
            foreach (var device in e.NewItems?.OfType<DeviceViewModel>() ?? [])
            {
                Watch(device);
            }

            // Runs for every change, including removals. The applied set filters out wheels that
            // were already handled.
            _ = ApplyPendingAsync();
        }

        private void Watch(DeviceViewModel device)
        {
            using (_gate.EnterScope())
            {
                // The HashSet prevents a second subscription when a device shows up both in
                // Start's snapshot and in an add event.
                if (!_watched.Add(device))
                {
                    return;
                }
            }

            device.PropertyChanged += OnDevicePropertyChanged;
        }

        private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only ConnectionState changes trigger another apply pass. Other property
            // notifications are ignored.
            if (e.PropertyName == nameof(DeviceViewModel.ConnectionState))
            {
                _ = ApplyPendingAsync();
            }
        }
    }
}
