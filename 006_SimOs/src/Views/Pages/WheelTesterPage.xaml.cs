using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using SimOs.Controls;
using SimOs.Core;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Logging;
using SimOs.Models.Enums;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.Shared.Devices;
using SimOs.ViewModels;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages;

public partial class WheelTesterPage : SimOsPage, INavigationAware
{
	/// <summary>
	/// Polling period for the watch; each tick sends at most one diagnostics request.
	/// </summary>
	private const double AdcChannelsWatchIntervalMilliseconds = 200;

	public static readonly DependencyProperty SelectedDeviceProperty =
		DependencyProperty.Register(
			nameof(SelectedDevice), typeof(WheelTesterDeviceListViewModel),
			typeof(WheelTesterPage), new PropertyMetadata(null, OnSelectedDeviceChanged));

	public static readonly DependencyProperty AvailableDevicesProperty =
		DependencyProperty.Register(
			nameof(AvailableDevices), typeof(ObservableCollection<WheelTesterDeviceListViewModel>),
			typeof(WheelTesterPage), new PropertyMetadata(null));

	public static readonly DependencyProperty RightColumnGridLengthProperty =
		DependencyProperty.Register(
			nameof(RightColumnGridLength), typeof(GridLength), typeof(WheelTesterPage),
			new PropertyMetadata(new GridLength(1, GridUnitType.Star)));

	public static readonly DependencyProperty LeftClutchTitleProperty =
		DependencyProperty.Register(
			nameof(LeftClutchTitle), typeof(string), typeof(WheelTesterPage),
			new PropertyMetadata("Left Clutch"));

	public static readonly DependencyProperty ClutchPreviewIsVisibleProperty =
		DependencyProperty.Register(
			nameof(ClutchPreviewIsVisible), typeof(bool), typeof(WheelTesterPage),
			new PropertyMetadata(true));

	public static readonly DependencyProperty AdcChannelsSummaryProperty =
		DependencyProperty.Register(
			nameof(AdcChannelsSummary), typeof(string), typeof(WheelTesterPage),
			new PropertyMetadata(WheelTesterStrings.AdcChannels_Waiting));

	public static readonly DependencyProperty WatchAdcChannelsProperty =
		DependencyProperty.Register(
			nameof(WatchAdcChannels), typeof(bool), typeof(WheelTesterPage),
			new PropertyMetadata(false, OnWatchAdcChannelsChanged));

	public static readonly DependencyProperty AdcChannelsMinMaxSummaryProperty =
		DependencyProperty.Register(
			nameof(AdcChannelsMinMaxSummary), typeof(string), typeof(WheelTesterPage),
			new PropertyMetadata(WheelTesterStrings.AdcChannels_MinMaxNotStarted));

	/// <summary>
	///     The device manager service instance.
	/// </summary>
	private readonly IDeviceManagerService _deviceManagerService;

	/// <summary>
	///     True to notify the application is shutting down.
	/// </summary>
	private readonly bool _isShuttingDown;

	/// <summary>
	///     Provides access to the parent application's window navigation service.
	/// </summary>
	private readonly INavigationService _navigationService;

	/// <summary>
	///     Background watch timer for the ADC channel diagnostic display.
	///     Started only while <see cref="WatchAdcChannels" /> is true.
	/// </summary>
	private readonly DispatcherTimer _adcChannelsWatchTimer;

	/// <summary>
	///     On-change subscription target for the adapter's <see cref="IoHealthReport" />.
	///     Retargeted whenever the selected device changes.
	/// </summary>
	private SimOsUsbDeviceAdapter? _adcChannelsAdapter;

	/// <summary>
	///     True while an ADC channel watch poll is in flight. The timer declines to
	///     issue another poll until the current one completes, so a slow device
	///     round trip can never pile polls onto the executor's serialized lane.
	///     Touched only on the UI thread.
	/// </summary>
	private bool _adcChannelsWatchTickInFlight;

	/// <summary>
	///     Observed per-channel raw min/max ranges for the active channels, built
	///     only while <see cref="WatchAdcChannels" /> is true.
	/// </summary>
	private readonly Dictionary<int, (ushort Lowest, ushort Highest)> _adcChannelsRanges = [];


	public WheelTesterPage(
		IDeviceManagerService deviceManagerService,
		INavigationService navigationService,
		ILoggerAdapter<WheelTesterPage> logger)
	{
		// Bindings in the markup name the page directly, and the device list cells resolve against
		// their own rows, so this context serves any remaining relative bindings.
		DataContext = this;

		// Cache an instance to the device manager service.
		// (This will be used to facilitate displaying devices in the data grid.)
		_navigationService = navigationService;
		_deviceManagerService = deviceManagerService;
		// Subscribed before the initial fill so devices added later are mirrored into the list;
		// the fill below covers devices already present.
		_deviceManagerService.Devices.CollectionChanged += DeviceManagerDevicesChanged;
		Logger = logger;

		// Initialize the AvailableDevices ObservableCollection; it is filled with the devices
		// that are already present on the list below.
		AvailableDevices = [];

		_adcChannelsWatchTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
		{
			Interval = TimeSpan.FromMilliseconds(AdcChannelsWatchIntervalMilliseconds),
		};
		_adcChannelsWatchTimer.Tick += OnAdcChannelsWatchTimerTick;
		Loaded += (_, _) => UpdateAdcChannelsWatchTimerState();
		// Leaving the page turns watch off, which stops the timer through the property callback;
		// returning requires the user to enable it again.
		Unloaded += (_, _) => WatchAdcChannels = false;

		// Must run before PopulateInitialList, which sets the selected index on DeviceDataGrid, a
		// named element created here.
		InitializeComponent();
		PopulateInitialList();

		// Reflect the clutch mode of the selected device's adapter, which may already be known.
		UpdateClutchDisplay();
	}

	/// <summary>
	///     Bool that determines whether the clutch preview section should be displayed.
	/// </summary>
	public bool ClutchPreviewIsVisible
	{
		get => (bool)GetValue(ClutchPreviewIsVisibleProperty);
		set => SetValue(ClutchPreviewIsVisibleProperty, value);
	}

	/// <summary>
	///     The current instance of the ILoggerAdapter service.
	/// </summary>
	public ILoggerAdapter<WheelTesterPage> Logger { get; }


	public WheelTesterDeviceListViewModel SelectedDevice
	{
		get => (WheelTesterDeviceListViewModel)GetValue(SelectedDeviceProperty);
		set => SetValue(SelectedDeviceProperty, value);
	}


	public ObservableCollection<WheelTesterDeviceListViewModel> AvailableDevices
	{
		get => (ObservableCollection<WheelTesterDeviceListViewModel>)GetValue(AvailableDevicesProperty);
		init => SetValue(AvailableDevicesProperty, value);
	}

	public GridLength RightColumnGridLength
	{
		get => (GridLength)GetValue(RightColumnGridLengthProperty);
		set => SetValue(RightColumnGridLengthProperty, value);
	}

	public string LeftClutchTitle
	{
		get => (string)GetValue(LeftClutchTitleProperty);
		set => SetValue(LeftClutchTitleProperty, value);
	}

	public string AdcChannelsSummary
	{
		get => (string)GetValue(AdcChannelsSummaryProperty);
		set => SetValue(AdcChannelsSummaryProperty, value);
	}

	public bool WatchAdcChannels
	{
		get => (bool)GetValue(WatchAdcChannelsProperty);
		set => SetValue(WatchAdcChannelsProperty, value);
	}

	public string AdcChannelsMinMaxSummary
	{
		get => (string)GetValue(AdcChannelsMinMaxSummaryProperty);
		set => SetValue(AdcChannelsMinMaxSummaryProperty, value);
	}


	public Task OnNavigatedToAsync()
	{
		// Selects the first device each time the page is shown, which also triggers a connect
		// through the selection handler.
		if (AvailableDevices.Any())
		{
			DeviceDataGrid.SelectedIndex = 0;
		}

		UpdateClutchDisplay();
		return Task.CompletedTask;
	}

	public Task OnNavigatedFromAsync()
	{
		return Task.CompletedTask;
	}

	/// <summary>
	///     Iterates over the devices tracked by the device manager service, so that we can pre-populate the
	///     AvailableDevices observable collection with pre-existing devices when the user navigates to this page.
	/// </summary>
	private void PopulateInitialList()
	{
		AvailableDevices.Clear();
		foreach (var deviceViewModel in _deviceManagerService.Devices)
		{
			AvailableDevices.Add(new WheelTesterDeviceListViewModel(
				deviceViewModel,
				_deviceManagerService.GetUsbDeviceAdapterById(deviceViewModel.AdapterId)));
		}

		if (AvailableDevices.Any())
		{
			DeviceDataGrid.SelectedIndex = 0;
		}
	}

	private void UpdateClutchDisplay()
	{
		ClutchPreviewIsVisible = true;
		RightColumnGridLength = new GridLength(1, GridUnitType.Star);
		LeftClutchTitle = "Left Clutch";

		// Without an adapter of this base type or a known clutch mode, the defaults above stay:
		// both clutch columns visible with the generic left title.
		if ((SelectedDevice?.DeviceAdapter as UsbDeviceAdapterBase)?.CurrentClutchMode is { } clutchMode)
		{
			switch (clutchMode)
			{
				case ClutchMode.Combined:
				case ClutchMode.Launch:
					// A zero-pixel right column hides the right clutch, and the left bar stands
					// for both paddles.
					RightColumnGridLength = new GridLength(0, GridUnitType.Pixel);
					LeftClutchTitle = "Combined Clutches";
					break;
				case ClutchMode.Button:
				case ClutchMode.None:
					// These modes hide the whole clutch preview section.
					ClutchPreviewIsVisible = false;
					break;
			}
		}
	}

	/// <summary>
	///     Fires one diagnostics request to the attached device. The reply is what
	///     changes <see cref="AdcChannelsSummary" /> when the handler lands.
	/// </summary>
	internal Task RefreshAdcChannelsAsync()
	{
		var adapter = SelectedDevice?.DeviceAdapter as SimOsUsbDeviceAdapter;
		// No adapter of the SimOs type means no request; the returned task completes at once.
		return adapter is null ? Task.CompletedTask : adapter.GetIoHealthAsync();
	}

	/// <summary>
	///     One-shot refresh button handler. Sends a single diagnostics request.
	/// </summary>
	private async void RefreshAdcChannelsButton_OnClick(Object sender, RoutedEventArgs e)
	{
		try
		{
			await RefreshAdcChannelsAsync();
		}
		catch (Exception ex)
		{
			Logger?.LogError($"An error occurred when refreshing the ADC channels: {ex.Message}");
		}
	}

	private void ResetAdcChannelsRangesButton_OnClick(Object sender, RoutedEventArgs e)
	{
		ResetAdcChannelsRanges();
	}

	internal void ResetAdcChannelsRanges()
	{
		_adcChannelsRanges.Clear();
		AdcChannelsMinMaxSummary = WheelTesterStrings.AdcChannels_MinMaxNotStarted;
	}

	/// <summary>
	///     One watch tick: a single diagnostics request. The reply is what
	///     changes <see cref="AdcChannelsSummary" /> when the handler lands.
	/// </summary>
	internal Task WatchAdcChannelsTickAsync()
	{
		var adapter = SelectedDevice?.DeviceAdapter as SimOsUsbDeviceAdapter;
		// A missing, non-SimOs or disconnected adapter ends the watch instead of polling every
		// tick.
		if (adapter is not { IsConnected: true })
		{
			// Nothing to poll: stop watching.
			WatchAdcChannels = false;
			return Task.CompletedTask;
		}

		// The reply arrives through the adapter's IoHealth change notification, not through this
		// task, so completion here only ends the in-flight guard.
		return RunAdcChannelsWatchTickAsync(adapter.GetIoHealthAsync);
	}

	/// <summary>
	///     Runs one watch tick body under the in-flight guard: a request is issued
	///     only when none is outstanding, and the guard is released on every exit
	///     so a failed poll can't wedge future ticks.
	/// </summary>
	/// <param name="requestIoHealthAsync">
	///     The diagnostics request to issue — the adapter's
	///     <c>GetIoHealthAsync</c> in production, a stand-in under test.
	/// </param>
	internal async Task RunAdcChannelsWatchTickAsync(Func<Task> requestIoHealthAsync)
	{
		// A tick that arrives while the previous request is still awaited is dropped, not queued.
		// At a 200 ms interval, a device that takes 900 ms to reply gets one request, not five.
		if (_adcChannelsWatchTickInFlight)
		{
			return;
		}

		_adcChannelsWatchTickInFlight = true;
		try
		{
			await requestIoHealthAsync();
		}
		finally
		{
			// Released in finally so a request that throws still lets the next tick poll;
			// otherwise one failure would stop polling for good while the timer keeps running.
			_adcChannelsWatchTickInFlight = false;
		}
	}

	private async void OnAdcChannelsWatchTimerTick(Object? sender, EventArgs e)
	{
		try
		{
			await WatchAdcChannelsTickAsync();
		}
		catch (Exception ex)
		{
			Logger?.LogError($"An error occurred when polling the ADC channels: {ex.Message}");
		}
	}

	private void UpdateAdcChannelsWatchTimerState()
	{
		// The timer runs only when watching is on and the page is loaded. The Loaded handler calls
		// this again so a watch enabled before the page was shown starts then.
		if (WatchAdcChannels && IsLoaded)
		{
			_adcChannelsWatchTimer.Start();
		}
		else
		{
			_adcChannelsWatchTimer.Stop();
		}
	}

	private static void OnWatchAdcChannelsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not WheelTesterPage testerPage)
		{
			return;
		}

		if ((bool)e.NewValue)
		{
			// Every fresh watch session starts from empty ranges, so min/max reflect only samples
			// taken while this watch was on.
			testerPage.ResetAdcChannelsRanges();
		}

		testerPage.UpdateAdcChannelsWatchTimerState();
	}

	/// <summary>
	///     Retargets the diagnostics display to the selected device adapter: pulls the
	///     current snapshot if one has already arrived and subscribes for the ones that
	///     land later. A device switch drops any in-flight watch and its observed range.
	/// </summary>
	private void UpdateAdcChannelsDisplay()
	{
		// Turning watch off first stops the timer before the subscription moves, so no poll is
		// issued against the old adapter during the switch. The range reset then keeps samples
		// from two devices out of one min/max.
		WatchAdcChannels = false;
		ResetAdcChannelsRanges();

		if (_adcChannelsAdapter is not null)
		{
			// Unsubscribed before retargeting so snapshots from the previous adapter can no longer
			// overwrite the summary of the new one.
			_adcChannelsAdapter.PropertyChanged -= AdcChannelsAdapterOnPropertyChanged;
			_adcChannelsAdapter = null;
		}

		if (SelectedDevice?.DeviceAdapter is SimOsUsbDeviceAdapter adapter)
		{
			_adcChannelsAdapter = adapter;
			adapter.PropertyChanged += AdcChannelsAdapterOnPropertyChanged;
			// Pulls any snapshot that arrived before the subscription; a null report shows the
			// waiting text.
			AdcChannelsSummary = FormatAdcChannelsSummary(adapter.IoHealth);
		}
		else
		{
			AdcChannelsSummary = WheelTesterStrings.AdcChannels_Waiting;
		}
	}

	/// <summary>
	///     On-change landing of a diagnostics snapshot. The summary updates on
	///     every snapshot; while watching, the snapshot is also recorded into the
	///     observed per-channel ranges.
	/// </summary>
	private void AdcChannelsAdapterOnPropertyChanged(Object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName != nameof(SimOsUsbDeviceAdapter.IoHealth) ||
		    sender is not SimOsUsbDeviceAdapter adapter)
		{
			return;
		}

		// Marshal onto the UI thread before touching anything observed by the
		// WPF binding engine — the summary and the range summary below.
		var uiDispatcher = System.Windows.Application.Current?.Dispatcher;
		if (uiDispatcher is not null && !uiDispatcher.CheckAccess())
		{
			// Re-invokes this same handler on the UI thread and returns, so the summary and range
			// updates below always run on the thread the binding engine expects. With no
			// application dispatcher (for example, outside a running app) the handler proceeds on
			// the calling thread.
			UiThreadPost.Run(uiDispatcher, () => AdcChannelsAdapterOnPropertyChanged(sender, e));
			return;
		}

		AdcChannelsSummary = FormatAdcChannelsSummary(adapter.IoHealth);

		if (WatchAdcChannels && adapter.IoHealth is { } ioHealth)
		{
			RecordAdcChannelsSample(ioHealth);
		}
	}

	private void RecordAdcChannelsSample(IoHealthReport ioHealth)
	{
		for (var index = 0; index < ioHealth.AdcChannels.Count; index++)
		{
			// Only channels whose bit is set in the active mask are recorded. With a mask of
			// 0b0101, channels 0 and 2 get ranges and channels 1 and 3 are skipped even though
			// their counts are present.
			if ((ioHealth.AdcActiveMask & (1 << index)) == 0)
			{
				continue;
			}

			var rawCounts = ioHealth.AdcChannels[index];
			// The first sample of a channel seeds both ends with the same value. Later samples
			// only widen the range, so raw counts of 512, 300 and 700 give min=300 max=700.
			_adcChannelsRanges[index] = _adcChannelsRanges.TryGetValue(index, out var seenRange)
				? (Math.Min(seenRange.Lowest, rawCounts), Math.Max(seenRange.Highest, rawCounts))
				: (rawCounts, rawCounts);
		}

		AdcChannelsMinMaxSummary = FormatAdcChannelsMinMaxSummary(_adcChannelsRanges);
	}

	private static string FormatAdcChannelsSummary(IoHealthReport? ioHealth)
	{
		return ioHealth is null
			? WheelTesterStrings.AdcChannels_Waiting
			: string.Format(System.Globalization.CultureInfo.InvariantCulture,
				WheelTesterStrings.AdcChannels_SummaryFormat, ioHealth.DescribeActiveAdcChannels());
	}

	private static string FormatAdcChannelsMinMaxSummary(
		Dictionary<int, (ushort Lowest, ushort Highest)> ranges)
	{
		if (ranges.Count == 0)
		{
			return WheelTesterStrings.AdcChannels_MinMaxNotStarted;
		}

		// Channels are listed in ascending index order, for example "0 min=300 max=700 2 min=10
		// max=4090".
		var channelRanges = ranges.OrderBy(range => range.Key)
			.Select(range =>
				string.Format(System.Globalization.CultureInfo.InvariantCulture,
					"{0} min={1} max={2}", range.Key, range.Value.Lowest, range.Value.Highest));

		return string.Format(System.Globalization.CultureInfo.InvariantCulture,
			WheelTesterStrings.AdcChannels_MinMaxFormat, string.Join(" ", channelRanges));
	}

	private void DeviceDataGrid_OnSelectionChanged(Object sender, SelectionChangedEventArgs e)
	{
		// Selecting nothing (for example, after the selected row is removed) leaves SelectedDevice
		// unchanged.
		if (sender is DataGrid { SelectedItem: WheelTesterDeviceListViewModel deviceVm })
		{
			SelectedDevice = deviceVm;
		}

		// The flag is readonly and never assigned, so it stays false and this method returns here
		// after updating the selection.
		if (!_isShuttingDown)
		{
			return;
		}

		AvailableDevices.Clear();
	}

	/// <summary>
	///     Handler that fires when the selected device changes.
	/// </summary>
	private static async void OnSelectedDeviceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not WheelTesterPage testerPage)
		{
			return;
		}

		var snackBarService = App.GetService<IThreadContextAwareSnackbarService>();

		try
		{
			// Switching to a new device. Deregister the old event handlers, and connect to the new device.
			testerPage.ButtonTesterGrid.TearDownEvents();
			testerPage.PovButtonTesterGrid.TearDownEvents();

			// The old joystick is disconnected before the new one connects, so only one device is
			// open at a time.
			if (e.OldValue is WheelTesterDeviceListViewModel oldDeviceVm and {
				    DeviceAdapter.Joystick: not null
			    })
			{
				await oldDeviceVm.DeviceAdapter.Joystick.DisconnectAsync();
			}

			// Case 1: Device is null (no item was selected, or the last device was unplugged)
			if (e.NewValue is not WheelTesterDeviceListViewModel deviceVm)
			{
				testerPage.ButtonTesterGrid.DeviceListViewModel = null;
				testerPage.PovButtonTesterGrid.DeviceListViewModel = null;
				testerPage.UpdateClutchDisplay();
				testerPage.UpdateAdcChannelsDisplay();
				return;
			}

			// Case 2: Device is not null. Update the device information display.
			testerPage.ButtonTesterGrid.DeviceListViewModel = deviceVm;
			testerPage.PovButtonTesterGrid.DeviceListViewModel = deviceVm;

			// Connect to the new device.

			if (deviceVm.DeviceAdapter?.Joystick is not null)
			{
				await deviceVm.DeviceAdapter.Joystick.ConnectAsync();
			}

			testerPage.UpdateClutchDisplay();
			testerPage.UpdateAdcChannelsDisplay();
		}
		catch (Exception ex)
		{
			testerPage.Logger?.LogError($"An error occurred when attempting to switch to a different device: {ex.Message}");
			snackBarService?.Show("Error", "Failed to switch device", Wpf.Ui.Controls.ControlAppearance.Danger,
				null,
				TimeSpan.FromSeconds(5));
		}
	}

	/// <summary>
	///     Handles device-change events from the device manager service. This method
	///     is responsible for syncing the list of devices listed in the AvailableDevices
	///     observable collection with the list of devices tracked by the device manager service.
	/// </summary>
	private void DeviceManagerDevicesChanged(Object? sender, NotifyCollectionChangedEventArgs e)
	{
		switch (e.Action)
		{
			case NotifyCollectionChangedAction.Add:
				foreach (var newDeviceViewModel in e.NewItems.Cast<DeviceViewModel>())
				{
					AvailableDevices.Add(new WheelTesterDeviceListViewModel(newDeviceViewModel,
						_deviceManagerService.GetUsbDeviceAdapterById(newDeviceViewModel.AdapterId)));
				}

				break;
			case NotifyCollectionChangedAction.Remove:
				// Rows are matched by DeviceId rather than by reference, since each row wraps the
				// manager's view model in a new list item.
				foreach (var oldDeviceVm in e.OldItems!.Cast<DeviceViewModel>())
				{
					var matchingViewModel =
						AvailableDevices.FirstOrDefault(d => d.DeviceViewModel.DeviceId == oldDeviceVm.DeviceId);
					if (matchingViewModel != null)
					{
						AvailableDevices.Remove(matchingViewModel);
					}
				}

				break;
			case NotifyCollectionChangedAction.Replace:
				var oldItems = e.OldItems!;
				var newItems = e.NewItems!;
				for (var i = 0; i < oldItems.Count; i++)
				{
					var oldDeviceVm = (DeviceViewModel)oldItems[i]!;
					var newDeviceVm = (DeviceViewModel)newItems[i]!;
					var indexToReplace =
						AvailableDevices.IndexOf(
							AvailableDevices.FirstOrDefault(d => d.DeviceViewModel.DeviceId == oldDeviceVm.DeviceId)!);
					// A replaced device with no row here is skipped instead of being added.
					if (indexToReplace == -1)
					{
						continue;
					}

					AvailableDevices[indexToReplace] = new WheelTesterDeviceListViewModel(
						newDeviceVm,
						_deviceManagerService.GetUsbDeviceAdapterById(newDeviceVm.AdapterId));
				}

				break;
			case NotifyCollectionChangedAction.Reset:
				// A reset rebuilds the whole list from the manager and selects the first device
				// when one exists.
				PopulateInitialList();
				break;
			// Order is not mirrored; the list keeps its own ordering.
			case NotifyCollectionChangedAction.Move:
			default:
				break;
		}
	}
}
