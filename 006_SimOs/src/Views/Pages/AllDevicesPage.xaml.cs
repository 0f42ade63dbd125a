/*
 * Code-behind for a navigable page that takes its view model from the constructor and binds to
 * itself.
 */
using Wpf.Ui.Controls;
using System.Windows.Controls;
using SimOs.ViewModels;

namespace SimOs.Views.Pages;

public partial class AllDevicesPage : INavigableView<AllDevicesPageViewModel>
{
    public AllDevicesPage(AllDevicesPageViewModel viewModel)
    {
        ViewModel = viewModel;
        // XAML bindings then resolve through the page's ViewModel property.
        DataContext = this;

        InitializeComponent();
    }

    public AllDevicesPageViewModel ViewModel { get; }
    }
