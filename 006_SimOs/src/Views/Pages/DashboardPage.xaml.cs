/*
 * Exposes the injected dashboard view model to the page's XAML bindings.
 */
using System.Windows;
using System.Windows.Controls;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Extensions;

namespace SimOs.Views.Pages;

public partial class DashboardPage : SimOs.Controls.SimOsPage, INavigableView<DashboardViewModel>
{
    public DashboardPage(DashboardViewModel viewModel)
    {
        ViewModel = viewModel;
        // Bindings resolve against the page, so XAML paths start at ViewModel.
        DataContext = this;

        InitializeComponent();
    }

    public DashboardViewModel ViewModel { get; }
}
