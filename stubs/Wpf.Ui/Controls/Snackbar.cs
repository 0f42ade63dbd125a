// Stand-in for WPF-UI: Snackbar, a timed toast shown in a SnackbarPresenter.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Wpf.Ui.Controls;

/// <summary>Shows one snackbar at a time; a later one replaces the one shown.</summary>
public class SnackbarPresenter : ContentPresenter
{
    private readonly DispatcherTimer _timer = new();

    public SnackbarPresenter()
    {
        _timer.Tick += (_, _) => (Content as Snackbar)?.SetCurrentValue(Snackbar.IsShownProperty, false);
    }

    internal void Present(Snackbar snackbar)
    {
        _timer.Stop();
        Content = snackbar;
        if (snackbar.Timeout > TimeSpan.Zero)
        {
            _timer.Interval = snackbar.Timeout;
            _timer.Start();
        }
    }

    internal void Dismiss(Snackbar snackbar)
    {
        if (ReferenceEquals(Content, snackbar))
        {
            _timer.Stop();
            Content = null;
        }
    }
}

public class Snackbar : ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(object), typeof(Snackbar), new PropertyMetadata(null));

    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Snackbar), new PropertyMetadata(ControlAppearance.Secondary));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(Snackbar), new PropertyMetadata(null));

    public static readonly DependencyProperty TimeoutProperty = DependencyProperty.Register(
        nameof(Timeout), typeof(TimeSpan), typeof(Snackbar), new PropertyMetadata(TimeSpan.FromSeconds(2)));

    public static readonly DependencyProperty IsShownProperty = DependencyProperty.Register(
        nameof(IsShown), typeof(bool), typeof(Snackbar), new PropertyMetadata(false, OnIsShownChanged));

    static Snackbar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Snackbar), new FrameworkPropertyMetadata(typeof(Snackbar)));
    }

    public Snackbar(SnackbarPresenter presenter)
    {
        Presenter = presenter;
    }

    public SnackbarPresenter Presenter { get; }

    public object? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public TimeSpan Timeout
    {
        get => (TimeSpan)GetValue(TimeoutProperty);
        set => SetValue(TimeoutProperty, value);
    }

    public bool IsShown
    {
        get => (bool)GetValue(IsShownProperty);
        set => SetValue(IsShownProperty, value);
    }

    public void Show() => Show(false);

    /// <summary>Shows the snackbar; shown again when it already is, so its timeout starts anew.</summary>
    public void Show(bool immediately)
    {
        if (IsShown)
            Presenter.Present(this);
        else
            SetCurrentValue(IsShownProperty, true);
    }

    private static void OnIsShownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var snackbar = (Snackbar)d;
        if ((bool)e.NewValue)
            snackbar.Presenter.Present(snackbar);
        else
            snackbar.Presenter.Dismiss(snackbar);
    }
}
