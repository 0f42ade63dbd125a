/*
 * Code-behind for the unified controller page. On first navigation it takes the DeviceViewModel
 * that arrives as DataContext and hands it to the view model to resolve the adapter. It then
 * rebinds DataContext to the page itself. Handlers for clutch mode, master clutch, deadzones, bite
 * point and DFU entry read values from controls and send them to the adapter on unawaited
 * thread-pool tasks. Every handler does nothing until _isInitialized is set, which happens after
 * the adapter's TearDown event is hooked. TearDown sends the user back to the device list.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SimOs.Core;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Logging;
using SimOs.Models.Enums;
using SimOs.ViewModels;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace SimOs.Views.Pages.Control;

/// <summary>
/// Interaction logic for UnifiedControllerControlsPage.xaml
/// </summary>
public partial class UnifiedControllerControlsPage : INavigableView<UnifiedControllerControlsPageViewModel>, INavigationAware, INotifyPropertyChanged
{
	public UnifiedControllerControlsPageViewModel ViewModel { get; }

	private readonly ILoggerAdapter<UnifiedControllerControlsPage> _logger;
	private readonly INavigationService _navigationService;

	/// <summary>
	/// Instance of the ApplicationCore to access services and other dependencies.
	/// </summary>
	private ApplicationCore _applicationCore;

	/// <summary>
	/// Indicates whether the page has been initialized.
	/// </summary>
	private bool _isInitialized;

	public UnifiedControllerControlsPage(
		UnifiedControllerControlsPageViewModel viewModel,
		ILoggerAdapter<UnifiedControllerControlsPage> logger,
		INavigationService navigationService,
		ApplicationCore applicationCore
		)
	{
		ViewModel = viewModel;
		_logger = logger;
		_navigationService = navigationService;
		ApplicationCore = applicationCore;

		InitializeComponent();
	}

	/// <summary>
	/// Gets or sets the ApplicationCore instance.
	/// </summary>
	public ApplicationCore ApplicationCore
	{
		get => _applicationCore;
		set
		{
			// Assigning the same instance again raises no PropertyChanged notification.
			if (Equals(value, _applicationCore))
			{
				return;
			}

			_applicationCore = value;
			OnPropertyChanged(nameof(ApplicationCore));
		}
	}

	/// <summary>
	/// Event triggered when the user navigates to this page. Initializes the page and sets up data bindings.
	/// </summary>
	public async void OnNavigatedTo()
	{
		// Prevent re-initialization if already initialized.
		if (_isInitialized)
		{
			return;
		}

		_logger.LogDebug("Get navigation event!");

		// For a LegacyDeviceControlsPageViewModel context the method returns with _isInitialized
		// still false, so a later navigation tries again.
		if (DataContext is LegacyDeviceControlsPageViewModel)
		{
			return;
		}

		// Any other DataContext is cast to DeviceViewModel; a different type makes the cast throw.
		ViewModel.DeviceViewModel = (DeviceViewModel) DataContext;

		await ViewModel.Initialize();
		// This must come after Initialize, because the incoming DataContext is the device being
		// read above; from here on, bindings resolve against the page and its ViewModel and
		// ApplicationCore properties.
		DataContext = this;

		// ** Hook up event handlers **
		ViewModel.UnifiedControllerUsbDeviceAdapter.TearDown += UnifiedControllerUsbDeviceAdapterOnTearDown;

		// Set only after the adapter is resolved and TearDown is hooked, so the handlers below
		// cannot reach a null or unhooked adapter through this page.
		_isInitialized = true;
	}

	private Task UnifiedControllerUsbDeviceAdapterOnTearDown()
	{
		// Dispatcher.Invoke runs the navigation on the page's UI thread and blocks the caller of
		// TearDown until it finishes.
		this.Dispatcher.Invoke(() =>
		{
			_navigationService.Navigate("AllDevices");
		});
		return Task.CompletedTask;
	}

	public void OnNavigatedFrom()
	{
	}

	private void ClutchModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Prevent invocation on first initialization (`OnNavigatedTo`)
		if (!_isInitialized || ViewModel.UnifiedControllerUsbDeviceAdapter == null)
		{
			return;
		}

		// An empty RemovedItems means the box had no previous selection, as when bindings first
		// fill it, so nothing is sent.
		if (e.RemovedItems.Count == 0)
		{
			return;
		}

		var selectedClutchMode = (ClutchMode) ClutchModeComboBox.SelectedValue;
		// The selection is read on the UI thread before Task.Run, because the thread-pool task
		// cannot touch the combo box; the task is not awaited.
		Task.Run(async () => { await ViewModel.UnifiedControllerUsbDeviceAdapter.SetClutchModeAsync(selectedClutchMode); });
	}

	private void MasterClutchComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Prevent invocation on first initialization (`OnNavigatedTo`)
		if (!_isInitialized || ViewModel.UnifiedControllerUsbDeviceAdapter == null)
		{
			return;
		}

		if (e.RemovedItems.Count == 0)
		{
			return;
		}

		// A null selection falls back to Clutch.Left, and a value equal to the adapter's current
		// master clutch is not sent again.
		var selectedClutch = MasterClutchComboBox.SelectedValue == null ? Clutch.Left : (Clutch) MasterClutchComboBox.SelectedValue;
		if (selectedClutch == ViewModel.UnifiedControllerUsbDeviceAdapter.MasterClutch)
		{
			return;
		}

		Task.Run(async () => { await ViewModel.UnifiedControllerUsbDeviceAdapter.SetMasterClutchAsync(selectedClutch); });
	}

	private void ApplyDeadzoneButton_Click(object sender, RoutedEventArgs e)
	{
		// Prevent invocation on first initialization (`OnNavigatedTo`)
		if (!_isInitialized || ViewModel.UnifiedControllerUsbDeviceAdapter == null)
		{
			return;
		}

		// Empty number boxes count as 0, and the byte casts below drop any fraction, e.g. 12.7 is
		// sent as 12.
		var clutch1DzMin = LeftClutchLowerDeadzone.Value ?? 0;
		var clutch1DzMax = LeftClutchUpperDeadzone.Value ?? 0;

		var clutch2DzMin = RightClutchLowerDeadzone.Value ?? 0;
		var clutch2DzMax = RightClutchUpperDeadzone.Value ?? 0;

		Task.Run(async () =>
		{
			// Left is sent before right, and the right call starts only after the left one
			// completes.
			await ViewModel.UnifiedControllerUsbDeviceAdapter.SetDeadzonesAsync(Clutch.Left, (byte) clutch1DzMin, (byte) clutch1DzMax);
			await ViewModel.UnifiedControllerUsbDeviceAdapter.SetDeadzonesAsync(Clutch.Right, (byte) clutch2DzMin, (byte) clutch2DzMax);
		});
	}

	private void ApplyBitePointButton_Click(object sender, RoutedEventArgs e)
	{
		// Prevent invocation on first initialization (`OnNavigatedTo`)
		if (!_isInitialized || ViewModel.UnifiedControllerUsbDeviceAdapter == null)
		{
			return;
		}

		// Captured on the UI thread so the background task uses a plain value instead of reading
		// the slider.
		var bitePoint = BitePointSlider.Value;
		Task.Run(async () => { await ViewModel.UnifiedControllerUsbDeviceAdapter.SetBitePointAsync(bitePoint); });
	}

	#region User-interaction

	private void EnterDfuButton_Click(object sender, RoutedEventArgs e)
	{
		// Prevent invocation on first initialization (`OnNavigatedTo`)
		if (!_isInitialized || ViewModel.UnifiedControllerUsbDeviceAdapter == null)
		{
			return;
		}

		// Not awaited, like the other handlers, and this handler does not navigate away itself.
		Task.Run(async () => await ViewModel.UnifiedControllerUsbDeviceAdapter.SetEnterDfu());
	}

	#endregion

	#region Interfaces

	public event PropertyChangedEventHandler? PropertyChanged;

	protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}

	protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
	{
		// Compares with the type's default equality comparer and returns false without notifying
		// when the value is unchanged.
		if (EqualityComparer<T>.Default.Equals(field, value))
		{
			return false;
		}

		field = value;
		OnPropertyChanged(propertyName);
		return true;
	}

	#endregion
}
