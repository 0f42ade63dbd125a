using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Network;

namespace SimOs.Services;

/// <summary>
/// The service's feature switches as the app last read them. Every feature is off until a read
/// says otherwise. A change of <see cref="Switches"/> also raises each IsXOn property.
/// </summary>
public sealed partial class OnlineFeatures : ObservableObject
{
    private readonly IIxtadorServiceStatus _status;
    private int _started;

    public OnlineFeatures(IIxtadorServiceStatus status)
    {
        _status = status;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLibraryOn), nameof(IsSharingOn), nameof(IsCatalogOn), nameof(IsPublishOn), nameof(IsAccountOn), nameof(IsBackupOn))]
    public partial IxtadorFeatureSwitches Switches { get; private set; }

    public bool IsLibraryOn => Switches.IsOn(IxtadorFeature.Library);

    public bool IsSharingOn => Switches.IsOn(IxtadorFeature.Sharing);

    public bool IsCatalogOn => Switches.IsOn(IxtadorFeature.Catalog);

    public bool IsPublishOn => Switches.IsOn(IxtadorFeature.Publish);

    public bool IsAccountOn => Switches.IsOn(IxtadorFeature.Account);

    public bool IsBackupOn => Switches.IsOn(IxtadorFeature.Backup);

    /// <summary>Reads the switches once in the background; later calls do nothing.</summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        _ = RefreshAsync(CancellationToken.None);
    }

    /// <summary>
    /// Reads the switches again. The status service answers all off when it cannot be reached.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        Switches = await _status.GetFeaturesAsync(cancellationToken).ConfigureAwait(false);
    }
}
