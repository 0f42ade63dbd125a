/*
 * Hosts the settings view and hides its telemetry tester and pseudo-localization cards once the
 * XAML is built.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Abstractions.Controls;
using SimOs.Controls;
using SimOs.ViewModels;

namespace SimOs.Views.Pages;

public partial class SettingsPage : SimOsPage, INavigableView<SettingsViewModel>
{
    public SettingsViewModel ViewModel { get; }

    public SettingsPage(SettingsViewModel viewModel)
    {
        DataContext = this;
        ViewModel = viewModel;

        InitializeComponent();

        // Named elements exist only after InitializeComponent, so the cards can be collapsed only
        // from here on.
        TelemetryTesterCard.Visibility = Visibility.Collapsed;
        PseudoLocalizationCard.Visibility = Visibility.Collapsed;
    }

    private void PseudoLocalizationToggleSwitch_Changed(object sender, RoutedEventArgs e)
    {
    }
}
