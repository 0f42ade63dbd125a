/*
 * Finds the DFU adapter for the device placed in DeviceViewModel, and on failure shows a snackbar
 * and sends the user back to the device list. A caller must set DeviceViewModel before calling
 * InitializeAsync. The adapter is looked up once by the device's AdapterId and kept for later
 * calls. Navigating to the page hides the navigation header.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Devices.Adapters;
using SimOs.Models.Interfaces;
using SimOs.Services;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace SimOs.ViewModels;

public partial class DfuDeviceControlsPageViewModel : ObservableObject, INavigationAware
{
	private readonly IDeviceManagerService _deviceManagerService;
	private readonly INavigationService _navigationService;
	private readonly IThreadContextAwareSnackbarService _snackbarService;

	[ObservableProperty]
	private DfuUsbDeviceAdapter? _dfuUsbDeviceAdapter;

	[ObservableProperty]
	private DeviceViewModel? _deviceViewModel;

	public DfuDeviceControlsPageViewModel(IDeviceManagerService deviceManagerService, INavigationService navigationService, IThreadContextAwareSnackbarService snackbarService)
	{
		_deviceManagerService = deviceManagerService;
		_navigationService = navigationService;
		_snackbarService = snackbarService;
	}

	public Task<bool> InitializeAsync()
	{
		var navigationView = _navigationService.GetNavigationControl();

		if (DeviceViewModel == null)
		{
			_snackbarService.Show("Error", "Device not found!", ControlAppearance.Danger);
			_navigationService.Navigate("AllDevices");
			// False tells the caller that no device was supplied, after navigation has already
			// been redirected.
			return Task.FromResult(false);
		}

		if (DfuUsbDeviceAdapter == null)
		{
			// The cast yields null when the service returns null, but throws if the service
			// returns an adapter of another type.
			DfuUsbDeviceAdapter = (DfuUsbDeviceAdapter?) _deviceManagerService.GetUsbDeviceAdapterById(DeviceViewModel.AdapterId);
			if (DfuUsbDeviceAdapter == null)
			{
				_snackbarService.Show("Critical", "Device adapter instance not found!", ControlAppearance.Danger);
				_navigationService.Navigate("AllDevices");
				return Task.FromResult(false);
			}
		}

		// True is reached both on a fresh lookup and when an adapter was already cached from an
		// earlier call.
		return Task.FromResult(true);
	}

	#region INavigationAware

	public void OnNavigatedTo()
	{
		var navigationView = _navigationService.GetNavigationControl();
		navigationView.HeaderVisibility = Visibility.Collapsed;
	}

	public void OnNavigatedFrom()
	{
	}

	#endregion
}
