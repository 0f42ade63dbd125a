/*
 * Hosts the device input test view and drives its view model from navigation. The page binds to
 * itself, so the view model is reached through its ViewModel property. A navigation parameter
 * holding a device resets the view model only when the device changes, then initializes it.
 * Leaving the page always cleans it up. A weakly subscribed view-model event scrolls the signal
 * card into view.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SimOs.Controls;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages.Device;

[INotifyPropertyChanged]
[ServiceRegistration(Lifetime.Transient)]
public partial class DeviceInputTestSubPage : SimOsPage, INavigableView<DeviceInputTestSubPageViewModel>, INavigationParameterAware, INavigationAware
{
    /// <summary>
    /// Device id from the last completed initialization; null before then, so the first visit never
    /// cleans up.
    /// </summary>
    private string? _initializedDeviceId;

    public DeviceInputTestSubPage(DeviceInputTestSubPageViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;

        // Creates AdvancedView, which OnSignalRequested needs.
        InitializeComponent();

        // Add event handlers
        WeakEventManager<DeviceInputTestSubPageViewModel, EventArgs>.AddHandler(
            viewModel, nameof(DeviceInputTestSubPageViewModel.SignalRequested), OnSignalRequested);
    }

    [ObservableProperty]
    [field: AllowNull, MaybeNull]
    public partial DeviceInputTestSubPageViewModel ViewModel { get; set; }

    public Task OnNavigatedToAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called when navigation occurs.
    /// </summary>
    public async Task OnNavigatedToAsync(object parameter)
    {
        DeviceViewModel? deviceViewModel = parameter as DeviceViewModel;

        // Only cleanup when the device actually changed — re-visiting the
        // same tab for the same device must not tear down the InputService
        // subscriptions (would break live visualizer updates).
        string? incomingDeviceId = deviceViewModel?.DeviceId;
        // Visiting device A then B: A differs from B, so Cleanup runs first. A null parameter
        // skips Cleanup but still initializes.
        if (deviceViewModel != null && _initializedDeviceId != null && _initializedDeviceId != incomingDeviceId)
        {
            ViewModel.Cleanup();
        }

        ViewModel.DeviceViewModel = deviceViewModel;

        await ViewModel.InitializeAsync();
        // Set only after InitializeAsync succeeds; if it throws, the earlier id remains.
        _initializedDeviceId = incomingDeviceId;
    }

    public Task OnNavigatedFromAsync()
    {
        ViewModel.Cleanup();
        return Task.CompletedTask;
    }

    private void OnSignalRequested(object? sender, EventArgs e)
    {
        AdvancedView.SignalCard.BringIntoView();
    }
}
