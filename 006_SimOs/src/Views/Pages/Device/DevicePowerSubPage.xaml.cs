/*
 * WPF page that takes the device view model passed as a navigation parameter, hands it to its own
 * view model, then initializes that view model and starts power monitoring on arrival and cleans
 * up on departure.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Controls;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages.Device;

[INotifyPropertyChanged]
[ServiceRegistration]
public partial class DevicePowerSubPage : SimOsPage, INavigableView<DeviceUltraLinkSubPageViewModel>, INavigationParameterAware, INavigationAware
{
    public DevicePowerSubPage(DeviceUltraLinkSubPageViewModel viewModel)
    {
        ViewModel = viewModel;
        // The page is its own DataContext, so XAML bindings reach the view model through the
        // ViewModel property.
        DataContext = this;
        InitializeComponent();
    }
    
    [ObservableProperty]
    public partial DeviceUltraLinkSubPageViewModel? ViewModel { get; set; }

    /// <summary>
    /// Does nothing; setup happens in the overload that receives the navigation parameter.
    /// </summary>
    public Task OnNavigatedToAsync()
    {
        return Task.CompletedTask;
    }
    
    public async Task OnNavigatedToAsync(object parameter)
    {
        // Share DeviceViewModel with child ViewModel
        ViewModel.DeviceViewModel = parameter as DeviceViewModel;
        await ViewModel.InitializeAsync();
        // Runs only after InitializeAsync has completed, because both calls are awaited in order.
        await ViewModel.StartPowerMonitoringAsync();
    }
    
    public Task OnNavigatedFromAsync()
    {
        return ViewModel.CleanupAsync();
    }
}
