/*
 * Finds the legacy adapter for the device in DeviceViewModel and connects its joystick when the
 * page initializes. It disconnects the joystick when the user navigates away. When the device or
 * the adapter is missing, Initialize goes back in the navigation history instead of reporting an
 * error.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Devices.Adapters;
using SimOs.Services;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace SimOs.ViewModels;

public partial class LegacyDeviceControlsPageViewModel : ObservableObject, INavigationAware
{
	private readonly IDeviceManagerService _deviceManagerService;
	private readonly INavigationService _navigationService;

	[ObservableProperty]
	private LegacyUsbDeviceAdapter? _legacyUsbDeviceAdapter;

	[ObservableProperty]
	private DeviceViewModel? _deviceViewModel;

	[ObservableProperty]
	private DateTimeOffset? _firmwareUpdateLastChecked;

	public LegacyDeviceControlsPageViewModel(IDeviceManagerService deviceManagerService, INavigationService navigationService)
	{
		_deviceManagerService = deviceManagerService;
		_navigationService = navigationService;
	}

	public async Task Initialize()
	{
		var navigationView = _navigationService.GetNavigationControl();

		if (DeviceViewModel == null)
		{
			if (navigationView.CanGoBack)
			{
				navigationView.GoBack();
			}

			return;
		}

		if (LegacyUsbDeviceAdapter == null)
		{
			LegacyUsbDeviceAdapter = (LegacyUsbDeviceAdapter?) _deviceManagerService.GetUsbDeviceAdapterById(DeviceViewModel.AdapterId);
			if (LegacyUsbDeviceAdapter == null)
			{
				navigationView.GoBack();
				return;
			}
		}

		// A legacy adapter can have no joystick; initialization then ends without connecting
		// anything.
		if (LegacyUsbDeviceAdapter.Joystick == null)
		{
			return;
		}

		await LegacyUsbDeviceAdapter.Joystick.ConnectAsync();
	}

	#region INavigationAware

	public void OnNavigatedTo()
	{
		var navigationView = _navigationService.GetNavigationControl();
		navigationView.HeaderVisibility = System.Windows.Visibility.Collapsed;
	}

	/// <summary>
	/// Because this is async void, an exception escaping it would reach the dispatcher, so every
	/// disconnect failure is swallowed here.
	/// </summary>
	public async void OnNavigatedFrom()
	{
		if (LegacyUsbDeviceAdapter?.Joystick != null)
		{
			try
			{
				// The continuation may resume off the UI thread, which is harmless because nothing
				// after the await touches UI state.
				await LegacyUsbDeviceAdapter.Joystick.DisconnectAsync().ConfigureAwait(false);
			}
			catch
			{
				// oh well, we are not gonna handle anything here.
			}
		}
	}

	#endregion
}
