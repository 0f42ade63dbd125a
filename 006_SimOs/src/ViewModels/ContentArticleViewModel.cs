/*
 * Loads a help article by id, hides it when its online feature gate is off, and exposes its title,
 * markdown body and empty-state flags to the view. LoadAsync and ShowAsync record the current
 * target and return context, then LoadArticleAsync fetches the article and its body and rebuilds
 * the render context. Navigate resolves in-content links in order: content routes through the
 * content navigation service, then device routes as an article-list fallback, then fixed page
 * routes. Changes to online switches or device context either reload the article or only rebuild
 * the render context. GoBack pops the article history, and Unload clears it and drops
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Sentry;
using SimOs.Core;
using SimOs.Core.Content;
using SimOs.Core.Content.Markdown;
using SimOs.Core.Logging;
using SimOs.Core.Network;
using SimOs.Resources.Strings;
using SimOs.Services;
using Wpf.Ui;

namespace SimOs.ViewModels;

public partial class ContentArticleViewModel : ViewModelBase, IMarkdownContentHost
{
    /// <summary>
    /// Lookup ignores case, so "/Settings" also opens the settings page; Navigate tries it only
    /// after content and device routes fail.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Type> NavigationTargets =
        new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            ["/home"] = typeof(Views.Pages.DashboardPage),
            ["/settings"] = typeof(Views.Pages.SettingsPage),
            ["/about"] = typeof(Views.Pages.AboutPage),
            ["/help"] = typeof(Views.Pages.ContentArticleListPage)
        };

    private readonly IContentService _contentService;
    private readonly IContentImageResolver _imageResolver;
    private readonly ILoggerAdapter<ContentArticleViewModel> _logger;
    private readonly INavigationService _navigationService;
    private readonly IContentNavigationService? _contentNavigationService;
    private readonly OnlineFeatures? _onlineFeatures;
    /// <summary>
    /// Holds earlier article targets; Navigate pushes one only when it replaces an open article,
    /// GoBack pops it, and LoadAsync(string) and Unload clear the stack.
    /// </summary>
    private readonly Stack<ContentArticleNavigationTarget> _history = new();

    private ContentArticleNavigationTarget? _currentTarget;
    /// <summary>
    /// Online requirement of the last loaded article, kept so a switch change can tell whether
    /// visibility flipped without fetching again.
    /// </summary>
    private string? _articleOnline;
    private bool _isOpen;
    /// <summary>
    /// Guards the PropertyChanged subscription so it is added at most once and removed in Unload.
    /// </summary>
    private bool _followsOnlineFeatures;

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private string? markdown;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private bool hasContent;

    [ObservableProperty]
    private bool showMissingArticle;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyStateTitle), nameof(EmptyStateDescription))]
    public partial bool IsArticleUnavailable { get; private set; }

    public ContentArticleViewModel(
        IContentService contentService,
        IContentImageResolver imageResolver,
        INavigationService navigationService,
        ILoggerAdapter<ContentArticleViewModel> logger,
        IContentNavigationService? contentNavigationService = null,
        IDeviceManagerService? deviceManagerService = null,
        ContextualHelpSession? contextualHelpSession = null,
        TimeProvider? timeProvider = null,
        OnlineFeatures? onlineFeatures = null)
    {
        _contentService = contentService;
        _imageResolver = imageResolver;
        _navigationService = navigationService;
        _logger = logger;
        _contentNavigationService = contentNavigationService;
        _onlineFeatures = onlineFeatures;
        // Created before RenderContext because CreateRenderContext reads
        // ContextualHelp.DeviceContext.
        ContextualHelp = new ContextualHelpViewModel(deviceManagerService, contextualHelpSession, timeProvider);
        ContextualHelp.DeviceContextChanged += OnDeviceContextChanged;
        RenderContext = CreateRenderContext();
    }

    public ContextualHelpViewModel ContextualHelp { get; }

    [ObservableProperty]
    private MarkdownRenderContext renderContext;

    public event EventHandler? ArticleReplaced;

    public string? RequestedHeading
    {
        get { return RenderContext.RequestedHeading; }
    }

    public ContentLedEditorContext? ReturnContext { get; private set; }

    public ContentDeviceNavigationTarget? ReturnDeviceSection { get; private set; }

    public string EmptyStateTitle
    {
        get
        {
            return IsArticleUnavailable
                ? SupportStrings.Article_UnavailableTitle
                : SupportStrings.Article_MissingTitle;
        }
    }

    public string EmptyStateDescription
    {
        get
        {
            return IsArticleUnavailable
                ? SupportStrings.Article_UnavailableDescription
                : SupportStrings.Article_MissingDescription;
        }
    }

    internal Task PendingReload { get; private set; } = Task.CompletedTask;

    public void Navigate(string target)
    {
        if (ContentNavigationRoute.TryParse(target, out var contentTarget))
        {
            if (contentTarget is ContentArticleNavigationTarget articleTarget
                && _contentNavigationService is { } contentNavigation)
            {
                // A link without its own editor context inherits the current one, so the next
                // article keeps the same return context.
                if (articleTarget.ReturnContext is null && ReturnContext is { } editorContext)
                {
                    articleTarget = articleTarget with { ReturnContext = editorContext };
                }
                // A device-section return applies only when there is no editor context, matching
                // ShowAsync, which drops ReturnDeviceSection whenever ReturnContext is set.
                if (articleTarget.ReturnDeviceSection is null
                    && articleTarget.ReturnContext is null
                    && ReturnDeviceSection is { } deviceSection)
                {
                    articleTarget = articleTarget with { ReturnDeviceSection = deviceSection };
                }

                // The current article is pushed before navigating so GoBack can restore it; the
                // push is undone below if the content service rejects the target.
                var pushOrigin = _isOpen && _currentTarget is not null;
                if (pushOrigin) { _history.Push(_currentTarget!); }

                if (contentNavigation.Navigate(articleTarget))
                {
                    // Raised only when an open article was replaced, not when the first article
                    // opens.
                    if (pushOrigin) { ArticleReplaced?.Invoke(this, EventArgs.Empty); }
                    return;
                }

                if (pushOrigin) { _history.Pop(); }
            }
            else if (contentTarget is not null && _contentNavigationService?.Navigate(contentTarget) == true)
            {
                return;
            }
        }

        // Device routes the content service did not take fall back to the article list: UltraLink
        // device routes report the device section unavailable, and other device routes report
        // missing context.
        if (ContentNavigationRoute.IsDeviceRoute(target)
            && _contentNavigationService?.Navigate(new ContentArticleListNavigationTarget(
                ContentNavigationRoute.IsUltraLinkDeviceRoute(target)
                    ? ContentArticleListFallbackReason.DeviceSectionUnavailable
                    : ContentArticleListFallbackReason.ContextUnavailable)) == true)
        {
            return;
        }

        if (NavigationTargets.TryGetValue(target, out var pageType))
        {
            _navigationService.Navigate(pageType);
            return;
        }

        // Unmatched targets are only logged; nothing navigates.
        _logger.LogWarning("A help content link points at an unknown target: {0}", target);
    }

    public void OpenExternalLink(Uri uri)
    {
        ContentLinkLauncher.Open(uri, _logger);
    }

    public ICommand? ResolveAction(MarkdownAction action)
    {
        return null;
    }

    internal Task LoadAsync(ContentArticleNavigationTarget target)
    {
        return ShowAsync(target);
    }

    private Task ShowAsync(ContentArticleNavigationTarget target)
    {
        _isOpen = true;
        _currentTarget = target;
        ReturnContext = target.ReturnContext;
        // Only one return path is kept, so the device id passed on prefers the editor context,
        // then the device section.
        ReturnDeviceSection = target.ReturnContext is null ? target.ReturnDeviceSection : null;
        return LoadArticleAsync(target.ArticleId, target.Heading,
            ReturnContext?.DeviceId ?? ReturnDeviceSection?.DeviceId);
    }

    internal Task LoadAsync(string? articleId)
    {
        // Opening by plain id starts fresh, with empty history and no return contexts; a null id
        // leaves the view not open, so switch changes will not reload it.
        _history.Clear();
        _isOpen = articleId is not null;
        _currentTarget = articleId is null ? null : new ContentArticleNavigationTarget(articleId, null);
        ReturnContext = null;
        ReturnDeviceSection = null;
        return LoadArticleAsync(articleId, null, null);
    }

    internal void Unload()
    {
        _isOpen = false;
        _history.Clear();
        ContextualHelp.Detach();
        if (_followsOnlineFeatures)
        {
            // The null-forgiving operator holds because _followsOnlineFeatures becomes true only
            // when _onlineFeatures is non-null.
            _onlineFeatures!.PropertyChanged -= OnOnlineFeaturesChanged;
            _followsOnlineFeatures = false;
        }
    }

    /// <summary>
    /// Without OnlineFeatures, every switch counts as off.
    /// </summary>
    private IxtadorFeatureSwitches OnlineSwitches => _onlineFeatures?.Switches ?? IxtadorFeatureSwitches.AllOff;

    private async Task LoadArticleAsync(string? articleId, string? requestedHeading, string? preferredDeviceId)
    {
        IsLoading = true;
        // Subscribes on the first load; later loads find the flag set and add no duplicate
        // handler.
        FollowOnlineFeatures();
        bool unavailable;
        try
        {
            var article = await _contentService.GetArticleAsync(articleId!);
            _articleOnline = article?.Online;
            // An article that exists but fails its online gate is unavailable and its body is not
            // fetched; a null article counts as missing, not unavailable.
            unavailable = article is not null && !ContentOnlineGate.IsShown(article, OnlineSwitches);
            var body = article is null || unavailable
                ? null
                : await _contentService.GetArticleBodyAsync(articleId!);
            Title = unavailable ? string.Empty : (article?.Title ?? string.Empty);
            ContextualHelp.Attach(unavailable ? null : article?.Applicability, preferredDeviceId);
            // Rebuilt after Attach so it reads DeviceContext as Attach left it.
            RenderContext = CreateRenderContext(requestedHeading);
            Markdown = body;
        }
        finally
        {
            // IsLoading is cleared even if a fetch throws; the flags below are then left unchanged
            // and the exception reaches the caller.
            IsLoading = false;
        }

        IsArticleUnavailable = unavailable;
        // A null or whitespace body counts as empty. For example, an unavailable article sets
        // Markdown to null, so HasContent is false, ShowMissingArticle is true, and the empty
        // state shows the unavailable text.
        HasContent = !string.IsNullOrWhiteSpace(Markdown);
        ShowMissingArticle = !HasContent;
    }

    private MarkdownRenderContext CreateRenderContext(string? requestedHeading = null)
    {
        return new MarkdownRenderContext
        {
            Host = this,
            Device = ContextualHelp.DeviceContext,
            ImageResolver = _imageResolver.Resolve,
            RequestedHeading = requestedHeading,
            OnlineFeatures = OnlineSwitches
        };
    }

    private void FollowOnlineFeatures()
    {
        if (_onlineFeatures is null || _followsOnlineFeatures) { return; }
        _onlineFeatures.PropertyChanged += OnOnlineFeaturesChanged;
        _followsOnlineFeatures = true;
    }

    private void OnOnlineFeaturesChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Switches changes matter, and only while an article is open.
        if (e.PropertyName != nameof(OnlineFeatures.Switches) || !_isOpen) { return; }
        if (_currentTarget is not { } target) { return; }

        // The left side is true when the article should now show: it has no online requirement, or
        // its switch is on. Equality with IsArticleUnavailable means visibility flipped.
        // Unavailable (true) with the switch now on (true) reloads to fetch the body, and shown
        // (false) with the switch now off (false) reloads to hide it; otherwise only the render
        // context is rebuilt.
        if ((string.IsNullOrWhiteSpace(_articleOnline)
             || ContentOnlineGate.IsOn(_articleOnline!, OnlineSwitches)) == IsArticleUnavailable)
        {
            // Prefers the device shown now, falling back to the return contexts.
            var preferredDeviceId = ContextualHelp.DeviceContext?.DeviceId
                                    ?? ReturnContext?.DeviceId
                                    ?? ReturnDeviceSection?.DeviceId;
            // Stored because an event handler cannot await the reload.
            PendingReload = LoadArticleAsync(target.ArticleId, null, preferredDeviceId);
            return;
        }

        RenderContext = CreateRenderContext();
    }

    private void OnDeviceContextChanged(object? sender, EventArgs e)
    {
        RenderContext = CreateRenderContext();
    }

    [RelayCommand]
    private void OpenNoticeAction()
    {
        var actionTarget = ContextualHelp.Notice.ActionTarget;
        if (actionTarget is null) { return; }

        var deviceId = ContextualHelp.DeviceContext?.DeviceId ?? string.Empty;
        // Fills the "{deviceId}" placeholder with the escaped id, or with an empty string when no
        // device is selected.
        Navigate(actionTarget.Replace("{deviceId}", Uri.EscapeDataString(deviceId), StringComparison.Ordinal));
    }

    [RelayCommand]
    private void GoBack()
    {
        if (_history.TryPop(out var target))
        {
            // Restores the previous article without pushing again and without awaiting the load;
            // with an empty history, page navigation goes back instead.
            _ = ShowAsync(target);
            ArticleReplaced?.Invoke(this, EventArgs.Empty);
            return;
        }

        _navigationService.GoBack();
    }
}
