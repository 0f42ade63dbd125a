using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Resources.Strings;
using SimOs.Services.Catalog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.ViewModels.Catalog;

/// <summary>
/// The item detail dialog. It owns the interactive half of the dialog —
/// likes, stars, reports and the account prompts — and describes the card
/// it was opened from.
///
/// A Like or a star needs the install on record, so the first one confirms
/// the installation first. Report is the reverse: a person who found an item
/// concerning should still be able to say so after uninstalling the evidence.
/// </summary>
public sealed partial class CatalogItemDetailViewModel : ObservableObject
{
    private readonly ICatalogApiClient _client;
    private readonly Func<Task> _install;
    private readonly Func<int?> _installedVersion;
    private readonly Func<Task> _signIn;
    private readonly Action<Uri> _openInBrowser;

    /// <summary>
    /// The viewer block from the last read, or null before the details have loaded.
    /// </summary>
    private CatalogViewer? _viewer;
    private bool _applying;

    /// <summary>
    /// The last rating started from the star bar; the view follows the value
    /// through <see cref="Stars"/> alone.
    /// </summary>
    internal Task PendingRating { get; private set; } = Task.CompletedTask;

    internal CatalogItemDetailViewModel(
        CatalogItemCardViewModel card,
        ICatalogApiClient client,
        Func<Task> install,
        Func<int?> installedVersion,
        Func<Task> signIn,
        Action<Uri> openInBrowser)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(install);
        ArgumentNullException.ThrowIfNull(installedVersion);
        ArgumentNullException.ThrowIfNull(signIn);
        ArgumentNullException.ThrowIfNull(openInBrowser);

        Card = card;
        _client = client;
        _install = install;
        _installedVersion = installedVersion;
        _signIn = signIn;
        _openInBrowser = openInBrowser;
        // Seeded from the row so the count shows before the details read replaces it.
        LikeCount = card.Summary.Likes;

        // A confirmed install changes the card's install state — the dialog's
        // like becomes available at once.
        card.PropertyChanged += (_, e) =>
        {
            // Only install-state changes matter here; other card properties leave the like and
            // rate flags alone.
            if (e.PropertyName == nameof(CatalogItemCardViewModel.InstallState))
            {
                NotifyLikeAndRateState();
            }
        };
    }

    /// <summary>The row this dialog describes — the same object the row shell draws.</summary>
    public CatalogItemCardViewModel Card { get; }

    public string Name => Card.Name;

    public string HandleText => Card.HandleText;

    public string KindText => Card.KindText;

    public string LicenseText => DescribeLicense(Card.Summary.License);

    public string RatingText => Card.RatingText;

    internal static string DescribeLicense(string license) => license switch
    {
        "cc-by-4.0" => CatalogStrings.License_CcBy,
        "cc-by-nc-4.0" => CatalogStrings.License_CcByNc,
        "cc-by-nd-4.0" => CatalogStrings.License_CcByNd,
        "arr" => CatalogStrings.License_Arr,
        _ => CatalogStrings.License_Unknown
    };

    // The details read. Empty until the read lands.

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDescription))]
    public partial string Description { get; private set; } = string.Empty;

    public bool HasDescription => Description.Length > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBasedOn))]
    public partial string BasedOnText { get; private set; } = string.Empty;

    public bool HasBasedOn => BasedOnText.Length > 0;

    [ObservableProperty]
    public partial IReadOnlyList<string> Versions { get; private set; } = Array.Empty<string>();

    [ObservableProperty]
    public partial bool IsLoading { get; private set; } = true;

    // Interactive state — seeded from the viewer block, confirmed by the server.

    /// <summary>
    /// The modal's sign-in state. Signing in inside the dialog, or dropping the account
    /// behind it, flips it at once — so the rating bar never waits on the list to reload.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLikeAndRate))]
    [NotifyPropertyChangedFor(nameof(ShowsSignInToRate))]
    [NotifyPropertyChangedFor(nameof(ShowsInstallToRate))]
    [NotifyPropertyChangedFor(nameof(ShowsRatingControl))]
    [NotifyPropertyChangedFor(nameof(ShowsOwnItem))]
    [NotifyPropertyChangedFor(nameof(IsLikeEnabled))]
    public partial bool IsSignedIn { get; set; }

    /// <summary>Whether accounts are switched on; every account control follows it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsAccountActions))]
    [NotifyPropertyChangedFor(nameof(CanLikeAndRate))]
    [NotifyPropertyChangedFor(nameof(ShowsSignInToRate))]
    [NotifyPropertyChangedFor(nameof(ShowsInstallToRate))]
    [NotifyPropertyChangedFor(nameof(ShowsRatingControl))]
    [NotifyPropertyChangedFor(nameof(ShowsOwnItem))]
    [NotifyPropertyChangedFor(nameof(IsLikeEnabled))]
    public partial bool IsAccountOn { get; set; } = true;

    /// <summary>Whether the current viewer owns the item — the server's answer, not the row's.</summary>
    public bool IsOwner => _viewer?.Owner == true;

    /// <summary>
    /// Whether the viewer is signed in, not the owner, and has a copy on record or installed —
    /// the only state in which the rating bar is actionable.
    /// </summary>
    public bool CanLikeAndRate =>
        IsAccountOn && IsSignedIn && !IsOwner && (IsInstallRecorded || IsInstalledLocally);

    /// <summary>Whether the item is installed on this machine right now.</summary>
    public bool IsInstalledLocally => Card.InstallState != CatalogInstallState.NotInstalled;

    /// <summary>Whether the account and this copy are on record.</summary>
    private bool IsInstallRecorded => _viewer?.Installed == true || InstalledThisSession;

    /// <summary>
    /// The dialog's like button is available when the viewer may like, and also while signed
    /// out — the click is what reveals the sign-in prompt.
    /// </summary>
    public bool IsLikeEnabled => !IsSignedIn || CanLikeAndRate;

    /// <summary>The bar's sign-in prompt: interactive, but there is no account behind it yet.</summary>
    public bool ShowsSignInToRate => IsAccountOn && !IsSignedIn;

    /// <summary>Whether the rating area is shown for a signed-in viewer who does not own the item.</summary>
    public bool ShowsRatingControl => IsAccountOn && IsSignedIn && !IsOwner;

    /// <summary>
    /// Owners cannot like or rate their own item.
    /// </summary>
    public bool ShowsOwnItem => IsAccountOn && IsSignedIn && IsOwner;

    /// <summary>
    /// A signed-in viewer who may rate but has not installed: the bar is replaced by
    /// Install to rate.
    /// </summary>
    public bool ShowsInstallToRate => IsAccountOn && IsSignedIn && !IsOwner && !CanLikeAndRate;
    public bool ShowsAccountActions => IsAccountOn;

    [ObservableProperty]
    public partial bool IsLiked { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LikesText))]
    public partial long LikeCount { get; private set; }

    public string LikesText => LikeCount.ToString("N0", CultureInfo.CurrentCulture);

    [ObservableProperty]
    public partial double Stars { get; set; }

    [ObservableProperty]
    public partial bool IsReported { get; private set; }

    /// <summary>Whether the status area means "no account to rate with" rather than a failed action.</summary>
    [ObservableProperty]
    public partial bool ShowsSignInPrompt { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    public partial string StatusMessage { get; set; } = string.Empty;

    public bool HasStatusMessage => StatusMessage.Length > 0;

    // The read the dialog opens with: the long description and whatever the row did not carry.

    internal async Task<CatalogFailure?> LoadAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        try
        {
            var response = await _client.GetItemAsync(Card.ItemId, cancellationToken);
            // A response without a value returns its failure to the caller and leaves the dialog's
            // fields as they were; IsLoading still clears in the finally.
            if (response.Value is not { } detail)
            {
                return response.Failure;
            }

            Apply(detail);
            return null;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Apply(CatalogItemDetail detail)
    {
        _viewer = detail.Viewer;
        Description = detail.Description;
        // Each source becomes one line. A source missing its name or handle is shown as removed
        // rather than dropped, so the count of sources stays visible.
        BasedOnText = string.Join(Environment.NewLine, detail.BasedOn.Select(source =>
            source is { Name: { } name, Handle: { } handle }
                ? string.Format(CultureInfo.CurrentCulture, CatalogStrings.BasedOnFormat, name, handle)
                : CatalogStrings.BasedOnRemoved));
        var details = new List<string>();
        details.AddRange(detail.Versions.Select(version =>
            string.Format(CultureInfo.CurrentCulture, CatalogStrings.VersionFormat, version.Version,
                version.PublishedAt?.LocalDateTime.ToString("d", CultureInfo.CurrentCulture) ?? string.Empty,
                version.Handle)));
        Versions = details;

        LikeCount = detail.Summary.Likes;
        IsLiked = detail.Viewer?.Liked == true;
        IsReported = detail.Viewer?.Reported == true;
        // A viewer with no stars, or no viewer block, seeds the bar at 0 without triggering a
        // rating.
        RestoreStars(detail.Viewer?.Stars ?? 0);

        // These flags depend on _viewer, which has no change notice of its own, so they are raised
        // by hand after it is replaced.
        OnPropertyChanged(nameof(IsOwner));
        OnPropertyChanged(nameof(CanLikeAndRate));
        OnPropertyChanged(nameof(IsLikeEnabled));
        OnPropertyChanged(nameof(ShowsRatingControl));
        OnPropertyChanged(nameof(ShowsInstallToRate));
        OnPropertyChanged(nameof(ShowsOwnItem));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLikeAndRate))]
    [NotifyPropertyChangedFor(nameof(ShowsInstallToRate))]
    [NotifyPropertyChangedFor(nameof(IsLikeEnabled))]
    public partial bool InstalledThisSession { get; set; }

    /// <summary>
    /// IsInstalledLocally reads the card's install state, so the flags derived from it are raised
    /// together whenever that state moves.
    /// </summary>
    private void NotifyLikeAndRateState()
    {
        OnPropertyChanged(nameof(IsInstalledLocally));
        OnPropertyChanged(nameof(CanLikeAndRate));
        OnPropertyChanged(nameof(IsLikeEnabled));
        OnPropertyChanged(nameof(ShowsInstallToRate));
    }

    partial void OnIsAccountOnChanged(bool value)
    {
        // A sign-in prompt must not surface behind the toggle while accounts are off.
        if (!value)
        {
            ShowsSignInPrompt = false;
        }
    }

    partial void OnStarsChanged(double oldValue, double newValue)
    {
        // Programmatic restores set _applying, so only a user change reaches the checks below; an
        // unchanged value is ignored too.
        if (_applying || newValue == oldValue)
        {
            return;
        }

        // A value outside 1–5, or a viewer who may not rate, snaps the bar back to the old value
        // rather than sending it. Only a signed-out viewer gets the sign-in prompt; an owner or a
        // viewer without an install just sees the bar revert.
        if (!CanLikeAndRate || newValue is < 1 or > 5)
        {
            RestoreStars(oldValue);
            if (!IsSignedIn)
            {
                PromptSignIn();
            }
            return;
        }

        // The star bar can report fractions; 3.6 rounds to 4 before it is sent. The old value is
        // kept so a failed rating can put the bar back.
        PendingRating = RateAsync((int)Math.Round(newValue), oldValue);
    }

    // Actions.

    [RelayCommand]
    private Task InstallAsync() => _install();

    [RelayCommand]
    private async Task SignInAsync()
    {
        // The prompt is cleared before signing in so it does not linger whether or not the sign-in
        // completes.
        ShowsSignInPrompt = false;

        // With the account off there is nothing to sign into.
        if (IsAccountOn)
        {
            await _signIn();
        }
    }

    [RelayCommand]
    private async Task ToggleLikeAsync()
    {
        if (!IsSignedIn)
        {
            PromptSignIn();
            return;
        }

        if (!CanLikeAndRate)
        {
            // Re-raise the state so a toggled heart reverts to the recorded value.
            OnPropertyChanged(nameof(IsLiked));
            return;
        }

        // The target value is computed before any await, so it reflects the heart as it was when
        // clicked.
        var liked = !IsLiked;
        // The install is recorded before the like is sent; on failure IsLiked is re-raised so the
        // heart returns to its recorded value.
        if (await RecordLocalInstallAsync() is { } install)
        {
            OnPropertyChanged(nameof(IsLiked));
            ShowFailure(install);
            return;
        }

        var response = await _client.SetLikeAsync(Card.ItemId, liked);
        if (response.Failure is { } failure)
        {
            OnPropertyChanged(nameof(IsLiked));
            ShowFailure(failure);
            return;
        }

        IsLiked = liked;
        // The count is adjusted locally instead of re-read; Math.Max keeps it from going below
        // zero, e.g. an unlike at 0 stays 0.
        LikeCount = Math.Max(0, LikeCount + (liked ? 1 : -1));
        StatusMessage = string.Empty;
    }

    [RelayCommand]
    private async Task ReportAsync(CatalogReportReason reason)
    {
        // With accounts off the report control is inert and gives no sign-in prompt.
        if (!IsAccountOn)
        {
            return;
        }

        // A report is the way to contest something already installed, so it is not gated
        // on the install record.
        if (!IsSignedIn)
        {
            PromptSignIn();
            return;
        }

        // A failed report carries no Value, so Failure is taken as set here.
        var response = await _client.ReportAsync(Card.ItemId, reason);
        if (response.Value is not { } report)
        {
            ShowFailure(response.Failure!);
            return;
        }

        IsReported = true;
        StatusMessage = CatalogStrings.Report_Sent;
        if (reason == CatalogReportReason.Copyright && report.TakedownFormUrl is { Scheme: "https" } form)
        {
            _openInBrowser(form);
        }
    }

    // Ratings.

    private async Task RateAsync(int stars, double previous)
    {
        if (await RecordLocalInstallAsync() is { } install)
        {
            RestoreStars(previous);
            ShowFailure(install);
            return;
        }

        var response = await _client.RateAsync(Card.ItemId, stars);
        if (response.Failure is { } failure)
        {
            RestoreStars(previous);
            ShowFailure(failure);
            return;
        }

        StatusMessage = string.Empty;
    }

    // Install to rate: the confirmation a Like or a star implies.

    private async Task<CatalogFailure?> RecordLocalInstallAsync()
    {
        // Once the install is on record, by the server's viewer block or by this session, no
        // further grant is requested.
        if (IsInstallRecorded)
        {
            return null;
        }

        // A null version means nothing is installed here, so there is nothing to confirm and the
        // action fails with InstallRequired.
        if (_installedVersion() is not { } version)
        {
            return new CatalogFailure(CatalogError.InstallRequired);
        }

        var install = await _client.RequestGrantAsync(Card.ItemId, version);
        if (install.Failure is { } failure)
        {
            return failure;
        }

        // A fresh read after the grant picks up the server's viewer state, including a like count
        // and liked flag that may have moved. If that read yields no viewer, InstalledThisSession
        // stands in so the same grant is not requested again.
        var response = await _client.GetItemAsync(Card.ItemId);
        if (response.Value?.Viewer is { } viewer)
        {
            // Replacing _viewer raises no change notice itself; the derived flags are refreshed by
            // the callers' later updates or the next Apply.
            _viewer = viewer;
            LikeCount = response.Value.Summary.Likes;
            IsLiked = viewer.Liked;
        }
        else
        {
            InstalledThisSession = true;
        }

        return null;
    }

    /// <summary>
    /// Writes Stars with _applying set so OnStarsChanged does not treat the write as a new rating.
    /// The finally keeps the flag from sticking if a handler throws.
    /// </summary>
    private void RestoreStars(double value)
    {
        _applying = true;
        try
        {
            Stars = value;
        }
        finally
        {
            _applying = false;
        }
    }

    // The prompts.

    /// <summary>
    /// Points the viewer at account sign-in with a localized, non-blaming message.
    /// The technical failure is deliberately not surfaced — the viewer most often
    /// has no account at all. Ignored while accounts are off: an inert control
    /// gives no account hints.
    /// </summary>
    private void PromptSignIn()
    {
        if (!IsAccountOn)
        {
            return;
        }

        // The sign-in prompt replaces any earlier status text so the two never show at once.
        StatusMessage = string.Empty;
        ShowsSignInPrompt = true;
    }

    private void ShowFailure(CatalogFailure failure)
    {
        switch (failure.Error)
        {
            // A signed-out failure becomes the sign-in prompt; the technical error is not shown.
            case CatalogError.SignedOut:
                PromptSignIn();
                break;
            case CatalogError.InstallRequired:
                StatusMessage = CatalogStrings.InstallToRate;
                break;
            case CatalogError.OwnItem:
                StatusMessage = CatalogStrings.OwnItem;
                break;
            // Only the reports limit has its own message; other rate limits fall to the generic
            // failure.
            case CatalogError.TooManyRequests when failure.Limit == CatalogLimit.Reports:
                StatusMessage = CatalogStrings.Report_TooMany;
                break;
            default:
                StatusMessage = CatalogStrings.Action_Failed;
                break;
        }
    }
}
