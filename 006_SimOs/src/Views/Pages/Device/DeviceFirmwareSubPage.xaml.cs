using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SimOs.Controls;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages.Device;

[ServiceRegistration(Lifetime.Transient)]
public partial class DeviceFirmwareSubPage : SimOsPage, INavigableView<DeviceFirmwareSubPageViewModel>, INavigationParameterAware, INavigationAware
{
    public DeviceFirmwareSubPage(DeviceFirmwareSubPageViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;
        InitializeComponent();
    }

    public DeviceFirmwareSubPageViewModel ViewModel { get; }

    /// <summary>
    /// While an update runs on a connected device, leaving needs the user's confirmation.
    /// </summary>
    public async Task<bool> CanNavigateAwayAsync() =>
        ViewModel.CanNavigateAway || await ViewModel.ConfirmLeaveDuringUpdateAsync();

    public Task OnNavigatedToAsync() => Task.CompletedTask;

    public async Task OnNavigatedToAsync(object parameter)
    {
        ViewModel.Cleanup();
        ViewModel.DeviceViewModel = parameter as DeviceViewModel;
        await ViewModel.InitializeAsync();
    }

    public Task OnNavigatedFromAsync()
    {
        ViewModel.Cleanup();
        return Task.CompletedTask;
    }

    private static string[]? DroppedFiles(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;

    private void OnFirmwareDragOver(object sender, DragEventArgs e)
    {
        var files = DroppedFiles(e);
        ViewModel.UpdateFirmwareFileDragOver(files);
        e.Effects = ViewModel.CanAcceptFirmwareFileDrag ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnFirmwareDragLeave(object sender, DragEventArgs e) => ViewModel.ClearFirmwareFileDragOver();

    private void OnFirmwareDrop(object sender, DragEventArgs e)
    {
        ViewModel.TryAcceptFirmwareFileDrop(DroppedFiles(e));
        e.Handled = true;
    }
}
