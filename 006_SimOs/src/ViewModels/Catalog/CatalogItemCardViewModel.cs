/*
 * Presents a catalog item summary on a card, turning its handle, kind, rating and like count into
 * text formatted for the current culture. Install state is the only state set from outside, and
 * changing it refreshes the installed, update and tag properties that depend on it. The thumbnail
 * is fetched on demand through a loader and kept once set.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Services.Catalog;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels.Catalog;

public sealed record CatalogOption<T>(T Value, string Label);

public sealed partial class CatalogItemCardViewModel : ObservableObject
{
    /// <summary>
    /// Rejecting a null summary here lets every derived property read Summary without null checks.
    /// </summary>
    public CatalogItemCardViewModel(CatalogItemSummary summary) { Summary = summary ?? throw new ArgumentNullException(nameof(summary)); }

    public CatalogItemSummary Summary { get; }

    public Guid ItemId => Summary.ItemId;

    public string Name => Summary.Name;

    public string HandleText => FormatHandle(Summary.Handle);

    public string KindText => Summary.Kind == CatalogKind.LedRules ? CatalogStrings.Item_RuleSet : CatalogStrings.Item_Profile;

    /// <summary>
    /// Install status takes priority; any other state falls back to the rule-set or profile label.
    /// </summary>
    public string TagText => InstallState switch
    {
        CatalogInstallState.Installed => CatalogStrings.Installed,
        CatalogInstallState.UpdateAvailable => CatalogStrings.UpdateAvailable,
        _ => KindText
    };

    public string KindEyebrow => KindText.ToUpper(CultureInfo.CurrentCulture);

    public bool IsOfficial => Summary.Official;

    public string RatingText => FormatRating(Summary.Rating);

    public bool ShowsRating => Summary.Rating != null;

    public string LikesText => Summary.Likes.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// The extra notifications are needed because these three properties are computed from
    /// InstallState and raise no change events of their own.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsInstalled)), NotifyPropertyChangedFor(nameof(HasUpdate)), NotifyPropertyChangedFor(nameof(TagText))]
    public partial CatalogInstallState InstallState { get; set; }

    public bool IsInstalled => InstallState == CatalogInstallState.Installed;

    public bool HasUpdate => InstallState == CatalogInstallState.UpdateAvailable;

    [ObservableProperty]
    public partial System.Windows.Media.ImageSource? Thumbnail { get; private set; }

    internal static string FormatHandle(string? handle) => string.Format(CultureInfo.CurrentCulture, CatalogStrings.HandleFormat, handle ?? string.Empty);

    /// <summary>
    /// With an en-US culture, an average of 4.26 and a count of 1234 give "4.3" and "1,234" to the
    /// format. A null rating gives an empty string, which matches ShowsRating being false.
    /// </summary>
    internal static string FormatRating(CatalogRating? rating) => rating is null ? string.Empty : string.Format(CultureInfo.CurrentCulture, CatalogStrings.RatingFormat, rating.Average.ToString("0.0", CultureInfo.CurrentCulture), rating.Count.ToString("N0", CultureInfo.CurrentCulture));

    internal async Task LoadThumbnailAsync(ICatalogThumbnailLoader loader, CancellationToken cancellationToken)
    {
        var source = Summary.Thumbnail;
        // Returning early when there is no source or a thumbnail is already loaded keeps repeated
        // calls from fetching it again.
        if (source is null || Thumbnail is not null)
        {
            return;
        }
        // Cancellation is ignored only when this token requested it, and Thumbnail then stays null
        // so a later call can retry. Other exceptions reach the caller.
        try
        {
            Thumbnail = await loader.LoadAsync(source, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
}
