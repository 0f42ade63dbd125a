using SimOs.Core.Content;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages;

public partial class ContentArticleListPage : SimOs.Controls.SimOsPage, INavigableView<ContentArticleListViewModel>, INavigationParameterAware, INavigationAware
{
    public ContentArticleListPage(ContentArticleListViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;

        InitializeComponent();
    }

    public ContentArticleListViewModel ViewModel { get; }

    public Task OnNavigatedToAsync() => ViewModel.LoadAsync();

    public Task OnNavigatedToAsync(object parameter)
    {
        // A fallback target says why the list stands in for what a link asked for.
        if (parameter is ContentArticleListNavigationTarget fallback)
            ViewModel.ShowFallback(fallback.Reason);
        return ViewModel.LoadAsync();
    }

    public Task OnNavigatedFromAsync()
    {
        ViewModel.IsNoticeOpen = false;
        return Task.CompletedTask;
    }
}
