// Stand-in for WPF-UI: the navigation, dialog, snackbar and taskbar services and the navigation window.
using System.Windows;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;

namespace Wpf.Ui;

public interface INavigationWindow
{
    INavigationView GetNavigation();

    bool Navigate(Type pageType);

    void SetServiceProvider(IServiceProvider serviceProvider);

    void SetPageService(INavigationViewPageProvider navigationViewPageProvider);

    void ShowWindow();

    void CloseWindow();
}

public interface INavigationService
{
    event EventHandler<NavigationLifecycleFailedEventArgs>? NavigationLifecycleFailed;

    INavigationView GetNavigationControl();

    void SetNavigationControl(INavigationView navigation);

    bool Navigate(Type pageType);

    bool Navigate(Type pageType, object? dataContext);

    bool Navigate(string pageId);

    bool NavigateWithHierarchy(Type pageType, object? dataContext);

    bool GoBack();
}

/// <summary>Passes navigation to the window's navigation view, and its page hook failures out.</summary>
public class NavigationService : INavigationService
{
    private readonly INavigationViewPageProvider? _pageProvider;
    private INavigationView? _navigationControl;

    public NavigationService(INavigationViewPageProvider pageProvider)
    {
        _pageProvider = pageProvider;
    }

    public event EventHandler<NavigationLifecycleFailedEventArgs>? NavigationLifecycleFailed;

    public INavigationView GetNavigationControl() =>
        _navigationControl ?? throw new InvalidOperationException("The navigation control has not been set.");

    public void SetNavigationControl(INavigationView navigation)
    {
        if (_navigationControl is NavigationView previous)
            previous.LifecycleFailed -= OnLifecycleFailed;
        _navigationControl = navigation;
        if (_pageProvider is not null)
            navigation.SetPageProviderService(_pageProvider);
        if (navigation is NavigationView view)
            view.LifecycleFailed += OnLifecycleFailed;
    }

    public bool Navigate(Type pageType) => GetNavigationControl().Navigate(pageType);

    public bool Navigate(Type pageType, object? dataContext) => GetNavigationControl().Navigate(pageType, dataContext);

    public bool Navigate(string pageId) => GetNavigationControl().Navigate(pageId);

    public bool NavigateWithHierarchy(Type pageType, object? dataContext) => GetNavigationControl().NavigateWithHierarchy(pageType, dataContext);

    public bool GoBack() => GetNavigationControl().GoBack();

    private void OnLifecycleFailed(object? sender, NavigationLifecycleFailedEventArgs e) => NavigationLifecycleFailed?.Invoke(this, e);
}

public interface IContentDialogService
{
    void SetDialogHost(ContentDialogHost dialogHost);

    ContentDialogHost? GetDialogHostEx();

    Task<ContentDialogResult> ShowAsync(ContentDialog dialog, CancellationToken cancellationToken);
}

/// <summary>Shows dialogs in the dialog host of the window it was given.</summary>
public class ContentDialogService : IContentDialogService
{
    private ContentDialogHost? _dialogHost;

    public void SetDialogHost(ContentDialogHost dialogHost) => _dialogHost = dialogHost;

    public ContentDialogHost? GetDialogHostEx() => _dialogHost;

    public Task<ContentDialogResult> ShowAsync(ContentDialog dialog, CancellationToken cancellationToken)
    {
        if (_dialogHost is null)
            throw new InvalidOperationException("The DialogHost was never set.");
        dialog.DialogHost ??= _dialogHost;
        return dialog.ShowAsync(cancellationToken);
    }
}

public interface ISnackbarService
{
    TimeSpan DefaultTimeOut { get; set; }

    void SetSnackbarPresenter(SnackbarPresenter contentPresenter);

    SnackbarPresenter GetSnackbarPresenter();

    void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout);
}

public static class SnackbarServiceExtensions
{
    public static void Show(this ISnackbarService snackbarService, string title, string message) =>
        snackbarService.Show(title, message, ControlAppearance.Secondary, null, snackbarService.DefaultTimeOut);

    public static void Show(this ISnackbarService snackbarService, string title, string message, ControlAppearance appearance) =>
        snackbarService.Show(title, message, appearance, null, snackbarService.DefaultTimeOut);

    public static void Show(this ISnackbarService snackbarService, string title, string message, ControlAppearance appearance, TimeSpan timeout) =>
        snackbarService.Show(title, message, appearance, null, timeout);
}

public interface ITaskBarService
{
}

/// <summary>The taskbar button of the app's windows.</summary>
public class TaskBarService : ITaskBarService
{
}
