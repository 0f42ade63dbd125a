/*
 * A control that exposes an items source, an empty view and two read-only commands it creates in
 * its constructor. The template command turns a DeviceViewModel's Link into a page type and
 * navigates to it, passing the view model along. The device-type command opens the wheel type
 * dialog, but only for items linked to SimOs device controls whose adapter resolves. Services are
 * looked up from App on each click, and a missing service makes the handler quietly do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using SimOs.Helpers;
using SimOs.Models.Interfaces;
using SimOs.Services;
using SimOs.ViewModels;
using Wpf.Ui.Input;


namespace SimOs.Controls;

public partial class DeviceNavigationPresenter : Control
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register("ItemsSource", typeof(object), typeof(DeviceNavigationPresenter), new PropertyMetadata(null));
    public static readonly DependencyProperty TemplateButtonCommandProperty =
        DependencyProperty.Register("TemplateButtonCommand", typeof(IRelayCommand), typeof(DeviceNavigationPresenter), new PropertyMetadata(null));
    public static readonly DependencyProperty DeviceTypeButtonCommandProperty =
        DependencyProperty.Register("DeviceTypeButtonCommandProperty", typeof(IRelayCommand), typeof(DeviceNavigationPresenter), new PropertyMetadata(null));
    public static readonly DependencyProperty EmptyViewProperty =
        DependencyProperty.Register(
            nameof(EmptyView),
            typeof(UIElement),
            typeof(DeviceNavigationPresenter));
    public object ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }
    /// <summary>
    /// These have getters only. The values are set once with SetValue in the constructor, so
    /// templates can bind to them but cannot replace them.
    /// </summary>
    public IRelayCommand TemplateButtonCommand => (IRelayCommand)GetValue(TemplateButtonCommandProperty);
    public IRelayCommand DeviceTypeButtonCommand => (IRelayCommand)GetValue(DeviceTypeButtonCommandProperty);

    public UIElement EmptyView
    {
        get => (UIElement)GetValue(EmptyViewProperty);
        set => SetValue(EmptyViewProperty, value);
    }

    public DeviceNavigationPresenter()
    {
        InitializeComponent();
        // Both commands take a DeviceViewModel parameter, and each handler returns early when it
        // is null.
        SetValue(TemplateButtonCommandProperty, new RelayCommand<DeviceViewModel>(o => { OnTemplateButtonClick(o); }));
        SetValue(DeviceTypeButtonCommandProperty, new RelayCommand<DeviceViewModel>(o => { OnDeviceTypeButtonClick(o); }));
    }
    private void OnTemplateButtonClick(DeviceViewModel parameter)
    {
        if (parameter == null)
            return;

        var navigationService = App.GetService<Wpf.Ui.INavigationService>();
        if (navigationService == null)
            return;

        // When the converter gives no page type for the link, the click does nothing.
        var pageType = NameToPageTypeConverter.Convert(parameter.Link);
        if (pageType != null)
        {
            // The view model is passed as the navigation parameter, so the target page receives
            // the clicked device.
            navigationService.GetNavigationControl().Navigate(pageType, parameter);
        }
    }
    private void OnDeviceTypeButtonClick(DeviceViewModel parameter)
    {
        if (parameter == null)
            return;

        var appDialogService = App.GetService<IAppDialogService>();
        var deviceManagerService = App.GetService<IDeviceManagerService>();
        var snackbarService = App.GetService<IThreadContextAwareSnackbarService>();
        // The snackbar service is not needed to go on, because it is only used for the error
        // message below.
        if (appDialogService == null)
            return;
        if (deviceManagerService == null)
            return;

        // Any other link is ignored without feedback.
        if (parameter.Link != "SimOsDeviceControls")
            return;

        // A null adapter passes the cast and leads to the warning snackbar below.
        var simOsWheel = (SimOs.Core.Devices.Adapters.SimOsUsbDeviceAdapter)deviceManagerService.GetUsbDeviceAdapterById(parameter.AdapterId);
        if (simOsWheel == null)
        {
            // The warning stays on screen for five seconds, and only when a snackbar service is
            // available.
            if (snackbarService != null)
                snackbarService.Show("Invalid Action", "This action is not supported for the current device type.", Wpf.Ui.Controls.ControlAppearance.Danger, null, System.TimeSpan.FromSeconds(5));
            return;
        }

        // Fire-and-forget.
        _ = appDialogService.ShowWheelTypeUpdateAsync(simOsWheel);
    }

}
