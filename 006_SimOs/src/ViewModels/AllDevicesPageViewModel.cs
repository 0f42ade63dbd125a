/*
 * Exposes the injected device manager service as an observable property that the all-devices page
 * can bind to.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Logging;
using SimOs.Services;

namespace SimOs.ViewModels;

public partial class AllDevicesPageViewModel : ObservableObject
{
	[ObservableProperty] private IDeviceManagerService _deviceManagerService;

	public AllDevicesPageViewModel(IDeviceManagerService deviceManagerService)
	{
		DeviceManagerService = deviceManagerService;
	}
}
