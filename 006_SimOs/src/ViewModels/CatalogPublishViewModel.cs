/*
 * Drives a dialog that publishes local content to a catalog service. It gathers a name,
 * description, license and handle, then moves a CatalogPublishState through sign-in, handle claim,
 * reading the item the content came from, building and checking the package, uploading and polling
 * until the catalog settles. The caller constructs it, awaits InitializeAsync once, then calls
 * PrimaryAsync on each button press; each press does one step and leaves State telling the view
 * what comes next. _source, _sourceFailure, _prepared and _signInAgain carry results from one
 * press to the next, and the CatalogPublishedItems store records what was published so later
 * presses send new versions.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Content.Sharing;
using SimOs.Core.Logging;
using SimOs.Services.Account;
using SimOs.Services.Catalog;

namespace SimOs.ViewModels;

public sealed partial class CatalogPublishViewModel : ObservableObject
{
    /// <summary>
    /// Name is clipped to this at construction, and the source item's name in a based-on entry is
    /// clipped to it; PublishAsync trims later edits to Name but does not clip them.
    /// </summary>
    public const int MaxNameLength = 64;
    /// <summary>
    /// A non-blank description is trimmed and then cut to this many characters when the upload is
    /// built.
    /// </summary>
    public const int MaxDescriptionLength = 2000;

    /// <summary>
    /// With MaxPolls at 15 the wait after an upload is at most 15 delays of 2 seconds, about 30
    /// seconds plus request time, before StillValidating is shown.
    /// </summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private static readonly Regex HandlePattern = new("^[A-Za-z0-9_-]{3,20}$", RegexOptions.CultureInvariant);

    internal const int MaxPolls = 15;

    private readonly CatalogPublishContent _content;
    private readonly byte[]? _thumbnailPng;
    private readonly ICatalogApiClient _client;
    private readonly IAccountSession _session;
    private readonly CatalogPublishedItems _published;
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerAdapter? _logger;

    /// <summary>
    /// The last upload that was built. A retry with the same fields and target reuses it, package
    /// bytes and Guid included, instead of building again.
    /// </summary>
    private PreparedPublish? _prepared;
    /// <summary>
    /// The catalog item the content was installed from, once read. A source with no Viewer is read
    /// again after sign-in and before publishing.
    /// </summary>
    private CatalogItemDetail? _source;
    /// <summary>
    /// Failure from the most recent read of the source; PublishAsync turns it into a state when
    /// _source is still null.
    /// </summary>
    private CatalogFailure? _sourceFailure;
    /// <summary>
    /// Set when the catalog asks for a scope, so the next sign-in signs out first; a plain
    /// SignedOut failure clears it.
    /// </summary>
    private bool _signInAgain;
    private bool _thumbnailDecoded;
    private ImageSource? _thumbnail;

    public CatalogPublishViewModel(
        CatalogPublishContent content,
        byte[]? thumbnailPng,
        ICatalogApiClient client,
        IAccountSession session,
        CatalogPublishedItems published,
        TimeProvider? timeProvider = null,
        ILoggerAdapter? logger = null)
    {
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _published = published ?? throw new ArgumentNullException(nameof(published));
        // An empty array counts as no thumbnail, which blocks publishing below.
        _thumbnailPng = thumbnailPng is { Length: > 0 } ? thumbnailPng : null;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _logger = logger;

        // A 70-character name starts as its first 64 characters.
        Name = Clip(content.Name.Trim(), MaxNameLength);
        SelectedLicense = Licenses[0];
        // First guess from the local record; ResolveSourceAsync sets it when the viewer owns the
        // source, and a vanished item clears it.
        IsNewVersion = published.Find(content.LocalKey) is not null;

        // Blocked disables the primary button for good and skips the sign-in check, so
        // PublishAsync can assume _thumbnailPng is not null.
        if (_thumbnailPng is null)
        {
            SetState(CatalogPublishState.Blocked, Resources.Strings.SharingStrings.Publish_Status_ThumbnailFailed);
            return;
        }

        // Otherwise State keeps its default value until a press or InitializeAsync changes it.
        if (session.State.Status != AccountStatus.SignedIn)
        {
            SetState(CatalogPublishState.SignInRequired, Resources.Strings.SharingStrings.Publish_Status_SignIn);
        }
    }

    public IReadOnlyList<CatalogLicenseOption> Licenses => CatalogLicenseOption.All;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPrimary))]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private CatalogLicenseOption _selectedLicense;

    /// <summary>
    /// False only after ForceNonCommercial locks the license; a fresh read of the source sets it
    /// back to true.
    /// </summary>
    [ObservableProperty]
    public partial bool CanChooseLicense { get; private set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLicenseNote))]
    public partial string? LicenseNote { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBasedOn))]
    public partial string? BasedOnText { get; private set; }

    [ObservableProperty]
    public partial bool IsNewVersion { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPrimary))]
    private string _handle = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHandleError))]
    public partial string? HandleError { get; private set; }

    /// <summary>
    /// Every change of State raises change notifications for all the derived properties listed
    /// here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrimaryText))]
    [NotifyPropertyChangedFor(nameof(CloseText))]
    [NotifyPropertyChangedFor(nameof(CanPrimary))]
    [NotifyPropertyChangedFor(nameof(IsHandleRequired))]
    [NotifyPropertyChangedFor(nameof(IsValidating))]
    [NotifyPropertyChangedFor(nameof(IsProblem))]
    [NotifyPropertyChangedFor(nameof(IsPublished))]
    [NotifyPropertyChangedFor(nameof(IsEditable))]
    public partial CatalogPublishState State { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    public partial string? Message { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPrimary))]
    [NotifyPropertyChangedFor(nameof(IsEditable))]
    public partial bool IsBusy { get; private set; }

    /// <summary>The finished board, or <see langword="null"/> when the bytes were not readable.</summary>
    public ImageSource? Thumbnail
    {
        // Decodes on first read and caches the result, a null from unreadable bytes included, so
        // decoding is not retried.
        get
        {
            if (!_thumbnailDecoded)
            {
                _thumbnailDecoded = true;
                _thumbnail = Decode(_thumbnailPng);
            }
            return _thumbnail;
        }
    }

    public bool HasLicenseNote => LicenseNote is not null;
    public bool HasBasedOn => BasedOnText is not null;
    public bool HasHandleError => HandleError is not null;
    public bool HasMessage => Message is not null;

    public bool IsHandleRequired => State == CatalogPublishState.HandleRequired;
    public bool IsValidating => State == CatalogPublishState.Validating;

    /// <summary>
    /// True for the three outcome states that carry a problem message.
    /// </summary>
    public bool IsProblem => State is CatalogPublishState.Rejected
        or CatalogPublishState.Failed
        or CatalogPublishState.Blocked;

    public bool IsPublished => State == CatalogPublishState.Published;

    /// <summary>The fields stay where they were written until the outcome has been seen.</summary>
    public bool IsEditable => !IsBusy && State is not (CatalogPublishState.Validating or CatalogPublishState.Published);

    /// <summary>
    /// Published gives empty text, as CanPrimary is false there.
    /// </summary>
    public string PrimaryText => State switch
    {
        CatalogPublishState.SignInRequired => Resources.Strings.SharingStrings.Publish_Dialog_SignIn,
        CatalogPublishState.Published => string.Empty,
        _ => Resources.Strings.SharingStrings.Publish_Dialog_Primary,
    };

    public string CloseText => State == CatalogPublishState.Published
        ? Resources.Strings.CommonStrings.Close
        : Resources.Strings.CommonStrings.Cancel;

    /// <summary>
    /// Example: a Name of "  " trims to nothing, so the button is off, except in SignInRequired,
    /// which needs no fields. HandleRequired also needs a non-blank Handle.
    /// </summary>
    public bool CanPrimary => !IsBusy && State switch
    {
        CatalogPublishState.Validating
            or CatalogPublishState.Published
            or CatalogPublishState.Blocked => false,
        CatalogPublishState.SignInRequired => true,
        CatalogPublishState.HandleRequired => Name.Trim().Length > 0 && Handle.Trim().Length > 0,
        _ => Name.Trim().Length > 0,
    };

    /// <summary>
    /// Editing a field after a Rejected or Failed outcome returns to Idle and drops the message;
    /// Blocked and other states stay.
    /// </summary>
    partial void OnNameChanged(string value) => ClearOutcome();
    partial void OnDescriptionChanged(string value) => ClearOutcome();
    partial void OnSelectedLicenseChanged(CatalogLicenseOption value) => ClearOutcome();

    /// <summary>
    /// Editing the handle only clears its error; the state stays HandleRequired.
    /// </summary>
    partial void OnHandleChanged(string value) => HandleError = null;

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Only content installed from a catalog item and not yet published by this user needs its
        // source; published content goes out as a new version of the recorded item.
        if (_content.Origin is not null && _published.Find(_content.LocalKey) is null)
        {
            await ResolveSourceAsync(cancellationToken).ConfigureAwait(true);
        }
    }

    private static string Clip(string value, int length)
        => value.Length > length ? value[..length] : value;

    private static ImageSource? Decode(byte[]? png)
    {
        if (png is null)
        {
            return null;
        }

        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, and Freeze lets the image be used from
            // other threads.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(png, writable: false);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or ArgumentException or InvalidOperationException)
        {
            // Unreadable bytes show no image. The plain file still sent does not.
            return null;
        }
    }

    private static string SourceLicense(CatalogItemDetail source, int version)
    {
        // Uses the license recorded for the installed version, falling back to the item's current
        // license when that version is not listed.
        var recorded = source.Versions.FirstOrDefault(candidate => candidate.Version == version);
        return recorded?.License ?? source.Summary.License;
    }

    private static int NewestVersion(CatalogItemDetail item)
    {
        // Example: versions 1 and 3 with CurrentVersion 2 give 3; no versions and a null
        // CurrentVersion give 1.
        return item.Versions.Select(version => version.Version).Append(item.Summary.CurrentVersion ?? 1).Max();
    }

    private static string RefusalMessage(CatalogPackageRefusal refusal)
    {
        // MapRequired reuses a status string; any refusal not listed maps to the unreadable
        // message.
        return refusal switch
        {
            CatalogPackageRefusal.TooLarge => Resources.Strings.SharingStrings.Publish_Rejected_TooLarge,
            CatalogPackageRefusal.NewerVersion => Resources.Strings.SharingStrings.Publish_Rejected_NewerVersion,
            CatalogPackageRefusal.MissingCapability => Resources.Strings.SharingStrings.Publish_Rejected_MissingCapability,
            CatalogPackageRefusal.WrongKind => Resources.Strings.SharingStrings.Publish_Rejected_WrongKind,
            CatalogPackageRefusal.TooComplex => Resources.Strings.SharingStrings.Publish_Rejected_TooComplex,
            CatalogPackageRefusal.MapRequired => Resources.Strings.SharingStrings.Publish_Status_NoLedMap,
            CatalogPackageRefusal.IncompatibleMap => Resources.Strings.SharingStrings.Publish_Rejected_IncompatibleMap,
            CatalogPackageRefusal.TimedOut => Resources.Strings.SharingStrings.Publish_Rejected_TimedOut,
            _ => Resources.Strings.SharingStrings.Publish_Rejected_Unreadable,
        };
    }

    /// <summary>
    /// Setting a null message clears the one shown.
    /// </summary>
    private void SetState(CatalogPublishState state, string? message)
    {
        State = state;
        Message = message;
    }

    private void ClearOutcome()
    {
        // Only outcomes that an edit could change are cleared; Blocked, HandleRequired and
        // SignInRequired are kept.
        if (State is CatalogPublishState.Rejected or CatalogPublishState.Failed)
        {
            SetState(CatalogPublishState.Idle, null);
        }
    }

    private async Task ResolveSourceAsync(CancellationToken cancellationToken)
    {
        var origin = _content.Origin!;
        // On failure _sourceFailure is overwritten but _source keeps any earlier value.
        var response = await _client.GetItemAsync(origin.CatalogItemId, cancellationToken).ConfigureAwait(true);

        _sourceFailure = response.Failure;
        var source = response.Value;
        if (source is null)
        {
            _logger?.LogInformation("The catalog item {0} this was installed from could not be read: {1}",
                origin.CatalogItemId, response.Failure?.Error);
            return;
        }

        _source = source;
        // Resets the license lock and note before applying this read's license rule.
        CanChooseLicense = true;
        LicenseNote = null;

        // Content whose source the viewer owns is published as a new version of that item, with no
        // based-on credit.
        if (source.Viewer?.Owner == true)
        {
            BasedOnText = null;
            IsNewVersion = true;
            return;
        }

        // The credit line is shown even without viewer details, but the license rule needs them.
        BasedOnText = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Resources.Strings.SharingStrings.Publish_BasedOn_Format, source.Summary.Name, source.Summary.Handle);

        // Without viewer details the license check waits; SignInAsync and PublishAsync read the
        // source again.
        if (source.Viewer is null)
        {
            return;
        }

        var sourceLicense = SourceLicense(source, origin.CatalogVersion);
        // A non-commercial source forces the same license, an attribution-only source leaves the
        // choice free, and any other license blocks publishing.
        if (sourceLicense == "cc-by-nc-4.0")
        {
            ForceNonCommercial();
        }
        else if (sourceLicense != "cc-by-4.0")
        {
            SetState(CatalogPublishState.Blocked, Resources.Strings.SharingStrings.Publish_Status_DerivativeNotAllowed);
        }
    }

    private void ForceNonCommercial()
    {
        // Setting SelectedLicense runs ClearOutcome, so a Rejected or Failed state also goes back
        // to Idle here.
        SelectedLicense = Licenses.First(option => option.Id == "cc-by-nc-4.0");
        CanChooseLicense = false;
        LicenseNote = Resources.Strings.SharingStrings.Publish_License_MustStayNc;
    }

    /// <summary>The dialog's primary button: sign in, claim the handle, or publish, as the state asks.</summary>
    public async Task PrimaryAsync(CancellationToken cancellationToken)
    {
        // Checked again because the method can be called without going through the view's button
        // state.
        if (!CanPrimary)
        {
            return;
        }

        // Busy turns off editing and the button; the finally block clears it even when a step
        // throws or is cancelled.
        IsBusy = true;
        try
        {
            if (State == CatalogPublishState.SignInRequired)
            {
                // Signing in ends the press; the user presses again to publish.
                await SignInAsync(cancellationToken).ConfigureAwait(true);
                return;
            }

            // A claimed handle continues into publishing in the same press; a refused one stops
            // with HandleError set.
            if (State == CatalogPublishState.HandleRequired && !await SetHandleAsync(cancellationToken).ConfigureAwait(true))
            {
                return;
            }

            await PublishAsync(cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SignInAsync(CancellationToken cancellationToken)
    {
        if (_signInAgain)
        {
            // A ScopeRequired failure asked for a fresh sign-in, so the current session is dropped
            // first.
            await _session.SignOutAsync().ConfigureAwait(true);
            _signInAgain = false;
        }

        var state = await _session.SignInAsync(cancellationToken).ConfigureAwait(true);
        // A failed sign-in keeps SignInRequired and only restores its message.
        if (state.Status != AccountStatus.SignedIn)
        {
            Message = Resources.Strings.SharingStrings.Publish_Status_SignIn;
            return;
        }

        SetState(CatalogPublishState.Idle, null);
        // Work that could not be seen before can be seen now.
        if (_content.Origin is not null && _source?.Viewer is null && _published.Find(_content.LocalKey) is null)
        {
            await ResolveSourceAsync(cancellationToken).ConfigureAwait(true);
        }
    }

    /// <returns>True to continue publishing; false when the press ended here.</returns>
    private async Task<bool> SetHandleAsync(CancellationToken cancellationToken)
    {
        // Example: " @my_name " becomes "my_name" before matching and sending.
        var handle = Handle.Trim().TrimStart('@');
        if (!HandlePattern.IsMatch(handle))
        {
            HandleError = Resources.Strings.SharingStrings.Publish_Status_HandleInvalid;
            return false;
        }

        var response = await _client.SetHandleAsync(handle, cancellationToken).ConfigureAwait(true);
        // No failure means the handle was set.
        switch (response.Failure?.Error)
        {
            case null:
                return true;
            case CatalogError.HandleTaken:
                HandleError = Resources.Strings.SharingStrings.Publish_Status_HandleTaken;
                return false;
            case CatalogError.InvalidRequest:
                HandleError = Resources.Strings.SharingStrings.Publish_Status_HandleInvalid;
                return false;
            default:
                // Errors other than these two go through the shared failure handling with no
                // existing item.
                await ApplyFailureAsync(response.Failure, existing: null).ConfigureAwait(true);
                return false;
        }
    }

    private async Task PublishAsync(CancellationToken cancellationToken)
    {
        // A local record makes this a new version of that item; otherwise a new item is created.
        var existing = _published.Find(_content.LocalKey);
        IReadOnlyList<SharePackageBasedOn> basedOn = Array.Empty<SharePackageBasedOn>();

        // Only installed content that has not been published yet needs its source checked.
        if (existing is null && _content.Origin is { } origin)
        {
            if (_source?.Viewer is null)
            {
                await ResolveSourceAsync(cancellationToken).ConfigureAwait(true);
            }

            // An item gone from the catalog blocks for good; any other failure goes through
            // ApplyFailureAsync, with a generic failure when none was recorded.
            if (_source is null)
            {
                if (_sourceFailure?.Error == CatalogError.NotFound)
                {
                    SetState(CatalogPublishState.Blocked, Resources.Strings.SharingStrings.Publish_Status_SourceUnavailable);
                }
                else
                {
                    await ApplyFailureAsync(_sourceFailure ?? new CatalogFailure(CatalogError.Failed), null)
                        .ConfigureAwait(true);
                }
                return;
            }

            // ResolveSourceAsync blocks when the source's license allows no derivative.
            if (State == CatalogPublishState.Blocked)
            {
                return;
            }

            if (_source.Viewer?.Owner == true)
            {
                // The viewer's own source becomes the target, at its newest known version.
                existing = new CatalogPublishedItem(_source.Summary.ItemId, NewestVersion(_source));
            }
            else
            {
                // The credit keeps the installed version; the handle is clipped to 20, the longest
                // a handle can be.
                basedOn = new[]
                {
                    new SharePackageBasedOn(
                        origin.CatalogItemId,
                        origin.CatalogVersion,
                        Clip(_source.Summary.Name, MaxNameLength),
                        Clip(_source.Summary.Handle, 20)),
                };
            }
        }

        var name = Name.Trim();
        // A blank description is sent as null.
        var description = string.IsNullOrWhiteSpace(Description) ? null : Clip(Description.Trim(), MaxDescriptionLength);
        var licenseId = SelectedLicense.Id;

        // Records compare by value, so retrying after a failure with unchanged fields reuses the
        // upload, while changing the license or target builds a new one. basedOn is not compared.
        if (_prepared is null || !_prepared.Matches(name, description, licenseId, existing))
        {
            var bytes = BuildPackage(new SharePackageLicense(licenseId, basedOn));
            if (bytes is null)
            {
                SetState(CatalogPublishState.Failed, Resources.Strings.SharingStrings.Publish_Status_PackageFailed);
                return;
            }

            // The thumbnail is not null here because the constructor blocks without one; each
            // build gets a new Guid that retries reuse.
            var publish = new CatalogPublish(_content.Kind, bytes, _thumbnailPng!, name, description, Guid.CreateVersion7());
            _prepared = new PreparedPublish(name, description, licenseId, existing, publish);
        }

        // Set before sending, which turns off editing and the button while the request runs.
        SetState(CatalogPublishState.Validating, Resources.Strings.SharingStrings.Publish_Status_Validating);

        var sent = existing is null
            ? await _client.PublishItemAsync(_prepared.Publish, cancellationToken).ConfigureAwait(true)
            : await _client.PublishVersionAsync(
                existing.CatalogItemId, existing.Version, _prepared.Publish, cancellationToken).ConfigureAwait(true);

        // The local record is written with no cancellation token, so a cancel during polling
        // cannot lose which item and version were created.
        if (sent.Value is { } result)
        {
            _prepared = null;
            await _published.SetAsync(_content.LocalKey, new CatalogPublishedItem(result.ItemId, result.Version),
                CancellationToken.None).ConfigureAwait(true);
            _logger?.LogInformation("Published {0} as catalog item {1} version {2}",
                _content.Kind, result.ItemId, result.Version);
            await WaitForPublicationAsync(result, cancellationToken).ConfigureAwait(true);
            return;
        }

        await ApplyFailureAsync(sent.Failure, existing).ConfigureAwait(true);
    }

    private byte[]? BuildPackage(SharePackageLicense license)
    {
        byte[] bytes;
        try
        {
            // Any exception except out-of-memory and stack overflow is logged and turns into a
            // Failed state through a null result.
            bytes = _content.BuildPackage(license);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            _logger?.LogWarning("The catalog package could not be built: {0}", ex.Message);
            return null;
        }

        // The catalog gets the same guarantee the sender is owed: what was read back is what was sent.
        var kind = _content.Kind == CatalogKind.LedRules ? SharePackageKind.LedRules : SharePackageKind.LedProfile;
        var read = SharePackageReader.Read(bytes, kind);
        // The bytes must parse and carry the license that was asked for, or nothing is sent.
        if (read.Package is null || read.License?.License != license.License)
        {
            _logger?.LogWarning("The catalog package failed the local check: {0} {1}", read.Refusal, read.Detail);
            return null;
        }

        return bytes;
    }

    private async Task WaitForPublicationAsync(CatalogPublishResult result, CancellationToken cancellationToken)
    {
        var state = result.State;
        // The state returned by the upload is checked before the first delay, so an upload already
        // Published shows at once.
        for (var poll = 0; ; poll++)
        {
            switch (state)
            {
                case CatalogState.Published:
                {
                    // Version 1 gets the plain message; later versions get the version number in
                    // the text.
                    var message = result.Version == 1
                        ? Resources.Strings.SharingStrings.Publish_Status_Published
                        : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                            Resources.Strings.SharingStrings.Publish_Status_PublishedVersion_Format, result.Version);
                    SetState(CatalogPublishState.Published, message);
                    return;
                }
                case CatalogState.Rejected:
                    SetState(CatalogPublishState.Rejected, Resources.Strings.SharingStrings.Publish_Rejected_Unreadable);
                    return;
                case CatalogState.Quarantined:
                case CatalogState.Unpublished:
                case CatalogState.Deleting:
                    SetState(CatalogPublishState.Failed, Resources.Strings.SharingStrings.Publish_Status_TakenDown);
                    return;
            }

            // Checked after the state, so with MaxPolls 15 there are 15 delays and 15 reads before
            // giving up.
            if (poll >= MaxPolls)
            {
                SetState(CatalogPublishState.Failed, Resources.Strings.SharingStrings.Publish_Status_StillValidating);
                return;
            }

            // Cancellation ends the wait by throwing out of PrimaryAsync, which still clears
            // IsBusy.
            await Task.Delay(PollInterval, _timeProvider, cancellationToken).ConfigureAwait(true);

            var response = await _client.GetItemAsync(result.ItemId, cancellationToken).ConfigureAwait(true);
            var item = response.Value;
            // A failed read keeps the previous state; an item being removed overrides its
            // versions; a version not listed counts as Ready and keeps polling.
            state = item is null
                ? state
                : item.State is CatalogState.Unpublished or CatalogState.Deleting or CatalogState.Deleted
                    ? item.State
                    : item.Versions.FirstOrDefault(version => version.Version == result.Version)?.State
                        ?? CatalogState.Ready;
        }
    }

    private async Task ApplyFailureAsync(CatalogFailure? failure, CatalogPublishedItem? existing)
    {
        // A missing failure is handled as a generic Failed.
        failure ??= new CatalogFailure(CatalogError.Failed);
        _logger?.LogWarning("Publishing {0} to the catalog failed: {1}", _content.Kind, failure.Error);

        switch (failure.Error)
        {
            case CatalogError.SignedOut:
                _signInAgain = false;
                SetState(CatalogPublishState.SignInRequired, Resources.Strings.SharingStrings.Publish_Status_SignIn);
                break;
            case CatalogError.ScopeRequired:
                // The next sign-in signs out first so a new session is started.
                _signInAgain = true;
                SetState(CatalogPublishState.SignInRequired, Resources.Strings.SharingStrings.Publish_Status_SignInAgain);
                break;
            case CatalogError.HandleRequired:
                SetState(CatalogPublishState.HandleRequired, Resources.Strings.SharingStrings.Publish_Status_PickHandle);
                break;
            case CatalogError.DerivativeNotAllowed:
                // When the catalog requires the non-commercial license and another was chosen, it
                // is switched and locked, and the old upload is dropped so the next press builds
                // with it.
                if (failure.RequiredLicense == "cc-by-nc-4.0" && SelectedLicense.Id != "cc-by-nc-4.0")
                {
                    _prepared = null;
                    ForceNonCommercial();
                    SetState(CatalogPublishState.Idle, null);
                    break;
                }
                SetState(CatalogPublishState.Blocked, Resources.Strings.SharingStrings.Publish_Status_DerivativeNotAllowed);
                break;
            case CatalogError.DuplicateOfPublished:
                SetState(CatalogPublishState.Rejected, Resources.Strings.SharingStrings.Publish_Status_Duplicate);
                break;
            case CatalogError.InvalidPackage:
                SetState(CatalogPublishState.Rejected, RefusalMessage(failure.PackageRefusal));
                break;
            case CatalogError.TooLarge:
                SetState(CatalogPublishState.Rejected, Resources.Strings.SharingStrings.Publish_Rejected_TooLarge);
                break;
            case CatalogError.NotPublished:
            case CatalogError.NotFound:
                // For a new item these only end in a message; the local record is left alone.
                if (existing is null)
                {
                    SetState(CatalogPublishState.Failed, failure.Error == CatalogError.NotFound
                        ? Resources.Strings.SharingStrings.Publish_Status_Unavailable
                        : Resources.Strings.SharingStrings.Publish_Status_Failed);
                    break;
                }
                _prepared = null;
                // An item that is gone or being deleted loses its local record, so the next press
                // publishes a new item.
                if (failure.Error == CatalogError.NotFound ||
                    failure.State is CatalogState.Deleting or CatalogState.Deleted)
                {
                    await _published.RemoveAsync(_content.LocalKey, CancellationToken.None).ConfigureAwait(true);
                    IsNewVersion = false;
                }
                SetState(CatalogPublishState.Failed, Resources.Strings.SharingStrings.Publish_Status_TakenDown);
                break;
            case CatalogError.PreconditionFailed:
                // The catalog has a newer version: storing it makes the next press target that
                // version.
                if (existing is not null && failure.CurrentVersion is { } version)
                {
                    _prepared = null;
                    await _published.SetAsync(_content.LocalKey, existing with { Version = version },
                        CancellationToken.None).ConfigureAwait(true);
                    SetState(CatalogPublishState.Failed, Resources.Strings.SharingStrings.Publish_Status_UpdatedElsewhere);
                }
                else
                {
                    SetState(CatalogPublishState.Failed, Resources.Strings.SharingStrings.Publish_Status_Failed);
                }
                break;
            case CatalogError.QuotaExceeded:
                SetState(CatalogPublishState.Failed, Resources.Strings.SharingStrings.Publish_Status_ItemLimit);
                break;
            case CatalogError.TooManyRequests:
                SetState(CatalogPublishState.Failed, Resources.Strings.SharingStrings.Publish_Status_TooManyPublishes);
                break;
            case CatalogError.Held:
                SetState(CatalogPublishState.Failed, Resources.Strings.SharingStrings.Publish_Status_Held);
                break;
            case CatalogError.Suspended:
                SetState(CatalogPublishState.Failed, Resources.Strings.SharingStrings.Publish_Status_Suspended);
                break;
            case CatalogError.Unavailable:
                SetState(CatalogPublishState.Failed, Resources.Strings.SharingStrings.Publish_Status_Unavailable);
                break;
            case CatalogError.InvalidRequest:
                // Dropping the upload makes the next press build a new package with a new Guid.
                _prepared = null;
                SetState(CatalogPublishState.Failed, Resources.Strings.SharingStrings.Publish_Status_Failed);
                break;
            default:
                SetState(CatalogPublishState.Failed, Resources.Strings.SharingStrings.Publish_Status_Failed);
                break;
        }
    }

    /// <summary>Everything about one upload. Changing any of it makes the previous attempt not count.</summary>
    private sealed record PreparedPublish(
        string Name,
        string? Description,
        string LicenseId,
        CatalogPublishedItem? Target,
        CatalogPublish Publish)
    {
        /// <summary>
        /// Publish is not compared; the target matches by record value, item id and version alike.
        /// </summary>
        public bool Matches(string name, string? description, string licenseId, CatalogPublishedItem? target)
            => Name == name && Description == description && LicenseId == licenseId && Target == target;
    }
}
