/*
 * Turns a tracked element's actual width into a ShellWidthBand and writes it as an inheritable
 * attached property, so descendants read the band instead of measuring themselves. Setting
 * TracksWidth to true subscribes to SizeChanged and computes the band at once. Setting it to false
 * unsubscribes and leaves the last band in place. IsRailOpen feeds the same calculation, where a
 * closed rail demotes Wide to Compact.
 */
namespace SimOs.Controls;

using System.Windows;

/// <summary>
/// Shared layout-state defaults for the main application shell:
/// one width-band vocabulary plus rail-open state, stamped top-down so every
/// pane reacts to the same signals instead of recomputing breakpoints ad hoc.
/// </summary>
public static class ShellLayout
{
    public const double CompactWidth = 1040;
    public const double NarrowWidth = 700;

    /// <summary>
    /// Inherits lets the value flow down the element tree; elements that never receive a band read
    /// Wide.
    /// </summary>
    public static readonly DependencyProperty BandProperty =
        DependencyProperty.RegisterAttached(
            "Band", typeof(ShellWidthBand), typeof(ShellLayout),
            new FrameworkPropertyMetadata(ShellWidthBand.Wide,
                FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty TracksWidthProperty =
        DependencyProperty.RegisterAttached(
            "TracksWidth", typeof(bool), typeof(ShellLayout),
            new PropertyMetadata(false, OnTracksWidthChanged));

    public static readonly DependencyProperty IsRailOpenProperty =
        DependencyProperty.RegisterAttached(
            "IsRailOpen", typeof(bool), typeof(ShellLayout),
            new PropertyMetadata(true, OnIsRailOpenChanged));

    public static ShellWidthBand GetBand(DependencyObject element) =>
        (ShellWidthBand)element.GetValue(BandProperty);

    public static void SetBand(DependencyObject element, ShellWidthBand value) =>
        element.SetValue(BandProperty, value);

    public static bool GetTracksWidth(DependencyObject element) =>
        (bool)element.GetValue(TracksWidthProperty);

    public static void SetTracksWidth(DependencyObject element, bool value) =>
        element.SetValue(TracksWidthProperty, value);

    public static bool GetIsRailOpen(DependencyObject element) =>
        (bool)element.GetValue(IsRailOpenProperty);

    public static void SetIsRailOpen(DependencyObject element, bool value) =>
        element.SetValue(IsRailOpenProperty, value);

    /// <summary>
    /// Thresholds are inclusive upper bounds: 700 gives Narrow, 701 to 1040 gives Compact, and 1041
    /// gives Wide.
    /// </summary>
    public static ShellWidthBand BandFor(double width) => width switch
    {
        <= NarrowWidth => ShellWidthBand.Narrow,
        <= CompactWidth => ShellWidthBand.Compact,
        _ => ShellWidthBand.Wide
    };

    private static void OnTracksWidthChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not FrameworkElement tracked)
        {
            return;
        }

        // Always unsubscribing first means setting true twice never attaches the handler twice.
        tracked.SizeChanged -= OnTrackedSizeChanged;
        if (args.NewValue is true)
        {
            tracked.SizeChanged += OnTrackedSizeChanged;
            UpdateBand(tracked);
        }
    }

    private static void OnTrackedSizeChanged(object sender, SizeChangedEventArgs args)
    {
        if (sender is FrameworkElement element)
        {
            UpdateBand(element);
        }
    }

    private static void OnIsRailOpenChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        // Rail state only matters on elements that track width; elsewhere it is stored but no band
        // is recomputed.
        if (element is FrameworkElement tracked && GetTracksWidth(tracked))
        {
            UpdateBand(tracked);
        }
    }

    private static void UpdateBand(FrameworkElement tracked)
    {
        // Before first layout ActualWidth is 0, which would map to Narrow, so the current band is
        // kept until a real width arrives.
        if (tracked.ActualWidth <= 0)
        {
            return;
        }

        var band = BandFor(tracked.ActualWidth);
        // A closed rail only affects wide widths; Narrow and Compact are left as computed.
        if (band == ShellWidthBand.Wide && !GetIsRailOpen(tracked))
        {
            band = ShellWidthBand.Compact;
        }

        SetBand(tracked, band);
    }
}
