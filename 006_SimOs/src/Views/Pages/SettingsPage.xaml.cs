/*
 * Binds the settings view model, collapses two cards, and pushes the pseudo-localization toggle
 * state into the shared LocalizedStrings.Current.
 */
using System.Windows;
using System.Windows.Controls;
using SimOs.Core.Localization;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages;

public partial class SettingsPage : SimOs.Controls.SimOsPage, INavigableView<SettingsViewModel>
{
    public SettingsPage(SettingsViewModel viewModel)
    {
        DataContext = this;
        ViewModel = viewModel;

        InitializeComponent();

        // Named elements exist only after InitializeComponent, so the collapsing must follow it.
        TelemetryTesterCard.Visibility = Visibility.Collapsed;
        PseudoLocalizationCard.Visibility = Visibility.Collapsed;
    }

    public SettingsViewModel ViewModel { get; }

    private void PseudoLocalizationToggleSwitch_Changed(object sender, RoutedEventArgs e)
    {
        // A null IsChecked counts as off.
        LocalizedStrings.Current.IsPseudoLocalized = PseudoLocalizationToggleSwitch.IsChecked == true;
    }
}
