using System.Windows.Controls;
using SimOs.ViewModels.Catalog;

namespace SimOs.Views.Controls.Catalog;

/// <summary>
/// The community Catalog. Pure presentation — the only code here asks
/// <see cref="CatalogViewModel"/> for the next page when the list is
/// scrolled near its end.
/// </summary>
public partial class CatalogView : UserControl
{
    // Fetch the next page once the user is within this many pixels of the
    // list's bottom edge.
    internal const double LoadMoreThreshold = 240;

    public CatalogView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Fires on every scroll and resize, so the guards below keep one page request in flight at a
    /// time.
    /// </summary>
    private void OnListScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scroller) return;

        // Distance left to the bottom, e.g. 1000 scrollable minus offset 800 gives 200, which is
        // within 240 and triggers a load.
        var remaining = scroller.ScrollableHeight - scroller.VerticalOffset;
        if (remaining > LoadMoreThreshold) return;

        // HasMore stops requests at the end of the list; IsLoadingMore and CanExecute stop
        // repeated calls while a page is loading.
        if (DataContext is CatalogViewModel vm && vm.HasMore && !vm.IsLoadingMore &&
            vm.LoadMoreCommand.CanExecute(null))
        {
            vm.LoadMoreCommand.Execute(null);
        }
    }
}
