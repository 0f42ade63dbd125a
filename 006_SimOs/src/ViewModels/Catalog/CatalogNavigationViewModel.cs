/*
 * Mirrors catalog update and online feature state into bindable navigation properties. The
 * constructor snapshots both sources and then subscribes to their change events. Later changes are
 * re-read through RunOnContext on the synchronization context captured at construction. Dispose
 * removes both subscriptions.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Services;
using SimOs.Services.Catalog;

namespace SimOs.ViewModels.Catalog;

/// <summary>Keeps catalog navigation visibility and update state synchronized.</summary>
public sealed partial class CatalogNavigationViewModel : ObservableObject, IDisposable {
    private readonly ICatalogUpdateService _updates;
    private readonly SynchronizationContext? _context;

    [ObservableProperty]
    public partial bool IsVisible { get; private set; }

    [ObservableProperty]
    public partial bool CanPublish { get; private set; }

    /// <summary>
    /// Changing the count also raises a change notification for HasUpdates, which is computed from
    /// it and has no backing field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdates))]
    public partial int UpdateCount { get; private set; }

    /// <summary>Gets a value indicating whether local updates are currently known.</summary>
    public bool HasUpdates {
        get => UpdateCount > 0;
    }

    /// <summary>Initializes a new instance of the <see cref="CatalogNavigationViewModel" /> class.</summary>
    public CatalogNavigationViewModel(
        ICatalogUpdateService updates,
        OnlineFeatures features)
        : this( updates, features, SynchronizationContext.Current ) {
    }

    /// <summary>
    /// The public constructor passes the caller's current context, which may be null; with no
    /// context, callbacks run inline on whatever thread raised them.
    /// </summary>
    internal CatalogNavigationViewModel(
        ICatalogUpdateService updates,
        OnlineFeatures features,
        SynchronizationContext? context) {
        _updates = updates ?? throw new ArgumentNullException( nameof( updates ) );
        Features = features ?? throw new ArgumentNullException( nameof( features ) );
        _context = context;

        // The snapshot comes before subscribing, so the values are set even if no event ever
        // fires.
        UpdateCount = CountUpdates();
        ReadFeatures();
        _updates.UpdatesChanged += OnUpdatesChanged;
        Features.PropertyChanged += OnFeaturesChanged;
    }

    /// <summary>Gets the feature provider.</summary>
    public OnlineFeatures Features { get; }

    /// <summary>Refreshes feature state.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken) {
        // Resuming on the awaiting caller's context lets ReadFeatures set properties on that same
        // thread.
        await Features.RefreshAsync( cancellationToken ).ConfigureAwait( true );
        ReadFeatures();
    }

    /// <inheritdoc />
    public void Dispose() {
        _updates.UpdatesChanged -= OnUpdatesChanged;
        Features.PropertyChanged -= OnFeaturesChanged;
    }

    /// <summary>Counts local package updates.</summary>
    private int CountUpdates() {
        // Updates are counted per installed item ID, so three updates for items A, A and B give 2.
        return _updates.Updates
            .Select( static update => update.Installed.ItemId )
            .Distinct()
            .Count();
    }

    /// <summary>Copies feature booleans into navigation properties.</summary>
    private void ReadFeatures() {
        IsVisible = Features.IsLibraryOn;
        // Publishing needs both flags, so publish on with account off gives false.
        CanPublish = Features.IsPublishOn && Features.IsAccountOn;
    }

    /// <summary>Handles fetched feature state changes.</summary>
    private void OnFeaturesChanged(object? sender, PropertyChangedEventArgs e) {
        if ( e.PropertyName != nameof( OnlineFeatures.Switches ) ) {
            return;
        }

        RunOnContext( ReadFeatures );
    }

    /// <summary>Handles update scan completion.</summary>
    private void OnUpdatesChanged(object? sender, EventArgs e) {
        RunOnContext( () => {
            UpdateCount = CountUpdates();
        } );
    }

    /// <summary>Posts an observable-state callback when needed.</summary>
    private void RunOnContext(Action action) {
        var context = _context;
        // Posting is asynchronous, so a callback from another thread updates properties later; on
        // the context itself it runs immediately.
        if ( context is not null && SynchronizationContext.Current != context ) {
            context.Post( static state => ( (Action)state! ).Invoke(), action );
            return;
        }

        action();
    }

}
