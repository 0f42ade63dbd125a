/*
 * Routes navigation to the troubleshooter view model: plain visits open it, a parameter asks a
 * question or opens with a request, leaving calls Leave.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages;

public partial class TroubleshooterPage : SimOs.Controls.SimOsPage, INavigableView<TroubleshooterViewModel>, INavigationParameterAware, INavigationAware
{
    public TroubleshooterPage(TroubleshooterViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;

        InitializeComponent();
    }

    public TroubleshooterViewModel ViewModel { get; }

    public Task OnNavigatedToAsync() => ViewModel.OpenAsync();

    public Task OnNavigatedToAsync(object parameter)
    {
        // A question skips OpenAsync and is handed to Ask, finishing synchronously.
        if (parameter is LedOwnerQuestion question)
        {
            ViewModel.Ask(question);
            return Task.CompletedTask;
        }

        // Any other parameter, or null, reaches OpenAsync as a null request.
        return ViewModel.OpenAsync(parameter as TroubleshooterRequest);
    }

    public Task OnNavigatedFromAsync()
    {
        ViewModel.Leave();
        return Task.CompletedTask;
    }
}
