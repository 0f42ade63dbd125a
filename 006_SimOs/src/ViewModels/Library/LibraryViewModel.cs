/*
 * Hosts the library screen's two tabs, the online catalog and the user's own items, and keeps the
 * selected tab valid and loaded. Tab changes load content only while the screen is shown, which
 * _isShown tracks across navigation. The catalog is activated once per visit, while My Items is
 * shown again on every switch to it. Changes to the catalog feature flag are passed on as
 * IsCatalogTabShown, and turning the flag off forces My Items.
 */
using System.ComponentModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Network;
using SimOs.Services;
using SimOs.ViewModels.Catalog;

namespace SimOs.ViewModels.Library;

public sealed partial class LibraryViewModel : ViewModelBase
{
    private readonly IIxtadorServiceStatus _status;
    private bool _isShown;
    private bool _catalogActivated;

    public LibraryViewModel(
        CatalogViewModel catalog,
        LibraryItemsViewModel items,
        IIxtadorServiceStatus status,
        OnlineFeatures features)
    {
        _status = status ?? throw new ArgumentNullException(nameof(status));
        Catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        Items = items ?? throw new ArgumentNullException(nameof(items));
        Features = features ?? throw new ArgumentNullException(nameof(features));
        Features.PropertyChanged += OnFeaturesChanged;
    }

    public OnlineFeatures Features { get; }
    public bool IsCatalogTabShown => Features.IsCatalogOn;

    public CatalogViewModel Catalog { get; }
    public LibraryItemsViewModel Items { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCatalogTab), nameof(IsMyItemsTab))]
    public partial LibraryTab SelectedTab { get; set; }

    public bool IsCatalogTab
    {
        get => SelectedTab == LibraryTab.Catalog;
        // Setting false is ignored and only true selects a tab, so clearing one flag never leaves
        // no tab selected.
        set
        {
            if (value)
            {
                SelectedTab = LibraryTab.Catalog;
            }
        }
    }

    public bool IsMyItemsTab
    {
        get => SelectedTab == LibraryTab.MyItems;
        set
        {
            if (value)
            {
                SelectedTab = LibraryTab.MyItems;
            }
        }
    }

    public override async Task OnNavigatedToAsync()
    {
        // A Catalog selection falls back to My Items when the feature is off or the catalog is not
        // Available. The status query only runs when the feature is on.
        if (SelectedTab == LibraryTab.Catalog
            && (!IsCatalogTabShown
                || await _status.GetCatalogAsync(CancellationToken.None) != IxtadorCatalogAvailability.Available))
        {
            SelectedTab = LibraryTab.MyItems;
        }

        // This runs after any fallback, so that tab change does not load content. The single
        // ShowSelectedTabAsync call below loads the final tab.
        _isShown = true;
        // Reset so the catalog activates again on each new visit.
        _catalogActivated = false;
        await ShowSelectedTabAsync();
    }

    public override Task OnNavigatedFromAsync()
    {
        _isShown = false;
        // The device filter is cleared on leaving, but only in items mode.
        if (Items.IsItemsMode)
        {
            Items.DeviceFilter = null;
        }

        return Task.CompletedTask;
    }

    private void OnFeaturesChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(OnlineFeatures.IsCatalogOn))
        {
            return;
        }

        OnPropertyChanged(nameof(IsCatalogTabShown));
        if (!IsCatalogTabShown)
        {
            SelectedTab = LibraryTab.MyItems;
        }
    }

    private Task ShowSelectedTabAsync()
    {
        if (SelectedTab == LibraryTab.MyItems)
        {
            Items.ShowItems();
            return Task.CompletedTask;
        }

        // Switching back to Catalog within the same visit does not activate it a second time.
        if (_catalogActivated)
        {
            return Task.CompletedTask;
        }

        _catalogActivated = true;
        return Catalog.ActivateAsync();
    }

    partial void OnSelectedTabChanged(LibraryTab value)
    {
        if (_isShown)
        {
            // The handler is synchronous, so the load is started without awaiting it.
            _ = ShowSelectedTabAsync();
        }
    }
}
