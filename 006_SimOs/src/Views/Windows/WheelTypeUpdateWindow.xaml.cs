using System.Globalization;
using System.Windows;
using SimOs.Core.Devices.Adapters;
using SimOs.Resources.Strings;
using SimOs.Values;

namespace SimOs.Views.Windows;

/// <summary>
/// Asks which wheel a wheel seen after a firmware update is, and writes that wheel type to it.
/// The dialog result is true once the wheel took the new type.
/// </summary>
public partial class WheelTypeUpdateWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly SimOsUsbDeviceAdapter _adapter;

    public WheelTypeUpdateWindow(SimOsUsbDeviceAdapter adapter)
    {
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));

        InitializeComponent();

        Models.Wheel[] wheels = Constants.WheelVersions.Where(wheel => wheel.WheelType is not null).ToArray();
        WheelTypeComboBox.ItemsSource = wheels;
        WheelTypeComboBox.SelectedItem = wheels.FirstOrDefault(wheel => wheel.WheelType == adapter.WheelType);
        string current = wheels.FirstOrDefault(wheel => wheel.WheelType == adapter.WheelType).Name ?? adapter.WheelType.ToString();
        Title = string.Format(CultureInfo.CurrentCulture, DialogStrings.WheelTypeUpdate_HeadlineFormat, current);
        HeadlineText.Text = Title;
    }

    private async void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        if (WheelTypeComboBox.SelectedItem is not Models.Wheel { WheelType: { } wheelType })
            return;

        ConfirmButton.IsEnabled = false;
        bool changed = wheelType == _adapter.WheelType || await _adapter.ChangeWheelTypeAsync(wheelType);
        // Skip or Esc may have closed the dialog while the wheel was being written.
        if (IsVisible)
            DialogResult = changed;
    }
}
