// Stand-in for WPF-UI's Wpf.Ui.Abstractions: the page provider and the page navigation hooks.
namespace Wpf.Ui.Abstractions
{
    /// <summary>Resolves the page instance for a page type.</summary>
    public interface INavigationViewPageProvider
    {
        object? GetPage(Type pageType);
    }
}

namespace Wpf.Ui.Abstractions.Controls
{
    /// <summary>A page that carries its view model.</summary>
    public interface INavigableView<out T>
    {
        T ViewModel { get; }
    }

    /// <summary>Told when navigation enters or leaves it.</summary>
    public interface INavigationAware
    {
        Task OnNavigatedToAsync();

        Task OnNavigatedFromAsync();
    }

    /// <summary>Entered with the data context the navigation was asked with.</summary>
    public interface INavigationParameterAware
    {
        Task OnNavigatedToAsync(object parameter);
    }
}
