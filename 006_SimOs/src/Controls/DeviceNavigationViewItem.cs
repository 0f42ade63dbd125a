/*
 * A navigation item whose label and target page come from a bound DeviceViewModel. Setting the
 * property writes the view model's Name into Content and, when its Link converts to a page type,
 * sets TargetPageType as well.
 */
using System.Windows;
using System.Windows.Controls;
using SimOs.Helpers;
using SimOs.ViewModels;
using Wpf.Ui.Controls;

namespace SimOs.Controls;

public class DeviceNavigationViewItem : NavigationViewItem
{
    public static readonly DependencyProperty DevicViewModelProperty = DependencyProperty.Register(
        nameof(DevicViewModel), typeof(DeviceViewModel), typeof(DeviceNavigationViewItem),
        new PropertyMetadata(null, DeviceCardPropertyChanged));

    private static void DeviceCardPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var deviceViewModel = (DeviceViewModel)e.NewValue;

        // A null value leaves Content and the target page as they were.
        if (deviceViewModel == null)
            return;
        
        d.SetValue(ContentProperty, deviceViewModel.Name);

        var targetType = NameToPageTypeConverter.Convert(deviceViewModel.Link);
        // When conversion yields null, any earlier target page type stays in place.
        if (targetType != null)
            d.SetValue(TargetPageTypeProperty, targetType);
    }
    
    public DeviceViewModel DevicViewModel
    {
        get => (DeviceViewModel)GetValue(DevicViewModelProperty);
        set => SetValue(DevicViewModelProperty, value);
    }
}
