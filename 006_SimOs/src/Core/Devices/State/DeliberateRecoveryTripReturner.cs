/*
 * Reboots a wheel that arrives in recovery mode out of a deliberate trip that was left unfinished,
 * so it goes back to app mode. StartAsync subscribes to the device manager's arrival event and
 * StopAsync unsubscribes, so arrivals are handled only between those calls. For each arrival, the
 * matching left-over trip is looked up and the wheel's recovery adapter is awaited until it has a
 * report. The adapter is then rebooted, and the trip is ended only when the reboot succeeds.
 */
using SimOs.Core.Logging;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using Microsoft.Extensions.Hosting;
using SimOs.Services;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core.Devices.State
{
    public sealed class DeliberateRecoveryTripReturner : IHostedService
    {
        private readonly IDeviceManagerService _deviceManager;
        private readonly IDeliberateRecoveryTrips _trips;
        private readonly ILoggerAdapter<DeliberateRecoveryTripReturner> _logger;

        public DeliberateRecoveryTripReturner(IDeviceManagerService deviceManager, IDeliberateRecoveryTrips trips,
            ILoggerAdapter<DeliberateRecoveryTripReturner> logger = null)
        {
            ArgumentNullException.ThrowIfNull(deviceManager);
            ArgumentNullException.ThrowIfNull(trips);
            _deviceManager = deviceManager;
            _trips = trips;
            _logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _deviceManager.WheelArrivedInRecovery += OnWheelArrivedInRecovery;
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _deviceManager.WheelArrivedInRecovery -= OnWheelArrivedInRecovery;
            return Task.CompletedTask;
        }

        internal async Task<bool> ReturnLeftOverTripAsync(RecoveryArrival arrival)
        {
            ArgumentNullException.ThrowIfNull(arrival);
            var trip = _trips.FindLeftOver(arrival.Device.PersistentId, arrival.SerialNumber);
            // Nothing is rebooted when no unexpired left-over trip matches, or when the arrival's
            // adapter is not a recovery adapter. FindLeftOver also returns null while an active
            // trip matches the wheel, so a trip still under way is never treated as left over.
            if (trip is null || _deviceManager.GetUsbDeviceAdapterById(arrival.Device.AdapterId) is not RecoveryUsbDeviceAdapter adapter)
            {
                return false;
            }

            await WhenConnectReadsFinishAsync(adapter).ConfigureAwait(false);
            _logger?.LogInformation(
                "Returning wheel {Serial} to app mode: simOS restarted it into recovery mode at {Started} and did not finish.",
                arrival.SerialNumber ?? string.Empty, trip.StartedUtc);
            arrival.Device.ExpectPlannedReconnect();
            var rebooted = await adapter.RebootAsync().ConfigureAwait(false);
            // When the reboot fails, the trip stays stored, so a later arrival of the same wheel
            // can try again until the trip expires.
            if (rebooted)
            {
                _trips.End(trip);
            }

            return rebooted;
        }

        private static Task WhenConnectReadsFinishAsync(RecoveryUsbDeviceAdapter adapter)
        {
            if (adapter.Report is not null)
            {
                return Task.CompletedTask;
            }

            // RunContinuationsAsynchronously stops the awaiting code in ReturnLeftOverTripAsync
            // from running inline inside the adapter's PropertyChanged raise.
            var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            void OnAdapterPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (adapter.Report is null)
                {
                    return;
                }

                adapter.PropertyChanged -= OnAdapterPropertyChanged;
                finished.TrySetResult();
            }

            adapter.PropertyChanged += OnAdapterPropertyChanged;
            // Calling the handler once by hand covers a Report set between the null check above
            // and the subscription. The handler ignores the property name, so any change that
            // leaves Report non-null completes the task and unsubscribes.
            OnAdapterPropertyChanged(adapter, new PropertyChangedEventArgs(nameof(RecoveryUsbDeviceAdapter.Report)));
            return finished.Task;
        }

        /// <summary>
        /// async void suits the event signature. The catch keeps any exception from escaping where
        /// nothing awaits it, and the exception is logged only when a logger was given.
        /// </summary>
        private async void OnWheelArrivedInRecovery(RecoveryArrival arrival)
        {
            try
            {
                await ReturnLeftOverTripAsync(arrival).ConfigureAwait(false);
            }
            catch (System.Exception e)
            {
                this._logger?.LogError("Could not return wheel {Serial} to app mode: {Message}",
                    arrival.SerialNumber ?? string.Empty, e.Message);
            }
        }
    }
}
