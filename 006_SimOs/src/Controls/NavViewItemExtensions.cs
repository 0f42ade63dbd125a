/*
 * Defines an attached property that stores a DeviceViewModel on any dependency object, with typed
 * get and set helpers. An object with no value set returns null.
 */
using System.Windows;
using SimOs.ViewModels;

namespace SimOs.Controls;

public static class NavViewItemExtensions
{
    public static readonly DependencyProperty DeviceViewModelProperty =
        DependencyProperty.RegisterAttached(
            "DeviceViewModel",
            typeof(DeviceViewModel),
            typeof(NavViewItemExtensions),
            new PropertyMetadata());

    public static void SetDeviceViewModel(DependencyObject d, DeviceViewModel deviceViewModel) =>
        d.SetValue(DeviceViewModelProperty, deviceViewModel);

    public static DeviceViewModel GetDeviceViewModel(DependencyObject d) =>
        (DeviceViewModel)d.GetValue(DeviceViewModelProperty);
}
