/*
 * Base page that adds a ShowNavigationHeader dependency property, off by default, and a helper
 * that caps a scroll viewer's height. The helper finds a sizing ancestor by walking up the visual
 * tree. It keeps the scroll viewer's MaxHeight equal to that ancestor's height minus the footer's,
 * and recomputes whenever either one resizes. If no ancestor is found, it does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SimOs.Controls;

/// <summary>
/// Base page class with a navigation header flag and responsive scroll sizing.
/// </summary>
public class SimOsPage : Page
{
    public static readonly DependencyProperty ShowNavigationHeaderProperty =
        DependencyProperty.Register(
            nameof(ShowNavigationHeader),
            typeof(bool),
            typeof(SimOsPage),
            new PropertyMetadata(false));

    public bool ShowNavigationHeader
    {
        get => (bool)GetValue(ShowNavigationHeaderProperty);
        set => SetValue(ShowNavigationHeaderProperty, value);
    }

    /// <summary>
    /// Example: with a host 600 high and a footer 80 high, MaxHeight becomes 520. A footer taller
    /// than the host gives 0, never a negative value. SetCurrentValue changes the effective value
    /// without discarding a binding set on MaxHeight.
    /// </summary>
    protected void SetupResponsiveScroll(ScrollViewer scrollViewer, FrameworkElement footer)
    {
        var contentHost = FindSizingContainer();
        if (contentHost == null)
        {
            return;
        }

        void UpdateScrollMaxHeight()
        {
            scrollViewer.SetCurrentValue(
                FrameworkElement.MaxHeightProperty,
                Math.Max(
                    0d,
                    contentHost.ActualHeight - footer.ActualHeight));
        }

        contentHost.SizeChanged += (_, __) => UpdateScrollMaxHeight();
        footer.SizeChanged += (_, __) => UpdateScrollMaxHeight();
        UpdateScrollMaxHeight();
    }

    /// <summary>
    /// Walks parents starting from the page itself and returns the first Wpf.Ui DynamicScrollViewer
    /// it meets. Failing that, it returns the ContentPresenter seen last, which is the outermost
    /// one. It returns null when neither exists, such as before the page is attached to a visual
    /// tree.
    /// </summary>
    private FrameworkElement? FindSizingContainer()
    {
        DependencyObject? parent = this;
        FrameworkElement? contentPresenter = null;

        while (parent != null)
        {
            if (parent is FrameworkElement frameworkElement)
            {
                if (frameworkElement is ContentPresenter presenter)
                {
                    contentPresenter = presenter;
                }

                if (frameworkElement is Wpf.Ui.Controls.DynamicScrollViewer)
                {
                    return frameworkElement;
                }
            }

            parent = VisualTreeHelper.GetParent(parent);
        }

        return contentPresenter;
    }
}
