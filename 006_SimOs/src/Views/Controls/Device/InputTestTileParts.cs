using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace SimOs.Views.Controls.Device;

internal static class InputTestTileParts
{
    const string DefaultIconSizeKey = "DefaultIconFontSize";

    /// <summary>
    /// Reapplying the same key is skipped; current must be reset to null whenever the property is
    /// set some other way, or the next call with that key would be dropped.
    /// </summary>
    public static void SetBrush(FrameworkElement element, DependencyProperty property, string key, ref string? current)
    {
        if (current == key)
        {
            return;
        }
        element.SetResourceReference(property, key);
        current = key;
    }

    /// <summary>
    /// The scaled icon resource is used only at the system default font size; any other inherited
    /// size keeps the given size.
    /// </summary>
    public static double IconSize(FrameworkElement host, double size) =>
        TextElement.GetFontSize(host) == SystemFonts.MessageFontSize
            && host.TryFindResource(DefaultIconSizeKey) is double scaled
            ? scaled
            : size;

    public static SymbolIcon Icon(SymbolRegular symbol, string foregroundKey)
    {
        SymbolIcon icon = new() { Symbol = symbol };
        // Reading the first visual child forces the icon's template to apply before it is
        // inserted; this throws if the icon has no visual child.
        _ = VisualTreeHelper.GetChild(icon, 0);
        icon.SetResourceReference(IconElement.ForegroundProperty, foregroundKey);
        return icon;
    }

    public static TextBlock WithForeground(this TextBlock text, string key)
    {
        text.SetResourceReference(TextBlock.ForegroundProperty, key);
        return text;
    }
}

/// <summary>
/// Attached minimum width and height of an Advanced tile, inherited down the element tree.
/// </summary>
public static class InputTestTileSize
{
    /// <summary>Identifies the minimum width attached to an Advanced tile.</summary>
    public static readonly DependencyProperty WidthProperty = DependencyProperty.RegisterAttached(
        "Width",
        typeof(double),
        typeof(InputTestTileSize),
        new FrameworkPropertyMetadata(62d, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>Identifies the height attached to an Advanced tile.</summary>
    public static readonly DependencyProperty HeightProperty = DependencyProperty.RegisterAttached(
        "Height",
        typeof(double),
        typeof(InputTestTileSize),
        new FrameworkPropertyMetadata(44d, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>Gets the minimum width of an Advanced tile.</summary>
    public static double GetWidth(DependencyObject element) => (double)element.GetValue(WidthProperty);

    /// <summary>Sets the minimum width of an Advanced tile.</summary>
    public static void SetWidth(DependencyObject element, double value) => element.SetValue(WidthProperty, value);

    /// <summary>Gets the height of an Advanced tile.</summary>
    public static double GetHeight(DependencyObject element) => (double)element.GetValue(HeightProperty);

    /// <summary>Sets the height of an Advanced tile.</summary>
    public static void SetHeight(DependencyObject element, double value) => element.SetValue(HeightProperty, value);
}
