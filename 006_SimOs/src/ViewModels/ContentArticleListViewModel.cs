using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Content;
using SimOs.Core.Network;
using SimOs.Resources.Strings;
using SimOs.Services;
using Wpf.Ui;

namespace SimOs.ViewModels;

/// <summary>
/// The help center: the bundled articles, filtered by category chip and search text.
/// </summary>
public partial class ContentArticleListViewModel : ViewModelBase
{
    private readonly IContentService _contentService;
    private readonly INavigationService _navigationService;
    private readonly OnlineFeatures? _onlineFeatures;
    private IReadOnlyList<ContentArticle> _all = [];

    public ContentArticleListViewModel(IContentService contentService, INavigationService navigationService, OnlineFeatures? onlineFeatures = null)
    {
        _contentService = contentService;
        _navigationService = navigationService;
        _onlineFeatures = onlineFeatures;
    }

    /// <summary>The listed categories, in chip order.</summary>
    public IReadOnlyList<ContentCategoryOption> Categories { get; } =
    [
        new(ContentCategories.Troubleshooting, SupportStrings.List_CategoryTroubleshooting),
        new(ContentCategories.Wheel, SupportStrings.List_CategoryWheel),
        new(ContentCategories.Online, SupportStrings.List_CategoryOnline),
    ];

    public ObservableCollection<ContentArticle> Articles { get; } = [];

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string searchText = string.Empty;

    /// <summary>The chosen category, or null for every category.</summary>
    [ObservableProperty]
    private ContentCategoryOption? selectedCategory;

    [ObservableProperty]
    private bool hasNoArticles;

    [ObservableProperty]
    private bool hasNoResults;

    [ObservableProperty]
    private bool isNoticeOpen;

    [ObservableProperty]
    private string noticeTitle = string.Empty;

    [ObservableProperty]
    private string noticeMessage = string.Empty;

    public override Task OnNavigatedToAsync() => LoadAsync();

    /// <summary>Shows why the list stands in for the article or section a link asked for.</summary>
    public void ShowFallback(ContentArticleListFallbackReason reason)
    {
        (NoticeTitle, NoticeMessage) = reason switch
        {
            ContentArticleListFallbackReason.EditorUnavailable => (SupportStrings.Help_EditorUnavailableTitle, SupportStrings.Help_EditorUnavailableMessage),
            ContentArticleListFallbackReason.DeviceSectionUnavailable => (SupportStrings.Help_DeviceSectionUnavailableTitle, SupportStrings.Help_DeviceSectionUnavailableMessage),
            _ => (SupportStrings.Help_ContextUnavailableTitle, SupportStrings.Help_ContextUnavailableMessage),
        };
        IsNoticeOpen = true;
    }

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            _all = await _contentService.GetArticlesAsync();
        }
        finally
        {
            IsLoading = false;
        }
        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnSelectedCategoryChanged(ContentCategoryOption? value) => ApplyFilter();

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
        SelectedCategory = null;
    }

    [RelayCommand]
    private void OpenArticle(ContentArticle? article)
    {
        if (article is null) return;
        _navigationService.Navigate(typeof(Views.Pages.ContentArticlePage), new ContentArticleNavigationTarget(article.Id, null!));
    }

    private void ApplyFilter()
    {
        var switches = _onlineFeatures?.Switches ?? IxtadorFeatureSwitches.AllOff;
        var visible = _all.Where(a => ContentOnlineGate.IsShown(a, switches)).ToList();
        var search = SearchText.Trim();
        var matches = visible.Where(a =>
            (SelectedCategory is null || string.Equals(a.Category, SelectedCategory.Key, StringComparison.OrdinalIgnoreCase))
            && (search.Length == 0
                || a.Title.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || a.Description.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || a.Tags.Any(t => t.Contains(search, StringComparison.CurrentCultureIgnoreCase))));

        Articles.Clear();
        foreach (var article in matches)
            Articles.Add(article);
        HasNoArticles = visible.Count == 0;
        HasNoResults = !HasNoArticles && Articles.Count == 0;
    }
}

/// <summary>One category chip: the manifest key and its label.</summary>
public sealed record ContentCategoryOption(string Key, string Label);
