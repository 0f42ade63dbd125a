// Stand-in for WPF-UI: the simple controls the app's XAML and code use, each derived from the WPF
// control it extends, with the properties the app sets.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Primary));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(Button), new PropertyMetadata(null));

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
}

public class HyperlinkButton : Button
{
}

/// <summary>A button that opens its <see cref="Flyout"/> context menu below itself when clicked.</summary>
public class DropDownButton : Button
{
    public static readonly DependencyProperty FlyoutProperty = DependencyProperty.Register(
        nameof(Flyout), typeof(object), typeof(DropDownButton), new PropertyMetadata(null));

    public object? Flyout
    {
        get => GetValue(FlyoutProperty);
        set => SetValue(FlyoutProperty, value);
    }

    protected override void OnClick()
    {
        base.OnClick();
        if (Flyout is ContextMenu menu)
        {
            menu.PlacementTarget = this;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}

public class SplitButton : DropDownButton
{
}

public class ToggleSwitch : ToggleButton
{
}

public class Card : ContentControl
{
}

public class CardControl : ButtonBase
{
    static CardControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(CardControl), new FrameworkPropertyMetadata(typeof(CardControl)));
    }
}

public class CardAction : ButtonBase
{
    static CardAction()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(CardAction), new FrameworkPropertyMetadata(typeof(CardAction)));
    }

    public static readonly DependencyProperty IsChevronVisibleProperty = DependencyProperty.Register(
        nameof(IsChevronVisible), typeof(bool), typeof(CardAction), new PropertyMetadata(true));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(CardAction), new PropertyMetadata(null));

    public bool IsChevronVisible
    {
        get => (bool)GetValue(IsChevronVisibleProperty);
        set => SetValue(IsChevronVisibleProperty, value);
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}

public class CardExpander : Expander
{
}

public class InfoBar : ContentControl
{
    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen), typeof(bool), typeof(InfoBar), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty IsClosableProperty = DependencyProperty.Register(
        nameof(IsClosable), typeof(bool), typeof(InfoBar), new PropertyMetadata(true));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(InfoBar), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
        nameof(Message), typeof(string), typeof(InfoBar), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SeverityProperty = DependencyProperty.Register(
        nameof(Severity), typeof(InfoBarSeverity), typeof(InfoBar), new PropertyMetadata(InfoBarSeverity.Informational));

    public static readonly DependencyProperty ActionButtonTextProperty = DependencyProperty.Register(
        nameof(ActionButtonText), typeof(string), typeof(InfoBar), new PropertyMetadata(null));

    public static readonly DependencyProperty ActionButtonCommandProperty = DependencyProperty.Register(
        nameof(ActionButtonCommand), typeof(ICommand), typeof(InfoBar), new PropertyMetadata(null));

    /// <summary>The close button's command: closes the bar.</summary>
    public static readonly RoutedCommand CloseCommand = new(nameof(CloseCommand), typeof(InfoBar));

    static InfoBar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(InfoBar), new FrameworkPropertyMetadata(typeof(InfoBar)));
        CommandManager.RegisterClassCommandBinding(typeof(InfoBar), new CommandBinding(CloseCommand, (s, _) => ((InfoBar)s).SetCurrentValue(IsOpenProperty, false)));
    }

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public bool IsClosable
    {
        get => (bool)GetValue(IsClosableProperty);
        set => SetValue(IsClosableProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public InfoBarSeverity Severity
    {
        get => (InfoBarSeverity)GetValue(SeverityProperty);
        set => SetValue(SeverityProperty, value);
    }

    public string? ActionButtonText
    {
        get => (string?)GetValue(ActionButtonTextProperty);
        set => SetValue(ActionButtonTextProperty, value);
    }

    public ICommand? ActionButtonCommand
    {
        get => (ICommand?)GetValue(ActionButtonCommandProperty);
        set => SetValue(ActionButtonCommandProperty, value);
    }
}

public class InfoBadge : Control
{
}

public class ProgressRing : Control
{
    public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register(
        nameof(IsIndeterminate), typeof(bool), typeof(ProgressRing), new PropertyMetadata(false));

    public bool IsIndeterminate
    {
        get => (bool)GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }
}

public class ProgressBar : System.Windows.Controls.ProgressBar
{
}

public class RatingControl : ContentControl
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(RatingControl), new PropertyMetadata(0.0));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }
}

/// <summary>A popup that shows its content next to the element it sits in.</summary>
public class Flyout : ContentControl
{
    static Flyout()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Flyout), new FrameworkPropertyMetadata(typeof(Flyout)));
    }

    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen), typeof(bool), typeof(Flyout), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public void Show() => SetCurrentValue(IsOpenProperty, true);

    public void Hide() => SetCurrentValue(IsOpenProperty, false);
}

/// <summary>A wrap panel: children flow into rows as wide as the panel.</summary>
public class ResponsiveGrid : WrapPanel
{
}

public class PassiveScrollViewer : ScrollViewer
{
}

public class DynamicScrollViewer : PassiveScrollViewer
{
}

public class BreadcrumbBar : ItemsControl
{
}

public class DataGrid : System.Windows.Controls.DataGrid
{
}

public class ListView : System.Windows.Controls.ListView
{
}

public class MenuItem : System.Windows.Controls.MenuItem
{
}

public class ListViewItem : System.Windows.Controls.ListViewItem
{
}
