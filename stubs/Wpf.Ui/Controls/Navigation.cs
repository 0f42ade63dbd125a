// Stand-in for WPF-UI: NavigationView, its items, its events and the page base.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Abstractions.Controls;

namespace Wpf.Ui.Controls;

/// <summary>The older, synchronous navigation hooks.</summary>
public interface INavigationAware
{
    void OnNavigatedTo();

    void OnNavigatedFrom();
}

public class Page : System.Windows.Controls.Page
{
}

public interface INavigationViewItem
{
    string Id { get; }

    object Content { get; set; }

    IList MenuItems { get; set; }

    Type? TargetPageType { get; set; }

    object? TargetDataContext { get; set; }

    bool IsActive { get; set; }

    NavigationCacheMode NavigationCacheMode { get; set; }
}

public interface INavigationView
{
    object? CurrentContent { get; }

    INavigationViewItem? SelectedItem { get; }

    bool CanGoBack { get; }

    Visibility HeaderVisibility { get; set; }

    bool Navigate(Type pageType, object? dataContext = null);

    bool Navigate(string pageId, object? dataContext = null);

    bool NavigateWithHierarchy(Type pageType, object? dataContext = null);

    bool GoBack();

    void SetPageProviderService(INavigationViewPageProvider navigationViewPageProvider);
}

public class NavigatingCancelEventArgs : EventArgs
{
    public bool Cancel { get; set; }

    public object Page { get; init; } = null!;

    public object? TargetDataContext { get; init; }

    /// <summary>Runs the navigation that a handler cancelled; true when it went ahead.</summary>
    public Func<bool>? ResumeNavigation { get; init; }
}

public class NavigatedEventArgs : EventArgs
{
    public object Page { get; init; } = null!;
}

public class NavigationLifecycleFailedEventArgs : EventArgs
{
    public NavigationLifecycleFailedEventArgs(object target, bool isNavigatingTo, Exception exception)
    {
        Target = target;
        IsNavigatingTo = isNavigatingTo;
        Exception = exception;
    }

    public object Target { get; }

    public bool IsNavigatingTo { get; }

    public Exception Exception { get; }
}

/// <summary>A menu entry of a <see cref="NavigationView"/>; a click navigates to its page.</summary>
public class NavigationViewItem : ButtonBase, INavigationViewItem
{
    public static readonly DependencyProperty MenuItemsProperty = DependencyProperty.Register(
        nameof(MenuItems), typeof(IList), typeof(NavigationViewItem), new PropertyMetadata(null));

    public static readonly DependencyProperty TargetPageTypeProperty = DependencyProperty.Register(
        nameof(TargetPageType), typeof(Type), typeof(NavigationViewItem), new PropertyMetadata(null));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(NavigationViewItem), new PropertyMetadata(null));

    public static readonly DependencyProperty InfoBadgeProperty = DependencyProperty.Register(
        nameof(InfoBadge), typeof(InfoBadge), typeof(NavigationViewItem), new PropertyMetadata(null));

    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(NavigationViewItem), new PropertyMetadata(false));

    public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
        nameof(IsExpanded), typeof(bool), typeof(NavigationViewItem), new PropertyMetadata(false));

    static NavigationViewItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationViewItem), new FrameworkPropertyMetadata(typeof(NavigationViewItem)));
    }

    public NavigationViewItem()
    {
        Id = Guid.NewGuid().ToString("n");
        SetValue(MenuItemsProperty, new ObservableCollection<object>());
    }

    public NavigationViewItem(Type targetPageType)
        : this()
    {
        TargetPageType = targetPageType;
    }

    public NavigationViewItem(string name, Type targetPageType)
        : this(targetPageType)
    {
        Content = name;
    }

    public NavigationViewItem(string? name, SymbolRegular? icon, Type? targetPageType, object? targetDataContext = null)
        : this()
    {
        if (name is not null)
            Content = name;
        if (icon is { } symbol)
            Icon = new SymbolIcon(symbol);
        TargetPageType = targetPageType;
        TargetDataContext = targetDataContext;
    }

    public string Id { get; }

    public IList MenuItems
    {
        get => (IList)GetValue(MenuItemsProperty);
        set => SetValue(MenuItemsProperty, value);
    }

    public Type? TargetPageType
    {
        get => (Type?)GetValue(TargetPageTypeProperty);
        set => SetValue(TargetPageTypeProperty, value);
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public InfoBadge? InfoBadge
    {
        get => (InfoBadge?)GetValue(InfoBadgeProperty);
        set => SetValue(InfoBadgeProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public object? TargetDataContext { get; set; }

    public NavigationCacheMode NavigationCacheMode { get; set; }

    protected override void OnClick()
    {
        base.OnClick();
        if (MenuItems.Count > 0 && TargetPageType is null)
            IsExpanded = !IsExpanded;

        DependencyObject? node = this;
        while (node is not null and not NavigationView)
            node = System.Windows.Media.VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node);
        (node as NavigationView)?.OnItemClicked(this);
    }
}

/// <summary>A pane of menu items beside a frame that shows the current page. Pages are resolved
/// through the page provider (or the service provider) and told when navigation enters or leaves them.</summary>
public class NavigationView : Control, INavigationView
{
    public static readonly DependencyProperty MenuItemsProperty = DependencyProperty.Register(
        nameof(MenuItems), typeof(IList), typeof(NavigationView), new PropertyMetadata(null));

    public static readonly DependencyProperty FooterMenuItemsProperty = DependencyProperty.Register(
        nameof(FooterMenuItems), typeof(IList), typeof(NavigationView), new PropertyMetadata(null));

    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
        nameof(Header), typeof(object), typeof(NavigationView), new PropertyMetadata(null));

    public static readonly DependencyProperty HeaderVisibilityProperty = DependencyProperty.Register(
        nameof(HeaderVisibility), typeof(Visibility), typeof(NavigationView), new PropertyMetadata(Visibility.Visible));

    public static readonly DependencyProperty PaneFooterProperty = DependencyProperty.Register(
        nameof(PaneFooter), typeof(object), typeof(NavigationView), new PropertyMetadata(null));

    public static readonly DependencyProperty IsPaneOpenProperty = DependencyProperty.Register(
        nameof(IsPaneOpen), typeof(bool), typeof(NavigationView), new PropertyMetadata(true));

    public static readonly DependencyProperty ContentOverlayProperty = DependencyProperty.Register(
        nameof(ContentOverlay), typeof(object), typeof(NavigationView), new PropertyMetadata(null));

    private static readonly DependencyPropertyKey CurrentContentPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(CurrentContent), typeof(object), typeof(NavigationView),
        new PropertyMetadata(null, (d, e) => ((NavigationView)d).ShowInFrame()));

    public static readonly DependencyProperty CurrentContentProperty = CurrentContentPropertyKey.DependencyProperty;

    private readonly Stack<(object Page, object? DataContext)> _journal = new();
    private readonly Dictionary<Type, object> _cachedPages = new();
    private INavigationViewPageProvider? _pageProvider;
    private object? _currentDataContext;
    private Frame? _contentFrame;

    static NavigationView()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationView), new FrameworkPropertyMetadata(typeof(NavigationView)));
    }

    public NavigationView()
    {
        SetValue(MenuItemsProperty, new ObservableCollection<object>());
        SetValue(FooterMenuItemsProperty, new ObservableCollection<object>());
    }

    public event TypedEventHandler<NavigationView, NavigatingCancelEventArgs>? Navigating;

    public event TypedEventHandler<NavigationView, NavigatedEventArgs>? Navigated;

    /// <summary>A page hook threw; the navigation itself went on.</summary>
    internal event EventHandler<NavigationLifecycleFailedEventArgs>? LifecycleFailed;

    public IList MenuItems
    {
        get => (IList)GetValue(MenuItemsProperty);
        set => SetValue(MenuItemsProperty, value);
    }

    public IList FooterMenuItems
    {
        get => (IList)GetValue(FooterMenuItemsProperty);
        set => SetValue(FooterMenuItemsProperty, value);
    }

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public Visibility HeaderVisibility
    {
        get => (Visibility)GetValue(HeaderVisibilityProperty);
        set => SetValue(HeaderVisibilityProperty, value);
    }

    public object? PaneFooter
    {
        get => GetValue(PaneFooterProperty);
        set => SetValue(PaneFooterProperty, value);
    }

    public bool IsPaneOpen
    {
        get => (bool)GetValue(IsPaneOpenProperty);
        set => SetValue(IsPaneOpenProperty, value);
    }

    public object? ContentOverlay
    {
        get => GetValue(ContentOverlayProperty);
        set => SetValue(ContentOverlayProperty, value);
    }

    public object? CurrentContent => GetValue(CurrentContentProperty);

    public INavigationViewItem? SelectedItem { get; private set; }

    public bool CanGoBack => _journal.Count > 0;

    public void SetPageProviderService(INavigationViewPageProvider navigationViewPageProvider) =>
        _pageProvider = navigationViewPageProvider;

    /// <summary>A page accepts only a Window or a Frame as parent, so the current content is shown in
    /// the template's frame; content shown before the template is applied is put in it then.</summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_NavigationViewContentPresenter") is not Frame frame)
            return;

        _contentFrame = frame;
        if (CurrentContent is not null)
            ShowInFrame();
    }

    public bool Navigate(Type pageType, object? dataContext = null)
    {
        var item = FindItem(MenuItems, i => i.TargetPageType == pageType) ?? FindItem(FooterMenuItems, i => i.TargetPageType == pageType);
        return NavigateTo(pageType, dataContext, item?.NavigationCacheMode ?? NavigationCacheMode.Disabled, item, true);
    }

    /// <summary>Navigates to the page of the menu item with this id; false when there is none.</summary>
    public bool Navigate(string pageId, object? dataContext = null)
    {
        bool Matches(INavigationViewItem i) => i.Id == pageId;

        var item = FindItem(MenuItems, Matches) ?? FindItem(FooterMenuItems, Matches);
        if (item?.TargetPageType is null)
            return false;
        return NavigateTo(item.TargetPageType, dataContext ?? item.TargetDataContext, item.NavigationCacheMode, item, true);
    }

    public bool NavigateWithHierarchy(Type pageType, object? dataContext = null) =>
        NavigateTo(pageType, dataContext, NavigationCacheMode.Disabled, SelectedItem, true);

    public bool GoBack()
    {
        if (_journal.Count == 0)
            return false;
        var (page, dataContext) = _journal.Pop();
        if (Show(page, dataContext, SelectedItem, false))
            return true;
        _journal.Push((page, dataContext));
        return false;
    }

    /// <summary>Shows the element as the current content, without navigation events or page hooks.</summary>
    public void ReplaceContent(UIElement pageInstanceToEmbed, object? dataContext = null)
    {
        if (dataContext is not null && pageInstanceToEmbed is FrameworkElement element)
            element.DataContext = dataContext;
        SetValue(CurrentContentPropertyKey, pageInstanceToEmbed);
        _currentDataContext = dataContext;
    }

    internal void OnItemClicked(NavigationViewItem item)
    {
        if (item.TargetPageType is not null)
            NavigateTo(item.TargetPageType, item.TargetDataContext, item.NavigationCacheMode, item, true);
    }

    private bool NavigateTo(Type pageType, object? dataContext, NavigationCacheMode cacheMode, INavigationViewItem? item, bool addToJournal)
    {
        var page = ResolvePage(pageType, cacheMode);
        return page is not null && Show(page, dataContext, item, addToJournal);
    }

    private object? ResolvePage(Type pageType, NavigationCacheMode cacheMode)
    {
        if (cacheMode != NavigationCacheMode.Disabled && _cachedPages.TryGetValue(pageType, out var cached))
            return cached;

        var page = _pageProvider?.GetPage(pageType) ?? Activator.CreateInstance(pageType);
        if (page is not null && cacheMode != NavigationCacheMode.Disabled)
            _cachedPages[pageType] = page;
        return page;
    }

    private bool Show(object page, object? dataContext, INavigationViewItem? item, bool addToJournal)
    {
        var args = new NavigatingCancelEventArgs
        {
            Page = page,
            TargetDataContext = dataContext,
            ResumeNavigation = () => Show(page, dataContext, item, addToJournal),
        };
        Navigating?.Invoke(this, args);
        if (args.Cancel)
            return false;

        var previous = CurrentContent;
        if (previous is not null)
        {
            if (addToJournal && !ReferenceEquals(previous, page))
                _journal.Push((previous, _currentDataContext));
            RunHooks(previous, false, null);
        }

        if (item is not null)
        {
            if (SelectedItem is not null && !ReferenceEquals(SelectedItem, item))
                SelectedItem.IsActive = false;
            item.IsActive = true;
            SelectedItem = item;
        }

        SetValue(CurrentContentPropertyKey, page);
        _currentDataContext = dataContext;
        RunHooks(page, true, dataContext);
        Navigated?.Invoke(this, new NavigatedEventArgs { Page = page });
        return true;
    }

    /// <summary>Puts the current content into the frame; Show and ReplaceContent reach it by setting
    /// <see cref="CurrentContent"/>.</summary>
    private void ShowInFrame() => _contentFrame?.Navigate(CurrentContent);

    /// <summary>Calls the hooks of the page; those of its view model and of its data context only when
    /// the page has none, since a page with hooks drives its view model from them (several forward
    /// their hook to it). So each hook runs once per navigation.</summary>
    private async void RunHooks(object page, bool navigatingTo, object? dataContext)
    {
        var targets = new List<object> { page };
        if (page is not (INavigationParameterAware or Abstractions.Controls.INavigationAware or INavigationAware))
        {
            if (page is INavigableView<object> { ViewModel: { } viewModel })
                targets.Add(viewModel);
            if (page is FrameworkElement { DataContext: { } context })
                targets.Add(context);
        }

        foreach (var target in targets.Distinct())
        {
            try
            {
                if (target is INavigationParameterAware parameterAware && navigatingTo)
                    await parameterAware.OnNavigatedToAsync(dataContext!);
                else if (target is Abstractions.Controls.INavigationAware aware)
                    await (navigatingTo ? aware.OnNavigatedToAsync() : aware.OnNavigatedFromAsync());
                else if (target is INavigationAware legacy)
                {
                    if (navigatingTo)
                        legacy.OnNavigatedTo();
                    else
                        legacy.OnNavigatedFrom();
                }
            }
            catch (Exception exception)
            {
                LifecycleFailed?.Invoke(this, new NavigationLifecycleFailedEventArgs(target, navigatingTo, exception));
            }
        }
    }

    private static INavigationViewItem? FindItem(IList items, Func<INavigationViewItem, bool> match)
    {
        foreach (var item in items.OfType<INavigationViewItem>())
        {
            if (match(item))
                return item;
            if (item.MenuItems is { } children && FindItem(children, match) is { } child)
                return child;
        }

        return null;
    }
}
