/*
 * Hosts the open-source licenses view and, on navigation in, hands off to the view model's own
 * async navigation step, returning its task to the navigation host.
 */
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;
using SimOs.Controls;
using SimOs.ViewModels;

namespace SimOs.Views.Pages;

public partial class OpenSourceLicensesPage : SimOsPage, INavigableView<OpenSourceLicensesViewModel>, INavigationAware
{
    private readonly Wpf.Ui.INavigationService _navigationService;
    public OpenSourceLicensesViewModel ViewModel { get; }

    public OpenSourceLicensesPage(OpenSourceLicensesViewModel viewModel, Wpf.Ui.INavigationService navigationService)
    {
        _navigationService = navigationService;
        ViewModel = viewModel;
        DataContext = this;
        InitializeComponent();
    }

    public Task OnNavigatedToAsync()
    {
        return ViewModel.OnNavigatedToAsync();
    }

    /// <summary>
    /// Leaving needs no work here, so an already completed task is returned.
    /// </summary>
    public Task OnNavigatedFromAsync()
    {
        return Task.CompletedTask;
    }
}
