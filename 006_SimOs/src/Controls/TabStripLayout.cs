/*
 * Sets an inherited IsCompact flag on a panel that has TracksContent turned on, based on whether
 * its widest labeled tab fits an equal share of the width left over. Tabs are ToggleButtons whose
 * Content is a Panel containing a TextBlock. Every other visible child counts as fixed width at
 * its natural size. The check reruns when the panel resizes or loads, and when a watched child's
 * Visibility changes. Listeners are detached on unload and reattached on load.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace SimOs.Controls;

/// <summary>
/// Sets an inherited compact flag on a tab strip panel when its labeled tabs,
/// measured at their current text, cannot fit side by side.
/// </summary>
public static class TabStripLayout
{
    /// <summary>
    /// Visibility has no CLR change event, so this descriptor is how per-child visibility changes
    /// are subscribed to.
    /// </summary>
    private static readonly DependencyPropertyDescriptor VisibilityDescriptor =
        DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(UIElement));

    /// <summary>
    /// Inherits lets tabs and their content read the flag set on the panel, for example from style
    /// triggers.
    /// </summary>
    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.RegisterAttached(
            "IsCompact",
            typeof(bool),
            typeof(TabStripLayout),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty TracksContentProperty =
        DependencyProperty.RegisterAttached(
            "TracksContent",
            typeof(bool),
            typeof(TabStripLayout),
            new PropertyMetadata(false, OnTracksContentChanged));

    public static bool GetIsCompact(DependencyObject element) =>
        (bool)element.GetValue(IsCompactProperty);

    public static void SetIsCompact(DependencyObject element, bool value) =>
        element.SetValue(IsCompactProperty, value);

    public static bool GetTracksContent(DependencyObject element) =>
        (bool)element.GetValue(TracksContentProperty);

    public static void SetTracksContent(DependencyObject element, bool value) =>
        element.SetValue(TracksContentProperty, value);

    private static void OnTracksContentChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is not Panel panel)
        {
            return;
        }

        // Every listener is removed before any is added. Setting true twice therefore never
        // doubles the handlers, and setting false leaves none attached. IsCompact keeps its last
        // value when tracking stops.
        panel.SizeChanged -= OnPanelSizeChanged;
        panel.Loaded -= OnPanelLoaded;
        panel.Unloaded -= OnPanelUnloaded;
        DetachChildListeners(panel);

        if (e.NewValue is not true)
        {
            return;
        }

        panel.SizeChanged += OnPanelSizeChanged;
        panel.Loaded += OnPanelLoaded;
        panel.Unloaded += OnPanelUnloaded;
        AttachChildListeners(panel);
        // Before the first layout, ActualWidth is 0 and this returns early. The Loaded and
        // SizeChanged handlers compute the flag later.
        UpdateCompactState(panel);
    }

    /// <summary>
    /// Only children present now are watched; children added later get no visibility listener until
    /// the flag is set again or the panel is loaded again.
    /// </summary>
    private static void AttachChildListeners(Panel panel)
    {
        foreach (UIElement child in panel.Children)
        {
            VisibilityDescriptor.AddValueChanged(child, OnChildVisibilityChanged);
        }
    }

    private static void DetachChildListeners(Panel panel)
    {
        foreach (UIElement child in panel.Children)
        {
            VisibilityDescriptor.RemoveValueChanged(child, OnChildVisibilityChanged);
        }
    }

    private static void OnPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateCompactState((Panel)sender);
    }

    private static void OnPanelLoaded(object sender, RoutedEventArgs e)
    {
        var panel = (Panel)sender;
        // Detaching first avoids duplicate subscriptions on reload and also picks up children
        // added since the last attach.
        DetachChildListeners(panel);
        AttachChildListeners(panel);
        UpdateCompactState(panel);
    }

    private static void OnPanelUnloaded(object sender, RoutedEventArgs e)
    {
        DetachChildListeners((Panel)sender);
    }

    private static void OnChildVisibilityChanged(object? sender, EventArgs e)
    {
        // The panel is found through the child's logical Parent; a child whose Parent is not a
        // Panel triggers no update.
        if (sender is FrameworkElement { Parent: Panel panel })
        {
            UpdateCompactState(panel);
        }
    }

    private static void UpdateCompactState(Panel panel)
    {
        // An unmeasured panel would make every tab look too wide, so no decision is made at zero
        // width.
        if (panel.ActualWidth <= 0)
        {
            return;
        }

        double fixedWidth = 0;
        double requiredTabWidth = 0;
        int visibleTabCount = 0;

        foreach (object child in panel.Children)
        {
            // Collapsed and Hidden children are skipped entirely, adding neither tab nor fixed
            // width. A ToggleButton without a TextBlock label falls through to fixed width.
            if (child is not FrameworkElement { Visibility: Visibility.Visible } element)
            {
                continue;
            }

            if (element is ToggleButton tab && FindLabel(tab) is { } label)
            {
                visibleTabCount++;
                requiredTabWidth = Math.Max(
                    requiredTabWidth,
                    RequiredTabWidth(tab, label));
            }
            else
            {
                fixedWidth += MeasureTrailingWidth(element);
            }
        }

        // With no labeled tabs, the flag is left unchanged and the division below is never
        // reached.
        if (visibleTabCount == 0)
        {
            return;
        }

        // Example: a panel 500 wide with 80 of fixed width and 3 tabs gives 140 per tab. If the
        // widest tab needs 150, compact becomes true. If it needs 140, it does not.
        double availableTabWidth =
            (panel.ActualWidth - fixedWidth) / visibleTabCount;
        bool compact = requiredTabWidth > availableTabWidth;

        if (GetIsCompact(panel) != compact)
        {
            SetIsCompact(panel, compact);
        }
    }

    /// <summary>
    /// Measuring with infinite space yields the element's natural width, to which both horizontal
    /// margins are added.
    /// </summary>
    private static double MeasureTrailingWidth(FrameworkElement element)
    {
        element.Measure(
            new Size(double.PositiveInfinity, double.PositiveInfinity));
        return element.DesiredSize.Width + element.Margin.Left + element.Margin.Right;
    }

    /// <summary>
    /// Sums padding, tab and label margins, the icon's natural width and the measured text. The
    /// text is measured from its string, not from the label's laid-out size.
    /// </summary>
    private static double RequiredTabWidth(
        ToggleButton tab,
        TextBlock label)
    {
        double iconWidth = 0;
        if (FindIcon(tab, label) is { } icon)
        {
            icon.Measure(
                new Size(double.PositiveInfinity, double.PositiveInfinity));
            iconWidth = icon.DesiredSize.Width + icon.Margin.Left + icon.Margin.Right;
        }

        double textWidth = MeasureTextWidth(label);

        return
            tab.Padding.Left +
            tab.Padding.Right +
            tab.Margin.Left +
            tab.Margin.Right +
            iconWidth +
            label.Margin.Left +
            label.Margin.Right +
            textWidth;
    }

    /// <summary>
    /// Uses the label's own font family, style, weight, stretch and size, the current UI culture
    /// and the label's DPI. The brush does not affect width. A null Text measures as an empty
    /// string with width 0. The result is single-line, left-to-right width.
    /// </summary>
    private static double MeasureTextWidth(TextBlock label)
    {
        var typeface = new Typeface(
            label.FontFamily,
            label.FontStyle,
            label.FontWeight,
            label.FontStretch);

        double pixelsPerDip = VisualTreeHelper.GetDpi(label).PixelsPerDip;
        var formattedText = new FormattedText(
            label.Text ?? string.Empty,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            label.FontSize,
            Brushes.Black,
            pixelsPerDip);

        return formattedText.Width;
    }

    /// <summary>
    /// Returns the first TextBlock among the content panel's children, or null when the content is
    /// not a Panel.
    /// </summary>
    private static TextBlock? FindLabel(ToggleButton tab)
    {
        if (tab.Content is not Panel panel)
        {
            return null;
        }

        foreach (object child in panel.Children)
        {
            if (child is TextBlock label)
            {
                return label;
            }
        }

        return null;
    }

    /// <summary>
    /// The icon is the first FrameworkElement child other than the label, whether it comes before
    /// or after the label.
    /// </summary>
    private static FrameworkElement? FindIcon(ToggleButton tab, TextBlock label)
    {
        if (tab.Content is not Panel panel)
        {
            return null;
        }

        foreach (UIElement child in panel.Children)
        {
            if (!ReferenceEquals(child, label) && child is FrameworkElement icon)
            {
                return icon;
            }
        }

        return null;
    }
}
