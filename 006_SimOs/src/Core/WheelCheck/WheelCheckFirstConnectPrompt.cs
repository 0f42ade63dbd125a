using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.Json;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.State;
using SimOs.Core.IO;
using SimOs.Services;
using SimOs.Views.Pages.Device;
using Wpf.Ui;
using Wpf.Ui.Controls;
using SimOs.ViewModels;
using SimOs.Models.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using SimOs.Resources.Strings;

namespace SimOs.Core.WheelCheck;

/// <summary>
/// Offers a wheel check the moment a previously unseen wheel with LEDs or a
/// dashboard display connects. <see cref="IWheelCheckService"/> is asked to
/// open the check and the device page is shown.
/// </summary>
/// <remarks>
/// Seen wheels are remembered by serial in
/// <c>Documents\IXTADOR simOS\WheelChecks\first-connect.json</c>, so the prompt
/// is a one-time thing. Units with no readable serial are never offered.
/// The prompt stays off in manufacturing mode.
/// </remarks>
[ServiceRegistration(Lifetime.Singleton)]
public sealed class WheelCheckFirstConnectPrompt
{
	/// <summary>
	/// How long the prompt stays.
	/// </summary>
	public static readonly TimeSpan OfferTimeout = TimeSpan.FromSeconds(12);

	private readonly IDeviceManagerService _devices;
	private readonly IThreadContextAwareSnackbarService _snackbar;
	private readonly INavigationService _navigation;
	private readonly IWheelCheckService _wheelCheck;
	private readonly Func<bool> _isManufacturingMode;
	private readonly string _seenFile;
	private readonly object _gate = new();
	private readonly HashSet<DeviceViewModel> _watched = [];
	/// <summary>
	/// Null until the first qualifying wheel; from then on the in-memory set is authoritative and
	/// the file is only written.
	/// </summary>
	private HashSet<string>? _seen;  // lazy: the file is only touched once a wheel connects
	private bool _started;

	public WheelCheckFirstConnectPrompt(
		IDeviceManagerService devices,
		IThreadContextAwareSnackbarService snackbar,
		INavigationService? navigation,
		IWheelCheckService wheelCheck)
		: this(devices, snackbar, navigation, wheelCheck, seenFile: null, isManufacturingMode: null)
	{
	}

	/// <summary>Test door: override the seen file and the manufacturing check.</summary>
	internal WheelCheckFirstConnectPrompt(
		IDeviceManagerService devices,
		IThreadContextAwareSnackbarService snackbar,
		INavigationService? navigation,
		IWheelCheckService wheelCheck,
		string? seenFile,
		Func<bool>? isManufacturingMode)
	{
		_devices = devices ?? throw new ArgumentNullException(nameof(devices));
		_snackbar = snackbar ?? throw new ArgumentNullException(nameof(snackbar));
		_navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
		_wheelCheck = wheelCheck ?? throw new ArgumentNullException(nameof(wheelCheck));
		// Sampled once per instance, so an override change later in the process does not move the
		// file.
		_seenFile = seenFile ?? Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "WheelChecks", "first-connect.json");
		_isManufacturingMode = isManufacturingMode ?? (() => new ManufacturingModeSetting().IsEnabled);
	}

	/// <summary>
	/// Begins watching the device list. Idempotent; does nothing in
	/// manufacturing mode.
	/// </summary>
	public void Start()
	{
		lock (_gate) {
			// The manufacturing check runs only on the first Start call that gets past it; turning
			// the mode on later does not unsubscribe.
			if (_started || _isManufacturingMode()) {
				return;
			}
			_started = true;
		}

		// Subscribe before copying the current list so a device added in between is seen at least
		// once; Watch drops the duplicate.
		_devices.Devices.CollectionChanged += OnDevicesChanged;
		foreach (DeviceViewModel device in _devices.Devices.ToArray()) {
			Watch(device);
		}
	}

	private void OnDevicesChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		foreach (DeviceViewModel device in e.NewItems?.OfType<DeviceViewModel>() ?? []) {
			Watch(device);
		}
	}

	private void Watch(DeviceViewModel device)
	{
		lock (_gate) {
			// A device is hooked only once even if it arrives both from the snapshot and from a
			// change event.
			if (!_watched.Add(device)) {
				return;
			}
		}

		device.PropertyChanged += OnDevicePropertyChanged;
		Consider(device);
	}

	private void OnDevicePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Only a connection change can make a device newly eligible; other property changes are
		// ignored.
		if (sender is DeviceViewModel device && e.PropertyName == "ConnectionState") {
			Consider(device);
		}
	}

	private void Consider(DeviceViewModel device)
	{
		if (device.ConnectionState != DeviceConnectionState.ConnectedAppMode
			|| _devices.GetUsbDeviceAdapterById(device.AdapterId) is not { } adapter
			|| !(adapter.Wheel?.SupportsLed == true
				|| DashboardDisplaySupport.HasDashboardDisplay(adapter))
			|| DeviceSerialNumber.Resolve(adapter) is not { Length: > 0 } serial) {
			return;
		}

		lock (_gate) {
			_seen ??= LoadSeen();
			// Serials compare case-insensitively, so "ab12" and "AB12" count as one wheel.
			if (!_seen.Add(serial)) {
				return;  // already offered, accepted or declined
			}
			// Saved before the snackbar is shown, so the offer counts as made even if the user
			// ignores it or the app exits.
			SaveSeen(_seen);
		}

		_snackbar.ShowWithAction(
			adapter.Wheel?.Name ?? string.Empty,
			WheelCheckStrings.FirstConnect,
			ControlAppearance.Info,
			WheelCheckStrings.FirstConnect_Action,
			() => {
				// The open is requested before navigating so the device page finds the pending
				// check when it loads.
				_wheelCheck.RequestOpen(adapter.Id);
				_navigation.Navigate(
					typeof(UnifiedDevicePage),
					new DevicePageNavigationTarget(device, DevicePageSection.InputTest));
			},
			timeout: OfferTimeout);
	}

	/// <summary>Corrupt, duplicated or unreadable markers degrade to re-asking once.</summary>
	private HashSet<string> LoadSeen()
	{
		try {
			if (File.Exists(_seenFile)) {
				string[]? serials = JsonSerializer.Deserialize<string[]>(File.ReadAllText(_seenFile));
				if (serials is not null) {
					// Case-insensitive so a stored serial in another case still matches;
					// duplicates in the file collapse here.
					return new HashSet<string>(serials, StringComparer.OrdinalIgnoreCase);
				}
			}
		}
		catch (IOException) {
		}
		catch (JsonException) {
		}
		catch (UnauthorizedAccessException) {
		}
		// Any unreadable file starts an empty set, and the next save overwrites it.
		return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	}

	private void SaveSeen(HashSet<string> serials)
	{
		try {
			Directory.CreateDirectory(Path.GetDirectoryName(_seenFile)!);
			// Sorted so the same set always yields the same file content.
			SafeFile.WriteAllTextAtomic(_seenFile, JsonSerializer.Serialize(serials.Order(StringComparer.OrdinalIgnoreCase).ToArray()));
		}
		catch (IOException) {
			// Nowhere to persist: the wheel is simply asked about again next time.
		}
		catch (UnauthorizedAccessException) {
		}
	}
}
