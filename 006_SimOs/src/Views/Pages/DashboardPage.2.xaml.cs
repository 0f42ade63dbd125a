/*
 * Hosts the dashboard view, with the injected DashboardViewModel reached by XAML bindings through
 * the ViewModel property.
 */
using Wpf.Ui.Abstractions.Controls;
using SimOs.Controls;
using SimOs.ViewModels;

namespace SimOs.Views.Pages;

public partial class DashboardPage : SimOsPage, INavigableView<DashboardViewModel>
{
    public DashboardViewModel ViewModel { get; }

    public DashboardPage(DashboardViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;

        InitializeComponent();
    }
}
