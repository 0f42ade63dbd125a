using System.ComponentModel;
using SimOs.Core.Content;
using SimOs.Core.Content.Markdown;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages;

/// <summary>
/// Shows one help article: the view-model loads the markdown and the renderer turns it into
/// elements, redrawn whenever the body or the render context changes.
/// </summary>
public partial class ContentArticlePage : SimOs.Controls.SimOsPage, INavigableView<ContentArticleViewModel>, INavigationParameterAware, INavigationAware
{
    private readonly IMarkdownRenderer _renderer;

    public ContentArticlePage(ContentArticleViewModel viewModel, IMarkdownRenderer renderer)
    {
        ViewModel = viewModel;
        _renderer = renderer;
        DataContext = this;

        InitializeComponent();

        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        ViewModel.ArticleReplaced += (_, _) => ArticleScroller.ScrollToTop();
    }

    public ContentArticleViewModel ViewModel { get; }

    public Task OnNavigatedToAsync() => Task.CompletedTask;

    public Task OnNavigatedToAsync(object parameter) => parameter switch
    {
        ContentArticleNavigationTarget target => ViewModel.LoadAsync(target),
        string articleId => ViewModel.LoadAsync(articleId),
        _ => ViewModel.LoadAsync((string?)null),
    };

    public Task OnNavigatedFromAsync()
    {
        ViewModel.Unload();
        return Task.CompletedTask;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ContentArticleViewModel.Markdown) or nameof(ContentArticleViewModel.RenderContext))
            Render();
    }

    private void Render()
    {
        ArticleBody.Children.Clear();
        if (string.IsNullOrWhiteSpace(ViewModel.Markdown)) return;
        foreach (var element in _renderer.Render(ViewModel.Markdown, ViewModel.RenderContext))
            ArticleBody.Children.Add(element);

        // A link to a heading opens the article scrolled to that heading once it is laid out.
        if (ViewModel.RequestedHeading is { Length: > 0 } heading)
        {
            var anchor = MarkdownHeadingAnchor.Create(heading);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                var target = ArticleBody.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault(t =>
                    string.Equals(System.Windows.Automation.AutomationProperties.GetAutomationId(t), anchor, StringComparison.OrdinalIgnoreCase));
                if (target is not null)
                    ArticleScroller.ScrollToVerticalOffset(ArticleScroller.VerticalOffset + target.TranslatePoint(new System.Windows.Point(), ArticleScroller).Y);
            });
        }
    }
}
