#pragma warning disable CS1591, CS0108, CS0114

using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Controls;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Led;
using SimOs.Models.Data.Commands.Led;
using SimOs.Resources;
using SimOs.Services;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages.Device
{
    /// <summary>
    /// Per-LED color editor for RensaRix and generic devices. Changes held with the usual
    /// manual-colour pattern — hold only while the page is open, release on
    /// navigate away — so normal dashboards keep driving the LEDs.
    /// </summary>
    [INotifyPropertyChanged]
    [ServiceRegistration(Lifetime.Singleton, false, null, null)]
    public partial class RensaRixDeviceLedSubPage : SimOsPage, INavigationParameterAware
    {
        private readonly IDeviceManagerService _deviceManager;
        private readonly IDevicePersistence _devicePersistence;
        private IUsbDeviceAdapter? _adapter;
        private Guid _settingsId;

        /// <summary>LED count, editor input and the per-LED maximum.</summary>
        [ObservableProperty]
        private int ledCount = 1;

        [ObservableProperty]
        private int ledIndex;

        /// <summary>"N LEDs" label for the slot-count row.</summary>
        public string LedCountDisplay =>
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                SimOs.Resources.Strings.LedEffectEditorStrings.PerLedColors_SlotCount, LedCount);

        public RensaRixDeviceLedSubPage(
            IDeviceManagerService deviceManager,
            IDevicePersistence devicePersistence)
        {
            _deviceManager     = deviceManager;
            _devicePersistence = devicePersistence;
            DataContext        = this;
            InitializeComponent();
        }

        /// <inheritdoc />
        public Task OnNavigatedToAsync() => Task.CompletedTask;

        /// <inheritdoc />
        public async Task OnNavigatedToAsync(object? parameter)
        {
            // Drop any hold left from a previous device before taking a new one, so switching
            // devices while the page stays open never leaves the old adapter stuck in manual mode.
            ReleaseOverride();

            if (parameter is not DeviceViewModel vm)
            {
                return;
            }

            var adapter = _deviceManager.GetUsbDeviceAdapterById(vm.AdapterId);
            // Only RensaRix adapters and generic SimOs adapters are edited here; any other
            // adapter leaves _adapter null, which turns every send into a no-op.
            _adapter = adapter is RensaRixUsbDeviceAdapter
                || adapter is SimOsUsbDeviceAdapter { IsGenericDevice: true }
                ? adapter
                : null;
            if (_adapter is null)
                return;

            _adapter.ManualLedOverrideActive = true;

            // Settings are keyed by the persistent id when the view model has one, falling back to
            // the adapter id.
            _settingsId = vm.PersistentId ?? vm.AdapterId;
            var settings = await _devicePersistence.LoadDeviceSettingsAsync(_settingsId);
            // A missing or out-of-range stored count becomes 1..255, e.g. 0 becomes 1 and 300
            // becomes 255, matching the count box limits.
            LedCount = Math.Clamp(settings?.RawLedCount ?? 1, 1, 255);
            LedIndexBox.Maximum = LedCount - 1;
        }

        /// <inheritdoc />
        public Task OnNavigatedFromAsync()
        {
            ReleaseOverride();
            return Task.CompletedTask;
        }

        // ── Actions ──────────────────────────────────────────────────────

        private async void SaveLedCount_Click(object sender, RoutedEventArgs e)
        {
            // Copy the count into a local so the update callback writes the value shown when Save
            // was clicked.
            var ledCount = LedCount;
            // No editable device is loaded, so _settingsId may belong to a previous device.
            if (_adapter is null)
                return;
            await _devicePersistence.UpdateDeviceSettingsAsync(_settingsId,
                settings => settings.RawLedCount = ledCount);
        }

        private async void SetAll_Click(object sender, RoutedEventArgs e)
        {
            var color  = GetSelectedColor();
            var colors = new RgbColor[LedCount];
            Array.Fill(colors, color);
            await SendAsync(colors);
        }

        private async void SetSingle_Click(object sender, RoutedEventArgs e)
        {
            var colors = new RgbColor[LedCount];
            // Every other slot stays at the default colour, so setting one LED also clears the
            // rest.
            colors[LedIndex] = GetSelectedColor();
            await SendAsync(colors);
        }

        private async void Clear_Click(object sender, RoutedEventArgs e)
        {
            await SendAsync(new RgbColor[LedCount]);
        }

        // ── Helpers ──────────────────────────────────────────────────────

        private RgbColor GetSelectedColor()
        {
            var c = ColorPicker.SelectedColor;
            return new RgbColor(c.R, c.G, c.B);
        }

        /// <summary>
        /// Startup is the write role used for every manual send from this page.
        /// </summary>
        private Task SendAsync(RgbColor[] colors)
            => _adapter is null
                ? Task.CompletedTask
                : LedMessageSender.SendLedDataAsync(_adapter, colors, LedWriteRole.Startup);

        /// <summary>Releases the manual LED hold on the adapter, if one is held.</summary>
        private void ReleaseOverride()
        {
            if (_adapter is not null)
            {
                _adapter.ManualLedOverrideActive = false;
                // Clearing the reference means a second release does nothing and later sends are
                // dropped until navigation sets a new adapter.
                _adapter = null;
            }
        }

        // ── Observable property hooks ────────────────────────────────────

        partial void OnLedCountChanged(int value)
        {
            OnPropertyChanged(nameof(LedCountDisplay));
            // Keep the index box and the index itself within 0..count-1, so SetSingle_Click never
            // writes outside the array.
            LedIndexBox.Maximum = value - 1;
            LedIndex = Math.Clamp(LedIndex, 0, value - 1);
        }
    }
}
