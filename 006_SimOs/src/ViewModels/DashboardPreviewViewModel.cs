using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SimOs.Core.Display;
using DisplayDeviceInfo = SimOs.Core.Display.UsbTreeWalker.DisplayDeviceInfo;

namespace SimOs.ViewModels;

/// <summary>
/// The dashboard preview window: shows the preview service's frames and connects the preview to a
/// physical display found on the USB bus.
/// </summary>
public partial class DashboardPreviewViewModel : ObservableObject
{
    private readonly DashboardPreviewService _previewService;
    private readonly ILogger<DashboardPreviewViewModel>? _logger;
    private bool _cleanedUp;

    [ObservableProperty]
    private WriteableBitmap? _previewFrame;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConnectDisplayCommand))]
    private DisplayDeviceInfo? _selectedDisplay;

    public DashboardPreviewViewModel(DashboardPreviewService previewService, ILogger<DashboardPreviewViewModel>? logger = null)
    {
        _previewService = previewService;
        _logger = logger;
        _previewService.PropertyChanged += OnPreviewServicePropertyChanged;
        _previewService.RequestEnabled(this);
        if (!_previewService.IsInitialized)
            _previewService.Initialize();
        PreviewFrame = _previewService.CurrentFrame;
    }

    /// <summary>Displays found by the last refresh.</summary>
    public ObservableCollection<DisplayDeviceInfo> AvailableDisplays { get; } = new();

    public bool IsPhysicalDisplayConnected => _previewService.IsPhysicalDisplayConnected;

    [RelayCommand]
    private async Task RefreshDisplaysAsync()
    {
        List<DisplayDeviceInfo> found;
        try
        {
            found = await Task.Run(UsbTreeWalker.FindAllDisplayDevices);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Display enumeration failed");
            found = new List<DisplayDeviceInfo>();
        }

        AvailableDisplays.Clear();
        foreach (var display in found)
            AvailableDisplays.Add(display);
        if (SelectedDisplay is null || !AvailableDisplays.Contains(SelectedDisplay))
            SelectedDisplay = AvailableDisplays.FirstOrDefault();
    }

    private bool CanConnectDisplay() => SelectedDisplay is not null;

    [RelayCommand(CanExecute = nameof(CanConnectDisplay))]
    private async Task ConnectDisplayAsync()
    {
        if (SelectedDisplay is { } display)
            await _previewService.AttachDisplayAsync(display);
    }

    [RelayCommand]
    private Task DisconnectDisplayAsync() => _previewService.DetachDisplayAsync();

    /// <summary>Stops following the preview service; called when the window closes.</summary>
    public void Cleanup()
    {
        if (_cleanedUp)
            return;
        _cleanedUp = true;
        _previewService.PropertyChanged -= OnPreviewServicePropertyChanged;
        _previewService.ReleaseEnabled(this);
    }

    private void OnPreviewServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(DashboardPreviewService.CurrentFrame):
                PreviewFrame = _previewService.CurrentFrame;
                break;
            case nameof(DashboardPreviewService.IsPhysicalDisplayConnected):
                OnPropertyChanged(nameof(IsPhysicalDisplayConnected));
                break;
        }
    }
}
