/*
 * Keeps at most one Library import window open, or uses the Library page instead when the catalog
 * navigation is visible. Open and ShowItems set the shared items view model's device filter and
 * mode, then Show either reactivates the open window, navigates to the Library page, or creates a
 * new window. Closing that window returns the view model to its items and clears the filter. The
 * internal constructor takes delegates, so navigation and window creation can be swapped out.
 */
using System.Windows;
using SimOs.ViewModels.Library;
using SimOs.ViewModels.Catalog;
using SimOs.Views.Pages;
using SimOs.Views.Windows;
using Wpf.Ui;

namespace SimOs.Services.Library;

/// <summary>
/// Owns the single Library import window.
/// </summary>
[ServiceRegistration(ServiceType = typeof(ILibraryImportHost))]
public sealed class LibraryImportHost : ILibraryImportHost
{
    private readonly Func<bool> _isLibraryVisible;
    private readonly Action _showLibrary;
    private readonly LibraryItemsViewModel _items;
    private readonly Func<LibraryItemsViewModel, Window> _createWindow;
    private Window? _window;

    public LibraryImportHost(CatalogNavigationViewModel catalogNavigation, INavigationService navigationService, LibraryViewModel library)
        : this(
            () => catalogNavigation.IsVisible,
            () =>
            {
                // The My Items tab is selected before navigating, so the page opens on it.
                library.SelectedTab = LibraryTab.MyItems;
                navigationService.Navigate(typeof(LibraryPage));
            },
            library.Items,
            items =>
            {
                var window = new LibraryImportWindow(items)
                {
                    Owner = Application.Current?.MainWindow,
                };
                return window;
            })
    {
    }

    internal LibraryImportHost(
        Func<bool> isLibraryVisible,
        Action showLibrary,
        LibraryItemsViewModel items,
        Func<LibraryItemsViewModel, Window> createWindow)
    {
        _isLibraryVisible = isLibraryVisible;
        _showLibrary = showLibrary;
        _items = items;
        _createWindow = createWindow;
    }

    public void Open(IEnumerable<string> paths, string deviceFilter)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _items.DeviceFilter = deviceFilter;
        _items.BeginImport(paths);
        // Nothing is shown unless BeginImport has left the items in import mode.
        if (_items.Mode == LibraryItemsMode.Import)
        {
            Show();
        }
    }

    public void ShowItems(string deviceFilter)
    {
        _items.DeviceFilter = deviceFilter;
        _items.ReturnToItems();
        Show();
        _items.ShowItems();
    }

    private void Show()
    {
        if (_window is not null)
        {
            _window.Activate();
            return;
        }
        // In this case the Library page is used instead of a window, and _window stays null.
        if (_isLibraryVisible())
        {
            _showLibrary();
            return;
        }
        var window = _createWindow(_items);
        window.Closed += OnWindowClosed;
        _window = window;
        window.Show();
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (sender is Window window)
        {
            // Unsubscribing and clearing _window means the next Show builds a new window rather
            // than activating one that is closed.
            window.Closed -= OnWindowClosed;
        }
        _window = null;
        _items.ReturnToItems();
        _items.DeviceFilter = null;
    }
}
